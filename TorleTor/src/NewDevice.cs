/*
 * Extends NewHardware with date and time, model and firmware-version members that all throw
 * NotImplementedException, so a subclass must override each one it supports.
 */
using System;
using System.Net.Sockets;

namespace TorleTor
{
    public class NewDevice : NewHardware
    {
        public virtual DateTime GetDateTime()
        {
            throw new NotImplementedException();
        }

        public virtual void SetDateTime(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public virtual string GetModel()
        {
            throw new NotImplementedException();
        }

        public virtual string GetFirmwareVersion()
        {
            throw new NotImplementedException();
        }
    }
}
