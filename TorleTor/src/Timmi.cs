/*
 * Wraps a COM clock object to serve as a fingerprint, card, password and face attendance device.
 * Attendance logs are pulled in batches: IsEmpty refills _records through GetGeneralLogData,
 * GetRecord returns the entry at _currentRecordIndex, and NextRecord advances it. Already-returned
 * logs are remembered as "id_timestamp" keys in _allDeviceRecords, so re-reading the device log
 * yields only new entries. Those keys can be seeded by the constructor and are cleared by
 * DeleteDeviceRecords once the device log is emptied. User data is read and written per backup
 * number: 0–9 are finger templates, 10 is the password, 11 is the card and 50 is the face photo,
 * which travels as base64 chunks. Clock call failures mostly become HardwareException, with text
 * from ShowLastErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TorleTor.Utilities;
using FP_CLOCKLib;
using Encoding = System.Text.Encoding;

namespace TorleTor
{
    public class Timmi : FaceFingerDevice, IDisposable
    {
        #region Constructor and Fields

        public override MediaSupport? TemplateFilterType { get; set; }
        /// <summary>
        /// Size in bytes of the unmanaged buffer that receives a face photo. It also serves as the
        /// upper bound a reported photo length must not exceed before bytes are copied out.
        /// </summary>
        private const int FaceDataUnmanagedLengthSize = 400800;
        /// <summary>
        /// Length of the zero-filled byte array sent as the data argument when a card number or
        /// password is stored. For those backups the real value travels in the final integer
        /// argument.
        /// </summary>
        private const int FaceDataLengthSize = 1888;
        /// <summary>
        /// Backup number that DeleteUser passes to DeleteEnrollData.
        /// </summary>
        private const int AllTempalteData = 12;
        private const int AllFingerPrintData = 13;
        /// <summary>
        /// Backup number of the face photo. Backup numbers below it are read through GetEnrollData,
        /// and this exact value is read through GetEnrollPhotoCS.
        /// </summary>
        private const int FaceData = 50;
        /// <summary>
        /// Backup number whose GetEnrollData flag output carries the user's password.
        /// </summary>
        private static byte PasswordBackup = 10;
        /// <summary>
        /// Backup number whose GetEnrollData flag output carries the user's card number.
        /// </summary>
        private static byte CardData = 11;
        /// <summary>
        /// Backup numbers 0 to 9, treated as finger template slots. GetUserInfo loops over them,
        /// and GetAllUserInfo and GetDetailsUserInfo use them to recognise finger entries.
        /// </summary>
        private readonly byte[] FingersBackups = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
        private readonly FP_CLOCKClass _clock;
        /// <summary>
        /// Key "id_yyyy/MM/dd HH:mm:ss" for every log already handed out or seeded. The list
        /// persists across reads until DeleteDeviceRecords clears it, which is what keeps re-read
        /// device logs from being returned twice.
        /// </summary>
        private readonly List<string> _allDeviceRecords = new List<string>();
        /// <summary>
        /// Current batch of new log records. It stays null until the first IsEmpty call.
        /// </summary>
        private List<FaceIdRecord> _records;
        /// <summary>
        /// Position of the next record in _records. IsEmpty resets it to 0 whenever a new batch is
        /// fetched.
        /// </summary>
        private int _currentRecordIndex;

        /// <summary>
        /// Used only by SaveFaceZLog to name the log file, with dots replaced by underscores.
        /// </summary>
        private string _IpAddress;

        public int DeviceId { get; private set; }
        public int Password { get; set; }

        public string DeviceName { get; set; } = String.Empty;


        /// <summary>
        /// To get the number of records in the machine buffer
        /// </summary>
        public int BufferCount
        {
            get
            {
                // Counts the remembered keys in _allDeviceRecords, including seeded ones, rather
                // than asking the device.
                return _allDeviceRecords.Count;
            }
        }

        /// <summary>
        /// To set number of record read at a time from machine buffer
        /// </summary>
        public int DeviceRecordReadCount { get; set; }

        /// <summary>
        /// ForceFully delete read records from machine buffer
        /// </summary>
        public bool ForceDeleteReadRecord { get; set; }

        /// <summary>
        /// To Write FaceZLog
        /// </summary>
        public bool DoCreateFaceZLog { get; set; }

        /// <summary>
        /// Asks GetDeviceStatus for status index 3. The count starts at -1, so -1 is returned if
        /// the call does not write to it.
        /// </summary>
        public override int EnrolledFingerPrintCount
        {
            get
            {
                if (!Connected) Connect();
                int count = -1;
                _clock.GetDeviceStatus(DeviceId, 3, ref count);
                return count;
            }
            set
            {
                // Read-only in practice: assigning a value always throws.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Uses device id 1 when no id is given.
        /// </summary>
        public Timmi(TCPIPConnection connection, int password) : this(connection, password, 1) { }

        public Timmi(TCPIPConnection connection, int passowrd, int deviceId) : this(connection, passowrd, deviceId, null)
        {

        }

        /// <summary>
        /// When bufferRecords is supplied, their keys are preloaded, so those logs are skipped on
        /// every later read from the device.
        /// </summary>
        public Timmi(TCPIPConnection connection, int passowrd, int deviceId, List<FaceIdRecord> bufferRecords)
        {
            // Set before SetAllRecordsBuffer runs, so seeding the buffer writes no log file.
            // Logging can be switched on afterwards.
            DoCreateFaceZLog = false;
            _clock = new FP_CLOCKClass();
            _connection = connection;
            DeviceId = deviceId;
            Password = passowrd;
            if (bufferRecords != null)
            {
                SetAllRecordsBuffer(bufferRecords);
            }
        }

        #endregion

        #region OverridedMethods

        /// <summary>
        /// To Check the provided SerialNumber is authorized by BRIRARIA for NotBrirariaZk enrollment
        /// </summary>
        /// <param name="serialNumber">Serial number to match</param>
        /// <returns></returns>
        public bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            // When Helper.SkipSerial is set, every serial is accepted without any range or
            // resource check.
            if (Helper.SkipSerial)
            {
                return true;
            }

            // Keeps only the digits, so the fixed ranges and the resource rows are compared
            // against the same digits-only form.
            serialNumber = Helper.GetNumericChars(serialNumber).ToString();

            var intSerialNumber = Convert.ToInt64(serialNumber);
            // The fixed ranges are tested first. The first two pairs use strict bounds, so their
            // end values do not match; all the others include both ends.
            if (
                    (intSerialNumber > 6070066071400001 && intSerialNumber < 6070066071400020)
                    || (intSerialNumber > 6070066071400121 && intSerialNumber < 6070066071400220)
                    || (intSerialNumber >= 6647162400051 && intSerialNumber <= 6647162400550)
                    || (intSerialNumber >= 6647171000000 && intSerialNumber <= 6647171000350)
                    || (intSerialNumber >= 6070066071400121 && intSerialNumber <= 6070066071400220)
                    || (intSerialNumber >= 6110066103000000 && intSerialNumber <= 6110066103000300)
                    || (intSerialNumber >= 7020067021400000 && intSerialNumber <= 7020067021400300)
                    || (intSerialNumber >= 7020067020200001 && intSerialNumber <= 7020067020200003)
                    || (intSerialNumber >= 3990172660001 && intSerialNumber <= 3990172660400)

                    || (intSerialNumber >= 9173160001 && intSerialNumber <= 9173160510)
                    || (intSerialNumber >= 174260001 && intSerialNumber <= 174260510)
                    || (intSerialNumber >= 3574180300551 && intSerialNumber <= 3574180300575)
                    || (intSerialNumber >= 3574180300776 && intSerialNumber <= 3574180300802)
                    || (intSerialNumber >= 3574180300804 && intSerialNumber <= 3574180300808)
                    || (intSerialNumber >= 3574180300818 && intSerialNumber <= 3574180300823)
                    || (intSerialNumber >= 3574180300851 && intSerialNumber <= 3574180300864)
                    || (intSerialNumber >= 3574180300866 && intSerialNumber <= 3574180300891)
                    || (intSerialNumber >= 3574180300914 && intSerialNumber <= 3574180301000)
                    || (intSerialNumber >= 182260001 && intSerialNumber <= 182260510)
                    || (intSerialNumber >= 9182260001 && intSerialNumber <= 9182260510)
                    || (intSerialNumber >= 183760449 && intSerialNumber <= 183760948)
                    || (intSerialNumber >= 6647161400127 && intSerialNumber <= 6647161400276)
                    || (intSerialNumber >= 6647153200003 && intSerialNumber <= 6647153200202)
                    || (intSerialNumber >= 6647151500001 && intSerialNumber <= 6647151500100)
                    || (intSerialNumber >= 66471000001 && intSerialNumber <= 66471000300)
                    || (intSerialNumber >= 3574184101496 && intSerialNumber <= 3574184101560)

                    || (intSerialNumber >= 9192460012 && intSerialNumber <= 9192460612)
                    || (intSerialNumber >= 193860001 && intSerialNumber <= 193860310)
                    || (intSerialNumber >= 6181560001 && intSerialNumber <= 6181560100)

                    || (intSerialNumber >= 9192460013 && intSerialNumber <= 9192460612)
                  )
            {
                return true;
            }

            // Falls back to an embedded resource list when no fixed range matched. If the resource
            // is missing, the method ends with false.
            var ar = System.Reflection.Assembly.GetExecutingAssembly();
            const string resourceName = "TorleTor.NotBrirariaZkAuthorizedSerialNumbers.txt";
            using (Stream stream = ar.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                    using (var sr = new StreamReader(stream))
                    {
                        var outTxt = sr.ReadToEnd();
                        // If Helper.Decrypt throws, outTxt keeps the raw resource text, and the
                        // rows are parsed from that instead.
                        try
                        {
                            outTxt = Helper.Decrypt(outTxt, null, true);
                        }
                        catch
                        {

                        }

                        // Splitting on every newline character with RemoveEmptyEntries handles
                        // both "\r\n" and "\n" endings without producing blank rows.
                        foreach (var row in outTxt.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            // A row without "-" is one serial, compared by its digits with the
                            // digits-only input.
                            if (!row.Contains("-"))
                            {
                                if (Helper.GetNumericChars(row).ToString().Equals(serialNumber))
                                {
                                    return true;
                                }
                            }

                            // A row with "-" is an inclusive "low-high" range. For example, the
                            // row "100-200" matches 100, 150 and 200 but not 201.
                            if (row.Contains("-"))
                            {
                                var serialNumberNo = long.Parse(serialNumber);
                                if (Helper.GetNumericChars(row.Split('-')[0].Trim()) <= serialNumberNo && Helper.GetNumericChars(row.Split('-')[1].Trim()) >= serialNumberNo)
                                {
                                    return true;
                                }
                            }
                        }
                    }
            }

            // Reached when no fixed range and no resource row matched, or when the resource stream
            // is missing.
            return false;
        }

        public override void Connect()
        {
            throw new NotSupportedException();
        }

        public override void Disconnect()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Drops any existing connection first, so the check always reflects a fresh Connect. The
        /// three flag parameters do not affect the result.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            if (Connected)
                Disconnect();

            Connect();
            return Connected;
        }

        /// <summary>
        /// Unlike GetSerialNumber, a failure here is only logged and never thrown. The caller then
        /// gets the initial empty string, or whatever the clock wrote.
        /// </summary>
        public override string GetSerial()
        {
            if (!Connected) Connect();

            var str = "";
            if (!_clock.GetSerialNumber(DeviceId, ref str))
            {
                Logger.Log(TraceEventType.Error, "\nError in Method:" + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return str;
        }

        public override DateTime GetDateTime()
        {
            if (!Connected) Connect();

            int year = 0,
                month = 0,
                day = 0,
                hour = 0,
                minute = 0,
                second = 0;

            // Tries up to three times and stops early once year and month are both positive. A
            // 2-second sleep follows each failed try, so three failures cost about 6 seconds
            // before giving up.
            for (int i = 0; i < 3; i++)
            {
                _clock.GetDeviceTime(DeviceId,
                    ref year,
                    ref month,
                    ref day,
                    ref hour,
                    ref minute,
                    ref second);
                if (year > 0 && month > 0)
                {
                    break;
                }

                Thread.Sleep(2000);
            }

            // Returns DateTime.MinValue when the year or month is still 0. The seconds read from
            // the device are dropped, so the result has minute precision.
            return year == 0 || month == 0
                ? DateTime.MinValue
                : new DateTime(year, month, day, hour, minute, 0);
        }

        public override void SetDateTime(DateTime dateTime)
        {
            if (!Connected) Connect();
            _clock.SetDeviceTime(DeviceId);
        }

        /// <summary>
        /// Disable or enable device
        /// </summary>
        public override void ChangeDeviceAbility(bool enabled)
        {
            if (!Connected) Connect();

            // The clock takes 1 to enable and 0 to disable.
            if (!_clock.EnableDevice(DeviceId, enabled ? 1 : 0))
            {
                throw new HardwareException(string.Format("device can't be {0}", enabled ? "enabled" : "disabled"));
            }
        }

        /// <summary>
        /// Returns whatever the caller put in DeviceName; it is empty by default.
        /// </summary>
        public override string GetModel()
        {
            return DeviceName;
        }

        public override StFaceType GetDeviceType()
        {
            throw new NotSupportedException();
        }

        public override string GetFirmwareVersion()
        {
            if (!Connected) Connect();
            var str = "";
            if (!_clock.GetProductCode(DeviceId, ref str))
            {
                throw new HardwareException("Method can't received FirmwareVersion!");
            }

            return str;
        }

        /// <summary>
        /// Refills when nothing has been fetched yet or the current batch is used up. Example:
        /// after five records are consumed, the index is 5 and the count is 5, so hasRecord is true
        /// and a new batch is read. If that batch is empty and ForceDeleteReadRecord is set, the
        /// device log is emptied.
        /// </summary>
        public override bool IsEmpty()
        {
            if (_records == null || _currentRecordIndex >= _records.Count)
            {
                bool hasRecord = _records != null && _records.Count > 0;
                // The index is reset before fetching, so the first record of the new batch is the
                // next one returned.
                _currentRecordIndex = 0;

                GetGeneralLogData(out _records);

                if (_records.Count == 0 & hasRecord && ForceDeleteReadRecord)
                {
                    DeleteDeviceRecords();
                }
            }

            return _records.Count == 0;
        }

        public override Record GetRecord()
        {
            // IsEmpty may fetch a new batch as a side effect, so GetRecord can trigger device
            // reads.
            if (IsEmpty())
            {
                throw new HardwareIsEmptyException();
            }

            if (_currentRecordIndex <= _records.Count - 1)
            {
                return _records[_currentRecordIndex];
            }
            return null;
        }

        public override void NextRecord()
        {
            // There is no bounds check here. The next IsEmpty or GetRecord call notices the batch
            // is used up and fetches another.
            _currentRecordIndex++;
        }

        /// <summary>
        /// ReadAllGLogData loads the device log, then GetAllGLogDataWithSecond is called
        /// repeatedly, each successful call yielding one entry. Reading stops after two consecutive
        /// failed calls, because any success resets the counter. Entries whose key is already in
        /// _allDeviceRecords are skipped, so only new logs are returned. If ReadAllGLogData fails,
        /// an empty list is returned.
        /// </summary>
        public void GetGeneralLogData(out List<FaceIdRecord> records)
        {
            if (!Connected) Connect();
            records = new List<FaceIdRecord>();
            if (!_clock.ReadAllGLogData(DeviceId))
            {
                return;
            }

            int verifyMode = 0,
                productId = 0,
                workStatus = 0,
                enrollNumber = 0,
                enrollMachineNumber = 0,
                eventCode = 0,
                year = 0,
                month = 0,
                day = 0,
                hour = 0,
                minute = 0,
                second = 0;

            int invaldCounter = 0;

            do
            {
                if (_clock.GetAllGLogDataWithSecond(DeviceId,
                    ref productId,
                    ref enrollNumber,
                    ref enrollMachineNumber,
                    ref verifyMode,
                    ref workStatus,
                    ref eventCode,
                    ref year,
                    ref month,
                    ref day,
                    ref hour,
                    ref minute,
                    ref second))
                {
                    // A success resets the failure count, so only two failures in a row end the
                    // loop.
                    invaldCounter = 0;
                    try
                    {
                        // The DateTime constructor throws for impossible field values, such as
                        // month 0. Such an entry is logged in the catch and skipped, and reading
                        // continues.
                        var record = new FaceIdRecord()
                        {
                            ID = Convert.ToInt64(enrollNumber),
                            DateTime = new DateTime(year, month, day, hour, minute, second),
                            IOType = IOType.None
                        };
                        // Built in the same format as the keys in SetAllRecordsBuffer, so seeded
                        // and freshly read entries match. For user 25 the key is "25_" followed by
                        // the timestamp.
                        string recordKey = record.ID + "_" + record.DateTime.ToString("yyyy/MM/dd HH:mm:ss");

                        // A linear search over every remembered key, so the cost grows with the
                        // size of _allDeviceRecords.
                        if (_allDeviceRecords.IndexOf(recordKey) < 0)
                        {
                            // The verify mode and IO type are filled in only for records that are
                            // actually returned.
                            SetVerifyMode(verifyMode, ref record);
                            SetIoType(workStatus, ref record);
                            _allDeviceRecords.Add(recordKey);
                            records.Add(record);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(TraceEventType.Error, "\nError in " + System.Reflection.MethodBase.GetCurrentMethod().Name + "\nMessage: " + ex.Message.ToString());
                    }
                }
                else // machine buffer becomes empty
                {
                    invaldCounter++;
                }

            } while (invaldCounter < 2);
        }

        /// <summary>
        /// To Delete all record from machine buffer after storing them in _allDeviceRecords array
        /// </summary>
        /// <returns></returns>
        public bool DeleteDeviceRecords()
        {
            // Writes every remembered key to the log before the device log is emptied, so the log
            // shows what was considered already read.
            if (!Connected) Connect();
            SaveFaceZLog("Start Delete Record. BufferCount=" + BufferCount.ToString());

            var str = "";
            foreach (var st in _allDeviceRecords)
            {
                str = str + "(" + st + ") , ";
            }


            SaveFaceZLog("Buffer Records:" + str);

            // Empties the whole general log on the device, not just the records returned so far.
            var result = _clock.EmptyGeneralLogData(DeviceId);

            if (!result)
            {
                throw new HardwareException("Device Can't Delete Record!");
            }

            SaveFaceZLog("Clear Buffer Records." + Environment.NewLine + " -------------------------");

            // The keys are cleared only after the device deletion succeeds. If it throws, they
            // stay, and entries re-read from the device are still suppressed.
            _allDeviceRecords.Clear();

            return result;
        }

        /// <summary>
        /// Fill _allDeviceRecords with records
        /// </summary>
        /// <param name="records">Records to fill</param>
        /// <returns></returns>
        public bool SetAllRecordsBuffer(List<FaceIdRecord> records)
        {
            // Logging happens only for a non-null list. A null list makes the foreach throw, which
            // the catch turns into false.
            if (records != null)
            {
                SaveFaceZLog("Fill Buffer. BufferCount =" + records.Count.ToString() + " At " + DateTime.Now);
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                // Keys added before an exception stay in _allDeviceRecords even though false is
                // returned.
                foreach (var record in records)
                {
                    _allDeviceRecords.Add(record.ID + "_" + record.DateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    sb.Append("(" + record.ID + "_" + record.DateTime.ToString("yyyy/MM/dd HH:mm:ss") + "), ");
                }
                SaveFaceZLog("Fill Buffer Records: " + sb.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SetVerifyMode(int verifyMode, ref FaceIdRecord record)
        {
            // Verify codes not listed here, such as 0 or 2, leave the record's check-method fields
            // at their defaults.
            switch (verifyMode)
            {
                case 1:
                case 7:
                    record.FingerPrint = true;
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
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
                    record.Camera = true;
                    break;
            }
        }

        /// <summary>
        /// The ioType value does not change the result. Every record gets IOType.None, and then its
        /// derived record types are refreshed through UpdateRecTypesAndRawData.
        /// </summary>
        public void SetIoType(int ioType, ref FaceIdRecord record)
        {
            record.IOType = IOType.None;
            record.UpdateRecTypesAndRawData(false);
        }

        public override bool DeleteAllUsers()
        {
            if (!Connected) Connect();
            var ret = _clock.EmptyEnrollData(DeviceId);
            if (!ret)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }
            return ret;
        }

        public override bool DeleteUser(long userId)
        {
            if (!Connected) Connect();
            // DeviceId is passed both as the device and as the machine number, with backup number
            // AllTempalteData. The user id is narrowed to int.
            var ret = _clock.DeleteEnrollData(DeviceId, (int)userId, DeviceId, AllTempalteData);
            if (!ret)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }
            return ret;
        }

        /// <summary>
        /// Fetches only ids and privileges, not names or templates. Returns false when the list is
        /// null or empty.
        /// </summary>
        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            if (!Connected) Connect();
            stFaceUserInfoList = GetAllUserInfo(false);
            if (stFaceUserInfoList?.Count > 0)
            {
                return true;
            }
            return false;
        }

        public override bool GetSerialNumber(out string serialNumber)
        {
            if (!Connected) Connect();
            var ss = string.Empty;
            var ret = _clock.GetSerialNumber(DeviceId, ref ss);
            if (!ret)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }
            // Only the digits of the device serial are kept. For example, "AB-123" becomes "123",
            // matching the format used by IsValidBrirariaZkSerialNumber.
            serialNumber = Helper.GetNumericChars(ss).ToString();
            return ret;
        }

        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            if (!Connected) Connect();
            // Valid indexes match the finger backup numbers 0–9 in FingersBackups.
            if (fingerIndex < 0 || fingerIndex > 9)
            {
                throw new ArgumentException("FingerIndex must be between 0 and 9");
            }

            var ret = _clock.DeleteEnrollData(DeviceId, (int)perno, DeviceId, fingerIndex);
            if (!ret)
            {
                throw new HardwareException(ShowLastErrorInfo);
            }
            return ret;
        }

        public override StFaceFingerUserInfo GetUserInfo(long userId)
        {
            if (!Connected) Connect();

            // userId is narrowed to int for all the clock calls below.
            var perno = (int)userId;
            int flag = 0, privilege = 0;
            object info = null;
            StFaceFingerUserInfo fInfo = new StFaceFingerUserInfo();
            fInfo.Id = perno;
            fInfo.PersonalNumber = Convert.ToString(userId);
            fInfo.FingerData = new List<StFaceFingerUserInfo.Finger>();

            foreach (var fingerIndex in FingersBackups)
            {
                info = null;
                // A finger template arrives as an int[] and is stored as a comma-joined string.
                // For example, {12,-3,40} becomes "12,-3,40", and Lenght holds its character
                // count, 8.
                if (_clock.GetEnrollData(DeviceId, perno, DeviceId, fingerIndex, ref privilege, ref info, ref flag))
                {
                    int[] b = (int[])info;
                    var ResultStr = string.Join(",",
                            (Array.ConvertAll(
                                  b,
                                  item => item.ToString()))
                           );

                    StFaceFingerUserInfo.Finger f = new StFaceFingerUserInfo.Finger
                    {
                        FingerIndex = fingerIndex,
                        Lenght = ResultStr.Length,
                        Template = ResultStr
                    };

                    fInfo.FingerData.Add(f);
                }
            }

            // An empty finger list becomes null, so callers see null rather than an empty list
            // when no finger is enrolled.
            if (fInfo.FingerData.Count == 0)
            {
                fInfo.FingerData = null;
            }

            info = null;
            // For the password backup, the value is returned in flag, not in info.
            if (_clock.GetEnrollData(DeviceId, perno, DeviceId, PasswordBackup, ref privilege, ref info, ref flag))
            {
                fInfo.Password = Convert.ToString(flag);
            }

            // For the card backup, the card number is also returned in flag.
            if (_clock.GetEnrollData(DeviceId, perno, DeviceId, CardData, ref privilege, ref info, ref flag))
            {
                fInfo.CardNumber = flag.ToString();
            }

            info = null;
            if (_clock.GetUserName(0, DeviceId, perno, DeviceId, ref info))
            {
                fInfo.UserName = (string)info;
            }

            int faceDataLength = 0;
            // Unmanaged memory receives the photo. Bytes are copied out only when the reported
            // length fits inside the allocated 400800 bytes.
            var pFaceData = Marshal.AllocHGlobal(FaceDataUnmanagedLengthSize);
            if (_clock.GetEnrollPhotoCS(DeviceId, perno, ref faceDataLength, pFaceData)
                && faceDataLength >= 0 && faceDataLength <= FaceDataUnmanagedLengthSize)
            {
                var faceData = new byte[faceDataLength];
                Marshal.Copy(pFaceData, faceData, 0, faceDataLength);

                fInfo.FaceImage = faceData;
                fInfo.FaceDataBytes = faceData;
                // FaceData holds the same bytes as base64 chunks of at most 4000 characters, made
                // by ConvertByteArrayToListString.
                var data = ConvertByteArrayToListString(faceData);
                fInfo.FaceData = data;
            }
            Marshal.FreeHGlobal(pFaceData);

            return fInfo;
        }

        public override List<StFaceFingerUserInfo> GetUserList()
        {
            return GetAllUserInfo(true);
        }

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
        /// Writes the name, face photo, finger templates, card and password, in that order. Each
        /// clock failure throws HardwareException, and the steps already completed stay on the
        /// device. The password is parsed as an int and is also passed with every finger template.
        /// </summary>
        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            int perno = (int)userInfo.Id;
            int passWord = !string.IsNullOrEmpty(userInfo.Password)
                                ? int.Parse(userInfo.Password)
                                : 0;
            int privilege = userInfo.Privilege;
            if (!string.IsNullOrEmpty(userInfo?.UserName))
            {
                object flag = new VariantWrapper(userInfo.UserName);
                if (!_clock.SetUserName(0, DeviceId, perno, DeviceId, ref flag))
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }

            if (userInfo.FaceData?.Count > 0)
            {
                var faceData = ConvertListStringToByteArray(userInfo.FaceData);
                // The buffer is at least FaceDataUnmanagedLengthSize bytes, and larger when the
                // photo is bigger, so Marshal.Copy always fits. The finally block frees it even
                // when the clock call throws.
                var pFaceData = Marshal.AllocHGlobal(Math.Max(FaceDataUnmanagedLengthSize, faceData.Length));
                try
                {
                    Marshal.Copy(faceData, 0, pFaceData, faceData.Length);
                    if (!_clock.SetEnrollPhotoCS(DeviceId, perno, faceData.Length, pFaceData))
                    {
                        throw new HardwareException(ShowLastErrorInfo);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pFaceData);
                }
            }

            if (userInfo.FingerData?.Count > 0)
            {
                foreach (var finger in userInfo.FingerData)
                {
                    // The reverse of the reading format: "12,-3,40" is parsed back to {12,-3,40}.
                    // Any non-numeric item makes int.Parse throw FormatException.
                    object tmpdata = new VariantWrapper(finger.Template.Split(',').Select(item => int.Parse(item)).ToArray());
                    if (!_clock.SetEnrollData(DeviceId, perno, DeviceId, finger.FingerIndex, privilege, ref tmpdata, passWord))
                    {
                        throw new HardwareException(ShowLastErrorInfo);
                    }
                }
            }

            if (!string.IsNullOrEmpty(userInfo.CardNumber))
            {
                // The data argument is a zero-filled placeholder; the card number itself goes in
                // the last argument, parsed with int.Parse.
                object tmpData = new VariantWrapper(new byte[FaceDataLengthSize]);
                if (!_clock.SetEnrollData(DeviceId, perno, DeviceId, CardData, privilege, ref tmpData, int.Parse(userInfo.CardNumber)))
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }

            if (!string.IsNullOrEmpty(userInfo.Password))
            {
                object tmpData = new VariantWrapper(new byte[FaceDataLengthSize]);
                // As with the card, the data is a placeholder, and the password travels as the
                // last integer argument.
                if (!_clock.SetEnrollData(DeviceId, perno, DeviceId, PasswordBackup, privilege, ref tmpData, passWord))
                {
                    throw new HardwareException(ShowLastErrorInfo);
                }
            }

            return true;
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            if (!Connected) Connect();
            // Deletes backup number 50, the face photo. The fingerIndex argument plays no part.
            if (!_clock.DeleteEnrollData(DeviceId, (int)perno, DeviceId, FaceData))
            {
                throw new HardwareException(ShowLastErrorInfo);
            }
            return true;
        }

        public override int GetDeviceAvailableFingerPrint()
        {
            return EnrolledFingerPrintCount;
        }

        public override int GetDeviceAvailableFacePrint()
        {
            if (!Connected) Connect();
            int aitfp = -1;
            // Asks GetDeviceStatus for status index 9. The value is -1 if the call does not write
            // to it.
            _clock.GetDeviceStatus(DeviceId, 9, ref aitfp);
            return aitfp;
        }

        private void SaveFaceZLog(string log)
        {
            // Does nothing unless DoCreateFaceZLog is set.
            if (!DoCreateFaceZLog) { return; }

            try
            {
                // The file path is the startup folder, then DeviceName, then the address with dots
                // replaced by underscores, plus ".txt". The folder is created on first use.
                var folderPath = System.Windows.Forms.Application.StartupPath + "\\" + DeviceName + "\\";
                var fileName = _IpAddress.Replace('.', '_') + ".txt";
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                File.AppendAllText(folderPath + fileName, DateTime.Now.ToString("yyyy/MM/dd HH:mm  ") + log + "" + Environment.NewLine);

                var faceFI = new FileInfo(folderPath + fileName);
                // Integer division rounds down to whole MiB, so rotation starts only at 11 MiB. A
                // 10.9 MiB file gives 10 and is kept. The file is renamed with the day stamp and
                // ".temp", replacing an earlier copy from the same day.
                if ((faceFI.Length / 1024 / 1024) > 10)
                {
                    if (File.Exists(folderPath + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp"))
                    {
                        File.Delete(folderPath + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                    }

                    File.Move(folderPath + fileName, folderPath + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                }
            }
            catch
            {

            }
        }
        #endregion

        #region PrivateMethods

        private string ShowLastErrorInfo
        {
            get
            {
                int lastEror = 0;
                // If GetLastError itself fails, code 10 is used, which falls through to the
                // "unkown" text.
                if (!_clock.GetLastError(ref lastEror))
                {
                    lastEror = 10;
                }
                var str = string.Empty;
                switch (lastEror)
                {
                    case 0:
                        str = "SUCCESS";
                        break;
                    case 1:
                        str = "ERR_COMPORT_ERROR";
                        break;
                    case 2:
                        str = "ERR_WRITE_FAIL";
                        break;
                    case 3:
                        str = "ERR_READ_FAIL";
                        break;
                    case 4:
                        str = "ERR_INVALID_PARAM";
                        break;
                    case 5:
                        str = "ERR_NON_CARRYOUT";
                        break;
                    case 6:
                        str = "ERR_LOG_END";
                        break;
                    case 7:
                        str = "ERR_MEMORY";
                        break;
                    case 8:
                        str = "ERR_MULTIUSER";
                        break;
                    default:
                        str = "unkown";
                        break;
                }

                return str;
            }
        }

        /// <summary>
        /// To Get all users of device
        /// </summary>
        /// <param name="isNeedAllInfo"></param>
        /// <returns></returns>
        private List<StFaceFingerUserInfo> GetAllUserInfo(bool isNeedAllInfo)
        {
            // ReadAllUserID loads the user table, then GetAllUserID returns one entry per user and
            // backup number. The same enrollNumber therefore appears once for each stored finger,
            // card, password or photo. Entries are merged into one item per Id. The loop ends
            // after the second failed call in total, since the counter is never reset.
            if (!_clock.ReadAllUserID(DeviceId))
            {
                throw new HardwareException(ShowLastErrorInfo);
            }

            int counter = 0;
            var list = new List<StFaceFingerUserInfo>();

            while (counter < 2)
            {
                StFaceFingerUserInfo item = null;

                int enrollNumber = 0, // To Get Enroll Number or User ID From Device 
                    machineNumber = 0, // To Get Machine Number From Device
                    backupNumber = 0, // To Get Backup Number From Device
                    privilege = 0, // To Get User Privilege From Device
                    flag = 0; // To Get Enable Flag From Device

                if (_clock.GetAllUserID(DeviceId, ref enrollNumber, ref machineNumber, ref backupNumber, ref privilege, ref flag))
                {
                    var index = list.FindIndex(stFaceFingerUserInfo => stFaceFingerUserInfo.Id == enrollNumber);
                    // The first entry seen for a user decides its Privilege and, when full info is
                    // requested, its name.
                    if (index < 0)
                    {
                        item = new StFaceFingerUserInfo();
                        item.Id = enrollNumber;
                        item.Privilege = privilege;

                        if (isNeedAllInfo)
                        {
                            object userName = null;
                            if (_clock.GetUserName(0, DeviceId, enrollNumber, machineNumber, ref userName))
                            {
                                item.UserName = userName.ToString();
                            }
                        }

                        list.Add(item);
                    }
                    else
                    {
                        item = list[index];
                    }

                    // Each entry's backup number decides which part of the merged item is filled
                    // from GetDetailsUserInfo: a finger template, the face photo, the password or
                    // the card.
                    if (isNeedAllInfo)
                    {
                        var user = GetDetailsUserInfo(enrollNumber, machineNumber, backupNumber, privilege);

                        if (user != null)
                        {
                            if (Array.Exists(FingersBackups, backup => backup == backupNumber) && user.FingerData.Count > 0)
                            {
                                item.FingerData.Add(user.FingerData[0]);
                            }
                            else if (backupNumber == FaceData)
                            {
                                item.FaceData = user?.FaceData;
                                item.FaceDataBytes = user?.FaceDataBytes;
                                item.FaceImage = user?.FaceImage;
                            }
                            else if (backupNumber == PasswordBackup)
                            {
                                item.Password = user.Password ?? string.Empty;
                            }
                            else if (backupNumber == CardData)
                            {
                                item.CardNumber = user.CardNumber ?? string.Empty;
                            }
                        }
                    }
                }
                else
                {
                    counter++;
                }
            }

            return list;
        }

        /// <summary>
        /// To Get details of user in terms of StFaceFigerInfo
        /// </summary>
        /// <param name="enrollNumber">perno of user</param>
        /// <param name="machineNumber"></param>
        /// <param name="backupNumber"></param>
        /// <param name="privilage"></param>
        /// <returns></returns>
        private StFaceFingerUserInfo GetDetailsUserInfo(int enrollNumber, int machineNumber, int backupNumber, int privilage)
        {
            object info = null;
            int flag = 0;

            StFaceFingerUserInfo result = new StFaceFingerUserInfo();
            result.FingerData = new List<StFaceFingerUserInfo.Finger>();

            // Backup numbers below 50 come from GetEnrollData. 0–9 give finger templates, 10 gives
            // the password and 11 gives the card; other values below 50 yield an item with no
            // data. 50 reads the photo, and anything above 50 returns the empty result.
            if (backupNumber < FaceData)
            {
                // On failure, the error is logged and a result with an empty FingerData list is
                // returned, so the caller adds nothing.
                if (!_clock.GetEnrollData(DeviceId, enrollNumber, machineNumber, backupNumber, ref privilage, ref info, ref flag))
                {
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ShowLastErrorInfo));
                    return result;
                }

                if (Array.Exists(FingersBackups, q => q == backupNumber))
                {
                    int[] b = (int[])info;
                    var ResultStr = string.Join(",",
                            (Array.ConvertAll(
                                  b,
                                  item => item.ToString()))
                           );

                    StFaceFingerUserInfo.Finger f = new StFaceFingerUserInfo.Finger
                    {
                        FingerIndex = backupNumber,
                        Lenght = ResultStr.Length,
                        Template = ResultStr
                    };

                    result.FingerData.Add(f);
                }
                else if (backupNumber == PasswordBackup)
                {
                    // The password and the card number are both returned through flag. info is
                    // used only for finger templates.
                    result.Password = flag.ToString();
                }
                else if (backupNumber == CardData)
                {
                    result.CardNumber = flag.ToString();
                }
            }
            else if (backupNumber == FaceData)
            {
                int faceDataLength = 0;
                // The unmanaged buffer is freed on both branches: after copying on success, or
                // before logging on failure.
                var pFaceData = Marshal.AllocHGlobal(FaceDataUnmanagedLengthSize);
                if (_clock.GetEnrollPhotoCS(DeviceId, enrollNumber, ref faceDataLength, pFaceData)
                    && faceDataLength >= 0 && faceDataLength <= FaceDataUnmanagedLengthSize)
                {
                    var faceData = new byte[faceDataLength];
                    Marshal.Copy(pFaceData, faceData, 0, faceDataLength);
                    Marshal.FreeHGlobal(pFaceData);

                    result.FaceImage = faceData;
                    result.FaceDataBytes = faceData;
                    var data = ConvertByteArrayToListString(faceData);
                    result.FaceData = data;
                }
                else
                {
                    Marshal.FreeHGlobal(pFaceData);
                    Logger.Log(TraceEventType.Error, string.Format("Error EnrollFace in \"{0}\" . Error message : {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ShowLastErrorInfo));
                    return result;
                }
            }

            return result;
        }

        private List<string> ConvertByteArrayToListString(byte[] packetData)
        {
            // Null, empty or all-zero input gives an empty list. The p > 0 check on bytes means
            // "any nonzero byte".
            if (packetData == null || packetData.Length == 0 || !Array.Exists(packetData, p => p > 0))
            {
                return new List<string>();
            }

            List<string> data = new List<string>();
            var base64 = Convert.ToBase64String(packetData);
            // Splits the base64 text into 4000-character chunks. Example: 9000 characters gives
            // 9000/4000 = 2 in integer division, so three passes produce chunks of 4000, 4000 and
            // 1000.
            for (int i = 0; i < Math.Floor(Convert.ToDecimal(base64.Length / 4000)) + 1; i++)
                data.Add(base64.Substring(i * 4000, Math.Min(4000, base64.Length - ((i) * 4000))));

            return data;
        }

        private byte[] ConvertListStringToByteArray(List<string> data)
        {
            // Null or empty input gives null. SetUserInfo checks FaceData?.Count > 0 first, so it
            // never receives that null.
            if (data == null || data.Count == 0) { return null; }
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (var item in data)
            {
                b.Append(item);
            }

            // Joining the chunks in order restores the exact base64 text made by
            // ConvertByteArrayToListString, which is why chunk order must be kept.
            return Convert.FromBase64String(b.ToString());
        }

        #endregion

        #region Not Implemented Methods
        /// <summary>
        /// Every member in this region, Dispose included, throws NotSupportedException for this
        /// device.
        /// </summary>
        public override bool BeginBatchUpdate()
        {
            throw new NotSupportedException();
        }

        public override bool CancelBatchUpdate()
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUserPalmTemplate(long perno, int fingerIndex)
        {
            throw new NotSupportedException();
        }

        public override bool EndBatchUpdate()
        {
            throw new NotSupportedException();
        }

        public override bool EnrollFinger(int personNo, int fingerNo)
        {
            throw new NotSupportedException();
        }

        public override int GetDeviceCapacity()
        {
            throw new NotSupportedException();
        }

        public override void GetImageFromDevice(string personId, string path)
        {
            throw new NotSupportedException();
        }

        public override bool GetIsItOldOrNot()
        {
            throw new NotSupportedException();
        }

        public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex)
        {
            throw new NotSupportedException();
        }

        public override int GetUserGroupIndex(long userId)
        {
            throw new NotSupportedException();
        }

        public override bool RefreshData()
        {
            throw new NotSupportedException();
        }

        public override void SendImageToDevice(string personId, string path)
        {
            throw new NotSupportedException();
        }

        public override bool SetUserGroupIndex(long userId, int userGroup)
        {
            throw new NotSupportedException();
        }

        public override bool UpdateFirmware(string filePath)
        {
            throw new NotSupportedException();
        }

        public override bool VerifyFinger(int personNo, int fingerNo)
        {
            throw new NotSupportedException();
        }

        public override bool EnrollFinger(long personNo, int fingerNo)
        {
            throw new NotSupportedException();
        }
        public void Dispose()
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
