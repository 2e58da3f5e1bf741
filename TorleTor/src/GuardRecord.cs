/*
 * Extends Record, adding a Name property alongside the inherited ID and timestamp.
 */
using System;

namespace TorleTor
{
    public class GuardRecord:Record
    {
        public string Name { get {throw new NotImplementedException();} set{} }
    }
}
