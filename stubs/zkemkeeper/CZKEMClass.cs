// Stand-in for the terminal vendor's COM SDK (zkemkeeper), which can't be had here: only the
// members that TorleTor calls, each doing its work on the simulated terminal in ZkTerminal.cs.
// Every call but Connect_Net and GetLastError needs a connection. GetLastError reports Success after
// a call that worked; a failed call returns false and leaves its reason: NotConnected, or NoData
// when what was asked for is not there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace zkemkeeper
{
    public class CZKEMClass
    {
        public const int Success = 1;
        public const int NoData = 0;
        public const int NotConnected = -1;
        public const int ConnectFailed = -2;

        // GetDeviceStatus indexes, as TorleTor's ZKTVFStatus numbers them.
        public const int StatusFaceCapacity = 0;
        public const int StatusFingerprints = 1;
        public const int StatusFaces = 2;
        public const int StatusRecords = 3;

        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private static readonly string[] BioFields = { "Pin", "Valid", "Duress", "Type", "MajorVer", "MinorVer", "Format", "No", "Index", "Tmp" };

        private ZkTerminalState _state;
        private int _lastError;
        private bool _inBatch;
        private List<ZkUser> _userCursor;
        private int _userIndex;
        private List<ZkRecord> _logCursor;
        private int _logIndex;
        private ZkUser _lastUser;
        private string _stagedCard;

        private bool Fail(int error)
        {
            _lastError = error;
            return false;
        }

        private bool Ready()
        {
            _lastError = Success;
            return _state != null || Fail(NotConnected);
        }

        private bool Done()
        {
            if (!_inBatch)
                _state.Save();
            return true;
        }

        private static DateTime ParseTime(string text)
        {
            return DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// In this stub no network connection is made: it reads the saved terminal state and
        /// succeeds only when the address and port equal those stored there. The SDK instead
        /// connects to the terminal found at that address.
        /// </summary>
        public bool Connect_Net(string ipAddress, int netPort)
        {
            var state = ZkTerminalState.Load();
            if (state.Address != ipAddress || state.Port != netPort)
            {
                _state = null;
                return Fail(ConnectFailed);
            }
            _state = state;
            _lastError = Success;
            return true;
        }

        public bool GetLastError(ref int dError)
        {
            dError = _lastError;
            return true;
        }

        /// <summary>
        /// The deviceId argument is ignored here and in every other member of this stub. The SDK
        /// takes it as the terminal's machine number.
        /// </summary>
        public bool EnableDevice(int deviceId, bool enable)
        {
            if (!Ready()) return false;
            _state.Enabled = enable;
            return Done();
        }

        /// <summary>
        /// This stub only checks that there is a connection. The SDK has the terminal refresh its
        /// data after changes.
        /// </summary>
        public bool RefreshData(int deviceId)
        {
            return Ready();
        }

        public bool RestartDevice(int deviceId)
        {
            if (!Ready()) return false;
            _state.Restarts++;
            Done();
            // A restarting terminal drops the connection.
            _state = null;
            return true;
        }

        /// <summary>
        /// Nothing opens in this stub, and the delay is ignored; the call only checks that there is
        /// a connection. The SDK has the terminal unlock its door for that delay.
        /// </summary>
        public bool ACUnlock(int deviceId, int delay)
        {
            return Ready();
        }

        public bool BeginBatchUpdate(int deviceId, int flag)
        {
            if (!Ready()) return false;
            _inBatch = true;
            return true;
        }

        public bool BatchUpdate(int deviceId)
        {
            if (!Ready()) return false;
            _inBatch = false;
            return Done();
        }

        public bool CancelBatchUpdate(int deviceId)
        {
            if (!Ready()) return false;
            _inBatch = false;
            _state = ZkTerminalState.Load();
            return true;
        }

        #region Device information

        public bool GetSerialNumber(int deviceId, out string vsBuffer)
        {
            vsBuffer = Ready() ? _state.SerialNumber : null;
            return vsBuffer != null;
        }

        public bool GetFirmwareVersion(int deviceId, ref string firmwareVersion)
        {
            if (!Ready()) return false;
            firmwareVersion = _state.FirmwareVersion;
            return true;
        }

        public bool GetDeviceFirmwareVersion(int deviceId, ref string firmwareVersion)
        {
            return GetFirmwareVersion(deviceId, ref firmwareVersion);
        }

        public bool GetPlatform(int deviceId, ref string platform)
        {
            if (!Ready()) return false;
            platform = _state.Platform;
            return true;
        }

        public bool GetDeviceTime(int deviceId, ref int y, ref int m, ref int d, ref int h, ref int min, ref int sec)
        {
            if (!Ready()) return false;
            // This stub's terminal clock has no time of its own: it is the PC's local clock plus
            // the stored offset, so any change to the PC clock moves it too. A real terminal keeps
            // its own clock.
            var now = DateTime.Now.AddSeconds(_state.ClockOffsetSeconds);
            y = now.Year; m = now.Month; d = now.Day; h = now.Hour; min = now.Minute; sec = now.Second;
            return true;
        }

        public bool SetDeviceTime2(int deviceId, int year, int month, int day, int hour, int minute, int second)
        {
            if (!Ready()) return false;
            var time = new DateTime(year, month, day, hour, minute, second);
            _state.ClockOffsetSeconds = (long)(time - DateTime.Now).TotalSeconds;
            return Done();
        }

        public bool GetDeviceStatus(int deviceId, int statusIndex, ref int info)
        {
            if (!Ready()) return false;
            switch (statusIndex)
            {
                case StatusFaceCapacity:
                    info = _state.FaceCapacity;
                    return true;
                case StatusFingerprints:
                    info = _state.Users.Sum(u => u.Fingers.Count);
                    return true;
                case StatusFaces:
                    info = _state.Users.Count(u => u.Faces.Count > 0);
                    return true;
                case StatusRecords:
                    info = _state.Records.Count;
                    return true;
                default:
                    return Fail(NoData);
            }
        }

        public bool GetDeviceInfo(int deviceId, int infoIndex, ref int info)
        {
            if (!Ready()) return false;
            var value = _state.DeviceInfo.Find(v => v.Name == infoIndex.ToString());
            if (value == null) return Fail(NoData);
            info = int.Parse(value.Value);
            return true;
        }

        public bool SetDeviceInfo(int deviceId, int infoIndex, int info)
        {
            if (!Ready()) return false;
            ZkTerminalState.SetNamed(_state.DeviceInfo, infoIndex.ToString(), info.ToString());
            return Done();
        }

        public bool GetSysOption(int deviceId, string option, out string value)
        {
            value = Ready() ? _state.GetOption(option) : null;
            return value != null || Fail(NoData);
        }

        public bool SetSysOption(int deviceId, string option, string value)
        {
            if (!Ready()) return false;
            _state.SetOption(option, value);
            return Done();
        }

        public bool ReadAOptions(string option, out string value)
        {
            return GetSysOption(1, option, out value);
        }

        public bool GetDaylight(int deviceId, ref int flag, ref string beginTime, ref string endTime)
        {
            if (!Ready()) return false;
            flag = _state.DaylightSaving;
            beginTime = _state.DaylightBegin;
            endTime = _state.DaylightEnd;
            return true;
        }

        public bool SetDaylight(int deviceId, int support, string begin, string end)
        {
            if (!Ready()) return false;
            _state.DaylightSaving = support;
            _state.DaylightBegin = begin;
            _state.DaylightEnd = end;
            return Done();
        }

        public bool GetTZInfo(int deviceId, int timeZoneIndex, ref string response)
        {
            if (!Ready()) return false;
            var zone = _state.TimeZones.Find(z => z.Name == timeZoneIndex.ToString());
            if (zone == null) return Fail(NoData);
            response = zone.Value;
            return true;
        }

        public bool SSR_GetUnLockGroup(int deviceId, int combinationId, ref int groupId1, ref int groupId2, ref int groupId3, ref int groupId4, ref int groupId5)
        {
            if (!Ready()) return false;
            var combination = _state.UnlockGroups.Find(g => g.Name == combinationId.ToString());
            if (combination == null) return Fail(NoData);
            var groups = combination.Value.Split(',').Select(int.Parse).ToArray();
            groupId1 = groups[0]; groupId2 = groups[1]; groupId3 = groups[2]; groupId4 = groups[3]; groupId5 = groups[4];
            return true;
        }

        public bool SSR_SetUnLockGroup(int deviceId, int combinationId, int groupId1, int groupId2, int groupId3, int groupId4, int groupId5)
        {
            if (!Ready()) return false;
            ZkTerminalState.SetNamed(_state.UnlockGroups, combinationId.ToString(), string.Join(",", groupId1, groupId2, groupId3, groupId4, groupId5));
            return Done();
        }

        public bool SSR_SetHoliday(int deviceId, int holidayID, int beginMonth, int beginDay, int endMonth, int endDay, int timeZoneID)
        {
            if (!Ready()) return false;
            ZkTerminalState.SetNamed(_state.Holidays, holidayID.ToString(), string.Join(",", beginMonth, beginDay, endMonth, endDay, timeZoneID));
            return Done();
        }

        public bool SetShortkey(int deviceId, int shortKeyId, string stateCode, string stateName, int funKey, int menuId, string name, string text, int autoState, string schedule)
        {
            if (!Ready()) return false;
            ZkTerminalState.SetNamed(_state.ShortKeys, shortKeyId.ToString(), string.Join(";", stateCode, stateName, funKey, menuId, name, text, autoState, schedule));
            return Done();
        }

        #endregion

        #region Users

        public bool ReadAllUserID(int deviceId)
        {
            if (!Ready()) return false;
            _userCursor = _state.Users.ToList();
            _userIndex = 0;
            return true;
        }

        public bool ReadAllTemplate(int deviceId)
        {
            return ReadAllUserID(deviceId);
        }

        public bool SSR_GetAllUserInfo(int deviceId, out string enrollnumber, out string name, out string password, out int privilage, out bool enable)
        {
            enrollnumber = name = password = null;
            privilage = 0;
            enable = false;
            if (!Ready()) return false;
            // Without ReadAllUserID the walk starts over the users as they are now.
            if (_userCursor == null)
                ReadAllUserID(deviceId);
            if (_userIndex >= _userCursor.Count)
            {
                _userCursor = null;
                return Fail(NoData);
            }
            _lastUser = _userCursor[_userIndex++];
            enrollnumber = _lastUser.EnrollNumber;
            name = _lastUser.Name;
            password = _lastUser.Password;
            privilage = _lastUser.Privilege;
            enable = _lastUser.Enabled;
            return true;
        }

        public bool SSR_GetUserInfo(int deviceId, string enrollNumber, out string name, out string password, out int privilage, out bool enable)
        {
            name = password = null;
            privilage = 0;
            enable = false;
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber);
            if (user == null) return Fail(NoData);
            _lastUser = user;
            name = user.Name;
            password = user.Password;
            privilage = user.Privilege;
            enable = user.Enabled;
            return true;
        }

        /// <summary>
        /// The card of the user read last.
        /// </summary>
        public bool GetStrCardNumber(out string card)
        {
            card = _lastUser?.CardNumber ?? "0";
            return Ready();
        }

        /// <summary>
        /// Stages the card that the next SSR_SetUserInfo stores with its user.
        /// </summary>
        public bool SetStrCardNumber(string cardNumber)
        {
            _stagedCard = cardNumber;
            return Ready();
        }

        public bool SSR_SetUserInfo(int deviceId, string enrollNumber, string userName, string password, int privilege, bool enabled)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber);
            if (user == null)
            {
                user = new ZkUser { EnrollNumber = enrollNumber.Trim() };
                _state.Users.Add(user);
            }
            user.Name = userName ?? "";
            user.Password = password ?? "";
            user.Privilege = privilege;
            user.Enabled = enabled;
            if (_stagedCard != null)
            {
                user.CardNumber = _stagedCard;
                _stagedCard = null;
            }
            return Done();
        }

        public bool SSR_EnableUser(int deviceId, string enrollNumber, bool enable)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber);
            if (user == null) return Fail(NoData);
            user.Enabled = enable;
            return Done();
        }

        /// <summary>
        /// Backup number 0-9 deletes that finger, 11 every finger, 50 the face and 12 the whole
        /// user with all its templates.
        /// </summary>
        public bool SSR_DeleteEnrollData(int deviceId, string enrollNumber, int backupNumber)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber);
            if (user == null) return Fail(NoData);
            if (backupNumber == 12)
            {
                _state.Users.Remove(user);
                _state.BioTemplates.RemoveAll(row => BioValue(row, "Pin") == user.EnrollNumber);
            }
            else if (backupNumber == 11)
                user.Fingers.Clear();
            else if (backupNumber == 50)
                user.Faces.Clear();
            else if (user.Fingers.RemoveAll(f => f.Index == backupNumber) == 0)
                return Fail(NoData);
            return Done();
        }

        public bool DeleteUserInfoEx(int deviceId, int enrollNumber)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber.ToString());
            if (user == null) return Fail(NoData);
            user.VerifyStyle = 0;
            return Done();
        }

        public bool SSR_DelUserTmp(int deviceId, string enrollNumber, int fingerIndex)
        {
            return SSR_DeleteEnrollData(deviceId, enrollNumber, fingerIndex);
        }

        public bool DelUserFace(int deviceId, string enrollNumber, int faceIndex)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber);
            if (user == null || user.Faces.RemoveAll(f => f.Index == faceIndex) == 0) return Fail(NoData);
            return Done();
        }

        public bool GetUserTmpExStr(int deviceId, string enrollNumber, int fingerIndex, out int flag, out string template, out int length)
        {
            flag = length = 0;
            template = null;
            if (!Ready()) return false;
            var finger = _state.FindUser(enrollNumber)?.Fingers.Find(f => f.Index == fingerIndex);
            if (finger == null) return Fail(NoData);
            flag = finger.Flag;
            template = finger.Data;
            length = finger.Data.Length;
            return true;
        }

        public bool SetUserTmpExStr(int deviceId, string enrollNumber, int fingerIndex, int flag, string template)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber);
            if (user == null) return Fail(NoData);
            user.Fingers.RemoveAll(f => f.Index == fingerIndex);
            user.Fingers.Add(new ZkTemplate { Index = fingerIndex, Flag = flag, Data = template });
            return Done();
        }

        public bool GetUserFaceStr(int deviceId, string enrollNumber, int faceIndex, ref string faceData, ref int length)
        {
            if (!Ready()) return false;
            var face = _state.FindUser(enrollNumber)?.Faces.Find(f => f.Index == faceIndex);
            if (face == null) return Fail(NoData);
            faceData = face.Data;
            length = face.Data.Length;
            return true;
        }

        public bool SetUserFaceStr(int deviceId, string enrollNumber, int faceIndex, string faceData, int length)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber);
            if (user == null) return Fail(NoData);
            user.Faces.RemoveAll(f => f.Index == faceIndex);
            user.Faces.Add(new ZkTemplate { Index = faceIndex, Data = faceData.Substring(0, Math.Min(length, faceData.Length)) });
            return Done();
        }

        public bool GetUserInfoEx(int deviceId, int enrollNumber, out int verifyStyle, out byte reserved)
        {
            verifyStyle = 0;
            reserved = 0;
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber.ToString());
            if (user == null) return Fail(NoData);
            verifyStyle = user.VerifyStyle;
            return true;
        }

        public bool SetUserInfoEx(int deviceId, int enrollNumber, int verifyStyle, ref byte reserved)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber.ToString());
            if (user == null) return Fail(NoData);
            user.VerifyStyle = verifyStyle;
            return Done();
        }

        public bool GetUserGroup(int deviceId, int enrollNumber, ref int group)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber.ToString());
            if (user == null) return Fail(NoData);
            group = user.Group;
            return true;
        }

        public bool SetUserGroup(int deviceId, int enrollNumber, int group)
        {
            if (!Ready()) return false;
            var user = _state.FindUser(enrollNumber.ToString());
            if (user == null) return Fail(NoData);
            user.Group = group;
            return Done();
        }

        #endregion

        #region Bio templates table

        private static string BioValue(string row, string field)
        {
            var pair = row.Split('\t').FirstOrDefault(p => p.StartsWith(field + "="));
            return pair?.Substring(field.Length + 1);
        }

        /// <summary>
        /// A filter is tab-separated Name=Value pairs that a row must all hold.
        /// </summary>
        private List<string> BioRows(string filter)
        {
            var conditions = (filter ?? "").Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return _state.BioTemplates.Where(row => conditions.All(c => BioValue(row, c.Split('=')[0]) == c.Substring(c.IndexOf('=') + 1))).ToList();
        }

        public int SSR_GetDeviceDataCount(string tableName, string filter, string options)
        {
            if (!Ready() || tableName != "Pers_Biotemplate") return 0;
            return BioRows(filter).Count;
        }

        /// <summary>
        /// Hands out the matching rows as a header line of field names and a comma-separated line
        /// for each row.
        /// </summary>
        public bool SSR_GetDeviceData(int deviceId, out string dataSet, int bufferSize, string tableName, string fields, string filter, string options)
        {
            dataSet = null;
            if (!Ready()) return false;
            if (tableName != "Pers_Biotemplate") return Fail(NoData);
            var rows = BioRows(filter);
            if (rows.Count == 0) return Fail(NoData);
            dataSet = string.Join(",", BioFields) + "\r\n" +
                      string.Concat(rows.Select(row => string.Join(",", BioFields.Select(f => BioValue(row, f))) + "\r\n"));
            return true;
        }

        /// <summary>
        /// Each line is a row of tab-separated Name=Value pairs; it takes the place of a stored row
        /// with the same Pin, Type, No and Index.
        /// </summary>
        public bool SSR_SetDeviceData(int deviceId, string tableName, string data, string options)
        {
            if (!Ready()) return false;
            if (tableName != "Pers_Biotemplate") return Fail(NoData);
            foreach (var row in data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var key = string.Join("\t", new[] { "Pin", "Type", "No", "Index" }.Select(f => f + "=" + BioValue(row, f)));
                _state.BioTemplates.RemoveAll(r => BioRows(key).Contains(r));
                _state.BioTemplates.Add(row);
            }
            return Done();
        }

        public bool SSR_DeleteDeviceData(int deviceId, string tableName, string filter, string options)
        {
            if (!Ready()) return false;
            if (tableName != "Pers_Biotemplate") return Fail(NoData);
            var rows = BioRows(filter);
            if (rows.Count == 0) return Fail(NoData);
            _state.BioTemplates.RemoveAll(rows.Contains);
            return Done();
        }

        #endregion

        #region Attendance records

        private bool StartLog(IEnumerable<ZkRecord> records)
        {
            _logCursor = records.ToList();
            _logIndex = 0;
            return _logCursor.Count > 0 || Fail(NoData);
        }

        public bool ReadAllGLogData(int deviceId)
        {
            return Ready() && StartLog(_state.Records);
        }

        /// <summary>
        /// Only the records that came since the last ReadNewGLogData.
        /// </summary>
        public bool ReadNewGLogData(int deviceId)
        {
            if (!Ready()) return false;
            var fresh = _state.Records.Skip(_state.ReadMark).ToList();
            _state.ReadMark = _state.Records.Count;
            Done();
            return StartLog(fresh);
        }

        public bool ReadTimeGLogData(int deviceId, string fromTime, string toTime)
        {
            if (!Ready()) return false;
            var from = ParseTime(fromTime);
            var to = ParseTime(toTime);
            return StartLog(_state.Records.Where(r => r.Time >= from && r.Time <= to));
        }

        public bool SSR_GetGeneralLogData(int deviceId, out string enrollNumber, out int verifyMode, out int inOutMode, out int year, out int month, out int day, out int hour, out int minute, out int second, ref int workCode)
        {
            enrollNumber = null;
            verifyMode = inOutMode = year = month = day = hour = minute = second = 0;
            if (!Ready()) return false;
            if (_logCursor == null || _logIndex >= _logCursor.Count) return Fail(NoData);
            var record = _logCursor[_logIndex++];
            enrollNumber = record.EnrollNumber;
            verifyMode = record.VerifyMode;
            inOutMode = record.InOutMode;
            year = record.Time.Year; month = record.Time.Month; day = record.Time.Day;
            hour = record.Time.Hour; minute = record.Time.Minute; second = record.Time.Second;
            workCode = record.WorkCode;
            return true;
        }

        public bool ClearGLog(int deviceId)
        {
            if (!Ready()) return false;
            _state.Records.Clear();
            _state.ReadMark = 0;
            return Done();
        }

        public bool DeleteAttlogBetweenTheDate(int deviceId, string fromTime, string toTime)
        {
            if (!Ready()) return false;
            var from = ParseTime(fromTime);
            var to = ParseTime(toTime);
            _state.Records.RemoveAll(r => r.Time >= from && r.Time <= to);
            _state.ReadMark = Math.Min(_state.ReadMark, _state.Records.Count);
            return Done();
        }

        /// <summary>
        /// Data kind 1 is the attendance records.
        /// </summary>
        public bool ClearData(int deviceId, int dataKind)
        {
            // Only kind 1 is done in this stub; any other kind clears nothing and fails with
            // NoData. The SDK also clears other kinds of data, such as templates and users.
            return dataKind == 1 ? ClearGLog(deviceId) : Ready() && Fail(NoData);
        }

        #endregion

        #region Photos and files

        /// <summary>
        /// Copies the attendance photo into the caller's buffer, which starts at buffer.
        /// </summary>
        public unsafe bool GetPhotoByName(int deviceId, string fileName, out byte buffer, out int photoSize)
        {
            buffer = 0;
            photoSize = 0;
            if (!Ready()) return false;
            var photo = _state.Photos.Find(p => p.Name == fileName);
            if (photo == null) return Fail(NoData);
            fixed (byte* target = &buffer)
            {
                for (var i = 0; i < photo.Data.Length; i++)
                    target[i] = photo.Data[i];
            }
            photoSize = photo.Data.Length;
            return true;
        }

        /// <summary>
        /// Clears every attendance photo, or with both times given those taken between them.
        /// </summary>
        public bool ClearPhotoByTime(int deviceId, int flag, string fromTime, string toTime)
        {
            if (!Ready()) return false;
            if (string.IsNullOrEmpty(fromTime) || string.IsNullOrEmpty(toTime))
            {
                _state.Photos.Clear();
                return Done();
            }
            var from = ParseTime(fromTime);
            var to = ParseTime(toTime);
            _state.Photos.RemoveAll(p =>
            {
                var taken = DateTime.ParseExact(p.Name.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                return taken >= from && taken <= to;
            });
            return Done();
        }

        /// <summary>
        /// A .tgz is a firmware image and replaces the last one received; any other file is kept
        /// under its name, as a user photo is.
        /// </summary>
        public bool SendFile(int deviceId, string filePath)
        {
            if (!Ready()) return false;
            if (!File.Exists(filePath)) return Fail(NoData);
            var file = new ZkFile { Name = Path.GetFileName(filePath), Data = File.ReadAllBytes(filePath) };
            if (Path.GetExtension(filePath).ToLower() == ".tgz")
                _state.Firmware = file;
            else
            {
                _state.Files.RemoveAll(f => f.Name == file.Name);
                _state.Files.Add(file);
            }
            return Done();
        }

        /// <summary>
        /// This stub only stores the file as the terminal's firmware image, replacing the last one;
        /// nothing is flashed or restarted. The SDK upgrades the terminal's firmware.
        /// </summary>
        public bool UpdateFirmware(string filePath)
        {
            if (!Ready()) return false;
            if (!File.Exists(filePath)) return Fail(NoData);
            _state.Firmware = new ZkFile { Name = Path.GetFileName(filePath), Data = File.ReadAllBytes(filePath) };
            return Done();
        }

        public bool DownloadUserPhoto(int deviceId, string fileName, string folder)
        {
            return ReadFile(deviceId, fileName, folder);
        }

        public bool ReadFile(int deviceId, string fileName, string folder)
        {
            if (!Ready()) return false;
            var file = _state.Files.Find(f => f.Name == fileName);
            if (file == null) return Fail(NoData);
            File.WriteAllBytes(Path.Combine(folder, fileName), file.Data);
            return true;
        }

        #endregion
    }
}
