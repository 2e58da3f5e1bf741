/*
 * Wraps an EClock so that every connection and serial read is checked with
 * IsValidBrirariaZkSerialNumber. Connect opens the base connection and then reads the serial once
 * through the overridden GetSerialNumber. If the check fails, the device is disconnected, and an
 * AuthenticationException is thrown unless the serial came back empty. The _checkedSerial flag
 * keeps later Connect calls from reading the serial again.
 */
using System.Collections.Generic;
using System.Security.Authentication;

namespace TorleTor
{
    public class EClocks_E500 : EClock
    {
        /// <summary>
        /// Set only after a non-empty serial passes the check, so an empty serial leaves it false
        /// and the next Connect checks again.
        /// </summary>
        bool _checkedSerial;

        public override FaceFingerDevice.MediaSupport? TemplateFilterType { get; set; }

        public EClocks_E500(TCPIPConnection connection, int password, string model = "EClock_E500"): base(connection, password)
        {
            DeviceName = model;
        }

        public EClocks_E500(TCPIPConnection connection, int passowrd, int deviceId, string model = "EClock_E500") : base(connection, passowrd, deviceId)
        {
            DeviceName = model;
        }

        public EClocks_E500(TCPIPConnection connection, int passowrd, int deviceId, List<FaceIdRecord> bufferRecords, string model = "EClock_E500") : base(connection, passowrd, deviceId, bufferRecords)
        {
            DeviceName = model;
        }

        public override void Connect()
        {
            base.Connect();
            // GetSerialNumber below calls Connect only when not Connected, and base.Connect has
            // just run, so this check does not lead back into Connect.
            if (Connected && !_checkedSerial)
            {
                string serial = string.Empty;
                // The override already checks the serial and may disconnect or throw here, before
                // the check below runs.
                GetSerialNumber(out serial);

                if (!IsValidBrirariaZkSerialNumber(serial))
                {
                    Disconnect();
                    // An empty serial disconnects without an exception, so callers must look at
                    // Connected to see that it failed.
                    if (!string.IsNullOrEmpty(serial))
                        throw new AuthenticationException($"Serial {serial} not found in TorleTor");
                }
                else
                    _checkedSerial = !string.IsNullOrEmpty(serial);
            }
        }

        public override bool GetSerialNumber(out string serialNumber)
        {
            // Connecting here runs the one-time check in Connect before the base read.
            if (!Connected)
                Connect();
            var result = base.GetSerialNumber(out serialNumber);
            if (!IsValidBrirariaZkSerialNumber(serialNumber))
            {
                Disconnect();
                if (!string.IsNullOrEmpty(serialNumber))
                    throw new AuthenticationException($"Serial {serialNumber} not found in TorleTor");
            }
            return result;
        }

        public override string GetSerial()
        {
            if (!Connected)
                Connect();
            var result = base.GetSerial();
            if (!IsValidBrirariaZkSerialNumber(result))
            {
                Disconnect();
                if (!string.IsNullOrEmpty(result))
                    throw new AuthenticationException($"Serial {result} not found in TorleTor");
            }
            return result;
        }

        public override StFaceType GetDeviceType()
        {
            return StFaceType.EClock_E500;
        }
    }
}
