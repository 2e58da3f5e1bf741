/*
 * Base for device types, declaring virtual operations for date and time, model, firmware version,
 * card lists and free fingerprint and face capacity. Every member here throws
 * NotImplementedException, so a call does real work only where a subclass overrides it.
 */
using System;
using System.Collections.Generic;

namespace TorleTor
{
    public class Device : Hardware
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

        public virtual bool SendValidCards(List<string> validList)
        {
            throw new NotImplementedException();
        }

        public virtual int GetDeviceAvailableFingerPrint()
        {
            throw new NotImplementedException();
        }

        public virtual int GetDeviceAvailableFacePrint()
        {
            throw new NotImplementedException();
        }
    }
}
