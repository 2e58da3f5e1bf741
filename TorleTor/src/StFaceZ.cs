namespace TorleTor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Authentication;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    using zkemkeeper;

    using TorleTor.Utilities;
    using System.Diagnostics;
    using System.Net.Sockets;
    using System.Net;
    using System.Reflection;
    using System.Globalization;

    public partial class StFaceZ : FaceDevice, IDisposable
    {
        private object _deviceAlivingCheckLock = new object();

        public StFaceZ(TCPIPConnection connection)
            : this(connection, 1)
        {
            DoCreateFaceZLog = false;
        }

        public StFaceZ(TCPIPConnection connection, int deviceId)
        {
            IpAddress = connection.IP.Trim();
            DeviceId = deviceId;
            if (connection.Port > 0) NetPort = connection.Port;
            SetConnection(connection);
            _connector = new CZKEMClass();
            _allRecords = new List<string>();
        }

        public bool CheckForInvalidNetwork { get; set; }

        public int DeviceId { get; set; }

        public string IpAddress { get; set; }

        public int NetPort { get; set; }

        public int NetPassword { get; set; }

        public int NetTimeout { get; set; }

        public bool DoCreateFaceZLog { get; set; }

        public bool DeleteRecordAfterDumping { get; set; }

        public bool _connected { get; private set; }

        public override bool Connected
        {
            get { return _connected; }
        }

        public ConnectionTypes ConnectionType { get; set; }

        private bool _loadRecordImage;

        public bool LoadRecordImage
        {
            get { return _loadRecordImage; }
            set { _loadRecordImage = value; }
        }

        public long DeviceLastReadRecordCount
        {
            get { return deviceLastReadRecordCount; }
        }

        public int BufferCount
        {
            get { return _allRecords.Count; }
        }

        private bool _setDeviceEnable;

        public bool SetDeviceEnable
        {
            get { return _setDeviceEnable; }
            set { _setDeviceEnable = value; }
        }

        public bool KillConnection { get; set; }

        private CZKEMClass _connector;

        private void connector_OnDisConnected()
        {
            _connected = false;
        }

        private void connector_OnConnected()
        {
            _connected = true;
        }

        private List<string> _allRecords;

        public bool SetAutoDateTime(string formatedText)
        {
            return Helper.SetAutoDateTime(formatedText);
        }

        /// <summary>
        /// Seeds the duplicate buffer with records the caller already holds, so later reads skip
        /// them. Returns false if any record throws. Keys added before the failure stay.
        /// </summary>
        public bool SetAllRecordsBuffer(List<FaceIdRecord> initializeRecords)
        {
            try
            {
                initializeRecords.ForEach(record =>
                {
                    var key = string.Format("{0}-{1}", record.ID, record.DateTime.ToString("yy/MM/dd HH:mm:ss"));
                    _allRecords.Add(key);
                });
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first log entry on the device without touching _allRecords. It tries up to
        /// three fetches and gives null when all fail or the connection cannot be made.
        /// </summary>
        public FaceIdRecord ReadFirstRecordOnDevice(bool loadImage = false)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't ReadFirstRecordOnDevice");
                }

                int errorCode = 0;
                bool result = _connector.ReadAllGLogData(DeviceId);
                _connector.GetLastError(ref errorCode);

                if (result)
                {
                    for (int step = 0; step < 3; step++)
                    {
                        try
                        {
                            string enrollNumber;
                            int idwVerifyMode, idWInOutMode, idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond;
                            int idwWorkcode = 0;

                            if (_connector.SSR_GetGeneralLogData(DeviceId, out enrollNumber, out idwVerifyMode, out idWInOutMode, out idwYear, out idwMonth, out idwDay, out idwHour, out idwMinute, out idwSecond, ref idwWorkcode))
                            {
                                var record = new FaceIdRecord
                                                 {
                                                     ID = Convert.ToInt64(enrollNumber),
                                                     DateTime = new DateTime(idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond),
                                                     IOType = IOType.None
                                                 };

                                // Only absence (2) and mission (3) are mapped here. Modes 0 and 1
                                // leave IOType as None, unlike the bulk readers.
                                switch (idWInOutMode)
                                {
                                    case 2: record.IsLeaveOfAbsence = true; record.AbsenceType = 0; break;
                                    case 3: record.IsMission = true; record.AbsenceType = 0; break;
                                }

                                record.UpdateRecTypesAndRawData();

                                if (loadImage)
                                {
                                    try
                                    {
                                        int photoSize = 0;
                                        byte[] image = new byte[1048576 * 10];
                                        string filename = idwYear.ToString("0000") + idwMonth.ToString("00") + idwDay.ToString("00") + idwHour.ToString("00") + idwMinute.ToString("00") + idwSecond.ToString("00") + "-" + record.ID + ".jpg";

                                        if (_connector.GetPhotoByName(DeviceId, filename, out image[0], out photoSize)
                                            && photoSize > 50)
                                        {
                                            Array.Resize(ref image, photoSize);
                                            var stream = new MemoryStream(image);
                                            record.Photo = (Bitmap)Image.FromStream(stream);
                                            record.ImageData = stream;
                                        }
                                    }
                                    catch { }
                                }

                                return record;
                            }

                            SaveFaceZLog(string.Format("Method ReadFirstRecordOnDevice on step({0}): SSR_GetGeneralLogData return false", step));
                        }
                        catch (Exception ex)
                        {
                            SaveFaceZLog(string.Format("Exception on ReadFirstRecordOnDevice(SSR_GetGeneralLogData) on step({0}) , Exception:{1}", step, ex));
                        }
                    }
                }
                else
                {
                    SaveFaceZLog("Method ReadFirstRecordOnDevice: ReadAllGLogData return false");
                }
            }
            catch (Exception ex)
            {
                SaveFaceZLog(string.Format("Exception on ReadFirstRecordOnDevice , Exception:{0}", ex));
            }

            return null;
        }

        /// <summary>
        /// Walks the log up to the given position but only looks at the last five entries before
        /// it. For position 100 these are the entries at steps 95–99. The latest of them whose year
        /// is within one of the current year is returned. Null comes back when none qualify or
        /// position ≤ 0.
        /// </summary>
        public DateTime? GetRecordDateTimeOnPosition(int position)
        {
            DateTime? result = null;
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("GetRecordDateTimeOnPosition");
                }

                int errorCode = 0;
                bool readResult = _connector.ReadAllGLogData(DeviceId);
                _connector.GetLastError(ref errorCode);

                if (readResult)
                {
                    for (int step = 0; step < position; step++)
                    {
                        try
                        {
                            string enrollNumber;
                            int idwVerifyMode, idWInOutMode, idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond;
                            int idwWorkcode = 0;

                            if (_connector.SSR_GetGeneralLogData(DeviceId, out enrollNumber, out idwVerifyMode, out idWInOutMode, out idwYear, out idwMonth, out idwDay, out idwHour, out idwMinute, out idwSecond, ref idwWorkcode))
                            {
                                if (step < position - 5)
                                {
                                    continue;
                                }

                                var dateTime = new DateTime(idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond);
                                // Entries with a clearly wrong clock year are ignored, e.g. in
                                // 2030 a 2028 entry is rejected (difference 2).
                                if (DateTime.Now.Year - dateTime.Year < 2)
                                {
                                    result = dateTime;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            SaveFaceZLog(string.Format("Exception on GetRecordDateTimeOnPosition(SSR_GetGeneralLogData) on step({0}) , Exception:{1}", step, ex));
                        }
                    }
                }
                else
                {
                    SaveFaceZLog("Method GetRecordDateTimeOnPosition: ReadAllGLogData return false");
                }
            }
            catch (Exception ex)
            {
                SaveFaceZLog(string.Format("Exception on GetRecordDateTimeOnPosition , Exception:{0}", ex));
            }

            return result;
        }

        private void SaveFaceZLog(string log)
        {
            if (!DoCreateFaceZLog) return;

            try
            {
                var folder = Application.StartupPath + "\\FaceLog\\";
                var fileName = IpAddress.Replace('.', '_') + ".txt";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.AppendAllText(folder + fileName, DateTime.Now.ToString("yyyy/MM/dd HH:mm") + "  " + log + Environment.NewLine);

                FileInfo fi = new FileInfo(folder + fileName);
                // Whole megabytes are compared via integer division, so rotation happens once the
                // file reaches 11 MB. A 10.9 MB file gives 10 and is kept.
                if (fi.Length / 1024 / 1024 > 10)
                {
                    // Only one rotated file per day is kept. A second rotation on the same day
                    // replaces the earlier .temp file.
                    if (File.Exists(folder + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp"))
                    {
                        File.Delete(folder + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                    }

                    File.Move(folder + fileName, folder + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                }
            }
            catch { }
        }

      

        private List<FaceIdRecord> _records;
        
        private int _currentRecordIndex;

        /// <summary>
        /// Reads the whole attendance log and returns only records not seen before. The ID+second
        /// keys in _allRecords persist across calls, so the same device entry is never returned
        /// twice until DeleteDeviceRecords clears the buffer.
        /// </summary>
        private bool GetGeneralLogData(out List<FaceIdRecord> records)
        {
            records = new List<FaceIdRecord>();
            int errorCount = 0;

            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("GetGeneralLogData");
                }

                int errorCode = 0;
                bool result = _connector.ReadAllGLogData(DeviceId);
                _connector.GetLastError(ref errorCode);

                int idx = 0;

                // The count starts at -1. It is raised once per record fetched, and once more
                // after the loop. For 3 fetched records that gives -1 + 3 + 1 = 3.
                deviceLastReadRecordCount = -1;

                records = new List<FaceIdRecord>();

                for (; result; idx++)
                {
                    // The loop ends after six failed fetches. SSR_GetGeneralLogData returns false
                    // at the end of the log, so this is normally the exit. The one-million cap
                    // guards against a log that never reports its end.
                    if (errorCount > 5 || idx > 1000000)
                    {
                        break;
                    }

                    string enrollNumber;
                    int idwVerifyMode, idWInOutMode, idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond;
                    int idwWorkcode = 0;

                    // A record that fails to convert (non-numeric ID, impossible date) is still
                    // counted. It is then skipped by the inner catch without raising errorCount.
                    if (_connector.SSR_GetGeneralLogData(DeviceId, out enrollNumber, out idwVerifyMode, out idWInOutMode, out idwYear, out idwMonth, out idwDay, out idwHour, out idwMinute, out idwSecond, ref idwWorkcode))
                    {
                        try
                        {
                            deviceLastReadRecordCount++;

                            var record = new FaceIdRecord
                                          {
                                              ID = Convert.ToInt64(enrollNumber),
                                              DateTime = new DateTime(idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond),
                                              IOType = IOType.None
                                          };

                            #region IOType Set

                            switch (idWInOutMode)
                            {
                                case 0: record.IOType = IOType.Enter; break;
                                case 1: record.IOType = IOType.Exit; break;
                                case 2: record.IsLeaveOfAbsence = true; record.AbsenceType = 0; break;
                                case 3: record.IsMission = true; record.AbsenceType = 0; break;
                            }

                            #endregion

                            // The verify mode decides the source: 1 is fingerprint, 4 is card, and
                            // anything else counts as camera.
                            record.FingerPrint = idwVerifyMode == 1;
                            record.Card = idwVerifyMode == 4;
                            record.Camera = (!record.FingerPrint && !record.Card);
                            record.inOutMode = idWInOutMode;
                            record.UpdateRecTypesAndRawData();

                            // The duplicate key is the ID plus the time to the second, with a
                            // two-digit year. Two punches by the same ID in the same second
                            // collapse into one.
                            var key = string.Format("{0}-{1}", record.ID, record.DateTime.ToString("yy/MM/dd HH:mm:ss"));

                            if (_allRecords.IndexOf(key) < 0)
                            {
                                _allRecords.Add(key);

                                records.Add(record);
                                if (_loadRecordImage)
                                {
                                    try
                                    {
                                        int photoSize = 0;
                                        // A 10 MiB (10 × 1048576 bytes) scratch buffer is filled
                                        // by the SDK through its first element. It is then trimmed
                                        // to photoSize.
                                        byte[] image = new byte[1048576 * 10];
                                        // Photo names follow yyyyMMddHHmmss-ID.jpg, built from the
                                        // raw device fields, e.g. ID 1024 gives "<14
                                        // digits>-1024.jpg".
                                        string filename = idwYear.ToString("0000") + idwMonth.ToString("00") + idwDay.ToString("00") + idwHour.ToString("00") + idwMinute.ToString("00") + idwSecond.ToString("00") + "-" + record.ID + ".jpg";

                                        // Replies of 50 bytes or less are treated as no photo.
                                        if (_connector.GetPhotoByName(DeviceId, filename, out image[0], out photoSize)
                                            && photoSize > 50)
                                        {
                                            Array.Resize(ref image, photoSize);
                                            var stream = new MemoryStream(image);
                                            record.Photo = (Bitmap)Image.FromStream(stream);
                                            // The MemoryStream is kept with the record because
                                            // GDI+ needs the source stream open for the Bitmap's
                                            // lifetime.
                                            record.ImageData = stream;
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // The list is re-sorted after each record, so it is always in
                            // ascending time order when returned.
                            records.Sort((item1, item2) => item1.DateTime.CompareTo(item2.DateTime));
                            continue;
                        }
                        catch(Exception ex)
                        {
                            continue;
                        }
                    }
                   
                    errorCount++;
                }

                // Balances the -1 start, so the stored count equals the number of records fetched.
                deviceLastReadRecordCount++;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                deviceLastReadRecordCount = -1;
                throw ex;
            }
        }

        /// <summary>
        /// Reads only the records the device marks as new, with the same ID+second de-duplication.
        /// Returns false without throwing when the device has no new data or the read fails. Camera
        /// is not set in this path.
        /// </summary>
        private bool GetGeneralNewLogData(out List<FaceIdRecord> records)
        {
            records = new List<FaceIdRecord>();
                       
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("GetGeneralNewLogData");
                }

                if (!_connector.ReadNewGLogData(DeviceId)) { return false; }

                records = new List<FaceIdRecord>();

                string enrollNumber;
                int idwVerifyMode, idWInOutMode, idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond;
                int idwWorkcode = 0;

                while (_connector.SSR_GetGeneralLogData(DeviceId, out enrollNumber, out idwVerifyMode, out idWInOutMode, out idwYear, out idwMonth, out idwDay, out idwHour, out idwMinute, out idwSecond, ref idwWorkcode))
                {
                    var record = new FaceIdRecord
                                     {
                                         ID = Convert.ToInt64(enrollNumber),
                                         DateTime = new DateTime(idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond),
                                         IOType = IOType.None
                                     };

                    #region IOType Set

                    switch (idWInOutMode)
                    {
                        case 0: record.IOType = IOType.Enter; break;
                        case 1: record.IOType = IOType.Exit; break;
                        case 2: record.IsLeaveOfAbsence = true; record.AbsenceType = 0; break;
                        case 3: record.IsMission = true; record.AbsenceType = 0; break;
                    }

                    #endregion

                    record.FingerPrint = idwVerifyMode == 1;
                    record.Card = idwVerifyMode == 4;
                    record.UpdateRecTypesAndRawData();

                    #region AbsenceType Set

                    #endregion

                    var key = string.Format("{0}-{1}", record.ID, record.DateTime.ToString("yy/MM/dd HH:mm:ss"));

                    if (_allRecords.IndexOf(key) < 0)
                    {
                        _allRecords.Add(key);

                        records.Add(record);
                        if (_loadRecordImage)
                        {
                            try
                            {
                                int photoSize = 0;
                                byte[] image = new byte[1048576 * 10];
                                string filename = idwYear.ToString("0000") + idwMonth.ToString("00") + idwDay.ToString("00") + idwHour.ToString("00") + idwMinute.ToString("00") + idwSecond.ToString("00") + "-" + record.ID + ".jpg";

                                if (_connector.GetPhotoByName(DeviceId, filename, out image[0], out photoSize)
                                    && photoSize > 50)
                                {
                                    Array.Resize(ref image, photoSize);
                                    var stream = new MemoryStream(image);
                                    record.Photo = (Bitmap)Image.FromStream(stream);
                                    record.ImageData = stream;
                                }
                            }
                            catch (Exception ex) { }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error
                           , String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Reads records within [begin, end] using the device's own time filter. Dates are
        /// formatted "yyyy-MM-dd HH:mm:ss" for the SDK. De-duplication against _allRecords still
        /// applies, so previously seen records are not returned again.
        /// </summary>
        private bool GetGeneralLogData(out List<FaceIdRecord> records, DateTime beginDateTime, DateTime endDateTime)
        {
            records = new List<FaceIdRecord>();

            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("GetGeneralLogData");
                }

                if (!_connector.ReadTimeGLogData(DeviceId, beginDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        endDateTime.ToString("yyyy-MM-dd HH:mm:ss"))) {
                    return false;
                }

                records = new List<FaceIdRecord>();

                string enrollNumber;
                int idwVerifyMode, idWInOutMode, idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond;
                int idwWorkcode = 0;

                while (_connector.SSR_GetGeneralLogData(DeviceId, out enrollNumber, out idwVerifyMode, out idWInOutMode, out idwYear, out idwMonth, out idwDay, out idwHour, out idwMinute, out idwSecond, ref idwWorkcode))
                {
                    var record = new FaceIdRecord
                                     {
                                         ID = Convert.ToInt64(enrollNumber),
                                         DateTime = new DateTime(idwYear, idwMonth, idwDay, idwHour, idwMinute, idwSecond),
                                         IOType = IOType.None
                                     };

                    #region IOType Set

                    switch (idWInOutMode)
                    {
                        case 0: record.IOType = IOType.Enter; break;
                        case 1: record.IOType = IOType.Exit; break;
                        case 2: record.IsLeaveOfAbsence = true; record.AbsenceType = 0; break;
                        case 3: record.IsMission = true; record.AbsenceType = 0; break;
                    }

                    #endregion

                    record.FingerPrint = idwVerifyMode == 1;
                    record.Card = idwVerifyMode == 4;
                    // In this path camera is only verify modes 15 and 25, and password is mode 3.
                    // A record with any other mode has none of these flags.
                    record.Camera = (idwVerifyMode == 25 || idwVerifyMode == 15);
                    try
                    {
                        record.Password = idwVerifyMode == 3;
                    }
                    catch { }

                    record.UpdateRecTypesAndRawData();

                    #region AbsenceType Set

                    #endregion

                    var key = string.Format("{0}-{1}", record.ID, record.DateTime.ToString("yy/MM/dd HH:mm:ss"));

                    if (_allRecords.IndexOf(key) < 0)
                    {
                        _allRecords.Add(key);

                        records.Add(record);
                        if (_loadRecordImage)
                        {
                            try
                            {
                                int photoSize = 0;
                                byte[] image = new byte[1048576 * 10];
                                string filename = idwYear.ToString("0000") + idwMonth.ToString("00") + idwDay.ToString("00") + idwHour.ToString("00") + idwMinute.ToString("00") + idwSecond.ToString("00") + "-" + record.ID + ".jpg";

                                if (_connector.GetPhotoByName(DeviceId, filename, out image[0], out photoSize)
                                    && photoSize > 50)
                                {
                                    Array.Resize(ref image, photoSize);
                                    var stream = new MemoryStream(image);
                                    record.Photo = (Bitmap)Image.FromStream(stream);
                                    record.ImageData = stream;
                                }
                            }
                            catch (Exception ex) { }
                        }
                    }
                }
                records?.Sort((item1, item2) => item1.DateTime.CompareTo(item2.DateTime));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Builds the host-side user object from raw SDK fields. An empty card becomes "0". Name
        /// decoding, verify style and face chunks are normalised here.
        /// </summary>
        private StFaceUserInfo GetPackedData(long enrollNumber, string name, string password, int machinePrivilege, string faceData, string cardNumber, int intVerifyStyle)
        {
            var language = Thread.CurrentThread.CurrentCulture.DisplayName;
            var encodeName = System.Text.Encoding.Default.EncodingName;

            // Under an English UI culture, the device name arrives as code page 1256 text read as
            // 1252. The bytes are re-decoded so Arabic-script names come out right.
            if (language.ToLower().Contains("eng"))
            {
                var encodedUtf8 = System.Text.Encoding.GetEncoding(1252).GetBytes(name);
                name = System.Text.Encoding.GetEncoding(1256).GetString(encodedUtf8);
            }

            if (String.IsNullOrEmpty(cardNumber))
            {
                cardNumber = "0";
            }

            var userInfo = new StFaceUserInfo
                           {
                               UserName = name,
                               Id = enrollNumber,
                               Password = password,
                               Privilege = machinePrivilege,
                               CardNumber = Convert.ToInt64(cardNumber).ConvertDecimalTo3_5Digit().ToString(),
                               FaceData = new List<string>(),
                               VerifyStyle = (ZkVerifyStyle)intVerifyStyle
                           };

            // The verify style picks both the open-door and the check method. Any style not listed
            // falls back to DefaultOpenDoor.
            if (intVerifyStyle == (int)ZkVerifyStyle.FaceVerifyStyle)
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.FaceOpenDoorVerification;
            }
            else if (intVerifyStyle == (int)ZkVerifyStyle.PalmVerifyStyle)
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.PalmOpenDoorVerification;
            }
            else if (intVerifyStyle == (int)ZkVerifyStyle.FingerVerifyStyle)
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.FingerOpenDoorVerification;
            }
            else if (intVerifyStyle == (int)ZkVerifyStyle.PasswordVerifyStyle)
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.PasswordOpenDoorVerification;
            }
            else if (intVerifyStyle == (int)ZkVerifyStyle.CardVerifyStyle)
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.CardOpenDoorVerification;
            }
            else if (intVerifyStyle == (int)ZkVerifyStyle.FingerOrPasswordVerifyStyle)
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.AllOpenDoorVerification;
            }
            else if (intVerifyStyle == (int)ZkVerifyStyle.FingerAndPasswordVerifyStyle)
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.TriggerWithFingerOrFacePalmorCardPass;
            }
            else
            {
                userInfo.OpenDoorType =
                    userInfo.CheckmethodType = FaceIdCheckmethodType.DefaultOpenDoor;
            }

            if (string.IsNullOrEmpty(faceData))
            {
                return userInfo;
            }

            Logger.Log(TraceEventType.Information, string.Format("userName: {0}, id = {1}, \n{2}\n", name, enrollNumber, faceData));

            // The face template is split into chunks of 4000 characters. The count is integer
            // length/4000 plus one, e.g. 9000 characters give 3 chunks of 4000, 4000 and 1000.
            for (int i = 0; i < Math.Floor(Convert.ToDecimal(faceData.Length / 4000)) + decimal.One; i++)
            {
                userInfo.FaceData.Add(faceData.Substring(i * 4000, Math.Min(4000, faceData.Length - i * 4000)));
            }

            return userInfo;
        }

        private ZkLanguages _deviceLanguage;

        /// <summary>
        /// The language is queried once, only while still None. 0 maps to English and 1 to Persian.
        /// Other values leave it None, so the query repeats next time.
        /// </summary>
        private void GetDeviceLanguage()
        {
            if (_deviceLanguage == ZkLanguages.None)
            {
                int lang = 0;
                if (GetDeviceInfo(ZKTDeviceInfo.Language, out lang))
                {
                    if (lang == 0)
                    {
                        _deviceLanguage = ZkLanguages.English;
                    }
                    else if (lang == 1)
                    {
                        _deviceLanguage = ZkLanguages.Persian;
                    }
                }
            }
        }

        private bool CheckDeviceSecurityInfo()
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("CheckDeviceSecurityInfo");
                }

                string serialNumber;
                this.GetSerialNumber(out serialNumber);

                if (this.IsValidBrirariaZkSerialNumber(serialNumber))
                {
                    return true;
                }
                else
                {
                    // Fallback acceptance: a terminal that reports this exact "Device type" option
                    // value passes even when its serial is in no list.
                    string val;
                    _connector.ReadAOptions("Device type", out val);
                    if (val == "Dorvinex") return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }

            return false;
        }

        /// <summary>
        /// Same check as above, but also hands back the serial read, so Connect can put it in the
        /// error message.
        /// </summary>
        private bool CheckDeviceSecurityInfo(out string serialNumber)
        {
            serialNumber = string.Empty;
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("CheckDeviceSecurityInfo");
                }

                this.GetSerialNumber(out serialNumber);
                if (this.IsValidBrirariaZkSerialNumber(serialNumber))
                {
                    return true;
                }
                else
                {
                    string val;
                    _connector.ReadAOptions("Device type", out val);
                    if (val == "Dorvinex") return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }

            return false;
        }

        /// <summary>
        /// A serial is accepted when it falls in one of the built-in ranges below, or matches a
        /// line of the embedded resource list. Connect, UpdateFirmware and GetSerial all depend on
        /// this result.
        /// </summary>
        public bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            // When Helper.SkipSerial is set, every serial passes, including an empty one.
            if (Helper.SkipSerial) return true;

            // The digits are parsed and printed back through Int64 so leading zeros drop out. That
            // makes resource lines compare equal whether or not they carry zeros, e.g. "00123" and
            // "123" both become "123".
            serialNumber = Convert.ToInt64(Helper.GetNumericChars(serialNumber)).ToString();
            var serialNumberNum = Convert.ToInt64(serialNumber);

            // Ranges are compared on the number with leading zeros dropped. The first two ranges
            // use strict bounds, so their end points are excluded. Every other range includes both
            // ends.
            if ((serialNumberNum < 6070066071400020 && serialNumberNum > 6070066071400001)                     // Has Start and end
                || (serialNumberNum < 6070066071400220 && serialNumberNum > 6070066071400121)                  // Has Start and end
                || (serialNumberNum >= 6647162400051 && serialNumberNum <= 6647162400550)
                || (serialNumberNum >= 6647171000000 && serialNumberNum <= 6647171000350)
                || (serialNumberNum >= 6070066071400121 && serialNumberNum <= 6070066071400220)
                || (serialNumberNum >= 6110066103000000 && serialNumberNum <= 6110066103000300)
                || (serialNumberNum >= 7020067021400000 && serialNumberNum <= 7020067021400300)
                || (serialNumberNum >= 7020067020200001 && serialNumberNum <= 7020067020200003)
                || (serialNumberNum >= 3990172660001 && serialNumberNum <= 3990172660400)

                || (serialNumberNum >= 9173160001 && serialNumberNum <= 9173160510)
                || (serialNumberNum >= 174260001 && serialNumberNum <= 174260510)
                || (serialNumberNum >= 3574180300551 && serialNumberNum <= 3574180300575)
                || (serialNumberNum >= 3574180300776 && serialNumberNum <= 3574180300802)
                || (serialNumberNum >= 3574180300804 && serialNumberNum <= 3574180300808)
                || (serialNumberNum >= 3574180300818 && serialNumberNum <= 3574180300823)
                || (serialNumberNum >= 3574180300851 && serialNumberNum <= 3574180300864)
                || (serialNumberNum >= 3574180300866 && serialNumberNum <= 3574180300891)
                || (serialNumberNum >= 3574180300914 && serialNumberNum <= 3574180301000)
                || (serialNumberNum >= 182260001 && serialNumberNum <= 182260510)
                || (serialNumberNum >= 9182260001 && serialNumberNum <= 9182260510)
                || (serialNumberNum >= 183760449 && serialNumberNum <= 183760948)

                || (serialNumberNum >= 6647161400127 && serialNumberNum <= 6647161400276)
                || (serialNumberNum >= 6647153200003 && serialNumberNum <= 6647153200202)
                || (serialNumberNum >= 6647151500001 && serialNumberNum <= 6647151500100)
                || (serialNumberNum >= 66471000001 && serialNumberNum <= 66471000300)
                || (serialNumberNum >= 3574184101496 && serialNumberNum <= 3574184101560)

                || (serialNumberNum >= 9192460012 && serialNumberNum <= 9192460612)
                || (serialNumberNum >= 193860001 && serialNumberNum <= 193860310)
                || (serialNumberNum >= 6181560001 && serialNumberNum <= 6181560100)
                || (serialNumberNum >= 9192460013 && serialNumberNum <= 9192460612))
            {
                return true;
            }

            var assembly = Assembly.GetExecutingAssembly();

            var resourceName = "TorleTor.NotBrirariaZkAuthorizedSerialNumbers.txt";
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string rawSerials = reader.ReadToEnd();

                        try
                        {
                            // The resource may be stored encrypted. If decryption throws, the raw
                            // text is used as it stands, so a plain list still works.
                            rawSerials = Helper.Decrypt(rawSerials);
                        }
                        catch { }

                        // Lines are split on both CR and LF with empty entries removed, so CRLF
                        // and LF files read the same.
                        var authes = rawSerials.Split(System.Environment.NewLine.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
                        foreach (string st in authes)
                        {
                            // A line without "-" must equal the whole serial. A line with "-" is
                            // an inclusive range "low-high", e.g. "100-200" accepts 100, 150 and
                            // 200.
                            if (!st.Contains("-"))
                            {
                                if (Helper.GetNumericChars(st).ToString().Equals(serialNumber))
                                {
                                    return true;
                                }
                            }
                            if (st.Contains("-"))
                            {
                                var temp = Int64.Parse(serialNumber);
                                if (Helper.GetNumericChars(st.Split('-')[0].Trim()) <= temp && Helper.GetNumericChars(st.Split('-')[1].Trim()) >= temp)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// This variant reads the same resource without attempting decryption and accepts single
        /// serials only. Each line is compared after reducing it to its digits.
        /// </summary>
        private bool IsValidNotBrirariaZkSerialNumber(string serialNumber)
        {
            serialNumber = Helper.GetNumericChars(serialNumber).ToString();

            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "TorleTor.NotBrirariaZkAuthorizedSerialNumbers.txt";

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        foreach (string line in reader.ReadToEnd().Split('\n'))
                        {
                            if (Helper.GetNumericChars(line).ToString().Equals(serialNumber.Trim()))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns a device date-time text into MMddHHmm form, e.g. "03-22 00:00" → "03220000". With
        /// fewer than four parts an empty string is returned.
        /// </summary>
        private string SetFormat(string getBeginTime)
        {
            getBeginTime = getBeginTime.Trim().Replace("-", " ").Replace(":", " ").Replace("  ", " ");
            string[] temp = getBeginTime.Split(' ');
            if (temp.Length > 3)
            {
                return temp[0].PadLeft(2, '0') + temp[1].PadLeft(2, '0') + temp[2].PadLeft(2, '0') + temp[3].PadLeft(2, '0');
            }

            return string.Empty;
        }

        private bool IsGregorianCalendarType()
        {
            return false;
        }

        private bool IsValidGroupId(int groupId)
        {
            return groupId >= 0 && groupId <= 99;
        }

        /// <summary>
        /// shortKey is "key,function-number". The key is the text before the first comma at or
        /// after position 1, and the function number is the text after the first comma. The device
        /// is disabled for the write and re-enabled in finally.
        /// </summary>
        public bool SetShortKey(string shortKey, int mealId, string mealName, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                // funKey 1 selects time period index 1, and 0 would cancel the key.
                var funKey = 1; //Shortcut Time status. 0 cancel the Shortcut key; 1-256 the index number of Shortcut key time period. 
                var autoState = 0;

                // One "2400" per weekday, seven in all.
                var Schedule = "2400;2400;2400;2400;2400;2400;2400"; //restores the name of time status. 
                var fcNumber = shortKey.Substring(shortKey.IndexOf(",") + 1);

                var bShortKey = Convert.ToInt32(shortKey.Substring(0, shortKey.IndexOf(",", 1)));
                var menuid = mealId;
                // The function name is "state" followed by the meal id, e.g. meal 3 gives
                // "state3".
                var fcName = "state" + menuid.ToString();
                var fcFunc = fcName;
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("SetShortKey");
                }
                mealName = mealName.ConvertToArabicString();
                _connector.EnableDevice(DeviceId, false);
                if (_connector.SetShortkey(DeviceId, bShortKey, fcNumber, fcFunc, funKey, menuid, fcName, mealName.Trim(), autoState, Schedule))
                {
                    return true;
                }
                else
                {
                    int error = 0;
                    _connector.GetLastError(ref error);
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, (ZkDeviceError)error));
                    _connector.GetLastError(ref error);

                    if (error != 0)
                    {
                        errorMessage = "*SetShortkey failed,ErrorCode: " + error.ToString();
                    }
                    else
                    {
                        errorMessage = "No data from terminal returns!";
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                errorMessage += "\r\n" + ex.Message;
            }
            finally
            {
                _connector.EnableDevice(DeviceId, true);
            }

            return false;
        }

        /// <summary>
        /// Range checks run before connecting, so invalid arguments never reach the device.
        /// RefreshData makes the device apply the new combination.
        /// </summary>
        public bool SetUnLockGroup(int combinationId, int groupId1, int groupId2, int groupId3, int groupId4, int groupId5, out string errorMessage)
        {
            //nCombinationID: 1-10 
            //idwGroupID1..5: GroupID 0-99, 
            // P100 Doesn't support unlock combination. The Group1.Time Zone1 is set as the unlock combination. 
            // To detail to view the user manual of P100 Doesn't support unlock combination. The Group1.Time Zone1 is set as the unlock combination.

            errorMessage = string.Empty;
            try
            {
                if (combinationId < 1 || combinationId > 10)
                {
                    errorMessage = "Combination Id is invalid (1-10 is valid)";
                    return false;
                }

                if (!IsValidGroupId(groupId1) || !IsValidGroupId(groupId2) || !IsValidGroupId(groupId3) || !IsValidGroupId(groupId4) || !IsValidGroupId(groupId5))
                {
                    errorMessage = "Group Id is invalid (0-99 is valid)";
                    return false;
                }

                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("SetUnLockGroup");
                }

                var res = _connector.SSR_SetUnLockGroup(DeviceId, combinationId, groupId1, groupId2, groupId3, groupId4, groupId5);
                _connector.RefreshData(DeviceId);
                return res;
            }
            catch (Exception ex)
            {
                int errorCode = 0;
                _connector.GetLastError(ref errorCode);
                // Error -2001 is reported as a group that does not exist. Every other code is
                // passed through in the message.
                errorMessage = errorCode == -2001 ? string.Format("Group not exist, ErrorCode : {0}", errorCode) : string.Format("Error occured with code : {0}", errorCode);
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
            }

            return false;
        }

        public bool GetUnLockGroup(int combinationId, ref int groupId1, ref int groupId2, ref int groupId3, ref int groupId4, ref int groupId5, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("GetUnLockGroup");
                }

                return _connector.SSR_GetUnLockGroup(DeviceId, combinationId, ref groupId1, ref groupId2, ref groupId3, ref groupId4, ref groupId5);
            }
            catch (Exception ex)
            {
                int errorCode = 0;
                _connector.GetLastError(ref errorCode);
                errorMessage = string.Format("Operation failed,ErrorCode : {0}", errorCode);
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
            }

            return false;
        }

        public override void Connect()
        {
            try
            {
                // When the 2-second probe fails, Connect waits two seconds and returns without
                // throwing. Callers must recheck _connected afterwards, as every method here does.
                if (!CheckForAliveStatus())
                {
                    System.Threading.Thread.Sleep(2000);
                    return;
                }

                // _connected must be set true before the serial check. CheckDeviceSecurityInfo and
                // GetSerialNumber test _connected, and would otherwise call Connect again or
                // throw.
                if (_connector.Connect_Net(IpAddress, NetPort))
                {
                    _connected = true;
                    string serialNumber = string.Empty;
                    // A terminal whose serial is not authorised is dropped straight after the TCP
                    // connect. The InvalidCredentialException is rethrown as is, so callers can
                    // tell it apart from a network failure.
                    if (!this.CheckDeviceSecurityInfo(out serialNumber))
                    {
                        _connected = false;
                        throw new InvalidCredentialException("Serial " + serialNumber + " not found in TorleTor");
                    }
                }
                else
                {
                    _connected = false;
                    throw new InvalidRecordException("Can't Connect to device");
                }
            }
            catch (InvalidCredentialException ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                _connected = false;
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped as InvalidRecordException, and the connection is
                // marked down.
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                _connected = false;
                throw new InvalidRecordException("Can't Connect to device-> error : " + ex.Message);
            }

            // The record count is logged only for diagnostics. A failure here must not undo a
            // successful connect.
            try
            {
                var count = GetDeviceRecordCount();
                SaveFaceZLog("connect on " + DateTime.Now.ToString() + ", record count " + count.ToString());
            }
            catch { }
        }

        /// <summary>
        /// This is a raw TCP reachability probe with a 2-second limit, done before handing the
        /// address to the SDK. When CheckForInvalidNetwork is off it always reports alive. The lock
        /// keeps concurrent probes from overlapping.
        /// </summary>
        private bool CheckForAliveStatus()
        {
            lock (_deviceAlivingCheckLock)
            {
                if (!CheckForInvalidNetwork)
                {
                    return true;
                }

                Socket tcpTestSocket;
                bool isAlive = false;

                using (tcpTestSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
                {
                    try
                    {
                        // IPAddress.Parse throws on a host name or a malformed address. That
                        // exception is caught below and reported as not alive.
                        IAsyncResult result = tcpTestSocket.BeginConnect(IPAddress.Parse(this.IpAddress), this.NetPort, null, null);

                        if (result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2)))
                        {
                            tcpTestSocket.EndConnect(result);
                            isAlive = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        var msg = ex.Message;
                        Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                    }
                }
                tcpTestSocket = null;

                return isAlive;
            }
        }

        public void ResetConnectedState()
        {
            _connected = false;
        }

        /// <summary>
        /// The SDK fields are read as Gregorian (en-US calendar) whatever the thread culture is.
        /// Any failure marks the connection down and throws InvalidRecordException.
        /// </summary>
        public override DateTime GetDateTime()
        {
            if (!_connected)
            {
                this.Connect();
            }

            try
            {
                if (!_connected)
                {
                    throw new Exception("Can't get device DateTime");
                }
                int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
                DateTime res;
                CultureInfo info = new CultureInfo("en-US");
                if (_connector.GetDeviceTime(DeviceId, ref year, ref month, ref day, ref hour, ref minute, ref second))
                {
                    res = new DateTime(year, month, day, hour, minute, second, info.Calendar);
                }
                else
                {
                    this._connected = false;
                    throw new InvalidRecordException("Can't get device DateTime");
                }

                SaveFaceZLog("GetDateTime Called:" + res.ToString() + " Callback:" + MethodBase.GetCurrentMethod().Name);
                return res;
            }
            catch (Exception ex)
            {
                _connected = false;
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                throw new InvalidRecordException("Can't get device DateTime");
            }
        }

        public override void SetDateTime(DateTime dateTime)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't set device DateTime");
                }

                _connector.SetDeviceTime2(DeviceId, dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                throw;
            }
        }

        public bool GetDeviceInfo(ZKTDeviceInfo deviceInfo, out int info)
        {
            info = -1;

            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device info");
                }

                return _connector.GetDeviceInfo(DeviceId, (int)deviceInfo, ref info);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        public bool SetDeviceInfo(ZKTDeviceInfo deviceInfo, int info)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't set device DateTime");
                }

                return _connector.SetDeviceInfo(DeviceId, (int)deviceInfo, info);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        public bool GetDeviceStatus(ZKTVFStatus deviceStatus, out int info)
        {
            info = -1;
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device status");
                }

                // The status is queried a second time when the first call returns false.
                if (_connector.GetDeviceStatus(DeviceId, (int)deviceStatus, ref info)) return true;
                return _connector.GetDeviceStatus(DeviceId, (int)deviceStatus, ref info);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        private bool DeleteAllRecords()
        {
            return true;
        }

        long deviceLastReadRecordCount = 0;

        /// <summary>
        /// The buffer refills only when it is missing or fully consumed. ForceDeleteReadRecord
        /// switches between reading the full log (de-duplicated) and reading only new records.
        /// </summary>
        public override bool IsEmpty()
        {
            if (_records == null || _currentRecordIndex >= _records.Count)
            {
                var wasFilled = _records != null && _records.Count > 0;

                _currentRecordIndex = 0;

                if (this.ForceDeleteReadRecord)
                {
                    GetGeneralLogData(out _records);
                }
                else
                {
                    GetGeneralNewLogData(out _records);
                }

                // Deletion is considered only when a previously filled buffer drains to an empty
                // read, and only if DeleteRecordAfterDumping is set.
                if (_records.Count == 0 && wasFilled && DeleteRecordAfterDumping)
                {
                    DeleteAllRecords();
                }
            }

            return _records.Count == 0;
        }

        public bool ForceDeleteReadRecord = false;

        public override bool IsEmpty(DateTime beginDateTime, DateTime endDateTime)
        {
            if (_records == null || _currentRecordIndex >= _records.Count)
            {
                var wasFilled = _records != null && _records.Count > 0;

                _currentRecordIndex = 0;

                GetGeneralLogData(out _records, beginDateTime, endDateTime);

                if (_records.Count == 0 && wasFilled)
                {
                    DeleteAllRecords();
                }
            }

            return _records.Count == 0;
        }

        /// <summary>
        /// Callers must check IsEmpty before GetRecord, which calls it again and may refill.
        /// NextRecord only advances the index.
        /// </summary>
        public override Record GetRecord()
        {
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
            _currentRecordIndex++;
        }

        public override string GetFirmwareVersion()
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device firmware version");
                }

                string firmwareVersion = string.Empty;

                // Models 160 and 190 are told apart first. Any error while probing for 160 counts
                // as not 160.
                bool isFace160 = false;
                try
                {
                    isFace160 = IsFace160() && !IsFace190();
                }
                catch { }

                if (isFace160 || IsFace190())
                {
                    // For these models GetDeviceFirmwareVersion is preferred, tried twice.
                    // GetFirmwareVersion is used when that fails or gives fewer than 10
                    // characters.
                    var res = _connector.GetDeviceFirmwareVersion(DeviceId, ref firmwareVersion);
                    if (!res || string.IsNullOrEmpty(firmwareVersion))
                    {
                        res = _connector.GetDeviceFirmwareVersion(DeviceId, ref firmwareVersion);
                    }
                    if (!res || (res && !string.IsNullOrEmpty(firmwareVersion) && firmwareVersion.Length < 10))
                    {
                        res = _connector.GetFirmwareVersion(DeviceId, ref firmwareVersion);
                    }
                    return firmwareVersion;
                }

                if (!_connector.GetFirmwareVersion(DeviceId, ref firmwareVersion) || string.IsNullOrEmpty(firmwareVersion))
                {
                    _connector.GetFirmwareVersion(DeviceId, ref firmwareVersion);
                }

                return firmwareVersion;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True only when at least one record remains after the current one.
        /// </summary>
        public bool HasNextRecord()
        {
            Logger.Log(TraceEventType.Information, String.Format("_records.Count:{0} > _currentRecordIndex + 1 : {1}", _records.Count,
                _currentRecordIndex + 1));
            return _records.Count > _currentRecordIndex + 1;
        }

        public string GetPlatform()
        {
            string platform = string.Empty;
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device getPlatform response");
                }

                _connector.GetPlatform(DeviceId, ref platform);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
            }

            return platform;
        }

        /// <summary>
        /// Certain platforms decide the answer at once. Otherwise a 160 needs both face and
        /// fingerprint algorithm versions above zero, and a zero error from a time-range log read.
        /// Throws on connection or option failure.
        /// </summary>
        public bool IsFace160()
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device isface160 response");
                }
                string platform = "";
                string opValue = "";
                var result = _connector.GetPlatform(DeviceId, ref platform);
                result = result && _connector.GetSysOption(DeviceId, "~ZKFPVersion", out opValue);
                int iFPVersion = Convert.ToInt32(opValue);

                if (!string.IsNullOrEmpty(platform))
                {
                    if (platform.ToUpper() == "ZMM220_TFT".ToUpper()
                        || platform.ToUpper() == "ZEM510_TFT".ToUpper()
                        || platform.ToUpper() == "JZ4725_TFT".ToUpper())
                    {
                        return true;
                    }
                }

                if (platform.ToLower() == "JZ4725_TFT".ToLower()
                    || platform.ToLower() == "ZMM100_TFT".ToLower()
                    || platform.ToLower() == "ZEM600_TFT".ToLower()
                    || platform.ToLower() == "ZEM560_TFT".ToLower())
                {
                    return false;
                }

                opValue = "";
                result = result && _connector.GetSysOption(DeviceId, "ZKFaceVersion", out opValue);
                if (!result)
                {
                    this._connected = false;
                    throw new InvalidRecordException("Can't get device Info for check device Type");
                }

                int iFaceVersion = Convert.ToInt32(opValue);

                // The error code starts non-zero, so an exception during the probe read leaves the
                // result false.
                var errorCode = 2184336;
                if (iFaceVersion > 0 && iFPVersion > 0)
                {
                    try
                    {
                        _connector.ReadTimeGLogData(DeviceId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("en-US")),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("en-US")));

                        _connector.GetLastError(ref errorCode);
                    }
                    catch { }
                }

                return iFaceVersion > 0 && iFPVersion > 0 && errorCode == 0;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                throw ex;
            }
        }

        public bool IsFace160(out bool hasException)
        {
            hasException = false;
            try
            {
                return IsFace160();
            }
            catch (Exception ex)
            {

                hasException = true;
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// BiometricType is a flag string of at least 9 characters. Fingerprint is flagged at 1 or
        /// 7, palm at 2, and face at 6 or 8. All three must be present for a 190.
        /// </summary>
        public bool IsFace190()
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device isface190 response");
                }

                var tostring = string.Empty;
                _connector.GetSysOption(DeviceId, "BiometricType", out tostring);

                if (string.IsNullOrEmpty(tostring) || tostring.Length < 9)
                {
                    return false;
                }

                var hasFinger = tostring[1] == '1' || tostring[7] == '1';
                var hasPalm = tostring[2] == '1';
                var hasFace = tostring[6] == '1' || tostring[8] == '1';

                if (hasFinger && hasPalm && hasFace)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            var firmwareVersion = GetFirmwareVersion();
            return !string.IsNullOrEmpty(firmwareVersion);
        }

        /// <summary>
        /// "ST-Face 120/160" is returned when detection throws.
        /// </summary>
        public override string GetModel()
        {
            if (!this.Connected)
            {
                this.Connect();
            }

            try
            {
                if (!_connected)
                {
                    throw new Exception("Can't get device getmodel");
                }

                // 190 is tested before 160, so a terminal matching both reports as 190.
                if (IsFace190())
                {
                    return "ST-face 190";
                }

                if (IsFace160())
                {
                    return "ST-Face 160";
                }
                else
                {
                    return "ST-Face 120";
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
            }

            return "ST-Face 120/160";
        }

        public override int GetDeviceCapacity()
        {
            int capacity;
            this.GetDeviceStatus(ZKTVFStatus.FaceCapacity, out capacity);
            return capacity;
        }

        /// <summary>
        /// GetDateTime is used as a liveness check. The result is -1 when it fails, and also when
        /// the status query fails.
        /// </summary>
        public int GetDeviceRecordCount()
        {

            int count = -1;

            try
            {
                this.GetDateTime();
            }
            catch
            {
                return -1;
            }

            this.GetDeviceStatus(ZKTVFStatus.NumberOfAttendanceRecords, out count);
            return count;
        }

        /// <summary>
        /// True when the device holds no more records than the duplicate buffer knows, i.e. every
        /// device record has already been read.
        /// </summary>
        public bool IsReadyForDeleteRecords(out int bufferCount, out int recordCount)
        {
            bufferCount = this._allRecords.Count;
            recordCount = GetDeviceRecordCount();

            return recordCount <= bufferCount;
        }

        public override int GetDeviceAvailableFacePrint()
        {
            try
            {
                this.GetDeviceStatus(ZKTVFStatus.NumberOfFaces, out int count);
                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The card number is read with GetStrCardNumber straight after SSR_GetUserInfo, which
        /// holds the card of the user just fetched. This order must stay.
        /// </summary>
        public override StFaceUserInfo GetUserInfo(long userId)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get user info");
                }

                int privilege;
                string name, password;
                bool enabled;
                string card = string.Empty;
                if (_connector.SSR_GetUserInfo(DeviceId, userId.ToString(), out name, out password, out privilege, out enabled))
                {
                    string faceData = string.Empty;
                    int length = 0;
                    _connector.GetUserFaceStr(DeviceId, userId.ToString(), 50, ref faceData, ref length);
                    _connector.GetStrCardNumber(out card);

                    int pUserAuthMode = 0;
                    byte pUserPrivilege = 0;
                    try
                    {

                        _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(userId), out pUserAuthMode, out pUserPrivilege);
                    }
                    catch { }

                    return GetPackedData(userId, name, password, privilege, faceData, card, pUserAuthMode);
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return null;
            }
        }

        public override List<StFaceUserInfo> GetUserList()
        {
            List<StFaceUserInfo> res = new List<StFaceUserInfo>();

            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get user list");
                }

                string userId, name, password;
                int privilege;
                bool enabled;
                int length = 0;
                string card = string.Empty;
                // The device is disabled while iterating users, and re-enabled in finally even on
                // failure.
                _connector.EnableDevice(DeviceId, false);
                while (_connector.SSR_GetAllUserInfo(DeviceId, out userId, out name, out password, out privilege, out enabled))
                {
                    try
                    {
                        string faceData = string.Empty;
                        _connector.GetUserFaceStr(DeviceId, userId, 50, ref faceData, ref length);
                        _connector.GetStrCardNumber(out card);

                        int pUserAuthMode = 0;
                        byte pUserPrivilege = 0;
                        try
                        {

                            _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(userId), out pUserAuthMode, out pUserPrivilege);
                        }
                        catch { }

                        res.Add(GetPackedData(Convert.ToInt64(userId), name, password, privilege, faceData, card, pUserAuthMode));
                    }
                    catch
                    {
                        Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, "enrollNumber:" + userId));
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return null;
            }
            finally
            {
                _connector.EnableDevice(DeviceId, true);
            }
        }

        /// <summary>
        /// Face data is not fetched here, so every returned user has an empty FaceData list.
        /// progressBar is only repainted and may be null.
        /// </summary>
        public List<StFaceUserInfo> GetUserListOnly(ProgressBar progressBar)
        {
            List<StFaceUserInfo> res = new List<StFaceUserInfo>();

            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get user list");
                }

                string userId, name, password;
                int privilege;
                bool enabled;
                string card = string.Empty;
                _connector.EnableDevice(DeviceId, false);
                while (_connector.SSR_GetAllUserInfo(DeviceId, out userId, out name, out password, out privilege, out enabled))
                {
                    string faceData = string.Empty;
                    _connector.GetStrCardNumber(out card);

                    int pUserAuthMode = 0;
                    byte pUserPrivilege = 0;
                    try
                    {

                        _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(userId), out pUserAuthMode, out pUserPrivilege);
                    }
                    catch
                    {
                        Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, "enrollNumber:" + userId));
                    }

                    res.Add(GetPackedData(Convert.ToInt64(userId), name, password, privilege, faceData, card, pUserAuthMode));

                    if (progressBar != null)
                        progressBar.Refresh();
                }

                return res;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return null;
            }
            finally
            {
                _connector.EnableDevice(DeviceId, true);
            }
        }

        /// <summary>
        /// This returns false when listing fails part-way. The list holds whatever was read
        /// before the failure.
        /// </summary>
        public override bool GetUserListAsync(out List<StFaceUserInfo> stFaceUserInfoes)
        {
            stFaceUserInfoes = new List<StFaceUserInfo>();

            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get user list async");
                }

                string userId, name, password;
                int privilege;
                bool enabled;
                int length = 0;
                string card = string.Empty;
                _connector.EnableDevice(DeviceId, false);
                _connector.ReadAllUserID(DeviceId);
                while (_connector.SSR_GetAllUserInfo(DeviceId, out userId, out name, out password, out privilege, out enabled))
                {
                    string faceData = string.Empty;
                    _connector.GetUserFaceStr(DeviceId, userId, 50, ref faceData, ref length);
                    _connector.GetStrCardNumber(out card);

                    int pUserAuthMode = 0;
                    byte pUserPrivilege = 0;
                    try
                    {
                        _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(userId), out pUserAuthMode, out pUserPrivilege);
                    }
                    catch { }
                    stFaceUserInfoes.Add(GetPackedData(Convert.ToInt64(userId), name, password, privilege, faceData, card, pUserAuthMode));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
            finally
            {
                _connector.EnableDevice(DeviceId, true);
            }

            return true;
        }

        public override bool DeleteUser(long userId)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device DateTime");
                }

                var res = _connector.SSR_DeleteEnrollData(DeviceId, userId.ToString(), 12);
                if (!res)
                {
                    int errorCode = 0;
                    _connector.GetLastError(ref errorCode);
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, (ZkDeviceError)errorCode));
                }

                return res;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        public override bool SetUserInfo(StFaceUserInfo userInfo)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't set user info");
                }

                // The card must be staged with SetStrCardNumber before SSR_SetUserInfo, which
                // stores it with the user. A card of "0" stages nothing.
                userInfo.UserName = userInfo.UserName.ConvertToArabicString();

                if (userInfo.CardNumber.AllTrim().Equals("0") == false)
                {
                    var card = Convert.ToInt64(userInfo.CardNumber.AllTrim()).Convert3_5DigitToDecimal();
                    _connector.SetStrCardNumber(card.ToString());
                }

                if (_connector.SSR_SetUserInfo(DeviceId, userInfo.Id.ToString(), userInfo.UserName, userInfo.Password, userInfo.Privilege, true))
                {
                    if (userInfo.FaceData != null && userInfo.FaceData.Count > 0)
                    {
                        StringBuilder faceData = new StringBuilder();
                        foreach (var faceDatum in userInfo.FaceData)
                        {
                            faceData.Append(faceDatum);
                        }

                        // Chunks from GetPackedData are joined back into one template before
                        // sending.
                        _connector.SetUserFaceStr(DeviceId, userInfo.Id.ToString(), 50, faceData.ToString(), faceData.ToString().Length);
                    }

                    // The verify style is written separately, after the user exists. A false
                    // return here makes the whole call false even though the user was stored.
                    int pUserAuthMode = (int)userInfo.VerifyStyle;
                    byte pUserPrivilege = 0;
                    return _connector.SetUserInfoEx(DeviceId, Convert.ToInt32(userInfo.Id), pUserAuthMode, ref pUserPrivilege);
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return false;
            }
        }

        public override int GetUserGroupIndex(long userId)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("GetUserGroupIndex");
                }

                var groupIndex = 0;
                if (_connector.GetUserGroup(DeviceId, Convert.ToInt32(userId), ref groupIndex))
                {
                    return groupIndex;
                }

                throw new HardwareException("Get User Group Faild");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                throw;
            }
        }

        public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("GetTimeZoneInfo");
                }

                var response = string.Empty;
                if (_connector.GetTZInfo(DeviceId, timeZoneIndex, ref response))
                {
                    // A valid time-zone reply is exactly 56 characters. Anything else throws.
                    if (string.IsNullOrEmpty(response) || response.Length != 56)
                    {
                        throw new InvalidRecordException("Get Time Zone Info Faild");
                    }
                    var res = new List<AccessControlDayZk>();

                    var index = 0;

                    var sunday = new AccessControlDayZk
                                 {
                                     AccessControlDay = AccessControlDayType.Sunday,
                                     HourFrom = Convert.ToInt32(response.Substring(index, index += 2)),
                                     MinuteTo = Convert.ToInt32(response.Substring(index + 2, 2))
                                 };
                    res.Add(sunday);

                    return res;
                }

                throw new HardwareException("Get Time Zone Info Faild");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                throw;
            }
        }

        public override Boolean SetUserGroupIndex(long userId, Int32 userGroup)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("SetUserGroupIndex");
                }

                return _connector.SetUserGroup(DeviceId, Convert.ToInt32(userId), userGroup);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Enables or disables every user on the device. Each user gets one retry on failure.
        /// Per-user errors are ignored.
        /// </summary>
        public bool SetEnableAllUser(bool enable)
        {
            try
            {
                if (!_connected)
                {
                    Connect();
                }

                if (!_connected)
                {
                    throw new Exception("SetEnableAllUser");
                }

                _connector.ReadAllUserID(DeviceId);

                Logger.Log(TraceEventType.Verbose,
                               "Successfully transport clock to 'recieving valid cards' in SendValidCards method,Clock class");

                string userId, name, password;
                int privilege;
                bool enabled;

                while (_connector.SSR_GetAllUserInfo(DeviceId, out userId, out name, out password, out privilege, out enabled))
                {
                    try
                    {
                        if (!_connector.SSR_EnableUser(DeviceId, userId, enable))
                        {
                            _connector.SSR_EnableUser(DeviceId, userId, enable);
                        }
                    }
                    catch { }
                }

                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// An empty list returns false without touching the device. Users listed are enabled, and
        /// all others are disabled, matched by exact ID string.
        /// </summary>
        public override bool SendValidCards(List<string> validList)
        {
            try
            {
                if (validList.Count < 1) return false;

                if (!_connected)
                {
                    Connect();
                }

                if (!_connected)
                {
                    throw new Exception("SendValidCards");
                }

                var ret = _connector.ReadAllUserID(DeviceId);
                if (!ret)
                {
                    return false;
                }

                Logger.Log(TraceEventType.Verbose,
                               "Successfully transport clock to 'recieving valid cards' in SendValidCards method,Clock class");

                string userId, name, password;
                int privilege;
                bool enabled;

                while (_connector.SSR_GetAllUserInfo(DeviceId, out userId, out name, out password, out privilege, out enabled))
                {
                    try
                    {
                        if (!_connector.SSR_EnableUser(DeviceId, userId, validList.Contains(userId)))
                        {
                            _connector.SSR_EnableUser(DeviceId, userId, validList.Contains(userId));
                        }
                    }
                    catch { }
                }

                return true;
            }
            catch { return false; }
        }
        public bool SendEnableUser(string userId, bool enable)
        {
            try
            {
                if (!_connected)
                {
                    Connect();
                }

                if (!_connected)
                {
                    throw new Exception("SendEnableUser");
                }


                return _connector.SSR_EnableUser(DeviceId, userId, enable);
            }
            catch { return false; }
        }
        /// <summary>
        /// Disabled users and empty IDs are skipped. Without details, card and face stay empty, so
        /// the card becomes "0" and the verify style 0.
        /// </summary>
        public List<StFaceUserInfo> GetEnableUserList(bool withDetails = false)
        {
            var res = new List<StFaceUserInfo>();
            try
            {
                if (!_connected)
                {
                    Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get enable user list");
                }

                if (!_connector.ReadAllUserID(DeviceId))
                {
                    return res;
                }

                string userId, name, password;
                int privilege;
                bool enabled;
                int length = 0;
                string card = string.Empty;
                _connector.EnableDevice(DeviceId, false);
                while (_connector.SSR_GetAllUserInfo(DeviceId, out userId, out name, out password, out privilege, out enabled))
                {
                    if (enabled && !string.IsNullOrEmpty(userId))
                    {
                        var pUserAuthMode = 0;
                        var faceData = string.Empty;
                        if (withDetails)
                        {
                            _connector.GetUserFaceStr(DeviceId, userId, 50, ref faceData, ref length);
                            _connector.GetStrCardNumber(out card);

                            byte pUserPrivilege = 0;
                            try
                            {
                                _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(userId), out pUserAuthMode,
                                    out pUserPrivilege
                                );
                            }
                            catch { }
                        }
                        res.Add(
                          GetPackedData(
                            Convert.ToInt64(userId),
                            name,
                            password,
                            privilege,
                            faceData,
                            card,
                            pUserAuthMode
                            )
                          );
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, String.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
                return res;
            }
            finally
            {
                _connector.EnableDevice(DeviceId, true);
            }
        }

        /// <summary>
        /// filePath is joined directly to the number, so it must end with a separator, e.g.
        /// "C:\\Photos\\" + "1024" → "C:\\Photos\\1024.jpg". A missing file is silently skipped.
        /// </summary>
        public override void SendImageToDevice(string personNumber, string filePath)
        {
            try
            {
                var fname = filePath + personNumber + ".jpg";

                if (File.Exists(fname) && fname.Length > 0)
                {
                    if (!_connected)
                    {
                        this.Connect();
                    }

                    if (!_connected)
                    {
                        throw new Exception("Can't send image to device");
                    }

                    int errorCode = 0;

                    if (!_connector.SendFile(1, fname))
                    {
                        _connector.GetLastError(ref errorCode);
                        Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, (ZkDeviceError)errorCode));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        public override void GetImageFromDevice(string personNumber, string path)
        {
            try
            {
                var fname = personNumber + ".jpg";

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't get image from device");
                }

                int errorCode = 0;

                // ReadFile is tried only when DownloadUserPhoto fails.
                if (!_connector.DownloadUserPhoto(1, fname, path) && !_connector.ReadFile(1, fname, path))
                {
                    _connector.GetLastError(ref errorCode);
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, (ZkDeviceError)errorCode));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        public override bool GetIsItOldOrNot()
        {
            return false;
        }

        public override StFaceType GetDeviceType()
        {
            return StFaceType.StFace120;
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            try
            {
                return _connector.DelUserFace(DeviceId, perno.ToString(), fingerIndex);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Firmware is sent only to a terminal with an authorised serial. A .tgz is sent and then
        /// refreshed. A .cfg needs "[options]" on its first line and the device platform on its
        /// second. Anything else leaves result false and throws with the device error.
        /// </summary>
        public override bool UpdateFirmware(string filePath)
        {
            try
            {
                if (!_connected)
                {
                    _connector.Connect_Net(IpAddress, NetPort);
                }

                if (!_connected)
                {
                    throw new Exception("Can't update device firmware");
                }

                string serialNumber = string.Empty;
                this.GetSerialNumber(out serialNumber);
                if (!this.IsValidBrirariaZkSerialNumber(serialNumber))
                {
                    throw new AuthenticationException("Serial " + serialNumber + " not found in TorleTor");
                }
                bool result = false;
                var fileInfo = new FileInfo(filePath);
                string platform = this.GetPlatform();
                if (fileInfo.Extension.ToLower().Equals(".tgz") && fileInfo.Length > 0)
                {
                    #region tgz

                    result = _connector.SendFile(DeviceId, filePath.Trim());

                    if (result)
                    {
                        result = _connector.RefreshData(DeviceId);
                    }

                    #endregion
                }
                else if (fileInfo.Extension.ToLower().Equals(".cfg"))
                {
                    #region cfg

                    string[] fileData = File.ReadAllLines(filePath);
                    // A .cfg of two lines or fewer is not sent, and ends in the failure throw
                    // below.
                    if (fileData.Length > 2)
                    {
                        if (fileData[0].ToLower().Contains("[options]"))
                        {
                            if (!fileData[1].Contains(platform))
                            {
                                throw new PlatformNotSupportedException("File has wrong platform ...");
                            }

                            result = _connector.UpdateFirmware(filePath.Trim());
                        }
                        else
                        {
                            throw new PlatformNotSupportedException("Firmware file is wrong ...");
                        }
                    }

                    #endregion
                }

                if (!result)
                {
                    int err = 0;
                    _connector.GetLastError(ref err);
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, (ZkDeviceError)err));
                    throw new Exception(string.Format("Error message : {0}", (ZkDeviceError)err));
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// The serial is read up to three times. A reply of "0" counts as empty, and only its
        /// digits are kept. Returns false with an empty serial on an exception.
        /// </summary>
        public override bool GetSerialNumber(out string serialNumber)
        {
            try
            {
                if (!_connected)
                {
                    _connector.Connect_Net(IpAddress, NetPort);
                }

                if (!_connected)
                {
                    throw new Exception("Can't get device serial");
                }

                var vsBuffer = "";
                var result = _connector.GetSerialNumber(DeviceId, out vsBuffer);
                if (vsBuffer == "0") vsBuffer = "";
                serialNumber = Helper.GetNumericChars(vsBuffer).ToString();
                Logger.Log(TraceEventType.Information,
                        $" in GetSerialNumber on 1 Step: result is {result} and serialNumber is '{serialNumber}'");
                if (!result || string.IsNullOrEmpty(vsBuffer))
                {
                    result = _connector.GetSerialNumber(DeviceId, out vsBuffer);
                }
                else return result;

                if (vsBuffer == "0") vsBuffer = "";
                serialNumber = Helper.GetNumericChars(vsBuffer).ToString();
                Logger.Log(TraceEventType.Information,
                        $" in GetSerialNumber on 2 Step: result is {result} and serialNumber is '{serialNumber}'");
                if (!result || string.IsNullOrEmpty(vsBuffer))
                {
                    result = _connector.GetSerialNumber(DeviceId, out vsBuffer);
                }
                else return result;

                if (vsBuffer == "0")
                {
                    vsBuffer = "";
                    serialNumber = Helper.GetNumericChars(vsBuffer).ToString();
                    return false;
                }

                Logger.Log(TraceEventType.Information,
                        $" in GetSerialNumber on 3 Step: result is {result} and serialNumber is '{serialNumber}'");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, $"Error in \"{MethodBase.GetCurrentMethod().Name}\". Error message : {ex}");
                serialNumber = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Throws AuthenticationException for a serial that is not authorised, rather than
        /// returning it.
        /// </summary>
        public override string GetSerial()
        {
            string serialNumber;
            this.GetSerialNumber(out serialNumber);
            if (!this.IsValidBrirariaZkSerialNumber(serialNumber)
                )
            {
                throw new AuthenticationException("Serial " + serialNumber + " not found in TorleTor");
            }

            return serialNumber;
        }

        public void SetSysOption()
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't set Sys option");
            }

            _connector.SetSysOption(DeviceId, "OT-Out", "88");
        }

        public bool DeleteDeviceRecords()
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't delete device records");
            }

            if (DoCreateFaceZLog)
            {
                try
                {
                    SaveFaceZLog("Start Delete Record. BufferCount=" + _allRecords.Count.ToString());
                    string log = string.Empty;
                    foreach (var _allRecord in _allRecords)
                    {
                        log = log + "(" + _allRecord + ") , ";
                    }
                    SaveFaceZLog("Buffer Records:" + log);
                }
                catch { }
            }

            // The log is cleared with ClearData. ClearGLog is used only if records still remain.
            // On success the duplicate buffer is emptied too, so later reads return everything
            // again.
            var result = _connector.ClearData(DeviceId, 1);
            if (GetDeviceRecordCount() > 0)
            {
                result = _connector.ClearGLog(DeviceId);
            }

            if (result)
            {
                SaveFaceZLog("Clear Buffer Records." + Environment.NewLine + " -------------------------");
                _allRecords.Clear();
            }

            return result;
        }

        public bool DeleteDeviceRecords(DateTime beginDateTime, DateTime endDateTime)
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't delete device records");
            }

            if (DoCreateFaceZLog)
            {
                try
                {
                    SaveFaceZLog("Start Delete Record. BufferCount=" + _allRecords.Count.ToString());
                    string log = "";
                    foreach (var _allRecord in _allRecords)
                    {
                        log = log + "(" + _allRecord + ") , ";
                    }
                    SaveFaceZLog("Buffer Records:" + log);
                }
                catch { }
            }

            // Only records in the range are removed, but the whole duplicate buffer is emptied.
            // Photos in the range are cleared too when images are loaded.
            var result = _connector.DeleteAttlogBetweenTheDate(DeviceId, beginDateTime.ToString("yyyy-MM-dd HH:mm:ss"), endDateTime.ToString("yyyy-MM-dd HH:mm:ss"));

            if (result)
            {
                SaveFaceZLog("Clear Buffer Records." + Environment.NewLine + " -------------------------");
                _allRecords.Clear();

                if (_loadRecordImage)
                {
                    this.DeleteDeviceImageRecords(beginDateTime, endDateTime);
                }
            }

            return result;
        }

        public bool DeleteDeviceImageRecords(DateTime begin, DateTime end)
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't delete device image records");
            }

            return _connector.ClearPhotoByTime(DeviceId, 0, begin.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public bool DeleteDeviceImageRecords()
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't delete device image records");
            }

            // Empty begin and end are passed to clear photos with no time limit.
            return _connector.ClearPhotoByTime(DeviceId, 0, "", "");
        }

        public bool RestartDevice()
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't restart device");
            }

            return _connector.RestartDevice(DeviceId);
        }

        public bool OpenGate(int delay = 2)
        {
            try
            {
                if (!_connected)
                {
                    this.Connect();
                }

                if (!_connected)
                {
                    throw new Exception("Can't device open gate");
                }

                var result = _connector.ACUnlock(DeviceId, delay);

                return result;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, $" in OpenGate has error : {ex}");
                return false;
            }
        }

        public void ChangeDeviceAbility(bool Enable)
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't change device ability");
            }

            _connector.EnableDevice(DeviceId, Enable);
        }

        public bool SetHoliday(int holidayID, int beginMonth, int beginDay, int endMonth, int endDay, int timeZoneID)
        {
            //Set holidayID you want (1-16)
            //time zone id must be from (1-50)

            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't set device holiday");
            }

            return _connector.SSR_SetHoliday(DeviceId, holidayID, beginMonth, beginDay, endMonth, endDay, timeZoneID);
        }

        public bool GetDayLightSaving()
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't get device daylight saving");
            }

            int flag = -1;
            var beginTime = string.Empty;
            var endTime = string.Empty;
            _connector.GetDaylight(DeviceId, ref flag, ref beginTime, ref endTime);
            var begin = SetFormat(beginTime);
            var end = SetFormat(endTime);

            // Daylight saving counts as on only when the flag is 1 and neither bound is all zeros.
            bool daylightSaving = flag == 1 && !begin.Equals("00000000") && !end.Equals("00000000");

            return daylightSaving;
        }

        public bool SetDayLightSaving(bool active)
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't set device daylight saving");
            }

            var isGregorycalendarType = IsGregorianCalendarType();
            // IsGregorianCalendarType always returns false, so "01020000" and "06310000" are
            // always used.
            var begin = isGregorycalendarType ? "03220000" : "01020000";
            var end = isGregorycalendarType ? "09220000" : "06310000";
            var result = _connector.SetDaylight(DeviceId, active ? 1 : 0, begin, end);
            _connector.BatchUpdate(DeviceId);
            _connector.RefreshData(DeviceId);

            // When switching off, the device is expected to read back all-zero bounds. Success
            // needs the write result and a matching read-back.
            if (!active)
            {
                begin = "00000000";
                end = "00000000";
            }

            int flag = -1;
            var beginTime = string.Empty;
            var endTime = string.Empty;
            _connector.GetDaylight(DeviceId, ref flag, ref beginTime, ref endTime);
            var b1 = SetFormat(beginTime);
            var e1 = SetFormat(endTime);

            return result && begin.Equals(b1) && end.Equals(e1);
        }

        public bool RefreshData()
        {
            if (!_connected)
            {
                this.Connect();
            }

            if (!_connected)
            {
                throw new Exception("Can't device refresh data");
            }

            return _connector?.RefreshData(DeviceId) ?? false;
        }

        #region Not supported by this device

        public override bool DeleteAllUsers()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
