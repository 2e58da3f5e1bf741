/*
 * Exposes an E512 clock by deriving from EClocks_E512 while forwarding almost every call to a
 * second EClocks_E512 object built from identical constructor arguments. Most device operations
 * call that inner object inside try/finally and disconnect it afterwards, even when the call
 * throws. Connect, Disconnect, TestConnection, IsValidBrirariaZkSerialNumber, GetModel,
 * NextRecord, SetAllRecordsBuffer, the verify-mode and IO-type setters, SetUserInfo,
 * GetDeviceAvailableFingerPrint, OpenGate and Dispose leave the link as the inner call does. The
 * general log read goes to the inner object's E512-specific method. Properties fall back to fixed
 * defaults when the inner object is null.
 */
using System;
using System.Collections.Generic;

namespace TorleTor
{
    public class EClock_E512 : EClocks_E512
    {
        /// <summary>
        /// Inner object that receives the forwarded calls. It is a separate instance from this
        /// object's base part, so state changed on one reaches the other only through a member
        /// here.
        /// </summary>
        private EClocks_E512 _eClocks_E512;

        /// <summary>
        /// The base part and the inner object get the same connection, password and device name,
        /// and the inner object's DeviceName is set once more afterwards.
        /// </summary>
        public EClock_E512(TCPIPConnection connection, int password) :
            base(connection, password, "EClock_E512")
        {
            _eClocks_E512 = new EClocks_E512(connection, password, "EClock_E512");
            _eClocks_E512.DeviceName = "EClock_E512";
        }

        /// <summary>
        /// Adds the device id, passed unchanged to both objects.
        /// </summary>
        public EClock_E512(TCPIPConnection connection, int password, int deviceId):
            base(connection, password, deviceId, "EClock_E512")
        {
            _eClocks_E512 = new EClocks_E512(connection, password, deviceId, "EClock_E512");
            _eClocks_E512.DeviceName = "EClock_E512";
        }

        /// <summary>
        /// Both objects receive the same bufferRecords list reference.
        /// </summary>
        public EClock_E512(TCPIPConnection connection, int password, int deviceId, List<FaceIdRecord> bufferRecords) :
            base(connection, password, deviceId, bufferRecords, "EClock_E512")
        {
            _eClocks_E512 = new EClocks_E512(connection, password, deviceId, bufferRecords, "EClock_E512");
            _eClocks_E512.DeviceName = "EClock_E512";
        }

        #region FIELD DEFS

        /// <summary>
        /// Reads as true when the inner object is null, and a set is ignored then. The properties
        /// below follow this pattern with defaults of 0, false or an empty string.
        /// </summary>
        public bool PingCheck
        {
            get { return _eClocks_E512?.PingCheck ?? true; }
            set
            {
                if (_eClocks_E512 != null)
                    _eClocks_E512.PingCheck = value;
            }
        }

        public int BufferCount
        {
            get { return _eClocks_E512?.BufferCount ?? 0; }
        }

        /// <summary>
        /// Reflects the inner object's link, which most methods below close in their finally
        /// blocks.
        /// </summary>
        public bool Connected
        {
            get { return _eClocks_E512?.Connected ?? false; }
        }

        public string UserName
        {
            get { return _eClocks_E512?.UserName ?? string.Empty; }
            set
            {
                if (_eClocks_E512 != null)
                    _eClocks_E512.UserName = value;
            }
        }

        public int EnrolledTemplateIndex
        {
            get { return _eClocks_E512?.EnrolledTemplateIndex ?? 0; }
            set
            {
                if (_eClocks_E512 != null)
                    _eClocks_E512.EnrolledTemplateIndex = value;
            }
        }

        /// <summary>
        /// The ternary gives the same result as the ?. form: false with no inner object, and writes
        /// are ignored then.
        /// </summary>
        public bool DoCreateFaceZLog
        {
            get { return (_eClocks_E512 != null) ? _eClocks_E512.DoCreateFaceZLog : false; }
            set { if (_eClocks_E512 != null) _eClocks_E512.DoCreateFaceZLog = value; }
        }

        public bool ForceDeleteReadRecord
        {
            get { return (_eClocks_E512 != null) ? _eClocks_E512.ForceDeleteReadRecord : false; }
            set { if (_eClocks_E512 != null) _eClocks_E512.ForceDeleteReadRecord = value; }
        }

        #endregion


        /// <summary>
        /// Remote door-opening.
        /// Door-opening delayed by 0 seconds will be operated for 2 seconds by default. 
        /// You can set it manually.
        /// </summary>
        /// <param name="delay">default value 2 seconds/value: [0 ~ 600] seconds</param>
        public bool OpenGate(int delay = 2)
        {
            // A thrown exception is caught and reported as false, so it cannot be told apart from
            // an inner false result. The link is not closed afterwards.
            try
            {
                return _eClocks_E512.OpenGate(delay);
            }
            catch (Exception) 
            {
                // ignored
            }
            return false;
        }


        /// <summary>
        /// Only the inner object is disposed here; the base part is left alone, and Disconnect is
        /// not called first.
        /// </summary>
        public void Dispose()
        {
            _eClocks_E512.Dispose();
        }

        public override StFaceType GetDeviceType()
        {
            return StFaceType.EClock_E500;
        }

        
        /// <summary>
        /// Opens the inner link; most methods below close it again when they finish.
        /// </summary>
        public override void Connect()
        {
            _eClocks_E512.Connect();
        }

        /// <summary>
        /// serialNumber is set by the inner call before the finally block disconnects. On an
        /// exception, Disconnect still runs and the exception propagates to the caller.
        /// </summary>
        public override bool GetSerialNumber(out string serialNumber)
        {
            try
            {
                return _eClocks_E512.GetSerialNumber(out serialNumber);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override string GetSerial()
        {
            try
            {
                return _eClocks_E512.GetSerial();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Reading this getter disconnects the inner object every time, so each evaluation closes
        /// the link.
        /// </summary>
        public override int EnrolledFingerPrintCount
        {
            get
            {
                try
                {
                    return _eClocks_E512.EnrolledFingerPrintCount;
                }
                finally
                {
                    _eClocks_E512.Disconnect();
                }
            }
        }

        /// <summary>
        /// Reading this property also disconnects, like EnrolledFingerPrintCount.
        /// </summary>
        public int GetDeviceRecordCount
        {
            get
            {
                try
                {
                    return _eClocks_E512.GetDeviceRecordCount;
                }
                finally
                {
                    _eClocks_E512.Disconnect();
                }
            }
        }


        public override bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            return _eClocks_E512.IsValidBrirariaZkSerialNumber(serialNumber);
        }

        public override void Disconnect()
        {
            _eClocks_E512.Disconnect();
        }

        /// <summary>
        /// Arguments pass through unchanged, with hasCheckEmpty again defaulting to true, and no
        /// Disconnect follows.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            return _eClocks_E512.TestConnection(connectModemConnection, disconnectModemConnection, hasCheckEmpty);
        }

        public override DateTime GetDateTime()
        {
            try
            {
                return _eClocks_E512.GetDateTime();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// The link closes even if the time write throws.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            try
            {
                _eClocks_E512.SetDateTime(dateTime);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Stand-alone operation is possible or not
        /// </summary>
        /// <param name="enabled"> 1: available stand-alone operation 0: no able</param>
        public override void ChangeDeviceAbility(bool enabled)
        {
            // Disconnect follows the ability change whether enabled is true or false.
            try
            {
                _eClocks_E512.ChangeDeviceAbility(enabled);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// No Disconnect here, in contrast to GetFirmwareVersion.
        /// </summary>
        public override string GetModel()
        {
            return _eClocks_E512.GetModel();
        }

        public override string GetFirmwareVersion()
        {
            try
            {
                return _eClocks_E512.GetFirmwareVersion();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override bool IsEmpty()
        {
            try
            {
                return _eClocks_E512.IsEmpty();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Read the log on the device.
        /// </summary>
        /// <returns> The read record </returns>
        public override Record GetRecord()
        {
            // The link is closed after each record read. NextRecord below forwards with no
            // Disconnect.
            try
            {
                return _eClocks_E512.GetRecord();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Clear the records on the device reading buffer
        /// </summary>
        public override void NextRecord()
        {
            _eClocks_E512.NextRecord();
        }

        /// <summary>
        /// General log read method
        /// </summary>
        /// <param name="records"> Read log records </param>
        public override void GetGeneralLogData(out List<FaceIdRecord> records)
        {
            try
            {
                // Calls the inner object's GetGeneralLogData_E512 rather than GetGeneralLogData;
                // records is assigned before the finally block disconnects.
                _eClocks_E512.GetGeneralLogData_E512(out records);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override bool DeleteDeviceRecords()
        {
            try
            {
                return _eClocks_E512.DeleteDeviceRecords();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// The list goes only to the inner object, not to the base part, and the link is not
        /// closed.
        /// </summary>
        public override bool SetAllRecordsBuffer(List<FaceIdRecord> records)
        {
            return _eClocks_E512.SetAllRecordsBuffer(records);
        }

        /// <summary>
        /// record is passed by ref, so whatever the inner call writes into it, or replaces it with,
        /// is visible to the caller. The other three setters behave the same.
        /// </summary>
        public override void SetVerifyMode_E500(int verifyMode, ref FaceIdRecord record)
        {
            _eClocks_E512.SetVerifyMode_E500(verifyMode, ref record);
        }

        //Process Validation Mode
        public override void SetVerifyMode_E512(int verifyMode, ref FaceIdRecord record)
        {
            _eClocks_E512.SetVerifyMode_E512(verifyMode, ref record);
        }

        public override void SetIoType_E500(int ioType, ref FaceIdRecord record)
        {
            _eClocks_E512.SetIoType_E500(ioType, ref record);
        }

        public override void SetIoType_E512(int ioType, ref FaceIdRecord record)
        {
            _eClocks_E512.SetIoType_E512(ioType, ref record);
        }

        #region Person Management Functions


        /// <summary>
        /// All users are deleted from the device
        /// Initializes the user management database of the device
        /// </summary>
        /// <returns> Whether to perform the deletion process of all records </returns>
        public override bool DeleteAllUsers()
        {
            try
            {
                // The link is closed after the delete-all call, whatever its outcome.
                return _eClocks_E512.DeleteAllUsers();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Delete a record
        /// </summary>
        /// <param name="userId"> Record to be deleted No </param>
        /// <returns> Whether the recording and deleting process was successful </returns>
        public override bool DeleteUser(long userId)
        {
            try
            {
                return _eClocks_E512.DeleteUser(userId);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }


        /// <summary>
        ///     Device settings using validation methods :
        /// { 'E564','E511','E575','E575Pro','E200Pro2','E512','E512Pro'
        ///             ,'E560','E561','E200Pro','E562AI+S', 'E562AI+P'}
        ///             'E500','E550','E555','E551','E560','E557','E600','E600Pro'
        ///     will automatically operate the authentication mode in cards, fingerprints and faces .
        /// </summary>
        /// <param name="personNo"> Personal registration number to register the fingerprint </param>
        /// <param name="fingerNo"> Finger number to be registered (1 ~ 10)  </param>
        /// <returns> Whether to register successfully </returns>
        public override bool EnrollFinger(long personNo, int fingerNo)
        {
            try
            {
                // personNo and fingerNo reach the inner call as given, with no range check on
                // fingerNo here, and then the link is closed.
                return _eClocks_E512.EnrollFinger(personNo, fingerNo);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        // ReSharper disable once InconsistentNaming
        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            try
            {
                // The out list is filled when the inner call returns, and then the link is closed.
                // No waiting happens here.
                return _eClocks_E512.GetOnlyUserListAsync(out stFaceUserInfoList);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            try
            {
                return _eClocks_E512.DeleteUserFingerTemplate(perno, fingerIndex);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override StFaceFingerUserInfo GetUserInfo(long userId)
        {
            try
            {
                // The finally block closes the link before the returned user info reaches the
                // caller.
                return _eClocks_E512.GetUserInfo(userId);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override List<StFaceFingerUserInfo> GetUserList()
        {
            try
            {
                return _eClocks_E512.GetUserList();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            try
            {
                return _eClocks_E512.GetUserListAsync(out stFaceUserInfoList);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Registering user information
        /// </summary>
        /// <param name="userInfo"> User information </param>
        /// <returns> Whether the registration process has been completed </returns>
        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            // This write does not disconnect, unlike the neighbouring delete and enroll calls.
            return _eClocks_E512.SetUserInfo(userInfo);
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            try
            {
                // fingerIndex is passed unchanged as the second argument of the face-template
                // delete.
                return _eClocks_E512.DeleteUserFaceTemplate(perno, fingerIndex);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        public override int GetDeviceAvailableFingerPrint()
        {
            // No Disconnect here, while GetDeviceAvailableFacePrint below does disconnect.
            return _eClocks_E512.GetDeviceAvailableFingerPrint();
        }

        public override int GetDeviceAvailableFacePrint()
        {
            try
            {
                return _eClocks_E512.GetDeviceAvailableFacePrint();
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }

        #endregion PERSON MANAGEMENT FUNCTIONS

        #region SCHEDULING FUNCTIONS

        /// <summary>
        /// Get daily scheduled
        /// </summary>
        /// <returns></returns>
        public List<EClock.DailySchedule> GetDailySchedule(int dayIndex)
        {
            try
            {
                // Each schedule read or write below closes the link after the inner call.
                return _eClocks_E512.GetDailySchedule(dayIndex);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }


        /// <summary>
        /// Registering a Daily Schedule
        /// </summary>
        /// <param name="dayIndex"></param>
        /// <returns></returns>
        public bool SetDailySchedule(int dayIndex, List<EClock.DailySchedule> dailySchedule)
        {
            try
            {
                return _eClocks_E512.SetDailySchedule(dayIndex, dailySchedule);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }


        /// <summary>
        /// Weekly schedule retrieval
        /// </summary>
        /// <param name="dayIndex"></param>
        /// <returns></returns>
        public EClock.WeeklySchedule? GetWeeklySchedule(int dayIndex)
        {
            try
            {
                // dayIndex goes to GetWeeklySchedule as given, and a null inner result is passed
                // back as null.
                return _eClocks_E512.GetWeeklySchedule(dayIndex);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }


        /// <summary>
        /// Weekly schedule registration
        /// </summary>
        /// <param name="weekIndex"></param>
        /// <returns></returns>
        public bool SetWeeklySchedule(int weekIndex, EClock.WeeklySchedule weeklySchedule)
        {
            try
            {
                return _eClocks_E512.SetWeeklySchedule(weekIndex, weeklySchedule);
            }
            finally
            {
                _eClocks_E512.Disconnect();
            }
        }


        #endregion

    }
}
