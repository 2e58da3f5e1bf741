/*
 * An exception type whose single constructor passes a message to Exception.
 */
using System;

namespace TorleTor
{
    public class InvalidPhotoSizeException : Exception
    {
        public InvalidPhotoSizeException(string message)
            : base(message)
        {
        }

    }
}
