/*
 * Extends Record with Food, Deser and SRV properties alongside the inherited ID and timestamp.
 */
using System;

namespace TorleTor
{
    public class RestaurantRecord:Record
    {
        public byte Food { get {throw new NotImplementedException();} set{} }
        public byte[] Deser { get {throw new NotImplementedException();} set{} }
        public int SRV { get {throw new NotImplementedException();} set{} }
    }
}
