/*
 * Drives a networked attendance terminal through the FKAttendDLL driver functions and exposes it
 * as a FaceFingerDevice. Connect stores the driver handle in _commHandleIndex, and later driver
 * calls pass that handle; many methods first call Connect when Connected is false. Attendance logs
 * are read in batches by GetGeneralLogData into _records, and IsEmpty, GetRecord and NextRecord
 * walk that cache with _currentRecordIndex, fetching again when it runs out and emptying the
 * device log after a fully read batch. GetUserList disables the device, reads every user ID with
 * its enrollment data, then enables it again. When IsVirdi is set, connection, clock and model
 * calls return early without touching the driver.
 */
using System;
using System.Linq;
using Common;
using TorleTor.Utilities;
using System.Diagnostics;
using System.Collections.Generic;
using ConsoleApplication1;
using System.Reflection;

namespace TorleTor
{
    public class StClockH : FaceFingerDevice
    {
        /// <summary>
        /// Cached batch of log records; null until the first IsEmpty call, then replaced each time
        /// the cached batch has been read through.
        /// </summary>
        private List<FaceIdRecord> _records;
        /// <summary>
        /// Index of the record GetRecord returns; NextRecord advances it and IsEmpty resets it to 0
        /// when a new batch is fetched.
        /// </summary>
        private int _currentRecordIndex;
        /// <summary>
        /// Driver handle from FK_ConnectNet; a positive value means the last Connect succeeded, and
        /// it is passed to every FK_ call that follows.
        /// </summary>
        private int _commHandleIndex;
        #region Finger Template Sizes

        public override MediaSupport? TemplateFilterType { get; set; }

        private const int FP_DATA_SIZE = 1680;
        private const int FACE_DATA_SIZE = 20080;
        private const int PWD_DATA_SIZE = 1 + 39;

        #endregion
        #region HySoon Property
        public bool IsVirdi { get; set; }
        public int DeviceId { get; set; }
        public string IpAddress { get; set; }
        public int NetPort { get; set; }
        public int NetPassword { get; set; }
        public int NetTimeout { get; set; }

        /// <summary>
        /// While no value or an empty value has been set, the getter stores and returns a fixed
        /// default; GetFirmwareVersion uses this only in Virdi mode.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_firmwareVersion))
                {
                    _firmwareVersion = "AC6000V20.53.01.013";
                }
                return _firmwareVersion;
            }
            set
            {
                _firmwareVersion = value;
            }
        }
        /// <summary>
        /// Convert log data read from the device to a FaceIdRecord object
        /// </summary>
        private FaceIdRecord ConvertToFaceIdRecord(long userId, VerifyModeHysoon verifyMode, DateTime ioDateTime)
        {
            // Only two flags come from the verify mode, so any mode other than VK_FP or VK_CARD
            // leaves both FingerPrint and Card false.
            return new FaceIdRecord
            {
                DateTime = ioDateTime,
                ID = userId,
                FingerPrint = verifyMode == VerifyModeHysoon.VK_FP,
                Card = verifyMode == VerifyModeHysoon.VK_CARD,

            };
        }
        #endregion
        /// <summary>
        /// Defaults for a network terminal: device 1 and password 0, with the address, port and
        /// timeout that the constructor it calls sets.
        /// </summary>
        public StClockH(TCPIPConnection connection) : this(connection, 1)
        {
            DeviceId = 1;
            // NetPassword is sent to FK_ConnectNet on each Connect; DeviceId is set to 1 here as
            // well as in the constructor called above.
            NetPassword = 0;
        }

        /// <summary>
        /// Shared buffer the driver fills with one user's enrollment data per read; GetUserList
        /// copies it with ToArray for each entry, so the next read does not change users already
        /// added.
        /// </summary>
        private byte[] mbytCurEnrollData = new byte[20080];
        /// <summary>
        /// The terminal at the connection's address, port 5005, timeout 5000 ms.
        /// </summary>
        public StClockH(TCPIPConnection connection, int deviceId)
        {
            DeviceId = deviceId;
            // Trimming keeps spaces around the configured address from reaching FK_ConnectNet.
            IpAddress = connection.IP.Trim();
            NetPort = 5005;
            NetTimeout = 5000;
            SetConnection(connection);
        }
        public override StFaceType GetDeviceType()
        {
            return StFaceType.StFaceH;
        }
        public override int EnrolledFingerPrintCount { get; set; }
        public override List<StFaceFingerUserInfo> GetUserList()
        {
            if (!Connected)
                Connect();
            var userList = new List<StFaceFingerUserInfo>();

            uint UID = 0;
            int BackupNumber = 0;
            int Pri = 0;
            int EnableFlag = 0;
            int Pwd = 0;

            // The device stays disabled while its user table is read; both returns below call
            // ChangeDeviceAbility(true) before leaving.
            ChangeDeviceAbility(false);
            // FK_ReadAllUserID prepares the user enumeration; any result other than 1 returns an
            // empty list.
            int iRet = FKAttendDLL.FK_ReadAllUserID(_commHandleIndex);
            if (iRet != 1)
            {
                ChangeDeviceAbility(true);
                return userList;
            }
            // Terminals that report string-ID support are enumerated with the _StringID calls; the
            // others return IDs as unsigned integers.
            if (FKAttendDLL.FK_GetIsSupportStringID(_commHandleIndex) == 1)
            {
                while (true)
                {
                    // A fresh 16-space string serves as the buffer the driver fills by ref; Trim
                    // below removes leftover padding.
                    var strUID = new string(' ', 16);
                    iRet = FKAttendDLL.FK_GetAllUserID_StringID(_commHandleIndex, ref strUID, ref BackupNumber, ref Pri, ref EnableFlag);
                    // -7 is handled as the end of the enumeration; any other code other than 1
                    // also stops the loop, so the list keeps the users read so far.
                    if (iRet != 1)
                    {
                        if (iRet == -7)
                        {
                            iRet = 1;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                    strUID = strUID.Trim();

                    // Each ID and backup pair the enumeration returns is read separately, and Pri
                    // and Pwd are overwritten by this read before the entry is built.
                    iRet = FKAttendDLL.FK_GetEnrollData_StringID(_commHandleIndex, strUID, BackupNumber, ref Pri, mbytCurEnrollData, ref Pwd);
                    // A backup that can't be read is left out, not filled from the one before.
                    if (iRet != 1)
                        continue;

                    long userId;
                    // A string ID that is not numeric leaves the user's Id as 0, as in the records.
                    long.TryParse(strUID, out userId);
                    userList.Add(new StFaceFingerUserInfo
                    {
                        Id = userId, FaceDataBytes = mbytCurEnrollData.ToArray(), Privilege = Pri, Password = Pwd.ToString()
                    });
                }
            }
            else
            {
                while (true)
                {
                    // Same loop as above for numeric IDs, which go straight into Id without
                    // parsing.
                    iRet = FKAttendDLL.FK_GetAllUserID(_commHandleIndex, ref UID, ref BackupNumber, ref Pri, ref EnableFlag);
                    if (iRet != 1)
                    {
                        if (iRet == -7)
                        {
                            iRet = 1;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }   
                    // A failed enrollment read skips this ID and backup pair and moves on to the
                    // next one.
                    iRet = FKAttendDLL.FK_GetEnrollData(_commHandleIndex, UID, BackupNumber, ref Pri, mbytCurEnrollData, ref Pwd);
                    if (iRet != 1)
                        continue;

                    var userInfo = new StFaceFingerUserInfo
                    {
                        Id = UID, FaceDataBytes = mbytCurEnrollData.ToArray(), Privilege = Pri, Password = Pwd.ToString()

                    };
                    userList.Add(userInfo);
                }
            }
            ChangeDeviceAbility(true);
            return userList;
        }

        public override bool IsEmpty()
        {
            if (!Connected)
                Connect();

            // A new batch is fetched only once the cached records are used up. If the previous
            // batch had records and the new fetch succeeds with none, the device log is emptied;
            // so clearing happens only after every record was read and a further read found
            // nothing new.
            if (_records == null || _currentRecordIndex >= _records.Count)
            {

                // For example, with 12 cached records and index 12 this is true, so a fetch
                // returning 0 records empties the log, while a fetch returning 5 just replaces the
                // cache.
                var deleteRecordsFromDevice = _records!= null && _records.Count>0;
                _currentRecordIndex = 0;
                // When GetGeneralLogData returns false, _records still holds the partial list it
                // produced and the device log is not emptied.
                if (GetGeneralLogData(out _records) && _records.Count == 0 && deleteRecordsFromDevice)
                {
                    DeleteAllRecords();
                }
            }
            // _records is not null here, because GetGeneralLogData assigns its out list before any
            // return.
            return _records.Count == 0;
        }
        /// <summary>
        /// Because IsEmpty may fetch a new batch, this can talk to the device; it throws
        /// HardwareIsEmptyException when no record is left.
        /// </summary>
        public override Record GetRecord()
        {
            if (IsEmpty())
            {
                throw new HardwareIsEmptyException();
            }
            return _records[_currentRecordIndex];
        }
        /// <summary>
        /// No bounds check here; the next IsEmpty call sees the index past the end and fetches
        /// again.
        /// </summary>
        public override void NextRecord()
        {
            _currentRecordIndex++;
        }
        /// <summary>
        /// In Virdi mode the call is ignored. The driver result is not checked, so only exceptions
        /// reach the catch, which drops the connection and throws InvalidRecordException.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            try
            {
                if (IsVirdi)
                    return;
                if (!Connected)
                    Connect();
                FKAttendDLL.FK_SetDeviceTime(_commHandleIndex, dateTime);
            }
            catch (Exception ex)
            {
                Connected = false;
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                Disconnect();
                throw new InvalidRecordException("Can't get device DateTime");
            }
        }
        /// <summary>
        /// In Virdi mode the local clock is returned. A driver result other than 1 throws, and that
        /// exception also passes through the catch, which marks the device disconnected and
        /// rethrows it.
        /// </summary>
        public override DateTime GetDateTime()
        {
            try
            {
                var dateTime = DateTime.Now;
                if (IsVirdi)
                    return (dateTime);
                if (!Connected)
                    Connect();
                if (FKAttendDLL.FK_GetDeviceTime(_commHandleIndex, ref dateTime) == 1)
                    return (dateTime);
                else throw new InvalidRecordException("Can't get device DateTime");
            }
            catch (Exception ex)
            {
                Connected = false;
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                Disconnect();
                throw;
            }
        }
        /// <summary>
        /// Returns true when the whole log was read. On a driver error the list holds whatever was
        /// read so far and false is returned; on any exception the connection is also dropped.
        /// </summary>
        public bool GetGeneralLogData(out List<FaceIdRecord> data)
        {
            // Assigned before the try so the out list exists on every return path, including the
            // exception path.
            data = new List<FaceIdRecord>();
            try
            {
                if (!Connected)
                    Connect();

                uint UID = 0;
                int iVerifyMode = 0;
                int iInOutMode = 0;
                DateTime time = DateTime.MinValue;
                int iRet = 0;
                int iPass = 1;
                // A failed load returns false with the empty list.
                iRet = FKAttendDLL.FK_LoadGeneralLogData(_commHandleIndex, iPass);
                if (iRet != 1)
                {
                    return false;
                }
                if (FKAttendDLL.FK_GetLogDataIsSupportStringID(_commHandleIndex) == 1)
                {
                    while (true)
                    {
                        // Fresh 16-space buffer for the driver to fill by ref for each record.
                        string strUID = new string(' ', 16);

                        iRet = FKAttendDLL.FK_GetGeneralLogData_StringID(_commHandleIndex, ref strUID, ref iVerifyMode, ref iInOutMode, ref time);

                        if (iRet != 1)
                        {
                            // -7 marks the end of the log and sets iRet to 1 so the method returns
                            // true; any other code keeps iRet and makes the method return false.
                            if (iRet != -7)
                            {
                                break;
                            }
                            else
                            {
                                iRet = 1;
                                break;
                            }
                        }
                        strUID = strUID.Trim();

                        long userId;
                        // A string ID that is not numeric gives userId 0.
                        long.TryParse(strUID, out userId);
                        // String-ID records are added without the IOType and
                        // UpdateRecTypesAndRawData step that numeric records get below.
                        data.Add(ConvertToFaceIdRecord(userId, (VerifyModeHysoon)iVerifyMode, time));
                    }


                }
                else
                {
                    while (true)
                    {
                        iRet = FKAttendDLL.FK_GetGeneralLogData(_commHandleIndex, ref UID, ref iVerifyMode, ref iInOutMode, ref time);
                        if (iRet != 1)
                        {
                            if (iRet != -7)
                            {
                                break;
                            }

                            else
                            {
                                iRet = 1;
                                break;
                            }
                        }
                        var rec = ConvertToFaceIdRecord(UID, (VerifyModeHysoon)iVerifyMode, time);
                        // Numeric records get IOType.None and then UpdateRecTypesAndRawData(false)
                        // before they are added.
                        rec.IOType = IOType.None;
                        rec.UpdateRecTypesAndRawData(false);
                        
                        data.Add(rec);
                    }
                }
                // For example, 3 records followed by -7 return true with 3 records; 3 records
                // followed by another error code return false with the same 3.
                return iRet == 1;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown; Disconnect clears Connected and the
                // method returns false with whatever was read.
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                Disconnect();
            }
            return false;
        }
        /// <summary>
        /// Returns whether FK_EmptyGeneralLogData reported 1; it does not connect itself, and
        /// IsEmpty ignores the result.
        /// </summary>
        private bool DeleteAllRecords()
        {
            if (FKAttendDLL.FK_EmptyGeneralLogData(_commHandleIndex) != 1)
            {
                return false;
            }
            return true;
        }

        public override void Connect()
        {
            try
            {
                if (IsVirdi)
                    return;
                // Each instance keeps its own handle. A positive handle means success; otherwise
                // the value is an error code converted to a message.
                _commHandleIndex = FKAttendDLL.FK_ConnectNet(DeviceId, IpAddress, Convert.ToInt32(NetPort), NetTimeout, 0, NetPassword, 1261);
                if (_commHandleIndex > 0)
                {
                    Connected = true;
                }
                else
                {
                    // The handle is 0 or negative here, and ReturnResultPrint turns that code into
                    // the exception message.
                    int check = (_commHandleIndex);
                    Connected = false;
                    throw new HardwareException(FKAttendDLL.ReturnResultPrint(check));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the HardwareException above, marks the device
                // disconnected, releases the handle and is rethrown to the caller.
                Connected = false;
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Errors from FK_DisConnect are swallowed so this can run inside catch blocks without
        /// replacing their exception; Connected is cleared even in Virdi mode.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                if (IsVirdi) return;
                FKAttendDLL.FK_DisConnect(_commHandleIndex);
            }
            catch (Exception)
            {
            }
            Connected = false;
        }

        /// <summary>
        /// Enable maps to byte 1 or 0. Only a driver result of 0 counts as failure, and the message
        /// says disable in both directions.
        /// </summary>
        public override void ChangeDeviceAbility(bool Enable)
        {
            try
            {
                if (!Connected)
                    Connect();
                if (FKAttendDLL.FK_EnableDevice(_commHandleIndex, (byte)(Enable ? 1 : 0)) == 0)
                    throw new HardwareException("Can not disable device");
            }
            catch (Exception)
            {
                Connected = false;
                Disconnect();
                throw;
            }

        }

        /// <summary>
        /// The model name is fixed and depends only on IsVirdi; the device is not queried.
        /// </summary>
        public override string GetModel()
        {
            if (IsVirdi) return "Virdi";
            return "Hysoon110";
        }

        /// <summary>
        /// Outside Virdi mode a fixed string is returned and the FirmwareVersion property is not
        /// read.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            if (IsVirdi) return FirmwareVersion;
            return "FC0600HS0";
        }
        /// <summary>
        /// The result is whatever FK_GetProductData leaves in the ref string, which starts empty.
        /// This does not connect; its callers do that first.
        /// </summary>
        private string GetDeviceInfo(HysoonInfoParameters parameterIndex)
        {
            string result = string.Empty;
            FKAttendDLL.FK_GetProductData(_commHandleIndex, (int)parameterIndex, ref result);
            return result;
        }

        private string _firmwareVersion;
        /// <summary>
        /// Keeps only the numeric characters of the product serial and returns true whatever the
        /// driver reported.
        /// </summary>
        public override bool GetSerialNumber(out string serialNumber)
        {
            if (!Connected) Connect();
            serialNumber = GetDeviceInfo(HysoonInfoParameters.Serialnumber);
            serialNumber = Helper.GetNumericChars(serialNumber).ToString();
            return true;
        }

        /// <summary>
        /// Returns the serial as the driver gives it, without filtering; in Virdi mode it is empty
        /// and the driver is not called.
        /// </summary>
        public override string GetSerial()
        {
            if (IsVirdi)
                return string.Empty;
            if (!Connected) Connect();
            return GetDeviceInfo(HysoonInfoParameters.Serialnumber);
        }

        #region Not supported by this device

        /// <summary>
        /// Every member in this region throws NotImplementedException, so callers must not use
        /// these on this device.
        /// </summary>
        public override bool BeginBatchUpdate()
        {
            throw new NotImplementedException();
        }

        public override bool CancelBatchUpdate()
        {
            throw new NotImplementedException();
        }

        public override bool DeleteAllUsers()
        {
            throw new NotImplementedException();
        }

        public override bool DeleteUser(long userId)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteUserPalmTemplate(long perno, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public override bool EndBatchUpdate()
        {
            throw new NotImplementedException();
        }

        public override bool EnrollFinger(int personNo, int fingerNo)
        {
            throw new NotImplementedException();
        }

        public override bool EnrollFinger(long personNo, int fingerNo)
        {
            throw new NotImplementedException();
        }

        public override int GetDeviceCapacity()
        {
            throw new NotImplementedException();
        }

        public override void GetImageFromDevice(string personId, string path)
        {
            throw new NotImplementedException();
        }

        public override bool GetIsItOldOrNot()
        {
            throw new NotImplementedException();
        }

        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            throw new NotImplementedException();
        }

        public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex)
        {
            throw new NotImplementedException();
        }

        public override int GetUserGroupIndex(long userId)
        {
            throw new NotImplementedException();
        }

        public override StFaceFingerUserInfo GetUserInfo(long userId)
        {
            throw new NotImplementedException();
        }

        public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            throw new NotImplementedException();
        }

        public override bool RefreshData()
        {
            throw new NotImplementedException();
        }

        public override void SendImageToDevice(string personId, string path)
        {
            throw new NotImplementedException();
        }

        public override bool SetUserGroupIndex(long userId, int userGroup)
        {
            throw new NotImplementedException();
        }

        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            throw new NotImplementedException();
        }

        public override bool UpdateFirmware(string filePath)
        {
            throw new NotImplementedException();
        }

        public override bool VerifyFinger(int personNo, int fingerNo)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

}
