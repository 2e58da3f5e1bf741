/*
 * Gates connecting and serial reads on IsValidBrirariaZkSerialNumber. After base.Connect, the
 * serial is fetched and checked until one non-empty serial has passed. A rejected non-empty serial
 * disconnects and throws AuthenticationException, while a rejected empty serial only disconnects.
 * GetSerialNumber and GetSerial repeat the check on every call; the constructors only set
 * DeviceName.
 */
using System.Collections.Generic;
using System.Security.Authentication;
using FP_CLOCKLib;
using StFace;

namespace TorleTor
{
    /// <summary>
    /// Clock device that only runs with serial numbers accepted by IsValidBrirariaZkSerialNumber.
    /// </summary>
    public class EClocks_E512 : EClock
    {
        private bool _checkedSerial;
        #region Constructor

        public override FaceFingerDevice.MediaSupport? TemplateFilterType { get; set; }
        public EClocks_E512(TCPIPConnection connection, int password, string model = "EClock_E512")
            : base(connection, password)
        {
            DeviceName = model;
        }

        public EClocks_E512(TCPIPConnection connection, int passowrd, int deviceId, string model = "EClock_E512")
            : base(connection, passowrd, deviceId)
        {
            DeviceName = model;
        }

        public EClocks_E512(TCPIPConnection connection, int passowrd, int deviceId, List<FaceIdRecord> bufferRecords, string model = "EClock_E512")
            : base(connection, passowrd, deviceId, bufferRecords)
        {
            DeviceName = model;
        }

        #endregion

        public override void Connect()
        {
            base.Connect();
            if (Connected && !_checkedSerial)
            {
                var serialNumber = string.Empty;
                // GetSerialNumber runs the same check, so a rejected non-empty serial already
                // throws there; the branch below is reached with an accepted serial or an empty
                // one.
                GetSerialNumber(out serialNumber);
                if (!IsValidBrirariaZkSerialNumber(serialNumber))
                {
                    base.Disconnect();
                    
                    if (!string.IsNullOrEmpty(serialNumber))
                    {
                        throw new AuthenticationException("Serial " + serialNumber + " not found in TorleTor");
                    }
                }
                else
                {
                    // An empty serial leaves the flag false, so the next Connect checks again.
                    _checkedSerial = !string.IsNullOrEmpty(serialNumber);
                }

             }

        }

        public override void CancelOperation()
        {

            // The flag is set before the connection's own cancellation is requested.
            _operationCanceled = true;

            _connection.CancelOperation();

        }

        public override bool GetSerialNumber(out string serialNumber)
        {
            if (!Connected)
            {
                // Connect calls this method only when Connected is true, so the two never recurse
                // into each other.
                Connect();
                
            }

            var result = base.GetSerialNumber(out serialNumber);
            if (!IsValidBrirariaZkSerialNumber(serialNumber))
            {
                base.Disconnect();

                if (!string.IsNullOrEmpty(serialNumber))
                {
                    throw new AuthenticationException("Serial " + serialNumber + " not found in TorleTor");
                }
            }

            return result;

        }

        public override string GetSerial()
        {
            if (!Connected)
            {
                Connect();
                
            }


          

            var serial = base.GetSerial();

            if (!IsValidBrirariaZkSerialNumber(serial))
            {

                base.Disconnect();

                if (!string.IsNullOrEmpty(serial))
                {
                    throw new AuthenticationException("Serial " + serial + " not found in TorleTor");
                }
            }


            return serial;

        }

        public override StFaceType GetDeviceType()
        {
            return StFaceType.EClock_E512;
        }
    }
}
