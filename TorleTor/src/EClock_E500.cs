/*
 * Exposes an E500 clock by forwarding nearly every call to a second EClocks_E500 object, even
 * though the class also derives from EClocks_E500. That inner object is built from the same
 * constructor arguments. Most device operations call the inner object inside try/finally and
 * disconnect it afterwards, so the link is closed whether the call returns or throws. Connect,
 * Disconnect, TestConnection, IsValidBrirariaZkSerialNumber, GetModel, NextRecord,
 * SetAllRecordsBuffer, the verify-mode and IO-type setters, SetUserInfo,
 * GetDeviceAvailableFingerPrint, OpenGate and Dispose do not disconnect. Properties read through
 * the inner object and fall back to fixed defaults when it is null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TorleTor
{
    /// <summary>
    /// Clock operating class
    /// </summary>
    public class EClock_E500 : EClocks_E500
    {
        /// <summary>
        /// Inner object that does the device work. It is a different instance from this object's
        /// own base part, so a flag or setting changed on one reaches the other only through a
        /// forwarding member of this class.
        /// </summary>
        private EClocks_E500 _eClocks_E500;

        /// <summary>
        /// Builds the base part and the inner object from the same connection, password and device
        /// name, then sets the inner object's DeviceName again explicitly.
        /// </summary>
        public EClock_E500(TCPIPConnection connection, int password) :
            base (connection, password, "EClock_E500")
        {
            _eClocks_E500 = new EClocks_E500(connection, password, "EClock_E500");
            _eClocks_E500.DeviceName = "EClock_E500";
        }

        /// <summary>
        /// Same as above, with the device id passed unchanged to both the base part and the inner
        /// object.
        /// </summary>
        public EClock_E500(TCPIPConnection connection, int password, int deviceId):
            base(connection, password, deviceId, "EClock_E500")
        {
            _eClocks_E500 = new EClocks_E500(connection, password, deviceId, "EClock_E500");
            _eClocks_E500.DeviceName = "EClock_E500";
        }

        /// <summary>
        /// The same bufferRecords list reference goes to both the base part and the inner object.
        /// </summary>
        public EClock_E500(TCPIPConnection connection, int password, int deviceId, List<FaceIdRecord> bufferRecords) :
            base(connection, password, deviceId, bufferRecords, "EClock_E500")
        {
            _eClocks_E500 = new EClocks_E500(connection, password, deviceId, bufferRecords, "EClock_E500");
            _eClocks_E500.DeviceName = "EClock_E500";
        }

        #region FIELD DEFS

        /// <summary>
        /// Returns true when the inner object is null, and a set is dropped in that case. The
        /// properties below follow this pattern with their own defaults: 0, false or an empty
        /// string.
        /// </summary>
        public bool PingCheck
        {
            get { return _eClocks_E500?.PingCheck ?? true; }
            set
            {
                if (_eClocks_E500 != null)
                    _eClocks_E500.PingCheck = value;
            }
        }

        public int BufferCount
        {
            get { return _eClocks_E500?.BufferCount ?? 0; }
        }

        /// <summary>
        /// Reports the inner object's link state, which most methods below close in their finally
        /// blocks.
        /// </summary>
        public bool Connected
        {
            get { return _eClocks_E500?.Connected ?? false; }
        }

        public string UserName
        {
            get { return _eClocks_E500?.UserName ?? string.Empty; }
            set
            {
                if (_eClocks_E500 != null)
                    _eClocks_E500.UserName = value;
            }
        }

        public int EnrolledTemplateIndex
        {
            get { return _eClocks_E500?.EnrolledTemplateIndex ?? 0; }
            set
            {
                if (_eClocks_E500 != null)
                    _eClocks_E500.EnrolledTemplateIndex = value;
            }
        }

        /// <summary>
        /// The ternary form behaves like the ?. form above: false when the inner object is null,
        /// and writes are ignored then.
        /// </summary>
        public bool DoCreateFaceZLog
        {
            get { return (_eClocks_E500 != null) ? _eClocks_E500.DoCreateFaceZLog : false; }
            set { if (_eClocks_E500 != null)  _eClocks_E500.DoCreateFaceZLog = value; }
        }

        public bool ForceDeleteReadRecord
        {
            get { return (_eClocks_E500 != null) ? _eClocks_E500.ForceDeleteReadRecord : false; }
            set { if (_eClocks_E500 != null)  _eClocks_E500.ForceDeleteReadRecord = value; }
        }

        #endregion


        /// <summary>
        /// Any exception from the inner call is swallowed and turned into false, so a thrown error
        /// and an inner false result look the same to the caller. No Disconnect follows.
        /// </summary>
        public bool OpenGate(int delay = 2)
        {
            try
            {
                return _eClocks_E500.OpenGate(delay);
            }
            catch (Exception)
            {
                // ignored
            }
            return false;
        }

        /// <summary>
        /// Acts on this object's inherited _operationCanceled and _connection fields rather than on
        /// the inner object, so the inner object's own cancel flag is not set by this call.
        /// </summary>
        public override void CancelOperation()
        {
            _operationCanceled = true;
            _connection.CancelOperation();
        }

        /// <summary>
        /// Disposes only the inner object; the base part is not disposed here, and no Disconnect is
        /// issued first.
        /// </summary>
        public void Dispose()
        {
            _eClocks_E500.Dispose();
        }


        public override StFaceType GetDeviceType()
        {
            return StFaceType.EClock_E500;
        }


        /// <summary>
        /// Opens the inner object's link; methods such as GetSerialNumber below close it again in
        /// their finally blocks.
        /// </summary>
        public override void Connect()
        {
            _eClocks_E500.Connect();
        }

        /// <summary>
        /// The inner call assigns serialNumber before the finally block runs, so the value reaches
        /// the caller and the link is then closed. If the inner call throws, Disconnect still runs
        /// and the exception propagates.
        /// </summary>
        public override bool GetSerialNumber(out string serialNumber)
        {
            try
            {
                return _eClocks_E500.GetSerialNumber(out serialNumber);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override string GetSerial()
        {
            try
            {
                return _eClocks_E500.GetSerial();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// A getter with a side effect: every read of this count disconnects the inner object,
        /// including reads from a loop or a debugger watch.
        /// </summary>
        public override int EnrolledFingerPrintCount
        {
            get
            {
                try
                {
                    return _eClocks_E500.EnrolledFingerPrintCount;
                }
                finally
                {
                    _eClocks_E500.Disconnect();
                }
            }
        }

        /// <summary>
        /// Same side effect as EnrolledFingerPrintCount: reading this property closes the link.
        /// </summary>
        public int GetDeviceRecordCount
        {
            get
            {
                try
                {
                    return _eClocks_E500.GetDeviceRecordCount;
                }
                finally
                {
                    _eClocks_E500.Disconnect();
                }
            }
        }


        public override bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            return _eClocks_E500.IsValidBrirariaZkSerialNumber(serialNumber);
        }

        public override void Disconnect()
        {
            _eClocks_E500.Disconnect();
        }

        /// <summary>
        /// The flags pass through unchanged, and hasCheckEmpty defaults to true here as well. The
        /// link is left in whatever state the inner call leaves it.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            return _eClocks_E500.TestConnection(connectModemConnection, disconnectModemConnection, hasCheckEmpty);
        }

        public override DateTime GetDateTime()
        {
            try
            {
                return _eClocks_E500.GetDateTime();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// Disconnect follows the write even when it throws, so a failed time set still closes the
        /// link.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            try
            {
                _eClocks_E500.SetDateTime(dateTime);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// Whether to make it able to start up in a stand-alone format
        /// </summary>
        /// <param name="enabled"> Use stand-alone operation 1 not available for stand-alone 0: </param>
        public override void ChangeDeviceAbility(bool enabled)
        {
            // The link is closed after the change, whichever value of enabled was sent.
            try
            {
                _eClocks_E500.ChangeDeviceAbility(enabled);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// Unlike GetFirmwareVersion below, no Disconnect follows this call.
        /// </summary>
        public override string GetModel()
        {
            return _eClocks_E500.GetModel();
        }

        public override string GetFirmwareVersion()
        {
            try
            {
                return _eClocks_E500.GetFirmwareVersion();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override bool IsEmpty()
        {
            try
            {
                return _eClocks_E500.IsEmpty();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// Read the log on the device.
        /// </summary>
        /// <returns> The read record </returns>
        public override Record GetRecord()
        {
            // Each read closes the link after the record is fetched. NextRecord below forwards
            // without disconnecting.
            try
            {
                return _eClocks_E500.GetRecord();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// Clear the records on the device reading buffer
        /// </summary>
        public override void NextRecord()
        {
            _eClocks_E500.NextRecord();
        }

        /// <summary>
        /// A general log read method.
        /// </summary>
        /// <param name="records">Read log records</param>
        public override void GetGeneralLogData(out List<FaceIdRecord> records)
        {
            try
            {
                // The inner call assigns records before the finally block disconnects. If it
                // throws, the exception propagates and the caller gets no list.
                _eClocks_E500.GetGeneralLogData(out records);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override bool DeleteDeviceRecords()
        {
            try
            {
                return _eClocks_E500.DeleteDeviceRecords();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override bool SetAllRecordsBuffer(List<FaceIdRecord> records)
        {
            // Passes the list only to the inner object, not to the base part, and does not
            // disconnect.
            return _eClocks_E500.SetAllRecordsBuffer(records);
        }

        /// <summary>
        /// The record is passed by ref, so a change or replacement made by the inner call reaches
        /// the caller's variable. The three setters below work the same way.
        /// </summary>
        public override void SetVerifyMode_E500(int verifyMode, ref FaceIdRecord record)
        {
            _eClocks_E500.SetVerifyMode_E500(verifyMode, ref record);
        }

        //Process Validation Mode
        public override void SetVerifyMode_E512(int verifyMode, ref FaceIdRecord record)
        {
            _eClocks_E500.SetVerifyMode_E512(verifyMode, ref record);
        }

        public override void SetIoType_E500(int ioType, ref FaceIdRecord record)
        {
            _eClocks_E500.SetIoType_E500(ioType, ref record);
        }

        public override void SetIoType_E512(int ioType, ref FaceIdRecord record)
        {
            _eClocks_E500.SetIoType_E512(ioType, ref record);
        }

        #region Person Management Functions


        /// <summary>
        /// All registered FaceIds are deleted from the FaceId device.
        /// The FaceId device user management database is initialized.
        /// </summary>
        /// <returns>Whether to perform the deletion process of all records</returns>
        public override bool DeleteAllUsers()
        {
            try
            {
                // The link is closed after the wipe whether it returned true, returned false or
                // threw.
                return _eClocks_E500.DeleteAllUsers();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// Delete the records.
        /// </summary>
        /// <param name="userId"> Record to be deleted No. </param>
        /// <returns> Whether the recording and deleting process was successful </returns>
        public override bool DeleteUser(long userId)
        {
            try
            {
                return _eClocks_E500.DeleteUser(userId);
            }
            finally
            {
                _eClocks_E500.Disconnect();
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
                // personNo and fingerNo are forwarded unchanged, with no range check on fingerNo
                // here, and the link is closed afterwards.
                return _eClocks_E500.EnrollFinger(personNo, fingerNo);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        // ReSharper disable once InconsistentNaming
        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            try
            {
                // Returns once the inner call returns, with the list in the out parameter, and
                // then disconnects. Nothing here waits for later work.
                return _eClocks_E500.GetOnlyUserListAsync(out stFaceUserInfoList);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            try
            {
                return _eClocks_E500.DeleteUserFingerTemplate(perno, fingerIndex);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override StFaceFingerUserInfo GetUserInfo(long userId)
        {
            try
            {
                // The finally block runs before the caller receives the returned user info, so the
                // link is already closed by then.
                return _eClocks_E500.GetUserInfo(userId);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override List<StFaceFingerUserInfo> GetUserList()
        {
            try
            {
                return _eClocks_E500.GetUserList();
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            try
            {
                return _eClocks_E500.GetUserListAsync(out stFaceUserInfoList);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        /// <summary>
        /// Stores the user information in the clock
        /// </summary>
        /// <param name="userInfo"> User information </param>
        /// <returns> Whether the registration was successful </returns>
        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            // No Disconnect follows this write, unlike the delete and enroll calls around it.
            return _eClocks_E500.SetUserInfo(userInfo);
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            try
            {
                // The second argument is named fingerIndex but is passed unchanged to the
                // face-template delete.
                return _eClocks_E500.DeleteUserFaceTemplate(perno, fingerIndex);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }

        public override int GetDeviceAvailableFingerPrint()
        {
            // Forwarded without Disconnect, while the face counterpart below does disconnect.
            return _eClocks_E500.GetDeviceAvailableFingerPrint();
        }

        public override int GetDeviceAvailableFacePrint()
        {
            try
            {
                return _eClocks_E500.GetDeviceAvailableFacePrint();
            }
            finally
            {
                _eClocks_E500.Disconnect();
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
                // The schedule reads and writes below all close the link after the inner call.
                return _eClocks_E500.GetDailySchedule(dayIndex);
            }
            finally
            {
                _eClocks_E500.Disconnect();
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
                return _eClocks_E500.SetDailySchedule(dayIndex, dailySchedule);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }


        /// <summary>
        /// Weekly scheduleing
        /// </summary>
        /// <param name="dayIndex"></param>
        /// <returns></returns>
        public EClock.WeeklySchedule? GetWeeklySchedule(int dayIndex)
        {
            try
            {
                // The argument is named dayIndex but goes to GetWeeklySchedule as it is, and a
                // null result from the inner call is returned as null.
                return _eClocks_E500.GetWeeklySchedule(dayIndex);
            }
            finally
            {
                _eClocks_E500.Disconnect();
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
                return _eClocks_E500.SetWeeklySchedule(weekIndex, weeklySchedule);
            }
            finally
            {
                _eClocks_E500.Disconnect();
            }
        }


        #endregion
    }
}
