/*
 * An exception type with only a parameterless constructor and no custom message.
 */
using System;

namespace TorleTor
{
    public class TibboDSLoginException : Exception
    {
        public TibboDSLoginException() : base()
        {
            
        }
    }
}
