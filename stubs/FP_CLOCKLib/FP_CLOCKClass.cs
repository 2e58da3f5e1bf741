// Stand-in for the terminal vendor's COM SDK (FP_CLOCKLib), which can't be had here: only the
// members that TorleTor calls, each doing its work on the simulated terminal in FpTerminal.cs.
// SetIPAddress names the terminal and OpenCommPort opens it when the address, port and password
// match the terminal's; every other call needs this instance's open port. Inputs come in
// VariantWrappers; outputs go back as plain strings and int arrays. A failed call returns false
// and leaves its code for GetLastError, as EClock reads it: 1 port, 4 parameter, 5 not carried
// out (nothing there), 6 end of log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FP_CLOCKLib
{
    public class FP_CLOCKClass
    {
        private const int Success = 0;
        private const int PortError = 1;
        private const int InvalidParameter = 4;
        private const int NotCarriedOut = 5;
        private const int LogEnd = 6;

        private const int PasswordBackup = 10;
        private const int CardBackup = 11;
        private const int AllTemplates = 12;
        private const int PhotoBackup = 50;

        private string _address;
        private int _port;
        private int _password;
        private FpTerminalState _state;
        private int _lastError;
        private Queue<FpRecord> _log;
        private Queue<KeyValuePair<FpUser, int>> _userRows;

        private bool Fail(int error)
        {
            _lastError = error;
            return false;
        }

        private bool Ready()
        {
            _lastError = Success;
            return _state != null || Fail(PortError);
        }

        private bool Done()
        {
            _state.Save();
            _lastError = Success;
            return true;
        }

        private static object Unwrap(object value)
        {
            return value is VariantWrapper wrapper ? wrapper.WrappedObject : value;
        }

        private static long Id(object enrollNumber)
        {
            long id;
            return long.TryParse(Convert.ToString(Unwrap(enrollNumber)), out id) ? id : -1;
        }

        /// <summary>Enroll data as the terminal keeps it: ints, four bytes to an int.</summary>
        private static int[] ToInts(object data)
        {
            data = Unwrap(data);
            if (data is int[] ints)
                return ints;
            var bytes = (byte[])data;
            var result = new int[(bytes.Length + 3) / 4];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }

        private DateTime Now => DateTime.Now.AddSeconds(_state.ClockOffsetSeconds);

        private FpUser User(long id)
        {
            var user = _state.FindUser(id);
            if (user == null)
                Fail(NotCarriedOut);
            return user;
        }

        private FpTemplate Template(FpUser user, int backup)
        {
            return user?.Templates.Find(t => t.Backup == backup);
        }

        public bool SetIPAddress(ref string ipAddress, int port, int password)
        {
            _address = ipAddress;
            _port = port;
            _password = password;
            _lastError = Success;
            return true;
        }

        public bool OpenCommPort(int deviceId)
        {
            var state = FpTerminalState.Load();
            _state = null;
            if (state.Address != _address || state.Port != _port || state.Password != _password)
                return Fail(PortError);
            _state = state;
            _lastError = Success;
            return true;
        }

        public bool CloseCommPort()
        {
            _state = null;
            _lastError = Success;
            return true;
        }

        public bool GetLastError(ref int lastEror)
        {
            lastEror = _lastError;
            return true;
        }

        public bool GetSerialNumber(int deviceId, ref string serial)
        {
            if (!Ready()) return false;
            serial = _state.SerialNumber;
            return true;
        }

        public bool GetProductCode(int deviceId, ref string str)
        {
            if (!Ready()) return false;
            str = _state.ProductCode;
            return true;
        }

        public bool EnableDevice(int deviceId, int enabled10)
        {
            if (!Ready()) return false;
            _state.Enabled = enabled10 != 0;
            return Done();
        }

        public bool GetDeviceTime(int deviceId, ref int year, ref int month, ref int day, ref int hour, ref int minute, ref int second)
        {
            if (!Ready()) return false;
            var now = Now;
            year = now.Year;
            month = now.Month;
            day = now.Day;
            hour = now.Hour;
            minute = now.Minute;
            second = now.Second;
            return true;
        }

        /// <summary>Sets the terminal's clock to the PC's.</summary>
        public bool SetDeviceTime(int deviceId)
        {
            if (!Ready()) return false;
            _state.ClockOffsetSeconds = 0;
            return Done();
        }

        /// <summary>3 enrolled fingers, 6 log records, 7 finger capacity, 9 enrolled faces, 22 face capacity.</summary>
        public bool GetDeviceStatus(int deviceId, int p1, ref int count)
        {
            if (!Ready()) return false;
            switch (p1)
            {
                case 3:
                    count = _state.Users.Sum(u => u.Templates.Count(t => t.Backup < PasswordBackup));
                    return true;
                case 6:
                    count = _state.Records.Count;
                    return true;
                case 7:
                    count = _state.FingerCapacity;
                    return true;
                case 9:
                    count = _state.Users.Count(u => u.Photo != null || u.Templates.Any(t => t.Backup >= 20 && t.Backup <= 23));
                    return true;
                case 22:
                    count = _state.FaceCapacity;
                    return true;
                default:
                    return Fail(InvalidParameter);
            }
        }

        public bool ReadGLogDataLongID(int deviceId, int p1)
        {
            return ReadAllGLogData(deviceId);
        }

        public bool ReadAllGLogData(int deviceId)
        {
            if (!Ready()) return false;
            _log = new Queue<FpRecord>(_state.Records);
            return true;
        }

        private FpRecord NextRecord()
        {
            if (!Ready()) return null;
            if (_log == null || _log.Count == 0)
            {
                Fail(LogEnd);
                return null;
            }
            return _log.Dequeue();
        }

        public bool GetGLogDataLongID(int deviceId, ref object vAliasID, ref int dwVerifyMode, ref int dwInout, ref int dwEvent, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            var record = NextRecord();
            if (record == null) return false;
            vAliasID = record.Id.ToString();
            dwVerifyMode = record.VerifyMode;
            dwInout = record.InOut;
            dwEvent = record.Event;
            dwYear = record.Time.Year;
            dwMonth = record.Time.Month;
            dwDay = record.Time.Day;
            dwHour = record.Time.Hour;
            dwMinute = record.Time.Minute;
            dwSecond = record.Time.Second;
            return true;
        }

        public bool GetAllGLogDataWithSecond(int deviceId, ref int dwTMachineNumber, ref int dwEnrollNumber, ref int dwEMachineNumber, ref int dwVerifyMode, ref int dwInout, ref int dwEvent, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            object id = null;
            if (!GetGLogDataLongID(deviceId, ref id, ref dwVerifyMode, ref dwInout, ref dwEvent, ref dwYear, ref dwMonth, ref dwDay, ref dwHour, ref dwMinute, ref dwSecond))
                return false;
            dwTMachineNumber = deviceId;
            dwEnrollNumber = int.Parse((string)id);
            dwEMachineNumber = deviceId;
            return true;
        }

        public bool EmptyGeneralLogData(int deviceId)
        {
            if (!Ready()) return false;
            _state.Records.Clear();
            return Done();
        }

        /// <summary>One row a stored item of each user: its templates, password, card and photo.</summary>
        public bool ReadAllUserID(int deviceId)
        {
            if (!Ready()) return false;
            _userRows = new Queue<KeyValuePair<FpUser, int>>();
            foreach (var user in _state.Users)
            {
                var backups = user.Templates.Select(t => t.Backup).ToList();
                if (user.Password > 0) backups.Add(PasswordBackup);
                if (user.Card > 0) backups.Add(CardBackup);
                if (user.Photo != null) backups.Add(PhotoBackup);
                foreach (var backup in backups.OrderBy(b => b))
                    _userRows.Enqueue(new KeyValuePair<FpUser, int>(user, backup));
            }
            return true;
        }

        public bool ReadAllUserIDLongID(int deviceId)
        {
            return ReadAllUserID(deviceId);
        }

        private bool NextUserRow(out KeyValuePair<FpUser, int> row)
        {
            row = default(KeyValuePair<FpUser, int>);
            if (!Ready()) return false;
            if (_userRows == null || _userRows.Count == 0)
                return Fail(NotCarriedOut);
            row = _userRows.Dequeue();
            return true;
        }

        public bool GetAllUserID(int deviceId, ref int enrollNumber, ref int machineNumber, ref int backupNumber, ref int privilage, ref int temp)
        {
            KeyValuePair<FpUser, int> row;
            if (!NextUserRow(out row)) return false;
            enrollNumber = (int)row.Key.Id;
            machineNumber = deviceId;
            backupNumber = row.Value;
            privilage = row.Key.Privilege;
            return true;
        }

        public bool GetAllUserIDLongID(int deviceId, ref object vnEnrollNumber, ref int nBackupNumber, ref int nPrivilage, ref int nTemp)
        {
            KeyValuePair<FpUser, int> row;
            if (!NextUserRow(out row)) return false;
            vnEnrollNumber = row.Key.Id.ToString();
            nBackupNumber = row.Value;
            nPrivilage = row.Key.Privilege;
            return true;
        }

        public bool GetUserInfoLongID(int deviceId, ref object vEnrollNumber, ref object vUserName, ref int nPW, ref int nCard, ref int nGrpNo, ref int nTZ, ref int nStartYear, ref int nStartMonth, ref int nStartDay, ref int nEndYear, ref int nEndMonth, ref int nEndDay, ref int nMachineNumberLocal, ref int nBackupNumberLocal, ref int nPrivilageLocal, ref int nTempLocal)
        {
            if (!Ready()) return false;
            var user = User(Id(vEnrollNumber));
            if (user == null) return false;
            vUserName = user.Name;
            nPW = user.Password;
            nCard = user.Card;
            nGrpNo = user.Access?.GroupId ?? 0;
            nTZ = user.Access?.WeeklyScheduleId ?? 0;
            nStartYear = user.Access?.Start.Year ?? 0;
            nStartMonth = user.Access?.Start.Month ?? 0;
            nStartDay = user.Access?.Start.Day ?? 0;
            nEndYear = user.Access?.End.Year ?? 0;
            nEndMonth = user.Access?.End.Month ?? 0;
            nEndDay = user.Access?.End.Day ?? 0;
            nMachineNumberLocal = deviceId;
            nPrivilageLocal = user.Privilege;
            return true;
        }

        public bool GetUserName(int deviceId, int machineNumber, int enrollNumber, int enrollMachineNumber, ref object userName)
        {
            if (!Ready()) return false;
            var user = User(enrollNumber);
            if (user == null) return false;
            userName = user.Name;
            return true;
        }

        public bool SetUserName(int deviceId, int machineNumber, int enrollNumber, int enrollMachineNumber, ref object userName)
        {
            if (!Ready()) return false;
            _state.GetOrAddUser(enrollNumber).Name = Convert.ToString(Unwrap(userName));
            return Done();
        }

        public bool ModifyPrivilege(int deviceId, int id, int enrollMachineNumber, int p3, int privilege)
        {
            if (!Ready()) return false;
            var user = User(id);
            if (user == null) return false;
            user.Privilege = privilege;
            return Done();
        }

        /// <summary>
        /// Backup 0-9 and 20-23 hand out the template; 10 and 11 the password and card, through
        /// the last argument.
        /// </summary>
        public bool GetEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int cardData, ref int tmpBackupNumber, ref object tmpData, ref int privilege)
        {
            if (!Ready()) return false;
            var user = User(enrollNumber);
            if (user == null) return false;
            tmpBackupNumber = cardData;
            if (cardData == PasswordBackup || cardData == CardBackup)
            {
                privilege = cardData == PasswordBackup ? user.Password : user.Card;
                return privilege > 0 || Fail(NotCarriedOut);
            }
            var template = Template(user, cardData);
            if (template == null) return Fail(NotCarriedOut);
            tmpData = template.Data;
            return true;
        }

        /// <summary>Backup 0-9 and 20-23 keep the template; 10 and 11 the password and card, from the last argument.</summary>
        public bool SetEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int backupNumber, int privilege, ref object data, int photoSize)
        {
            if (!Ready()) return false;
            if (!(backupNumber >= 0 && backupNumber <= CardBackup || backupNumber >= 20 && backupNumber <= 23))
                return Fail(InvalidParameter);
            var user = _state.GetOrAddUser(enrollNumber);
            user.Privilege = privilege;
            if (backupNumber == PasswordBackup)
                user.Password = photoSize;
            else if (backupNumber == CardBackup)
                user.Card = photoSize;
            else
            {
                user.Templates.RemoveAll(t => t.Backup == backupNumber);
                user.Templates.Add(new FpTemplate { Backup = backupNumber, Data = ToInts(data) });
            }
            return Done();
        }

        /// <summary>Backup 12 deletes the user; the others their template, password, card or photo (50).</summary>
        public bool DeleteEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int backupNumber)
        {
            if (!Ready()) return false;
            var user = User(enrollNumber);
            if (user == null) return false;
            bool deleted;
            switch (backupNumber)
            {
                case AllTemplates:
                    deleted = _state.Users.Remove(user);
                    break;
                case PasswordBackup:
                    deleted = user.Password > 0;
                    user.Password = 0;
                    break;
                case CardBackup:
                    deleted = user.Card > 0;
                    user.Card = 0;
                    break;
                case PhotoBackup:
                    deleted = user.Photo != null;
                    user.Photo = null;
                    break;
                default:
                    deleted = user.Templates.RemoveAll(t => t.Backup == backupNumber) > 0;
                    break;
            }
            return deleted ? Done() : Fail(NotCarriedOut);
        }

        public bool DeleteUserInfoLongID(int deviceId, ref object vEnrollNumber)
        {
            return DeleteEnrollData(deviceId, (int)Id(vEnrollNumber), deviceId, AllTemplates);
        }

        public bool DeleteFPDataLongID(int deviceId, ref object vEnrollNumber, int faceID)
        {
            return DeleteEnrollData(deviceId, (int)Id(vEnrollNumber), deviceId, faceID);
        }

        public bool DeleteEnrollPhotoLongID(int deviceId, ref object vEnrollNumber)
        {
            return DeleteEnrollData(deviceId, (int)Id(vEnrollNumber), deviceId, PhotoBackup);
        }

        public bool EmptyEnrollData(int deviceId)
        {
            if (!Ready()) return false;
            _state.Users.Clear();
            return Done();
        }

        public bool GetFPDataLongID(int deviceId, ref object vEnrollNumber, int backupNumber, ref object tmpData)
        {
            if (!Ready()) return false;
            var template = Template(User(Id(vEnrollNumber)), backupNumber);
            if (template == null) return Fail(NotCarriedOut);
            tmpData = template.Data;
            return true;
        }

        public bool SetEnrollPhotoCS(int deviceId, int enrollNumber, int length, IntPtr ptr)
        {
            if (!Ready()) return false;
            var photo = new byte[length];
            Marshal.Copy(ptr, photo, 0, length);
            _state.GetOrAddUser(enrollNumber).Photo = photo;
            return Done();
        }

        public bool GetEnrollPhotoCS(int deviceId, int enrollNumber, ref int faceDataLength, IntPtr pFaceData)
        {
            if (!Ready()) return false;
            var photo = User(enrollNumber)?.Photo;
            if (photo == null) return Fail(NotCarriedOut);
            Marshal.Copy(photo, 0, pFaceData, photo.Length);
            faceDataLength = photo.Length;
            return true;
        }

        public bool GetEnrollPhotoCSLongID(int deviceId, ref object vEnrollNumber, ref int faceSize, IntPtr packetPtr)
        {
            return GetEnrollPhotoCS(deviceId, (int)Id(vEnrollNumber), ref faceSize, packetPtr);
        }

        /// <summary>Enrolls the finger on the sensor (the terminal's PresentedFinger) into the backup slot.</summary>
        public bool AddUser(int deviceId, ref object vEnrollNumber, int backupNumber, int fingerNoOrfaceDataSize, ref object vUserName)
        {
            if (!Ready()) return false;
            if (backupNumber < 0 || backupNumber > 9)
                return Fail(InvalidParameter);
            if (string.IsNullOrEmpty(_state.PresentedFinger))
                return Fail(NotCarriedOut);
            var user = _state.GetOrAddUser(Id(vEnrollNumber));
            var name = Convert.ToString(Unwrap(vUserName));
            if (name.Length > 0)
                user.Name = name;
            user.Templates.RemoveAll(t => t.Backup == backupNumber);
            user.Templates.Add(new FpTemplate { Backup = backupNumber, Data = _state.PresentedFinger.Split(',').Select(int.Parse).ToArray() });
            return Done();
        }

        public bool SetDoorStatus(int deviceId, int p1)
        {
            if (!Ready()) return false;
            if (p1 < 1 || p1 > 6)
                return Fail(InvalidParameter);
            _state.DoorStatus = p1;
            return Done();
        }

        public bool GetUserCtrl(int deviceId, int userId, ref int weeklyScheduleId, ref int groupId, ref int startYear, ref int startMonth, ref int startDay, ref int verifyMode, ref int unlockingDuration, ref int endYear, ref int endMonth, ref int endDay, ref int telecontrolSetting, ref int useVerifyMode)
        {
            if (!Ready()) return false;
            var access = User(userId)?.Access;
            if (access == null) return Fail(NotCarriedOut);
            weeklyScheduleId = access.WeeklyScheduleId;
            groupId = access.GroupId;
            startYear = access.Start.Year;
            startMonth = access.Start.Month;
            startDay = access.Start.Day;
            endYear = access.End.Year;
            endMonth = access.End.Month;
            endDay = access.End.Day;
            return true;
        }

        public bool SetUserCtrl(int deviceId, int userId, int weeklyScheduleId, int groupId, int year, int month, int verifyMode, int unlockingDuration, int day, int endYear, int endMonth, int endDay, int useVerifyMode, int telecontrolSetting)
        {
            if (!Ready()) return false;
            var user = User(userId);
            if (user == null) return false;
            user.Access = new FpAccess
            {
                WeeklyScheduleId = weeklyScheduleId,
                GroupId = groupId,
                Start = new DateTime(year, month, day),
                End = new DateTime(endYear, endMonth, endDay)
            };
            return Done();
        }

        public bool DeleteUserCtrl(int deviceId, int userId)
        {
            if (!Ready()) return false;
            var user = User(userId);
            if (user?.Access == null) return Fail(NotCarriedOut);
            user.Access = null;
            return Done();
        }
    }
}
