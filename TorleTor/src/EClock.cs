/*
 * Drives attendance terminals through the FP_CLOCKLib clock object over TCP, choosing between two
 * command sets by whether DeviceName contains "_E500" or "_E512". Most public members connect on
 * demand: Connect probes the IP and port, passes them with the password to the clock object, then
 * opens its port for DeviceId. Log rows are read a batch at a time by IsEmpty, walked with
 * GetRecord and NextRecord, and deduplicated against "ID_date time" keys in _allDeviceRecords.
 * DeleteDeviceRecords writes those keys to an optional log file before emptying the device log.
 * User data moves per backup number: 0-9 fingers, 10 password, 11 card, 20 to 23 and 50 face.
 */
using System;
using System.Collections.Generic;
using TorleTor.Utilities;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Globalization;
using FP_CLOCKLib;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Text;

using VariantWrapper = System.Runtime.InteropServices.VariantWrapper;

namespace TorleTor
{
    /// <summary>
    /// One instance holds one device's state: the clock object, the current log batch with its
    /// cursor, and the dedup keys. No member takes a lock except the alive probe and
    /// FormatDateTime, so concurrent callers share _records, _currentRecordIndex and
    /// _allDeviceRecords unguarded.
    /// </summary>
    public abstract class EClock : FaceFingerDevice, IDisposable
    {
        /// <summary>
        /// Byte size of the unmanaged buffer used for face photo reads and writes. Photo bytes
        /// copied into it must not exceed this length, and a photo read reports its real size
        /// separately.
        /// </summary>
        private const int FaceDataUnmanagedLengthSize = 400800;
        /// <summary>
        /// Byte length of a face template read as 472 ints (472 × 4 = 1888). The same length sizes
        /// the empty placeholder buffers sent with card and password writes.
        /// </summary>
        private const int FaceDataLengthSize = 1888;
        /// <summary>
        /// Passed by DeleteUser on E512 devices as the backup number that removes a user's
        /// enrollment.
        /// </summary>
        private const int AllTempalteData = 12; //Specific backupNumber in FP_CLOCKLib
        private const int AllFingerPrintData = 13; //Specific backupNumber in FP_CLOCKLib
        /// <summary>
        /// Backup number of the face photo slot. GetFingerPrintEmptyIndex also returns it when no
        /// finger slot is free, or when fingerNo is 111.
        /// </summary>
        private const int FaceData = 50;
        /// <summary>
        /// First of the four face template slots, 20 to 23, that the writers and
        /// DeleteUserFaceTemplate_E512 fill or clear one by one.
        /// </summary>
        private const int FaceData_E512 = 20;
        /// <summary>
        /// Static, so it is shared by every EClock in the process. The first E512 GetDateTime sets
        /// it, and later E512 time reads on any instance skip the disable step.
        /// </summary>
        private static bool _deviceAbility = false;
        /// <summary>
        /// Backup number of the password slot. It is static and writable, so a change affects every
        /// instance.
        /// </summary>
        private static byte PasswordBackup = 10;
        /// <summary>
        /// Backup number of the card slot. On reads the card value comes back through the privilege
        /// out parameter, not the data buffer.
        /// </summary>
        private static byte CardData = 11;

        /// <summary>
        /// Backing field for Clock. It stays null until the first Clock access creates the COM
        /// object.
        /// </summary>
        private FP_CLOCKClass _clock;

        /// <summary>
        /// Serializes the TCP reachability probes that Connect makes through
        /// CheckDeviceOnlineStatus.
        /// </summary>
        private object _deviceAlivingCheckLock = new object();

        /// <summary>
        /// Finger slot numbers 0 to 9. Array.Exists against this array decides whether a backup
        /// number is a finger.
        /// </summary>
        private readonly byte[] FingersBackups = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

        /// <summary>
        /// Keys "ID_yyyy/MM/dd HH:mm:ss" of every log row already handed out. The readers skip rows
        /// whose key is present, and DeleteDeviceRecords turns the keys into log file rows and then
        /// clears the list. The constructor can seed it, so rows delivered in an earlier session
        /// are not returned again.
        /// </summary>
        private List<string> _allDeviceRecords = new List<string>();

        /// <summary>
        /// Sent as the user name with AddUser during EnrollFinger.
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Creates the COM object on first get and reuses it afterwards. The setter lets a caller
        /// replace or clear it; a null value makes the next get create a fresh one.
        /// </summary>
        private FP_CLOCKClass Clock
        {
            get
            {
                if (_clock == null)
                {
                    _clock = new FP_CLOCKClass();
                }
                return _clock;
            }
            set
            {
                _clock = value;
            }
        }

        public int EnrolledTemplateIndex { get; set; }

        public int DeviceId { get; private set; }

        public int Password { get; set; }

        public bool PingCheck { get; set; } = true;

        public string DeviceName { get; set; } = string.Empty;

        /// <summary>
        /// Number of dedup keys held, which is the count of rows read since the last successful
        /// DeleteDeviceRecords plus any seeded keys.
        /// </summary>
        public int BufferCount { get { return _allDeviceRecords.Count; } }

        public int DeviceRecordReadCount { get; set; }

        /// <summary>
        /// When true, IsEmpty empties the device log once a refill finds no new rows after a batch
        /// that had rows.
        /// </summary>
        public bool ForceDeleteReadRecord { get; set; }

        /// <summary>
        /// Gates SaveFaceZLog. While false, DeleteDeviceRecords still builds the rows, but nothing
        /// is written to disk.
        /// </summary>
        public bool DoCreateFaceZLog { get; set; }

        /// <summary>
        /// Connects if needed, then asks GetDeviceStatus for status code 3. The count starts at -1
        /// and is returned as whatever the call leaves in it. Assigning the property throws.
        /// </summary>
        public override int EnrolledFingerPrintCount
        {
            get
            {
                if (!Connected)
                {
                    Connect();
                }

                // Starts at -1 so the value can be told apart from a real count if the library
                // does not write it.
                int count = -1;
                Clock.GetDeviceStatus(DeviceId, 3, ref count);
                return count;
            }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// این متغیر تعداد رکوردهایی در دستگاه را محاسبه می کند که آماده خوانده هستند
        /// </summary>
        public int GetDeviceRecordCount
        {
            // Reads status code 6. Unlike EnrolledFingerPrintCount it does not connect first, so
            // it depends on an earlier Connect.
            get
            {
                int count = -1;
                Clock.GetDeviceStatus(DeviceId, 6, ref count);
                return count;
            }
        }

        /// <summary>
        /// Current batch of log rows. IsEmpty replaces it with a new list when the cursor passes
        /// its end.
        /// </summary>
        private List<FaceIdRecord> _records;
        /// <summary>
        /// Cursor into _records. NextRecord advances it, and IsEmpty resets it to 0 on refill.
        /// </summary>
        private int _currentRecordIndex;
        /// <summary>
        /// IP saved by Connect. SaveFaceZLog builds the log file name from it, so logging before
        /// the first Connect fails inside that method's catch.
        /// </summary>
        private string _IpAddress;
        #region Constructor

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="password"></param>
        public EClock(TCPIPConnection connection, int password) : this(connection, password, 1)
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="connection">من نوع تی سی پی آی پی: اطلاعات و اتصلات به دستگاه</param>
        /// <param name="passowrd">رمز دستگاه</param>
        /// <param name="deviceId">ای دی دستگاه</param>
        public EClock(TCPIPConnection connection, int passowrd, int deviceId) : this(connection, passowrd, deviceId, null)
        {

        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="passowrd"></param>
        /// <param name="deviceId"></param>
        /// <param name="bufferRecords">رکوردها</param>
        public EClock(TCPIPConnection connection, int passowrd, int deviceId, List<FaceIdRecord> bufferRecords)
        {
            // Log file writing starts off; callers turn it on through DoCreateFaceZLog.
            DoCreateFaceZLog = false;
            // Connect reads _connection directly and casts it to TCPIPConnection, so it must be
            // set here before any device call.
            _connection = connection;
            SetConnection(connection);
            DeviceId = deviceId;
            Password = passowrd;
            // Seeding the keys from earlier records means the first log read returns only rows
            // whose ID and time are not in this list.
            if (bufferRecords != null)
            {
                SetAllRecordsBuffer(bufferRecords);
            }
        }
        #endregion

        #region events

        // Declaration
        public delegate void SetProgressbar(int count);
        /// <summary>
        /// Raised by GetAllUserInfo on the E500 path with the number of distinct users found so
        /// far.
        /// </summary>
        public event SetProgressbar SetProgressbarCountEventHandler;

        // Declaration
        public delegate void SetProgressbarIncrease();
        /// <summary>
        /// Raised once per user and backup pair that GetAllUserInfo enumerates on the E500 path.
        /// </summary>
        public event SetProgressbarIncrease SetProgressbarIncreaseEventHandler;

        public delegate void SetProgressbarEnd();
        public event SetProgressbarEnd SetProgressbarEndEventHandler;

        #endregion

        #region Set_Begin

        /// <summary>
        /// Set Device Auto DateTime
        /// </summary>
        /// <param name="formatedText">یک متن کمکی</param>
        /// <returns></returns>
        public bool SetAutoDateTime(string formatedText)
        {
            // Delegates to Helper.SetAutoDateTime; no device call is made here.
            return Helper.SetAutoDateTime(formatedText);

        }

        #endregion

        #region Check_Begin

        /// <summary>
        /// چک دسترسی
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns>بولینی</returns>
        public virtual bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            // When Helper.SkipSerial is set, every serial passes without being parsed.
            if (Helper.SkipSerial) return true;

            // Only the digits are kept, so separators and letters in the device serial do not
            // affect the match.
            serialNumber = Helper.GetNumericChars(serialNumber).ToString();
            // A serial with no digits makes Convert.ToInt64 throw a FormatException here, before
            // any range is checked.
            var serialNumberLong = Convert.ToInt64(serialNumber);
            // Each clause is a hard-coded range, and a match returns true without reading the
            // embedded resource. Some clauses use strict bounds and others inclusive ones, exactly
            // as written.
            if (serialNumberLong < 6070066071400020 && serialNumberLong > 6070066071400001
                || serialNumberLong < 6070066071400220 && serialNumberLong > 6070066071400121
                || (serialNumberLong >= 6647162400051 && serialNumberLong <= 6647162400550)
                || (serialNumberLong >= 6647171000000 && serialNumberLong <= 6647171000350)
                || (serialNumberLong >= 6070066071400121 && serialNumberLong <= 6070066071400220)
                || (serialNumberLong >= 6110066103000000 && serialNumberLong <= 6110066103000300)
                || (serialNumberLong >= 7020067021400000 && serialNumberLong <= 7020067021400300)
                || (serialNumberLong >= 7020067020200001 && serialNumberLong <= 7020067020200003)
                || (serialNumberLong >= 3990172660001 && serialNumberLong <= 3990172660400)
                || (serialNumberLong >= 9173160001 && serialNumberLong <= 9173160510)
                || (serialNumberLong >= 174260001 && serialNumberLong <= 174260510)
                || (serialNumberLong >= 3574180300551 && serialNumberLong <= 3574180300575)
                || (serialNumberLong >= 3574180300776 && serialNumberLong <= 3574180300802)
                || (serialNumberLong >= 3574180300804 && serialNumberLong <= 3574180300808)
                || (serialNumberLong >= 3574180300818 && serialNumberLong <= 3574180300823)
                || (serialNumberLong >= 3574180300851 && serialNumberLong <= 3574180300864)
                || (serialNumberLong >= 3574180300866 && serialNumberLong <= 3574180300891)
                || (serialNumberLong >= 3574180300914 && serialNumberLong <= 3574180301000)
                || (serialNumberLong >= 182260001 && serialNumberLong <= 182260510)
                || (serialNumberLong >= 9182260001 && serialNumberLong <= 9182260510)
                || (serialNumberLong >= 183760449 && serialNumberLong <= 183760948)
                || (serialNumberLong >= 6647161400127 && serialNumberLong <= 6647161400276)
                || (serialNumberLong >= 6647153200003 && serialNumberLong <= 6647153200202)
                || (serialNumberLong >= 6647151500001 && serialNumberLong <= 6647151500100)
                || (serialNumberLong >= 66471000001 && serialNumberLong <= 66471000300)
                || (serialNumberLong >= 3574184101496 && serialNumberLong <= 3574184101560)
                || (serialNumberLong >= 9192460012 && serialNumberLong <= 9192460612)
                || (serialNumberLong >= 193860001 && serialNumberLong <= 193860310)
                || (serialNumberLong >= 6181560001 && serialNumberLong <= 6181560100)
                || serialNumberLong >= 9192460013 && serialNumberLong <= 9192460612)
                return true;

            // Falls back to an embedded list. If the resource is missing, stream is null and the
            // method returns false.
            var assembly = Assembly.GetExecutingAssembly();
            string resourceName = "TorleTor.NotBrirariaZkAuthorizedSerialNumbers.txt";

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null) using (StreamReader reader = new StreamReader(stream))
                    {
                        string result = reader.ReadToEnd();
                        try
                        {
                            // If decryption throws, the error is swallowed and the raw resource
                            // text is scanned instead.
                            result = Helper.Decrypt(result, null, true);
                        }
                        catch
                        {
                        }
                        // Splitting on both '\r' and '\n' with empty entries removed gives one
                        // entry per line for either line ending.
                        foreach (var item in result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            // A line without '-' is one serial, compared as a digit string after
                            // stripping non-digits from both sides.
                            if (!item.Contains("-"))
                            {
                                if (Helper.GetNumericChars(item).ToString().Equals(serialNumber))
                                {
                                    return true;
                                }
                            }
                            // A line with '-' is an inclusive range. For example, "100-200"
                            // accepts the serial 150 and also 100 and 200 themselves.
                            if (item.Contains("-"))
                            {
                                // Parsed again for each range line. The digit-only string always
                                // parses unless it overflows a long.
                                long serial = long.Parse(serialNumber);

                                // Both bounds are trimmed and reduced to digits before comparison.
                                // A line with several '-' uses only its first two parts.
                                if (Helper.GetNumericChars(item.Split('-')[0].Trim()) <= serial
                                && Helper.GetNumericChars(item.Split('-')[1].Trim()) >= serial)
                                {
                                    return true;
                                }
                            }
                        }
                    }
            }

            // Reached when no hard-coded range and no resource line matched, or when the resource
            // is absent.
            return false;
        }

        #endregion

        #region Implementations

        /// <summary>
        /// اتصال به دستگاه ZK
        /// </summary>
        public override void Connect()
        {
            // Returns at once when already connected, so repeated calls do not reopen the port.
            if (Connected)
            {
                return;
            }

            try
            {
                // The TCP probe waits up to 2 seconds. On failure the thread sleeps another 2
                // seconds before throwing, so a failed Connect takes about 4 seconds.
                if (!CheckDeviceOnlineStatus())
                {
                    Thread.Sleep(2000);
                    throw new HardwareException("Connect()-> Can't connect to device");
                }
                // Only TCPIPConnection is handled. Its IP is kept for the log file name, and the
                // IP, port and password are handed to the clock object before the port is opened.
                if (_connection is TCPIPConnection tcpipConnection)
                {
                    var ipAddress = tcpipConnection.IP;
                    _IpAddress = ipAddress;
                    var port = tcpipConnection.Port;
                    Clock.SetIPAddress(ref ipAddress, port, Password);
                }
                else
                {
                    throw new Exception("Connection Type is Not TCPIPConnection!");
                }
                // If OpenCommPort returns false, no exception is raised and Connected stays false.
                // Every later member that checks Connected will then try to connect again.
                if (Clock.OpenCommPort(DeviceId))
                {
                    Connected = true;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the probe failure above, is logged and rethrown with
                // Connected forced to false.
                Logger.Log(TraceEventType.Error, "\nError in Method :" + MethodBase.GetCurrentMethod().Name
                    + "\nMessage: " + ex.Message.ToString());
                Connected = false;
                throw ex;
            }
        }
        /// <summary>
        /// قطع اتصال از دستگاه
        /// </summary>
        public override void Disconnect()
        {
            // Does nothing when not connected, so calling it twice is harmless.
            if (!Connected)
            {
                return;
            }

            try
            {
                // Connected is cleared only after CloseCommPort returns normally.
                Clock.CloseCommPort();
                Connected = false;
            }
            catch (Exception ex)
            {
                // A CloseCommPort exception is only logged, and Connected stays true in that case.
                Logger.Log(TraceEventType.Error, "\nError In Method: " + MethodBase.GetCurrentMethod().Name
                    + "\nMesage: " + ex.ToString());
            }
        }

        /// <summary>
        /// تست صحت اتصال
        /// </summary>
        /// <returns>بولینی</returns>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            // The three flags are not used. Any existing session is closed and reopened, so the
            // result reflects a fresh Connect, which throws instead of returning false when the
            // probe fails.
            if (Connected)
            {
                Disconnect();
            }
            Connect();
            return Connected;
        }

        /// <summary>
        /// On failure this logs and returns whatever GetSerialNumber left in the string, starting
        /// from empty. GetSerialNumber(out) throws instead and strips non-digits.
        /// </summary>
        public override string GetSerial()
        {
            if (!Connected) Connect();
            string serial = string.Empty;
            if (!this.Clock.GetSerialNumber(this.DeviceId, ref serial))
            {
                Logger.Log(TraceEventType.Error, "\nError in Method:" + MethodBase.GetCurrentMethod().Name);
            }
            return serial;
        }
        /// <summary>
        /// On E512 devices the unit is disabled around the time read. The finally block re-enables
        /// it on every call, while the disable happens only the first time per process because of
        /// the static flag.
        /// </summary>
        public override DateTime GetDateTime()
        {
            if (!Connected) Connect();
            int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
            try
            {
                // Checked and set on the shared static _deviceAbility, so other instances skip
                // this step after the first E512 call.
                if (!_deviceAbility && DeviceName.Equals("EClock_E512"))
                {
                    ChangeDeviceAbility(false);
                    _deviceAbility = true;
                }
                this.Clock.GetDeviceTime(DeviceId, ref year, ref month, ref day,
                    ref hour, ref minute, ref second);

                // A zero year or month means the read did not produce a date, so an
                // InvalidRecordException is raised instead of building one.
                if (year == 0 || month == 0)
                {
                    throw new InvalidRecordException("Can't get device DateTime");
                }

                // Seconds are dropped: a device time of 08:05:59 comes back as 08:05:00.
                return new DateTime(year, month, day, hour, minute, 0);
            }
            finally
            {
                // Runs even when the read threw. ChangeDeviceAbility swallows its own errors, so
                // this cannot replace the original exception.
                if (DeviceName.Equals("EClock_E512"))
                {
                    ChangeDeviceAbility(true);
                }
            }
        }
        /// <summary>
        /// Connects if needed. Exceptions from the clock call are logged and not rethrown, so
        /// callers get no failure signal.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            if (!Connected) Connect();

            try
            {
                // The returned flag is kept in a local and not checked further.
                bool result = Clock.SetDeviceTime(DeviceId);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "\nError in " + MethodBase.GetCurrentMethod().Name +
                    "\nMessage: " + ex.Message.ToString());
            }


        }

        /// <summary>
        /// Never throws: connect failures and a false EnableDevice are both caught and logged. This
        /// lets callers invoke it from finally blocks.
        /// </summary>
        public override void ChangeDeviceAbility(bool enabled)
        {
            try
            {
                if (!Connected) Connect();
                // The library takes 1 to enable and 0 to disable.
                bool result = Clock.EnableDevice(DeviceId, enabled ? 1 : 0);
                if (!result)
                {
                    throw new HardwareException(string.Format("device can't be {0}", enabled ? "enabled" : "disabled"));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "\nError in " + System.Reflection.MethodBase.GetCurrentMethod().Name +
                    "\nMessage: " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Returns the configured DeviceName without asking the device.
        /// </summary>
        public override string GetModel()
        {
            return DeviceName;
        }
        /// <summary>
        /// Any name without "_E512", including one with neither marker, is reported as E500.
        /// </summary>
        public override StFaceType GetDeviceType()
        {
            return DeviceName.Contains("_E512") ? StFaceType.EClock_E512 : StFaceType.EClock_E500;
        }
        /// <summary>
        /// Returns an empty string when the product code cannot be read. The failure is logged, not
        /// thrown.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            string verionStr = string.Empty;

            try
            {
                if (!Connected) Connect();
                if (!Clock.GetProductCode(DeviceId, ref verionStr))
                {
                    throw new HardwareException("Method can't received FirmwareVersion!");
                }

            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "\nError in " + MethodBase.GetCurrentMethod().Name +
                    "\nMessage: " + ex.Message.ToString());
            }
            return verionStr;
        }
        /// <summary>
        /// Refills the batch when none exists yet or the cursor has passed its end; otherwise it
        /// only reports whether the current batch is empty. DeviceName must contain "_E500" or
        /// "_E512" for a new batch to be read.
        /// </summary>
        public override bool IsEmpty()
        {
            if (_records == null || _currentRecordIndex >= _records.Count)
            {
                // True when the batch being replaced had rows. It is checked below so the device
                // log is emptied only after a non-empty batch has been followed by an empty one.
                bool isEmpty = _records != null && _records.Count > 0;
                //new record row 
                _currentRecordIndex = 0;
                if (DeviceName.Contains("_E500"))
                {
                    GetGeneralLogData(out _records);
                }
                else if (DeviceName.Contains("_E512"))
                {
                    GetGeneralLogData_E512(out _records);
                }

                // Example: a batch of 3 rows is consumed and the refill yields none, because every
                // device row is already keyed. With ForceDeleteReadRecord set, the device log is
                // then emptied and the keys cleared.
                if (_records.Count == 0 & isEmpty && ForceDeleteReadRecord)
                {
                    DeleteDeviceRecords();
                }
            }
            // After a refill this reports the new batch; otherwise it reports the current one.
            return _records.Count == 0;
        }
        /// <summary>
        /// Calls IsEmpty first, so reaching the end of a batch silently loads the next one before a
        /// row is returned.
        /// </summary>
        public override Record GetRecord()
        {
            if (IsEmpty()) throw new HardwareIsEmptyException();
            // After IsEmpty returns false the cursor is inside the batch, because either it was
            // already in range or a refill reset it to 0 on a non-empty list.
            if (_currentRecordIndex <= _records.Count - 1)
            {
                return _records[_currentRecordIndex];
            }
            return null;
        }
        /// <summary>
        /// Only advances the cursor. The refill happens in the next IsEmpty or GetRecord call.
        /// </summary>
        public override void NextRecord()
        {
            _currentRecordIndex++;
        }
        /// <summary>
        /// Loads the whole log into the clock object, then pulls rows one by one until two reads in
        /// a row fail. New rows get verify and IO mapping, their keys are stored, and the result is
        /// sorted by time. A failed initial load returns an empty list.
        /// </summary>
        public virtual void GetGeneralLogData(out List<FaceIdRecord> records)
        {
            if (!Connected) Connect();
            records = new List<FaceIdRecord>();

            // The second argument, 0, is passed unchanged to ReadGLogDataLongID.
            bool readRecordResult = Clock.ReadGLogDataLongID(DeviceId, 0);
            if (!readRecordResult)
            {
                return;
            }

            // One struct is reused for every row, so a failed read leaves the previous row's
            // values in it. Those values are not used, because a failure skips to the next read.
            GeneralLogInfoLongID generalLogInfoLongID = new GeneralLogInfoLongID();
            var recordCount = 0;
            do
            {
                // The alias ID comes back through a COM variant passed by ref, hence the wrapper
                // holding an empty string.
                object vAliasID = new VariantWrapper(string.Empty);
                bool result = Clock.GetGLogDataLongID(
                    DeviceId,
                    ref vAliasID,
                    ref generalLogInfoLongID.dwVerifyMode,
                    ref generalLogInfoLongID.dwInout,
                    ref generalLogInfoLongID.dwEvent,
                    ref generalLogInfoLongID.dwYear,
                    ref generalLogInfoLongID.dwMonth,
                    ref generalLogInfoLongID.dwDay,
                    ref generalLogInfoLongID.dwHour,
                    ref generalLogInfoLongID.dwMinute,
                    ref generalLogInfoLongID.dwSecond);

                if (result == true)
                {
                    generalLogInfoLongID.strAliasID = (string)vAliasID;
                }
                // recordCount counts consecutive failures and resets on each success. A single
                // failed read is retried, and a second one in a row ends the loop.
                if (!result)
                {
                    recordCount++;
                    continue;
                }
                else
                {
                    recordCount = 0;
                }
                try
                {
                    // An alias ID that is not numeric, or date fields that do not form a valid
                    // date, throw here. The row is logged and skipped, and the loop goes on.
                    FaceIdRecord faceIdRecord = new FaceIdRecord
                    {
                        ID = Convert.ToInt64(generalLogInfoLongID.strAliasID),
                        DateTime = new DateTime(generalLogInfoLongID.dwYear, generalLogInfoLongID.dwMonth,
                        generalLogInfoLongID.dwDay, generalLogInfoLongID.dwHour, generalLogInfoLongID.dwMinute,
                        generalLogInfoLongID.dwSecond),
                        IOType = IOType.None
                    };

                    // Dedup key: ID 42 read at 08:05:09 gives "42_" followed by the date and "
                    // 08:05:09". The '/' in the format is the current culture's date separator, so
                    // keys follow the thread culture.
                    var rowData = string.Format("{0}_{1}", faceIdRecord.ID, faceIdRecord.DateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    // Linear search, so each row costs time in proportion to the number of keys
                    // held.
                    if (_allDeviceRecords.IndexOf(rowData) < 0)
                    {
                        SetVerifyMode_E500(generalLogInfoLongID.dwVerifyMode, ref faceIdRecord);
                        SetIoType_E500(generalLogInfoLongID.dwEvent, ref faceIdRecord);

                        // The key is stored only once the row is accepted, so a row that threw
                        // above can be read again on the next pass.
                        _allDeviceRecords.Add(rowData);
                        records.Add(faceIdRecord);
                        // Sorting after each add keeps the list ordered by time throughout the
                        // loop.
                        records.Sort((item1, item2) => item1.DateTime.CompareTo(item2.DateTime));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, "\nError in " + MethodBase.GetCurrentMethod().Name +
                        "\nMessage: " + ex.Message.ToString());
                }
            } while (recordCount < 2);

            // Final sort by time. records is never null here because it was assigned at the start.
            records?.Sort((item1, item2) => item1.DateTime.CompareTo(item2.DateTime));
        }

        /// <summary>
        /// Serializes FormatDateTime, which changes the calling thread's culture.
        /// </summary>
        private object _formatDateTimeLock = new object();

        /// <summary>
        /// Same batch read as the E500 reader, but through ReadAllGLogData and
        /// GetAllGLogDataWithSecond, with an integer enroll number. Rows are left in device order,
        /// not sorted.
        /// </summary>
        public virtual void GetGeneralLogData_E512(out List<FaceIdRecord> records)
        {
            if (!Connected) Connect();
            records = new List<FaceIdRecord>();

            // A failed load returns an empty list, which IsEmpty treats as an empty batch.
            bool readRecordResult = Clock.ReadAllGLogData(DeviceId);
            if (!readRecordResult)
            {
                return;
            }

            GeneralLogInfo generalLogInfo = new GeneralLogInfo();

            var recordCount = 0;
            // Makes sure the reload below happens at most once per call, even when many rows are
            // dated ahead.
            var logReloaded = false;
            do
            {
                // Each call fills the struct's fields through ref parameters for the next row in
                // the loaded log.
                bool result = Clock.GetAllGLogDataWithSecond(
                    DeviceId,
                    ref generalLogInfo.dwTMachineNumber,
                    ref generalLogInfo.dwEnrollNumber,
                    ref generalLogInfo.dwEMachineNumber,
                    ref generalLogInfo.dwVerifyMode,
                    ref generalLogInfo.dwInout,
                    ref generalLogInfo.dwEvent,
                    ref generalLogInfo.dwYear,
                    ref generalLogInfo.dwMonth,
                    ref generalLogInfo.dwDay,
                    ref generalLogInfo.dwHour,
                    ref generalLogInfo.dwMinute,
                    ref generalLogInfo.dwSecond
                    );
                // As in the E500 reader, two consecutive failed reads end the loop, and a success
                // resets the counter.
                if (!result)
                {
                    recordCount++;
                    continue;
                }
                else
                {
                    recordCount = 0;
                }
                try
                {
                    // Invalid date fields throw here. The row is then logged and skipped by the
                    // catch below.
                    FaceIdRecord faceIdRecord = new FaceIdRecord
                    {
                        ID = Convert.ToInt64(generalLogInfo.dwEnrollNumber),
                        DateTime = new DateTime(generalLogInfo.dwYear, generalLogInfo.dwMonth,
                        generalLogInfo.dwDay, generalLogInfo.dwHour, generalLogInfo.dwMinute,
                        generalLogInfo.dwSecond),
                        IOType = IOType.None
                    };

                    // A row dated in a later month or year than the local clock is skipped, and
                    // the first such row makes the code reload the whole log once. Rows already
                    // in _allDeviceRecords are dropped again by the key check.
                    if (faceIdRecord.DateTime.Year > DateTime.Now.Year || (faceIdRecord.DateTime.Year == DateTime.Now.Year && faceIdRecord.DateTime.Month > DateTime.Now.Month))
                    {
                        if (!logReloaded)
                        {
                            logReloaded = true;
                            Clock.ReadAllGLogData(DeviceId);
                        }
                        continue;
                    }

                    // Same key format as the E500 reader, so keys from either model share the same
                    // list and file rows.
                    var rowData = string.Format("{0}_{1}", faceIdRecord.ID, faceIdRecord.DateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    if (_allDeviceRecords.IndexOf(rowData) < 0)
                    {
                        if (DeviceName.Contains("_E512"))
                        {
                            SetVerifyMode_E512(generalLogInfo.dwVerifyMode, ref faceIdRecord);
                        }
                        if (DeviceName.Contains("_E512"))
                        {
                            SetIoType_E512(generalLogInfo.dwEvent, ref faceIdRecord);
                        }

                        // Keys are added only for rows that pass the date filter, so skipped
                        // future rows can still be returned later.
                        _allDeviceRecords.Add(rowData);
                        records.Add(faceIdRecord);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, "\nError in " + MethodBase.GetCurrentMethod().Name +
                        "\nMessage: " + ex.Message.ToString());
                }
            } while (recordCount < 2);
        }

        /// <summary>
        /// فرمت زمان به صورت تابع
        /// </summary>
        /// <param name="datetime">زمان ورودی</param>
        /// <param name="formatTime">فرمت زمان</param>
        /// <returns>زمان</returns>
        private DateTime FormatDateTime(DateTime datetime, string formatTime = "HH:mm:ss")
        {
            // Also sets the calling thread's culture to invariant, and that change outlasts the
            // call.
            lock (_formatDateTimeLock)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                try
                {
                    // Round-trips through text to cut the value to the format's precision. For
                    // example, "HH:mm" drops seconds, so 08:05:59 becomes 08:05. On a parse
                    // failure the input comes back unchanged.
                    return Convert.ToDateTime(datetime.ToString($"yyyy-MM-dd {formatTime}", CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name +
                        "\". Error message : " + ex.Message);
                }
                return datetime;
            }
        }
        /// <summary>
        /// آماده کردن رکورد برای ذخیره شدن در فایل
        /// </summary>
        /// <param name="crec">مقداردهی شده از رکورد کلاک</param>
        /// <param name="rowIndex">شماره سطر</param>
        /// <param name="record">رکورد خروجی</param>
        /// <returns>به صورت بولینی</returns>
        private bool PrepareRecordToSaveIntoFile(ClockRecord crec, int rowIndex, out string record)
        {
            // Produces one tab-separated row in the column order of the SaveFaceZLog header: row
            // number, DeviceId, record ID, empty name, IO type, mode, date and time. On an
            // exception it returns false with record left empty.
            record = string.Empty;

            try
            {
                // An IOType of None is written as (int)IOType.Enter. The mode column is 8 when
                // Camera is set and 1 otherwise.
                record = string.Format("{0}\t{1}\t{2}\t",
                    rowIndex,
                    DeviceId,
                    crec.ID) +
                    string.Format("{0}\t{1}\t{2}\t", string.Empty,
                    (int)(crec.IOType == IOType.None ? IOType.Enter : crec.IOType),
                    crec.Camera ? 8 : 1) +
                    crec.DateTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Connects if needed. It returns false without touching the device when no keys are held,
        /// so nothing is emptied unless rows were read or seeded in this session.
        /// </summary>
        public virtual bool DeleteDeviceRecords()
        {
            if (!Connected) Connect();

            if (_allDeviceRecords == null || _allDeviceRecords.Count == 0) return false;

            var tmpRec = "";

            StringBuilder sb = new StringBuilder();

            var dataPath = string.Empty;

            var number = 0;

            // Rebuilds a record from each key, "ID_date time", split on '_'.
            foreach (var item in _allDeviceRecords)
            {
                var arr = item.Split('_');
                try
                {
                    // The date is parsed with the invariant culture. If that fails, or the ID is
                    // not numeric, the catch below writes the raw key as the line.
                    FaceIdRecord faceIdRecord = new FaceIdRecord
                    {
                        ID = Convert.ToInt64(arr[0].Trim()),
                        DateTime = Convert.ToDateTime(arr[1].Trim(), System.Globalization.CultureInfo.InvariantCulture),
                        IOType = IOType.None
                    };
                    // Verify mode 8 sets Camera, so every row gets mode 8. IO event 0 maps to
                    // None, which PrepareRecordToSaveIntoFile writes as Enter.
                    SetVerifyMode_E500(8, ref faceIdRecord);
                    SetIoType_E500(0, ref faceIdRecord);

                    PrepareRecordToSaveIntoFile(faceIdRecord, number++, out tmpRec);
                    sb.AppendLine(tmpRec);
                }
                catch
                {
                    sb.AppendLine(item ?? "");
                }
            }

            // Written before the device log is emptied, so rows reach the file even if the empty
            // call below fails.
            SaveFaceZLog(sb.ToString());

            // If emptying fails, the exception leaves the keys in place, so a later call will
            // write them again.
            bool result = Clock.EmptyGeneralLogData(DeviceId);
            if (!result)
            {
                throw new HardwareException("Device Can't Delete Record!");
            }
            // Cleared only after a successful empty, which lets rows that reappear on the device
            // be delivered again.
            _allDeviceRecords.Clear();
            return result;
        }
        /// <summary>
        /// بافر کردن زمان و رکورد
        /// </summary>
        /// <param name="records">زمان و رکورد ورودی</param>
        /// <returns></returns>
        public virtual bool SetAllRecordsBuffer(List<FaceIdRecord> records)
        {
            // Adds a key for each record without checking for duplicates. A null list or element
            // throws, and the catch returns false, keeping the keys added before the failure.
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (var item in records)
                {
                    _allDeviceRecords.Add(string.Format("{0}_{1}", item.ID, item.DateTime.ToString("yyyy/MM/dd HH:mm:ss")));
                    sb.Append(string.Format("({0}_{1})), ", item.ID, item.DateTime.ToString("yyyy/MM/dd HH:mm:ss")));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// All four flags are cleared first, then set by code: 1 and 7 fingerprint, 2 password, 3
        /// and 5 card, 4 and 6 card plus fingerprint, 8 face. Any other code leaves every flag
        /// false and FaceIdCheckmethodType as it was.
        /// </summary>
        public virtual void SetVerifyMode_E500(int verifyMode, ref FaceIdRecord record)
        {
            record.FingerPrint = false;
            record.Camera = false;
            record.Card = false;
            record.Password = false;

            switch (verifyMode)
            {
                case 1:
                case 7:
                    record.FingerPrint = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrint;
                    break;

                case 2:
                    record.Password = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrint;
                    break;

                case 3:
                case 5:
                    record.Card = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Card;
                    break;

                case 4:
                case 6:
                    record.Card = true;
                    record.FingerPrint = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrintAndCard;
                    break;

                case 8:
                    record.Camera = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// E512 codes: 1 fingerprint, 2 password, 3 card, 5 face and 6 palm. Both 5 and 6 set the
        /// Camera flag. Any other code, 4 included, leaves the flags false and the method type
        /// unchanged.
        /// </summary>
        public virtual void SetVerifyMode_E512(int verifyMode, ref FaceIdRecord record)
        {
            record.FingerPrint = false;
            record.Camera = false;
            record.Card = false;
            record.Password = false;

            switch (verifyMode)
            {
                case 1:
                    record.FingerPrint = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrint;
                    break;

                case 2:
                    record.Password = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Password;
                    break;

                case 3:
                    record.Card = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Card;
                    break;

                case 6:
                    record.Camera = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Palm;
                    break;

                case 5:
                    record.Camera = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
                    break;
            }
        }
        /// <summary>
        /// Resets the absence fields, then maps E500 event codes 2 to 5 to Enter, Exit, Vacation
        /// and Mission. Any other code gives None. The switch compares the code as text.
        /// </summary>
        public virtual void SetIoType_E500(int ioType, ref FaceIdRecord record)
        {
            record.AbsenceType = 1;
            record.IsLeaveOfAbsence = false;
            record.IsMission = false;
            switch (ioType.ToString())
            {
                //"2" -> ورود ، "3" -> خروج ، "4" -> مرخصی استحقاقی ، "5" -> ماموریت
                case "2":
                    record.IOType = IOType.Enter;
                    break;
                case "3":
                    record.IOType = IOType.Exit;
                    break;
                case "4":
                    record.IOType = IOType.Vacation;
                    record.IsLeaveOfAbsence = true;
                    record.IsMission = false;
                    break;
                case "5":
                    record.IsLeaveOfAbsence = false;
                    record.IsMission = true;
                    record.IOType = IOType.Mission;
                    break;
                default:
                    record.IOType = IOType.None;
                    break;
            }

            // Called with false for E500 records, after IOType and the absence flags are final.
            record.UpdateRecTypesAndRawData(false);
        }
        /// <summary>
        /// E512 uses event codes 5 to 8 for the same four types. For example, event 6 gives Exit
        /// and event 2 gives None. The method ends by calling UpdateRecTypesAndRawData with true.
        /// </summary>
        public virtual void SetIoType_E512(int ioType, ref FaceIdRecord record)
        {
            record.AbsenceType = 1;
            record.IsLeaveOfAbsence = false;
            record.IsMission = false;
            switch (ioType.ToString())
            {
                case "5":
                    record.IOType = IOType.Enter;
                    break;
                case "6":
                    record.IOType = IOType.Exit;
                    break;
                case "7":
                    record.IOType = IOType.Vacation;
                    record.IsLeaveOfAbsence = true;
                    record.IsMission = false;
                    break;
                case "8":
                    record.IsLeaveOfAbsence = false;
                    record.IsMission = true;
                    record.IOType = IOType.Mission;
                    break;
                default:
                    record.IOType = IOType.None;
                    break;
            }
            record.UpdateRecTypesAndRawData(true);
        }

        /// <summary>
        /// Removes every enrollment on the device. A false result throws with the library's last
        /// error name.
        /// </summary>
        public override bool DeleteAllUsers()
        {
            if (!Connected) Connect();
            bool result;
            result = Clock.EmptyEnrollData(DeviceId);
            if (!result)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }
            return result;
        }
        /// <summary>
        /// E500 deletes by the ID as text. E512 deletes backup slot 12 and passes DeviceId as both
        /// machine numbers. With neither marker in DeviceName, the result stays false and a
        /// HardwareException is thrown.
        /// </summary>
        public override bool DeleteUser(long userId)
        {
            if (!Connected) Connect();
            bool result = false;
            if (DeviceName.Contains("_E500"))
            {
                object vEnrollNumber = new VariantWrapper(userId.ToString());
                result = Clock.DeleteUserInfoLongID(DeviceId, ref vEnrollNumber);
            }
            else if (DeviceName.Contains("_E512"))
            {
                // Convert.ToInt32 throws an OverflowException for IDs beyond the int range.
                result = Clock.DeleteEnrollData(DeviceId, Convert.ToInt32(userId), DeviceId, AllTempalteData);
            }

            if (!result)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }

            return result;
        }
        /// <summary>
        /// Runs synchronously. Only IDs and privileges are enumerated, no names or templates.
        /// Returns true when at least one user is found.
        /// </summary>
        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            if (!Connected) Connect();
            stFaceUserInfoList = GetAllUserInfo(false);
            return stFaceUserInfoList?.Count > 0;
        }
        /// <summary>
        /// Throws on a failed read, unlike GetSerial, which only logs.
        /// </summary>
        public override bool GetSerialNumber(out string serialNumber)
        {
            if (!Connected) Connect();
            string serialStr = string.Empty;
            bool result = Clock.GetSerialNumber(DeviceId, ref serialStr);
            if (!result)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }
            // Only the digits of the serial are returned, the same cleaning
            // IsValidBrirariaZkSerialNumber applies.
            serialNumber = Helper.GetNumericChars(serialStr).ToString();
            return result;
        }
        /// <summary>
        /// Validates the finger slot 0 to 9 first, then deletes by text ID on E500 or by int ID on
        /// E512. With neither marker the result stays false and it throws.
        /// </summary>
        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            if (!Connected) Connect();
            if (fingerIndex < 0 || fingerIndex > 9)
            {
                throw new ArgumentException("FingerIndex must be between 0 and 9");
            }

            bool result = false;
            if (DeviceName.Contains("_E500"))
            {
                object vEnrollNumber = new VariantWrapper(perno.ToString());
                result = Clock.DeleteFPDataLongID(DeviceId, ref vEnrollNumber, fingerIndex);
            }
            else if (DeviceName.Contains("_E512"))
            {
                result = Clock.DeleteEnrollData(DeviceId, Convert.ToInt32(perno), DeviceId, fingerIndex);
            }

            if (!result)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }

            return result;
        }
        /// <summary>
        /// E512 devices go to GetUserInfo_E512. For E500 the base record comes from
        /// GetUserInfoLongID, whose result is not checked. Then a detail walk fills fingers from
        /// slot 0 upward, switching to the photo slot 50 once a finger read fails.
        /// </summary>
        public override StFaceFingerUserInfo GetUserInfo(long enrollNumber)
        {
            if (!Connected) Connect();
            if (DeviceName.Contains("_E512"))
            {
                return GetUserInfo_E512(enrollNumber);
            }
            StFaceFingerUserInfo stFaceUserInfo = null;

            var backupNumber = 0;
            var machineNumber = 0;
            int privilage = 0;

            var trycatch = 0;

            stFaceUserInfo = new StFaceFingerUserInfo();
            stFaceUserInfo.Id = enrollNumber;
            stFaceUserInfo.Privilege = privilage;
            object vEnrollNumber = new VariantWrapper(enrollNumber.ToString());
            object vUserName = new VariantWrapper(string.Empty);
            int nPW = 0, nCard = 0, nGrpNo = 0, nTZ = 0;
            int nStartYear = 0, nStartMonth = 0, nStartDay = 0, nEndYear = 0, nEndMonth = 0, nEndDay = 0;
            int nMachineNumberLocal = 0, nBackupNumberLocal = 0, nPrivilageLocal = 0, nTempLocal = 0;

            // Fills the name, password, card and privilege through ref variants in a single call.
            this.Clock.GetUserInfoLongID(DeviceId, ref vEnrollNumber, ref vUserName, ref nPW, ref nCard, ref nGrpNo, ref nTZ, ref nStartYear, ref nStartMonth, ref nStartDay, ref nEndYear, ref nEndMonth, ref nEndDay, ref nMachineNumberLocal, ref nBackupNumberLocal, ref nPrivilageLocal, ref nTempLocal);

            stFaceUserInfo.UserName = vUserName?.ToString() ?? string.Empty;
            stFaceUserInfo.CardNumber = (nCard.ToString() ?? string.Empty);
            stFaceUserInfo.Privilege = nPrivilageLocal;
            // A password of 0 is kept as "0" here, while GetAllUserInfo turns it into an empty
            // string.
            stFaceUserInfo.Password = (nPW.ToString() ?? string.Empty);

            // On the normal path the outer loop runs two passes: finger slots first, then the
            // photo slot.
            while (trycatch < 2)
            {
                int detailIndex = 0;
                while (detailIndex < 10)
                {
                    bool hasDataToRead;
                    // hasDataToRead comes back false only when a finger-slot read fails. Because
                    // the walk advances only on success, it stops at the first empty finger slot.
                    var dataRowLocal = this.GetDetailsUserInfo(enrollNumber, machineNumber, backupNumber, privilage, out hasDataToRead);
                    if (dataRowLocal != null)
                    {
                        // Each successful finger read yields one template, so element 0 is the one
                        // taken.
                        if (Array.Exists(FingersBackups, item => item == backupNumber) && dataRowLocal.FingerData.Count > 0)
                        {
                            stFaceUserInfo.FingerData.Add(dataRowLocal.FingerData[0]);
                        }
                        else if (backupNumber == FaceData || backupNumber == FaceData_E512)
                        {
                            stFaceUserInfo.FaceData = dataRowLocal?.FaceData;
                            stFaceUserInfo.FaceDataBytes = dataRowLocal?.FaceDataBytes;
                            stFaceUserInfo.FaceImage = dataRowLocal?.FaceImage;
                            // After the photo is read, setting backupNumber to 0 and clearing
                            // hasDataToRead makes the next check count the second pass and leave.
                            backupNumber = 0;
                            hasDataToRead = false;
                        }
                        else if (backupNumber == PasswordBackup)
                        {
                            stFaceUserInfo.Password = dataRowLocal.Password ?? string.Empty;
                        }
                        else if (backupNumber == CardData)
                        {
                            stFaceUserInfo.CardNumber = dataRowLocal.CardNumber ?? string.Empty;
                        }
                    }

                    if (!hasDataToRead)
                    {
                        // The first failure switches the walk to the photo slot for the next pass.
                        if (backupNumber < 10)
                        {
                            backupNumber = FaceData;
                        }
                        trycatch++;
                        break;
                    }
                    else if (backupNumber != FaceData)
                    {
                        // Moves to the next finger slot. detailIndex keeps the inner loop to at
                        // most 10 reads per pass.
                        backupNumber = ++detailIndex;
                    }
                }
            }
            return stFaceUserInfo;
        }
        /// <summary>
        /// Full enumeration, with names, fingers, faces, password and card for every user.
        /// </summary>
        public override List<StFaceFingerUserInfo> GetUserList()
        {
            return GetAllUserInfo(true);
        }
        /// <summary>
        /// Runs synchronously despite its name. Returns true when the full list has at least one
        /// user.
        /// </summary>
        public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            stFaceUserInfoList = GetAllUserInfo(true);
            if (stFaceUserInfoList?.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Connects, then writes with the E512 or the E500 routine according to DeviceName.
        /// </summary>
        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            if (!Connected) Connect();
            return DeviceName.Contains("_E512") ? SetUserInfo_E512(userInfo) : SetUserInfo1(userInfo);
        }

        /// <summary>
        /// Writes the name, face, fingers, card and password in that order. Any failed step throws,
        /// and the steps already done stay on the device. The ID is cast to int, and the password
        /// text is parsed as an int, so a non-numeric password throws before anything is written.
        /// </summary>
        public bool SetUserInfo1(StFaceFingerUserInfo userInfo)
        {
            int enrollNumber = (int)userInfo.Id;
            // backupNumber holds the parsed password, 0 when empty. It is sent as the last
            // argument of the face, finger and password writes.
            int backupNumber = string.IsNullOrEmpty(userInfo.Password) ? 0 : int.Parse(userInfo.Password);
            int privilage = userInfo.Privilege;

            if (!string.IsNullOrEmpty(userInfo?.UserName))
            {
                object vUserName = new VariantWrapper(userInfo.UserName);
                if (!Clock.SetUserName(0, DeviceId, enrollNumber, DeviceId, ref vUserName))
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }

            // Face chunks are joined and base64-decoded. A non-empty list never gives null here.
            if (userInfo.FaceData?.Count > 0)
            {
                var bytes = ConvertListStringToByteArray(userInfo.FaceData);
                // The decoded bytes must fit in the 400800-byte buffer that the photo call reads
                // from.
                IntPtr ptr = Marshal.AllocHGlobal(FaceDataUnmanagedLengthSize);
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                // The photo call gets the real byte count. The buffer is freed right after,
                // whatever the result.
                bool photoSet = Clock.SetEnrollPhotoCS(DeviceId, enrollNumber, bytes.Length, ptr);
                Marshal.FreeHGlobal(ptr);
                if (!photoSet)
                {
                    var resultFace = false;

                    // Fallback when the photo write fails: the same bytes go to template slots 20
                    // to 23. Only the last slot's result decides whether to throw.
                    for (int i = 0; i <= 3; i++)
                    {
                        object vTmpData = new VariantWrapper(bytes);
                        resultFace = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, (FaceData_E512 + i), privilage, ref vTmpData, backupNumber);
                    }

                    if (!resultFace)
                    {
                        throw new HardwareException(ShowLastErrorInfo);
                    }
                }
            }

            if (userInfo.FingerData?.Count > 0)
            {
                foreach (var finger in userInfo.FingerData)
                {
                    // Templates are stored as comma-separated ints, the form the readers build
                    // with string.Join. For example, "1,2,3" is sent as {1, 2, 3}.
                    object vtmpData = new VariantWrapper(finger.Template.Split(',').Select(item => int.Parse(item)).ToArray());
                    bool resultFinger = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, finger.FingerIndex, privilage, ref vtmpData, backupNumber);
                    if (!resultFinger)
                    {
                        throw new HardwareException(ShowLastErrorInfo);
                    }
                }
            }

            if (!string.IsNullOrEmpty(userInfo.CardNumber))
            {
                // Card and password writes carry a blank 1888-byte buffer. The value itself
                // travels in the last argument.
                object vTmpData = new VariantWrapper(new byte[FaceDataLengthSize]);
                // The card number is parsed as an int, so a non-numeric card string throws.
                var resultCard = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, CardData, privilage, ref vTmpData, int.Parse(userInfo.CardNumber));

                if (!resultCard)
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }

            }

            if (!string.IsNullOrEmpty(userInfo.Password))
            {
                object vTmpData = new VariantWrapper(new byte[FaceDataLengthSize]);
                // Written to slot 10 with the parsed password as the last argument.
                var resultPassword = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, PasswordBackup, privilage, ref vTmpData, backupNumber);
                if (!resultPassword)
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }
            return true;
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            // E512 clears its face slots by number. E500 deletes the enrolled photo by text ID.
            // The index argument is not used on either path.
            if (DeviceName.Contains("_E512"))
            {
                return DeleteUserFaceTemplate_E512(perno, fingerIndex);
            }
            if (!Connected) Connect();
            object vEnrollNumber = new VariantWrapper(perno.ToString());
            if (!Clock.DeleteEnrollPhotoLongID(DeviceId, ref vEnrollNumber))
            {
                throw new HardwareException(ShowLastErrorInfo);
            }

            return true;
        }
        /// <summary>
        /// Returns the same status 3 count as EnrolledFingerPrintCount.
        /// </summary>
        public override int GetDeviceAvailableFingerPrint()
        {
            return EnrolledFingerPrintCount;
        }
        /// <summary>
        /// Reads status code 9 after connecting. The value starts at -1, as with the other status
        /// reads.
        /// </summary>
        public override int GetDeviceAvailableFacePrint()
        {
            if (!Connected) Connect();
            int count = -1;
            Clock.GetDeviceStatus(DeviceId, 9, ref count);
            return count;
        }
        public override bool EnrollFinger(long personNo, int fingerNo)
        {
            if (fingerNo < 0 && fingerNo > 9 && fingerNo != 111)
            {
                return false;
            }
            // The device is disabled for the enrollment and re-enabled in finally. Errors,
            // including the thrown library error text, are logged and turned into false.
            try
            {
                if (!Connected) Connect();
                ChangeDeviceAbility(false);
                var backupNumber = fingerNo == 111 ? FaceData : fingerNo;
                int fingerNoOrfaceDataSize = 0;
                object vEnrollNumber = new VariantWrapper(personNo.ToString());
                object vUserName = new VariantWrapper(UserName);
                //بعضی از وقتها مقدار این پارامتر باعث میشود که دستگاه به هنگ بخورد
                backupNumber = GetFingerPrintEmptyIndex(personNo, fingerNo);
                // backupNumber here is the first free finger slot, or 50 for a face or when all
                // ten slots are used. The size argument is 0.
                var result = Clock.AddUser(DeviceId, ref vEnrollNumber, backupNumber, fingerNoOrfaceDataSize, ref vUserName);
                if (result)
                {
                    // After a successful AddUser the thread blocks for 10 seconds before the
                    // finally block re-enables the device.
                    System.Threading.Thread.Sleep(10000);
                    return true;
                }
                throw new Exception(ShowErrorInfo());
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name +
                    "\". Error message : " + ex.Message);
                return false;
            }
            finally
            {
                ChangeDeviceAbility(true);
            }
        }

        /// <summary>
        /// open the gate lock to allow any person to get in or out
        /// </summary>
        /// <param name="delay">ثانیه : زمان تاخیر در بستن قفل درب</param>
        /// <returns>آیا درب باز شده</returns>
        public bool OpenGate(int delay = 2)
        {
            // Sends door status 1 (FORCEOPEN), waits delay seconds, then sends 2 (FORCECLOSE). The
            // close result is returned. A delay of 2 blocks for 2000 ms, and any exception gives
            // false.
            try
            {
                if (!Connected) Connect();
                Clock.SetDoorStatus(DeviceId, 1);
                System.Threading.Thread.Sleep(delay * 1000);
                return Clock.SetDoorStatus(DeviceId, 2);

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// دریافت یک نمونه از اطلاعات دسترسی یک شخص
        /// </summary>
        /// <param name="userId">شماره منحصر به فرد شخص در دستگاه</param>
        /// <returns>نمونه از یک شخص و اطلاعات دسترسی وی</returns>
        public UserAccessInfo? GetUserAccessInfo(int userId)
        {
            // Disables the device for the read and re-enables it in finally. Any failure,
            // including a zero date field that DateTime rejects, is logged and returns null.
            try
            {


                if (!Connected) Connect();
                ChangeDeviceAbility(false);
                int weeklyScheduleId = 0, groupId = 0, startYear = 0, startMonth = 0, startDay = 0
                    , unlockingDuration = 0, telecontrolSetting = 0, endYear = 0, endMonth = 0
                    , endDay = 0, useVerifyMode = 0, verifyMode = 0;
                // The library returns verify mode and unlocking duration between the start day and
                // the end year. Only the dates, group and weekly schedule are kept.
                var resultGet = Clock.GetUserCtrl(DeviceId, userId, ref weeklyScheduleId, ref groupId
                    , ref startYear, ref startMonth, ref startDay, ref verifyMode, ref unlockingDuration
                    , ref endYear, ref endMonth, ref endDay, ref telecontrolSetting, ref useVerifyMode);
                if (resultGet)
                {
                    // Dates are built with the invariant culture's Gregorian calendar, so the
                    // device fields are read as Gregorian year, month and day.
                    return new UserAccessInfo { StartDate = new DateTime(startYear, startMonth, startDay, CultureInfo.InvariantCulture.Calendar), EndDate = new DateTime(endYear, endMonth, endDay, CultureInfo.InvariantCulture.Calendar), GroupId = groupId, WeeklyScheduleId = weeklyScheduleId };
                }
                throw new Exception(ShowErrorInfo());
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name +
                    "\". Error message : " + ex.Message);
                return null;
            }
            finally
            {
                ChangeDeviceAbility(true);
            }
        }

        /// <summary>
        /// تنظیم یک شخص / کاربر دسترسی
        /// </summary>
        /// <param name="userId">شناسه</param>
        /// <param name="userAccessInfo">اطلاعات کاربر</param>
        /// <returns>وضعیت بولی آن</returns>
        public bool SetUserAccessInfo(int userId, UserAccessInfo userAccessInfo)
        {
            // Verify mode, unlocking duration, telecontrol setting and use-verify-mode are all
            // sent as 0. Only the year, month and day of each date reach the device.
            try
            {
                if (!Connected) Connect();
                ChangeDeviceAbility(false);
                int unlockingDuration = 0, telecontrolSetting = 0, useVerifyMode = 0, verifyMode = 0;
                var result = Clock.SetUserCtrl(DeviceId, userId, userAccessInfo.WeeklyScheduleId, userAccessInfo.GroupId
                    , userAccessInfo.StartDate.Year, userAccessInfo.StartDate.Month, verifyMode, unlockingDuration
                    , userAccessInfo.StartDate.Day, userAccessInfo.EndDate.Year, userAccessInfo.EndDate.Month, userAccessInfo.EndDate.Day, useVerifyMode, telecontrolSetting);
                if (!result)
                {
                    throw new Exception(ShowErrorInfo());
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name +
                    "\". Error message : " + ex.Message);
                return false;
            }
            finally
            {
                ChangeDeviceAbility(true);
            }
        }

        /// <summary>
        /// حذف دسترسی
        /// </summary>
        /// <param name="userId">یک شخص</param>
        /// <returns>وضعیت بولینی</returns>
        public bool DeleteUserAccessInfo(int userId)
        {
            // Disables the device, deletes the user's access settings, then re-enables it in
            // finally. Failures are logged and return false.
            try
            {
                if (!Connected) Connect();
                ChangeDeviceAbility(false);
                if (!Clock.DeleteUserCtrl(DeviceId, userId))
                {
                    throw new Exception(ShowErrorInfo());
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name +
                    "\". Error message : " + ex.Message);
                return false;
            }
            finally
            {
                ChangeDeviceAbility(true);
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Opens a plain IPv4 TCP connection and waits up to 2 seconds. It returns true only when
        /// the connect completes in time. A bad IP string or a refused connection is swallowed and
        /// gives false. Disposing the socket closes the probe connection.
        /// </summary>
        private bool CheckForAliveStatus(string ipAddress, int port)
        {
            Socket socket = null;
            bool result = false;
            using (socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
            {
                try
                {
                    var asyncResult = socket.BeginConnect(IPAddress.Parse(ipAddress), port, null, null);
                    if (asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2)))
                    {
                        socket.EndConnect(asyncResult);
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    var message = ex.Message;
                }
            }
            socket = null;
            return result;
        }

        private bool CheckDeviceOnlineStatus()
        {
            lock (_deviceAlivingCheckLock)
            {
                // Casting here throws an InvalidCastException for a non-TCP connection, before
                // Connect's own type check runs. Connect's catch logs and rethrows it.
                return CheckForAliveStatus(((TCPIPConnection)_connection).IP, ((TCPIPConnection)_connection).Port);
            }
        }

        private bool DeleteUserFaceTemplate_E512(long perno, int fingerIndex)
        {
            if (!Connected) Connect();

            // Tries the photo slot 50 first. On failure it clears slots 20 to 23, and only the
            // last delete's result decides whether to throw.
            var result = Clock.DeleteEnrollData(DeviceId, Convert.ToInt32(perno), DeviceId, FaceData);
            if (!result)
            {
                for (int i = 0; i <= 3; i++)
                {
                    result = Clock.DeleteEnrollData(DeviceId, (int)perno, DeviceId, FaceData_E512 + i);
                }
                if (!result)
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }

            return result;
        }
        /// <summary>
        /// Follows the same order as SetUserInfo1, with two additions. The privilege is set through
        /// ModifyPrivilege, whose result is not checked. The password is written to slot 10 when
        /// positive and deleted from slot 10 otherwise, with any error in that step swallowed.
        /// </summary>
        private bool SetUserInfo_E512(StFaceFingerUserInfo userInfo)
        {
            int enrollNumber = (int)userInfo.Id;
            int backupNumber = string.IsNullOrEmpty(userInfo.Password) ? 0 : int.Parse(userInfo.Password);
            int privilege = userInfo.Privilege;

            if (!string.IsNullOrEmpty(userInfo?.UserName))
            {
                object vUserName = new VariantWrapper(userInfo?.UserName ?? string.Empty);
                if (!Clock.SetUserName(0, DeviceId, enrollNumber, DeviceId, ref vUserName))
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }

            // Convert.ToInt32 on the ID throws for values beyond the int range, before any
            // template is written.
            Clock.ModifyPrivilege(DeviceId, Convert.ToInt32(userInfo.Id), DeviceId, 0, privilege);

            if (userInfo.FaceData?.Count > 0)
            {
                var bytes = ConvertListStringToByteArray(userInfo.FaceData);
                IntPtr ptr = Marshal.AllocHGlobal(FaceDataUnmanagedLengthSize);
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                bool photoSet = Clock.SetEnrollPhotoCS(DeviceId, enrollNumber, bytes.Length, ptr);
                Marshal.FreeHGlobal(ptr);
                if (!photoSet)
                {
                    var resultFace = false;

                    for (int i = 0; i <= 3; i++)
                    {
                        object vTmpData = new VariantWrapper(bytes);
                        resultFace = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, (FaceData_E512 + i), privilege, ref vTmpData, backupNumber);
                    }

                    if (!resultFace)
                    {
                        throw new HardwareException(ShowLastErrorInfo);
                    }
                }
            }

            if (userInfo.FingerData?.Count > 0)
            {
                foreach (var finger in userInfo.FingerData)
                {
                    object vtmpData = new VariantWrapper(finger.Template.Split(',').Select(item => int.Parse(item)).ToArray());
                    bool resultFinger = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, finger.FingerIndex, privilege, ref vtmpData, backupNumber);
                    if (!resultFinger)
                    {
                        throw new HardwareException(ShowLastErrorInfo);
                    }
                }
            }

            if (!string.IsNullOrEmpty(userInfo.CardNumber))
            {
                // مشکلی نداره ، اندازه این پارامتر برای دیتایی از نوع کارت و رمز مثل فیس خالی است  .
                object vTmpData = new VariantWrapper(new byte[FaceDataLengthSize]);
                var resultCard = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, CardData, privilege, ref vTmpData, int.Parse(userInfo.CardNumber));

                if (!resultCard)
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }

            try
            {
                // backupNumber is the parsed password, so "0" or an empty password removes the
                // stored password instead of writing one.
                if (backupNumber > 0)
                {
                    object vTmpData = new VariantWrapper(new byte[FaceDataLengthSize]);
                    var resultPassword = Clock.SetEnrollData(DeviceId, enrollNumber, DeviceId, PasswordBackup, privilege, ref vTmpData, backupNumber);
                }
                else
                {
                    var vTmpData = new VariantWrapper(new byte[FaceDataLengthSize]);
                    var deleteResult = Clock.DeleteEnrollData(DeviceId, enrollNumber, DeviceId, PasswordBackup);
                }
            }
            catch
            { }
            return true;
        }
        /// <summary>
        /// Reads every finger slot 0 to 9 without stopping at gaps. It then reads the password and
        /// card, the face template, the name and finally the photo, which replaces the face fields
        /// when present.
        /// </summary>
        private StFaceFingerUserInfo GetUserInfo_E512(long userId)
        {
            if (!Connected) Connect();

            int enrollNumber = (int)userId;
            int privilege = 0;
            int tmpBackupNumber = 0;
            object tmpData = null;

            StFaceFingerUserInfo stFaceUserInfo = new StFaceFingerUserInfo();
            stFaceUserInfo.Id = enrollNumber;
            stFaceUserInfo.PersonalNumber = Convert.ToString(userId);

            stFaceUserInfo.FingerData = new List<StFaceFingerUserInfo.Finger>();
            foreach (var backupNumberItem in FingersBackups)
            {
                tmpData = null;

                // Each finger slot is read separately. A false result just skips that slot.
                var registerResult = Clock.GetEnrollData(DeviceId, enrollNumber, DeviceId, backupNumberItem, ref tmpBackupNumber, ref tmpData, ref privilege); // Get FingerData

                if (registerResult)
                {
                    var tmpDataLocal = (int[])tmpData;
                    var tmpDataLocalStr = string.Join(",", Array.ConvertAll(tmpDataLocal, item => item.ToString()));

                    StFaceFingerUserInfo.Finger finger = new StFaceFingerUserInfo.Finger
                    {
                        FingerIndex = backupNumberItem,
                        Lenght = tmpDataLocalStr.Length,
                        Template = tmpDataLocalStr,
                    };
                    stFaceUserInfo.FingerData.Add(finger);
                }
            }
            // No fingers found leaves FingerData null rather than an empty list.
            if (stFaceUserInfo.FingerData.Count == 0)
            {
                stFaceUserInfo.FingerData = null;
            }

            tmpData = null;
            // The password value comes back through the privilege out parameter, not the data
            // buffer.
            if (Clock.GetEnrollData(DeviceId, enrollNumber, DeviceId, PasswordBackup, ref tmpBackupNumber, ref tmpData, ref privilege)) // Get Password
            {
                stFaceUserInfo.Password = Convert.ToString(privilege);
            }

            if (Clock.GetEnrollData(DeviceId, enrollNumber, DeviceId, CardData, ref tmpBackupNumber, ref tmpData, ref privilege)) // Get Card Number
            {
                stFaceUserInfo.CardNumber = privilege.ToString();
            }

            tmpData = null;
            // The face slot is 50 for E500 models and 20 otherwise. The choice comes from
            // DeviceName through GetModel.
            var faceRecordBackupNumber = GetModel().Contains("E500") ? FaceData : FaceData_E512;
            if (Clock.GetEnrollData(DeviceId, enrollNumber, DeviceId, faceRecordBackupNumber, ref tmpBackupNumber, ref tmpData, ref privilege)) // Get FaceData
            {
                var tmpDataLocal = (int[])tmpData;
                var tmpDataLocal1 = new byte[FaceDataLengthSize];
                IntPtr ptrFace = Marshal.AllocHGlobal(tmpDataLocal1.Length);
                // Copies 472 ints (1888 bytes) out to unmanaged memory and back into a byte array.
                // This reinterprets the ints as their raw bytes in platform order, so the read
                // must return at least 472 ints.
                Marshal.Copy(tmpDataLocal, 0, ptrFace, 472);
                Marshal.Copy(ptrFace, tmpDataLocal1, 0, FaceDataLengthSize);
                Marshal.FreeHGlobal(ptrFace);
                stFaceUserInfo.FaceImage = tmpDataLocal1;
                stFaceUserInfo.FaceDataBytes = tmpDataLocal1;
                var faceList = ConvertByteArrayToListString(tmpDataLocal1);
                stFaceUserInfo.FaceData = faceList;
            }

            tmpData = null;
            if (Clock.GetUserName(0, DeviceId, enrollNumber, DeviceId, ref tmpData)) // Get UserName
            {
                stFaceUserInfo.UserName = (string)tmpData;
            }

            Int32 faceSize = 0;
            // Allocates the 400800-byte buffer. faceSize tells how much of it the device filled,
            // and the buffer is freed after the read whatever the result.
            IntPtr packetPtr = Marshal.AllocHGlobal(FaceDataUnmanagedLengthSize);
            if (Clock.GetEnrollPhotoCS(DeviceId, enrollNumber, ref faceSize, packetPtr))
            {
                var data = new byte[faceSize];
                Marshal.Copy(packetPtr, data, 0, faceSize);
                stFaceUserInfo.FaceImage = data;
                stFaceUserInfo.FaceDataBytes = data;
                // The photo bytes are stored as base64 chunks on every model, the form the writers
                // decode.
                stFaceUserInfo.FaceData = ConvertByteArrayToListString(data);
            }
            Marshal.FreeHGlobal(packetPtr);
            return stFaceUserInfo;
        }

        /// <summary>
        /// Returns the first finger slot, from 0 to 9, that has no template, or 50 when none is
        /// free or fingerNo is 111. For example, with slots 0 and 1 filled it returns 2. E512
        /// devices use their own probe.
        /// </summary>
        private int GetFingerPrintEmptyIndex(long personNo, int fingerNo)
        {
            if (DeviceName.Contains("_E512"))
            {
                return GetFingerPrintEmptyIndex_E512(Convert.ToInt32(personNo), fingerNo);
            }
            if (fingerNo != 111) //در حال ضبط کل فیس
            {
                for (int dataIndex = 0; dataIndex < 10/*max template count is 10 */; dataIndex++)
                {
                    object vEnrollNumber = new VariantWrapper(personNo.ToString());

                    object vtmpData = new VariantWrapper(new int[472]);
                    // A failed read is taken to mean the slot is empty.
                    if (!Clock.GetFPDataLongID(DeviceId, ref vEnrollNumber, dataIndex, ref vtmpData))
                    {
                        return dataIndex;
                    }
                }
            }
            return FaceData; // means the new data is a FaceData
        }
        /// <summary>
        /// Same search as the E500 version, probing each slot with GetEnrollData.
        /// </summary>
        private int GetFingerPrintEmptyIndex_E512(int personNo, int fingerNo)
        {
            int backupNumber = 0;
            if (fingerNo != 111)
            {
                for (int dataIndex = 0; dataIndex < 10; dataIndex++)//10 max template count is 10 
                {
                    object tmpData = null;
                    int privilege = 0;

                    var registerResult = Clock.GetEnrollData(DeviceId, personNo, DeviceId, dataIndex, ref backupNumber, ref tmpData, ref privilege);

                    if (!registerResult)
                    {
                        return dataIndex;
                    }
                }
            }
            return FaceData; // means the new data is a FaceData
        }
        /// <summary>
        /// Looks up the library's last error code and turns it into a name. Codes above 8 give the
        /// default text.
        /// </summary>
        private string ShowErrorInfo()
        {
            var errorCode = 0;
            Clock.GetLastError(ref errorCode);
            return Common.FormErrorStr(errorCode);
        }
        /// <summary>
        /// Appends the rows to FaceLog\&lt;DeviceName&gt;\&lt;IP&gt;.txt under the application
        /// folder, with dots in the IP replaced by '_', so a.b.c.d gives a_b_c_d.txt. A new file
        /// gets the column header first. Every failure is swallowed.
        /// </summary>
        private void SaveFaceZLog(string log)
        {
            if (!DoCreateFaceZLog) return;
            try
            {
                bool hasClearFile = false;
                var path = System.Windows.Forms.Application.StartupPath + "\\" + "FaceLog\\" + DeviceName + "\\";
                var fileName = _IpAddress.Replace('.', '_') + ".txt";
                var filePath = path + fileName;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                if (!File.Exists(filePath))
                {
                    hasClearFile = true;
                }

                // Cuts the text at its last "\r\n", since AppendAllLines adds a line break of its
                // own. Inner line breaks stay.
                var removeLastChars = log.LastIndexOf("\r\n");
                // With no "\r\n", the last two characters are dropped. An empty log gives a
                // negative length, which throws and is swallowed.
                removeLastChars = removeLastChars < 0 ? log.Length - 2 : removeLastChars;
                var row = log.Substring(0, removeLastChars);

                if (hasClearFile)
                {
                    File.AppendAllLines(filePath, new List<string>() { "No\tTMNo\tEnNo\tName\tINOUT\tMode\tDateTime" });
                }

                File.AppendAllLines(filePath, new List<string>() { row });

                FileInfo fileInfo = new FileInfo(path + fileName);
                // Integer division rounds down, so 11,534,336 bytes counts as 11 MB and is
                // rotated, while 11,000,000 bytes counts as 10 and is not.
                var fileSizeToMb = fileInfo.Length / 1024 / 1024;
                if (fileSizeToMb > 10)
                {

                    // The rotated file gets ".temp" and the current day's stamp appended,
                    // replacing an earlier rotation from the same day.
                    if (File.Exists(path + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp"))
                    {
                        File.Delete(path + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                    }
                    File.Move(path + fileName, path + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Same code table as Common.FormErrorStr. When GetLastError itself fails, code 10 is used,
        /// which falls to "unkown".
        /// </summary>
        private string ShowLastErrorInfo
        {
            get
            {
                var nErrorCode = 0;
                if (!Clock.GetLastError(ref nErrorCode))
                {
                    nErrorCode = 10;
                }

                string strError = string.Empty;
                switch (nErrorCode)
                {
                    case 0:
                        strError = "SUCCESS";
                        break;
                    case 1:
                        strError = "ERR_COMPORT_ERROR";
                        break;
                    case 2:
                        strError = "ERR_WRITE_FAIL";
                        break;
                    case 3:
                        strError = "ERR_READ_FAIL";
                        break;
                    case 4:
                        strError = "ERR_INVALID_PARAM";
                        break;
                    case 5:
                        strError = "ERR_NON_CARRYOUT";
                        break;
                    case 6:
                        strError = "ERR_LOG_END";
                        break;
                    case 7:
                        strError = "ERR_MEMORY";
                        break;
                    case 8:
                        strError = "ERR_MULTIUSER";
                        break;
                    default:
                        strError = "unkown";
                        break;
                }

                return strError;
            }
        }

        /// <summary>
        /// Enumerates user and backup pairs with GetAllUserID, merging them into one entry per ID.
        /// The loop stops when _operationCanceled is set or after the second failed read in total,
        /// since trialning is never reset. No progress events are raised on this path.
        /// </summary>
        private List<StFaceFingerUserInfo> GetAllUserInfo_E512(bool isNeedAllInfo)
        {
            _operationCanceled = false;

            if (!Clock.ReadAllUserID(DeviceId))
            {
                throw new HardwareException(ShowLastErrorInfo);
            }


            var trialning = 0;

            List<StFaceFingerUserInfo> userList = new List<StFaceFingerUserInfo>();
            while (trialning < 2)
            {
                if (_operationCanceled) break;
                StFaceFingerUserInfo stFaceUserInfo = null;
                int enrollNumber = 0;
                int machineNumber = 0, backupNumber = 0;
                int privilage = 0;
                int temp = 0;
                if (Clock.GetAllUserID(DeviceId, ref enrollNumber, ref machineNumber, ref backupNumber, ref privilage, ref temp))
                {
                    // The same user shows up once per stored backup, so the list is searched by ID
                    // before a new entry is added.
                    var stFaceUserInfoIndex = userList.FindIndex(item => item.Id == enrollNumber);
                    if (stFaceUserInfoIndex < 0)
                    {
                        stFaceUserInfo = new StFaceFingerUserInfo();
                        stFaceUserInfo.Id = enrollNumber;
                        stFaceUserInfo.Privilege = privilage;
                        if (isNeedAllInfo)
                        {
                            object vTmpData = null;
                            // The name is fetched only once per user, when the entry is created.
                            if (Clock.GetUserName(0, DeviceId, enrollNumber, machineNumber, ref vTmpData))
                            {
                                stFaceUserInfo.UserName = vTmpData.ToString();
                            }
                        }

                        userList.Add(stFaceUserInfo);
                    }
                    else
                    {
                        stFaceUserInfo = userList[stFaceUserInfoIndex];
                    }

                    if (isNeedAllInfo)
                    {
                        // Reads only the slot this pair names. Unlike the E500 path, there is no
                        // walk over other slots.
                        StFaceFingerUserInfo dataRowLocal = GetDetailsUserInfo_E512(enrollNumber, machineNumber, backupNumber, privilage);

                        if (dataRowLocal != null)
                        {
                            if (Array.Exists(FingersBackups, item => item == backupNumber) && dataRowLocal.FingerData.Count > 0)
                            {
                                stFaceUserInfo.FingerData.Add(dataRowLocal.FingerData[0]);
                            }
                            else if (backupNumber == FaceData || backupNumber == FaceData_E512)
                            {
                                stFaceUserInfo.FaceData = dataRowLocal?.FaceData;
                                stFaceUserInfo.FaceDataBytes = dataRowLocal?.FaceDataBytes;
                                stFaceUserInfo.FaceImage = dataRowLocal?.FaceImage;
                            }
                            else if (backupNumber == PasswordBackup)
                            {
                                // A stored password of "0" is reported as empty.
                                stFaceUserInfo.Password = dataRowLocal.Password != null && !dataRowLocal.Password.Equals("0")
                                ? dataRowLocal.Password : string.Empty;
                            }
                            else if (backupNumber == CardData)
                            {
                                stFaceUserInfo.CardNumber = dataRowLocal.CardNumber ?? string.Empty;
                            }
                        }
                    }
                }
                else
                {
                    trialning++;
                    continue;
                }

            }
            return userList;
        }
        /// <summary>
        /// E512 devices take the E512 path. For E500, IDs come as text and are parsed with
        /// TryParse, so a non-numeric ID becomes 0. As on E512, two failed reads in total end the
        /// loop, and setting _operationCanceled stops it early.
        /// </summary>
        private List<StFaceFingerUserInfo> GetAllUserInfo(bool isNeedAllInfo)
        {
            _operationCanceled = false;

            if (DeviceName.Contains("_E512"))
            {
                return GetAllUserInfo_E512(isNeedAllInfo);
            }

            if (!this.Clock.ReadAllUserIDLongID(DeviceId))
            {
                throw new HardwareException(ShowLastErrorInfo);
            }

            int trialing = 0;
            List<StFaceFingerUserInfo> userList = new List<StFaceFingerUserInfo>();
            while (trialing < 2)
            {
                if (_operationCanceled) break;

                StFaceFingerUserInfo stFaceUserInfo = null;
                Int64 nEnrollNumber = 0;
                int nMachineNumber = 0, nBackupNumber = 0;
                var nPrivilage = 0;
                int nTemp = 0;
                object vnEnrollNumber = new VariantWrapper(string.Empty);

                if (this.Clock.GetAllUserIDLongID(DeviceId, ref vnEnrollNumber, ref nBackupNumber, ref nPrivilage, ref nTemp))
                {
                    nEnrollNumber = 0;
                    Int64.TryParse(vnEnrollNumber.ToString(), out nEnrollNumber);

                    var stFaceUserInfoIndex = userList.FindIndex(item => item.Id == nEnrollNumber);
                    if (stFaceUserInfoIndex < 0)
                    {
                        stFaceUserInfo = new StFaceFingerUserInfo();
                        stFaceUserInfo.Id = nEnrollNumber;
                        stFaceUserInfo.Privilege = nPrivilage;

                        if (isNeedAllInfo)
                        {
                            object vEnrollNumber = new VariantWrapper(nEnrollNumber.ToString());

                            object vUserName = new VariantWrapper(string.Empty);
                            int nPW = 0, nCard = 0, nGrpNo = 0, nTZ = 0;
                            int nStartYear = 0, nStartMonth = 0, nStartDay = 0, nEndYear = 0, nEndMonth = 0, nEndDay = 0;
                            int nMachineNumberLocal2 = 0, nBackupNumberLocal2 = 0, nPrivilageLocal2 = 0, nTempLocal2 = 0;
                            // With full info requested, the name, card and password come from a
                            // single GetUserInfoLongID call per new user.
                            Clock.GetUserInfoLongID(DeviceId, ref vEnrollNumber, ref vUserName, ref nPW, ref nCard, ref nGrpNo,
                                ref nTZ, ref nStartYear, ref nStartMonth, ref nStartDay, ref nEndYear, ref nEndMonth, ref nEndDay,
                                ref nMachineNumberLocal2, ref nBackupNumberLocal2, ref nPrivilageLocal2, ref nTempLocal2);

                            stFaceUserInfo.UserName = vUserName?.ToString() ?? string.Empty;
                            stFaceUserInfo.CardNumber = (nCard.ToString() ?? string.Empty);
                            // A password of 0 or less becomes an empty string.
                            stFaceUserInfo.Password = (nPW > 0 ? nPW.ToString() : string.Empty);
                        }

                        userList.Add(stFaceUserInfo);
                    }
                    else
                    {
                        stFaceUserInfo = userList[stFaceUserInfoIndex];
                    }
                    // Raised after every pair with the current count of distinct users, so the
                    // count rises as new IDs appear.
                    OnSetProgressbarCount(userList?.Count ?? 0);

                    if (isNeedAllInfo)
                    {
                        // Any pair below 50 starts the walk at finger slot 0, and any pair above
                        // 50 reads the photo. For example, fingers 0 and 1 plus a face give pairs
                        // 0, 1 and 50. The first two both walk 0 ok, 1 ok, 2 fails. The last reads
                        // the photo and then walks the fingers again.
                        if (nBackupNumber > FaceData)
                        {
                            nBackupNumber = FaceData;
                        }
                        if (nBackupNumber < FaceData)
                        {
                            nBackupNumber = 0;
                        }
                        int detailIndex = 0;
                        while (detailIndex < 10)
                        {
                            bool hasDataToRead;
                            var dataRowLocal = this.GetDetailsUserInfo(nEnrollNumber, nMachineNumber, nBackupNumber, nPrivilage, out hasDataToRead);
                            if (dataRowLocal != null)
                            {
                                // Because every pair walks the slots again, the FingerIndex check
                                // keeps each finger from being added twice.
                                if (Array.Exists(FingersBackups, item => item == nBackupNumber) && dataRowLocal.FingerData.Count > 0
                                    && !stFaceUserInfo.FingerData.Any(item => item.FingerIndex == nBackupNumber))
                                {
                                    stFaceUserInfo.FingerData.Add(dataRowLocal.FingerData[0]);
                                }
                                else if (nBackupNumber == FaceData || nBackupNumber == FaceData_E512)
                                {
                                    stFaceUserInfo.FaceData = dataRowLocal?.FaceData;
                                    stFaceUserInfo.FaceDataBytes = dataRowLocal?.FaceDataBytes;
                                    stFaceUserInfo.FaceImage = dataRowLocal?.FaceImage;
                                }
                                else if (nBackupNumber == PasswordBackup)
                                {
                                    stFaceUserInfo.Password = dataRowLocal.Password ?? string.Empty;
                                }
                                else if (nBackupNumber == CardData)
                                {
                                    stFaceUserInfo.CardNumber = dataRowLocal.CardNumber ?? string.Empty;
                                }
                            }

                            // The walk ends at the first finger slot that fails to read.
                            if (!hasDataToRead)
                            {
                                break;
                            }
                            else if (nBackupNumber != FaceData)
                            {
                                nBackupNumber = ++detailIndex;
                            }
                            else
                            {
                                // After the photo slot is read, the walk goes back to finger slot
                                // 0 with detailIndex unchanged, so the 10-read bound still holds.
                                nBackupNumber = 0;
                            }
                        }
                    }
                }
                else
                {
                    trialing++;
                    continue;
                }
                // Raised once for each successfully read pair, not once per distinct user.
                OnSetProgressbarIncrease();
            }
            return userList;
        }

        /// <summary>
        /// The three raisers invoke their event only when a handler is attached.
        /// </summary>
        protected virtual void OnSetProgressbarCount(int count)
        {
            SetProgressbarCountEventHandler?.Invoke(count);
        }
        protected virtual void OnSetProgressbarIncrease()
        {
            SetProgressbarIncreaseEventHandler?.Invoke();
        }
        protected virtual void OnSetProgressbarEnd()
        {
            SetProgressbarEndEventHandler?.Invoke();
        }

        private StFaceFingerUserInfo GetDetailsUserInfo_E512(int enrollNumber, int machineNumber, int backupNumber, int privilage)
        {
            object tmpData = null;
            int privilageLocal = 0;
            StFaceFingerUserInfo stFaceUserInfo = new StFaceFingerUserInfo();
            stFaceUserInfo.FingerData = new List<StFaceFingerUserInfo.Finger>();
            // For slots below 50 it reads the enroll data and fills one field according to the
            // slot: face at 20, a finger at 0 to 9, password at 10, card at 11. Slot 50 reads the
            // photo instead. Slots above 50 return an empty record.
            if (backupNumber < FaceData)
            {
                if (!Clock.GetEnrollData(DeviceId, enrollNumber, machineNumber, backupNumber, ref privilage, ref tmpData, ref privilageLocal))
                {
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}",
                                       MethodBase.GetCurrentMethod().Name, ShowLastErrorInfo));
                    // A failed read returns a record with an empty finger list and no face, which
                    // callers add nothing from.
                    return stFaceUserInfo;
                }

                #region Face Template
                if (backupNumber == FaceData_E512)
                {
                    var arrayData = new int[472];
                    var tmpDataLocal = (int[])tmpData;
                    var tmpDataLocal1 = new byte[FaceDataLengthSize];
                    IntPtr ptrFace = Marshal.AllocHGlobal(tmpDataLocal1.Length);
                    Marshal.Copy(tmpDataLocal, 0, ptrFace, 472);
                    Marshal.Copy(ptrFace, tmpDataLocal1, 0, FaceDataLengthSize);
                    Marshal.FreeHGlobal(ptrFace);
                    stFaceUserInfo.FaceImage = tmpDataLocal1;
                    stFaceUserInfo.FaceDataBytes = tmpDataLocal1;
                    var faceList = ConvertByteArrayToListString(tmpDataLocal1);
                    stFaceUserInfo.FaceData = faceList;
                }
                #endregion

                #region finger template
                if (Array.Exists(FingersBackups, item => item == backupNumber))
                {
                    var tmpDataLocal = (int[])tmpData;
                    var tmpDataLocalStr = string.Join(",", Array.ConvertAll(tmpDataLocal, item => item.ToString()));


                    StFaceFingerUserInfo.Finger finger = new StFaceFingerUserInfo.Finger
                    {
                        FingerIndex = backupNumber,
                        Lenght = tmpDataLocalStr.Length,
                        Template = tmpDataLocalStr
                    };
                    stFaceUserInfo.FingerData.Add(finger);
                }
                #endregion
                else if (backupNumber == PasswordBackup)
                {
                    // Password and card values are taken from the third out parameter,
                    // privilageLocal.
                    stFaceUserInfo.Password = privilageLocal.ToString();
                }
                else if (backupNumber == CardData)
                {
                    stFaceUserInfo.CardNumber = privilageLocal.ToString();
                }

            }
            else if (backupNumber == FaceData)
            {
                int faceSize = 0;
                IntPtr packetPtr = Marshal.AllocHGlobal(FaceDataUnmanagedLengthSize);
                // The buffer is freed on both branches. Only the faceSize bytes the device wrote
                // are copied out.
                if (Clock.GetEnrollPhotoCS(DeviceId, enrollNumber, ref faceSize, packetPtr))
                {
                    var stream = new byte[faceSize];
                    Marshal.Copy(packetPtr, stream, 0, faceSize);
                    Marshal.FreeHGlobal(packetPtr);
                    stFaceUserInfo.FaceImage = stream;
                    stFaceUserInfo.FaceDataBytes = stream;
                    var faceList = ConvertByteArrayToListString(stream);
                    stFaceUserInfo.FaceData = faceList;
                }
                else
                {
                    Marshal.FreeHGlobal(packetPtr);
                    Logger.Log(TraceEventType.Error, string.Format("Error EnrollFace in \"{0}\" . Error message : {1}",
                                       MethodBase.GetCurrentMethod().Name, ShowLastErrorInfo));
                    return stFaceUserInfo;
                }
            }
            return stFaceUserInfo;
        }

        private StFaceFingerUserInfo GetDetailsUserInfo(long enrollNumber, int machineNumber, int backupNumber,
            int privilage, out bool continued)
        {
            // continued turns false only when a finger-slot read fails. A failed photo read leaves
            // it true.
            continued = true;
            int privilageLocal = 0;
            StFaceFingerUserInfo stFaceUserInfo = new StFaceFingerUserInfo();
            stFaceUserInfo.FingerData = new List<StFaceFingerUserInfo.Finger>();
            if (backupNumber < FaceData)
            {
                // The buffer is pre-sized to 472 ints so the variant has room for a template.
                object tmpData = new VariantWrapper(new int[472]);
                object vEnrollNumber = new VariantWrapper(enrollNumber.ToString());
                //اگر خطا داشت
                if (!this.Clock.GetFPDataLongID(this.DeviceId, ref vEnrollNumber, backupNumber, ref tmpData))
                {
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}",
                                       MethodBase.GetCurrentMethod().Name, ShowLastErrorInfo));

                    continued = false;
                    return stFaceUserInfo;
                }

                #region Face Template
                if (backupNumber == FaceData_E512)
                {
                    var arrayData = new int[472];
                    var tmpDataLocal = (int[])tmpData;
                    var tmpDataLocal1 = new byte[FaceDataLengthSize];
                    IntPtr ptrFace = Marshal.AllocHGlobal(tmpDataLocal1.Length);
                    Marshal.Copy(tmpDataLocal, 0, ptrFace, 472);
                    Marshal.Copy(ptrFace, tmpDataLocal1, 0, FaceDataLengthSize);
                    Marshal.FreeHGlobal(ptrFace);
                    stFaceUserInfo.FaceImage = tmpDataLocal1;
                    stFaceUserInfo.FaceDataBytes = tmpDataLocal1;
                    var faceList = ConvertByteArrayToListString(tmpDataLocal1);
                    stFaceUserInfo.FaceData = faceList;
                }
                #endregion

                #region finger template
                if (Array.Exists(FingersBackups, item => item == backupNumber))
                {
                    var tmpDataLocal = (int[])tmpData;
                    var tmpDataLocalStr = string.Join(",", Array.ConvertAll(tmpDataLocal, item => item.ToString()));


                    StFaceFingerUserInfo.Finger finger = new StFaceFingerUserInfo.Finger
                    {
                        FingerIndex = backupNumber,
                        Lenght = tmpDataLocalStr.Length,
                        Template = tmpDataLocalStr
                    };
                    stFaceUserInfo.FingerData.Add(finger);
                }
                #endregion
                else if (backupNumber == PasswordBackup)
                {
                    stFaceUserInfo.Password = privilageLocal.ToString();
                }
                else if (backupNumber == CardData)
                {
                    stFaceUserInfo.CardNumber = privilageLocal.ToString();
                }

            }
            else if (backupNumber == FaceData)
            {
                int faceSize = 0;
                object vEnrollNumber = new VariantWrapper(enrollNumber.ToString());
                // Allocates FaceDataUnmanagedLengthSize bytes.
                IntPtr packetPtr = Marshal.AllocHGlobal(FaceDataUnmanagedLengthSize);
                // Reads the photo by text ID into the 400800-byte buffer. The byte count comes
                // back in faceSize.
                if (this.Clock.GetEnrollPhotoCSLongID(DeviceId, ref vEnrollNumber, ref faceSize, packetPtr))
                {
                    var stream = new byte[faceSize];
                    Marshal.Copy(packetPtr, stream, 0, faceSize);
                    Marshal.FreeHGlobal(packetPtr);
                    stFaceUserInfo.FaceImage = stream;
                    stFaceUserInfo.FaceDataBytes = stream;
                    var faceList = ConvertByteArrayToListString(stream);
                    stFaceUserInfo.FaceData = faceList;
                }
                else
                {
                    Marshal.FreeHGlobal(packetPtr);
                    Logger.Log(TraceEventType.Error, string.Format("Error EnrollFace in \"{0}\" . Error message : {1}",
                                       MethodBase.GetCurrentMethod().Name, ShowLastErrorInfo));
                    return stFaceUserInfo;
                }
            }
            return stFaceUserInfo;
        }

        private List<string> ConvertByteArrayToListString(byte[] packetData)
        {
            // A null, empty or all-zero array gives an empty list, so a blank template is not
            // stored as face data.
            if (packetData == null || packetData.Length == 0 || !Array.Exists(packetData, p => p > 0))
            {
                return new List<string>();
            }

            var faceList = new List<string>();
            var faceString = Convert.ToBase64String(packetData);
            // Splits the base64 text into 4000-character chunks. A 1888-byte template gives 2520
            // characters and a single chunk. A length that is an exact multiple of 4000, such as
            // 8000 from 6000 bytes, adds a trailing empty chunk, which rejoining ignores.
            for (int i = 0; i < Math.Floor(Convert.ToDecimal(faceString.Length / 4000)) + 1; i++)
            {
                faceList.Add(faceString.Substring(i * 4000, Math.Min(4000, faceString.Length - (i * 4000))));
            }

            return faceList;
        }
        private byte[] ConvertListStringToByteArray(List<string> data)
        {
            // Returns null for a null or empty list. Otherwise the chunks are joined in order and
            // decoded, and invalid base64 throws a FormatException.
            if (data == null || data.Count == 0)
            {
                return null;
            }

            var faceString = new StringBuilder();
            foreach (var item in data)
            {
                faceString.Append(item);
            }

            return Convert.FromBase64String(faceString.ToString());
        }

        public override int GetDeviceCapacity()
        {
            // Adds status 7 and status 22. It does not connect first, and each value starts at -1,
            // so if neither call writes its value the result is -2.
            int fingerCapacity = -1;
            this.Clock?.GetDeviceStatus(this.DeviceId, 7, ref fingerCapacity);

            int faceCapacity = -1;
            this.Clock?.GetDeviceStatus(this.DeviceId, 22, ref faceCapacity);
            return fingerCapacity + faceCapacity;
        }

        /// <summary>
        /// Releases nothing and does not disconnect. Callers must call Disconnect themselves to
        /// close the port.
        /// </summary>
        public void Dispose()
        {
        }


        #endregion

        #region additional classes

        /// <summary>
        /// نوع دستگاه
        /// </summary>
        private enum CURDEVICETYPE
        {
            [System.ComponentModel.Description("this means connection through COM port")]
            DEVICE_COM = 0,      //see device link by network or serial port
            [System.ComponentModel.Description("this means connection through net work")]
            DEVICE_NET = 1,      //this means connection through net work
            [System.ComponentModel.Description("this means connection through DEVICE_P2S")]
            DEVICE_P2S = 2,      //see device link by P2S(Cloud server)
            [System.ComponentModel.Description("this means connection through USB")]
            DEVICE_USB = 3,      //see device link by USB

        };

        /// <summary>
        /// بازگشایی درب وضعیت
        /// </summary>
        private enum DoorStatus
        {
            /// <summary>
            /// Values 1 and 2 match the codes OpenGate passes to SetDoorStatus to open and then
            /// close the door.
            /// </summary>
            FORCEOPEN = 1,          //Force open
            FORCECLOSE = 2,         //Force lock
            SOFTWAREOPEN = 3,       //Cancel Alarm
            RESTORETOAUTO = 4,      //Restore to Auto
            REBOOT_FPA_MACHINE = 5,      //Reboot auto indentify machine
            DEASSERT_ALARM = 6,       //Deassert alarm
        };

        /// <summary>
        /// The constructor sets all six fields to the same value, such as 0 for a cleared time.
        /// </summary>
        private struct TimeInfo
        {
            public int nYear;
            public int nMonth;
            public int nDay;
            public int nHour;
            public int nMinute;
            public int nDayofWeek;
            public TimeInfo(int init)
            {
                nYear = nMonth = nDay = nHour = nMinute = nDayofWeek = init;
            }
        };

        /// <summary>
        /// اطلاعات لاگ تایم
        /// </summary>
        private struct PasstimeInfo
        {
            public byte bSHour;
            public byte bSMinute;
            public byte bEHour;
            public byte bEMinute;
        }

        /// <summary>
        /// Filled field by field through the ref arguments of GetAllGLogDataWithSecond. The enroll
        /// number, date parts, verify mode and event are read afterwards.
        /// </summary>
        private struct GeneralLogInfo
        {
            public int dwTMachineNumber;
            public int dwEnrollNumber;
            public int dwEMachineNumber;
            public int dwVerifyMode;
            public int dwInout;
            public int dwEvent;
            public int dwYear;
            public int dwMonth;
            public int dwDay;
            public int dwHour;
            public int dwMinute;
            public int dwSecond;
        }

        /// <summary>
        /// اطلاعات لاگ تایم
        /// </summary>
        public struct GeneralLogInfoLongID
        {
            /// <summary>
            /// strAliasID is set only after a successful read, from the variant the library
            /// returns.
            /// </summary>
            public int dwTMachineNumber;
            public string strAliasID;
            public int dwVerifyMode;
            public int dwInout;
            public int dwEvent;
            public int dwYear;
            public int dwMonth;
            public int dwDay;
            public int dwHour;
            public int dwMinute;
            public int dwSecond;
        }

        private struct SuperLogInfo
        {
            public int dwTMachineNumber;
            public int dwSEnrollNumber;
            public int dwSEMachineNumber;
            public int dwGEnrollNumber;
            public int dwGEMachineNumber;
            public int dwFingerNumber;
            public int dwManipulation;
            public int dwYear;
            public int dwMonth;
            public int dwDay;
            public int dwHour;
            public int dwMinute;
        }

        /// <summary>
        /// Error and log code to text tables for the clock library.
        /// </summary>
        private class Common
        {
            /// <summary>
            /// این متد پیام خطای خوانده شده را از مجموعه کد های خطا برای نمایش در کاربر دراختیار قرار می دهد ./
            /// این متد بر اساس خطای دریافت شده به کاربر توصیف صحت یا عدم صحت خطا یا نتیجه عملیات فراخوانی و توصیف کامل نتیجه عملیات را اعلان می دارد
            /// </summary>
            /// <param name="nErrorCode"> مجموعه کد های خطا</param>
            /// <returns>خطا به صورت متن</returns>
            public static string FormErrorStr(int nErrorCode)
            {
                // Codes 0 to 8 map to the same names as ShowLastErrorInfo. Any other code gives
                // "Not My Fault".
                switch (nErrorCode)
                {
                    case 0: return "SUCCESS";
                    case 1: return "ERR_COMPORT_ERROR";
                    case 2: return "ERR_WRITE_FAIL";
                    case 3: return "ERR_READ_FAIL";
                    case 4: return "ERR_INVALID_PARAM";
                    case 5: return "ERR_NON_CARRYOUT";
                    case 6: return "ERR_LOG_END";
                    case 7: return "ERR_MEMORY";
                    case 8: return "ERR_MULTIUSER";
                    default: return "Not My Fault";
                }
            }

            /// <summary>
            /// مقادیر مشخصه آن به صورت متن قالب بندی شده است
            /// </summary>
            /// <param name="nVerify">نام متغیر</param>
            /// <param name="nEnrollNum">تعداد ذخیره شدن روی دستگاه  </param>
            /// <returns>به صورت متن</returns>
            static string FormString(int nVerify, int nEnrollNum)
            {
                // Taking nVerify modulo 8 keeps non-negative codes in 0 to 7. For example, 13
                // gives 5, which is "IllegalOpen" when nEnrollNum is 0 and "in" otherwise. A
                // negative code gives a negative remainder and the final text.
                int n = nVerify % 8;
                if (nEnrollNum == 0)
                    switch (n)
                    {
                        case 0: return "Closed";
                        case 1: return "Opened";
                        case 2: return "HandOpen";
                        case 3: return "ProcOpen";
                        case 4: return "ProcClose";
                        case 5: return "IllegalOpen";
                        case 6: return "IlleagalRemove";
                        case 7: return "Alarm";
                        case 8: return "--";
                    }
                else
                    switch (n)
                    {
                        case 0: return "Normal";
                        case 1: return "f1";
                        case 2: return "f2";
                        case 3: return "f3";
                        case 4: return "f4";
                        case 5: return "in";
                        case 6: return "out";
                        case 7: return "--";
                    }
                return "Not my fault";
            }

            /// <summary>
            /// Maps management log codes 3 to 12 to action names. Any other code gives "error".
            /// </summary>
            private static string FormSLogStr(int dwIdentify)
            {
                switch (dwIdentify)
                {
                    case 3: return "Enroll User";
                    case 4: return "Enroll Manager";
                    case 5: return "Delete Fp Data";
                    case 6: return "Delete Password";
                    case 7: return "Delete All LogData";
                    case 8: return "Delete Card Data";
                    case 9: return "Modify System Info";
                    case 10: return "Modify System Time";
                    case 11: return "Modify Log Setting";
                    case 12: return "Modify Comm Setting";
                    default: return "error";
                }
            }

            private static void DebugOut(string msg)
            {
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(false);
                var methodName = stackTrace.GetFrame(1).GetMethod().Name;
            }
        }

        #region Not supported by this device

        /// <summary>
        /// The members from here to the end of this region throw NotImplementedException, so
        /// callers must not reach them for this device.
        /// </summary>
        public override bool BeginBatchUpdate()
        {
            throw new NotImplementedException();
        }

        public override bool CancelBatchUpdate()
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

        public override void GetImageFromDevice(string personId, string path)
        {
            throw new NotImplementedException();
        }

        public override bool GetIsItOldOrNot()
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

        public override bool UpdateFirmware(string filePath)
        {
            throw new NotImplementedException();
        }

        public override bool VerifyFinger(int personNo, int fingerNo)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// The SDK calls behind the daily and weekly schedules are not known here, so these are
        /// not supported, as Device leaves its unsupported members.
        /// </summary>
        public List<DailySchedule> GetDailySchedule(int dayIndex)
        {
            throw new NotImplementedException();
        }

        public bool SetDailySchedule(int dayIndex, List<DailySchedule> dailySchedule)
        {
            throw new NotImplementedException();
        }

        public WeeklySchedule? GetWeeklySchedule(int weekIndex)
        {
            throw new NotImplementedException();
        }

        public bool SetWeeklySchedule(int weekIndex, WeeklySchedule weeklySchedule)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// One text value per weekday, exchanged through GetWeeklySchedule and SetWeeklySchedule.
        /// </summary>
        public struct WeeklySchedule
        {
            public string Saturday { get; set; }
            public string Sunday { get; set; }
            public string Monday { get; set; }
            public string Tuesday { get; set; }
            public string Wednesday { get; set; }
            public string Thursday { get; set; }
            public string Friday { get; set; }
        }

        /// <summary>
        /// Start and end hour and minute of one daily window, held as text.
        /// </summary>
        public struct DailySchedule
        {
            public string StartHour { get; set; }
            public string StartMinute { get; set; }
            public string EndHour { get; set; }
            public string EndMinute { get; set; }
        }
        /// <summary>
        /// Built by GetUserAccessInfo and read by SetUserAccessInfo. Only the year, month and day
        /// of the two dates are sent, so their time parts have no effect.
        /// </summary>
        public struct UserAccessInfo
        {
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public int WeeklyScheduleId { get; set; }
            public int GroupId { get; set; }
        }

        #endregion
    }
}
