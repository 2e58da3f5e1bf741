// Stand-in for FKAttendDLL, the wrapper of the Hysoon terminal vendor's SDK used by StClockH, which
// can't be had here: only the members that TorleTor calls, each doing its work on the simulated
// terminal in HysoonTerminal.cs. FK_ConnectNet opens it for the address, port and password set
// there and hands out a positive handle; the other calls need that handle. Calls answer 1 for
// success, -7 at the end of a list, and the other negative codes that ReturnResultPrint names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsoleApplication1
{
    public static class FKAttendDLL
    {
        private const int Success = 1;
        private const int NoTerminal = -1;
        private const int NotConnected = -2;
        private const int WrongPassword = -3;
        private const int NotCarriedOut = -6;
        private const int DataEnd = -7;

        private static int _lastHandle;
        private static int _openHandle;
        private static HysoonTerminalState _state;
        private static Queue<KeyValuePair<HysoonUser, HysoonEnrollData>> _userRows;
        private static Queue<HysoonRecord> _log;

        private static bool Open(int handle)
        {
            return handle > 0 && handle == _openHandle && _state != null;
        }

        private static int Saved()
        {
            _state.Save();
            return Success;
        }

        public static int FK_ConnectNet(int machineNumber, string ipAddress, int netPort, int timeOut, int protocolType, int netPassword, int license)
        {
            var state = HysoonTerminalState.Load();
            if (state.Address != ipAddress || state.Port != netPort)
                return NoTerminal;
            if (state.Password != netPassword)
                return WrongPassword;
            _state = state;
            return _openHandle = ++_lastHandle;
        }

        public static void FK_DisConnect(int handle)
        {
            if (Open(handle))
            {
                _state = null;
                _openHandle = 0;
            }
        }

        public static string ReturnResultPrint(int result)
        {
            switch (result)
            {
                case Success: return "Success";
                case NoTerminal: return "No terminal answers at that address and port";
                case NotConnected: return "The terminal is not connected";
                case WrongPassword: return "Wrong communication password";
                case NotCarriedOut: return "Not carried out";
                case DataEnd: return "End of data";
                default: return "Error " + result;
            }
        }

        public static int FK_EnableDevice(int handle, byte enable)
        {
            if (!Open(handle)) return NotConnected;
            _state.Enabled = enable != 0;
            return Saved();
        }

        public static int FK_GetDeviceTime(int handle, ref DateTime dateTime)
        {
            if (!Open(handle)) return NotConnected;
            dateTime = DateTime.Now.AddSeconds(_state.ClockOffsetSeconds);
            return Success;
        }

        public static int FK_SetDeviceTime(int handle, DateTime dateTime)
        {
            if (!Open(handle)) return NotConnected;
            _state.ClockOffsetSeconds = (long)(dateTime - DateTime.Now).TotalSeconds;
            return Saved();
        }

        /// <summary>Data index 0 is the serial number.</summary>
        public static int FK_GetProductData(int handle, int dataIndex, ref string result)
        {
            if (!Open(handle)) return NotConnected;
            if (dataIndex != 0) return NotCarriedOut;
            result = _state.SerialNumber;
            return Success;
        }

        public static int FK_GetIsSupportStringID(int handle)
        {
            return Open(handle) && _state.StringIds ? 1 : 0;
        }

        public static int FK_GetLogDataIsSupportStringID(int handle)
        {
            return FK_GetIsSupportStringID(handle);
        }

        /// <summary>Lists one row a stored item of each user.</summary>
        public static int FK_ReadAllUserID(int handle)
        {
            if (!Open(handle)) return NotConnected;
            _userRows = new Queue<KeyValuePair<HysoonUser, HysoonEnrollData>>(
                _state.Users.SelectMany(u => u.EnrollData.Select(d => new KeyValuePair<HysoonUser, HysoonEnrollData>(u, d))));
            return Success;
        }

        public static int FK_GetAllUserID_StringID(int handle, ref string userId, ref int backupNumber, ref int privilege, ref int enableFlag)
        {
            if (!Open(handle)) return NotConnected;
            if (_userRows == null || _userRows.Count == 0) return DataEnd;
            var row = _userRows.Dequeue();
            userId = row.Key.Id;
            backupNumber = row.Value.Backup;
            privilege = row.Key.Privilege;
            enableFlag = row.Key.Enabled ? 1 : 0;
            return Success;
        }

        public static int FK_GetAllUserID(int handle, ref uint userId, ref int backupNumber, ref int privilege, ref int enableFlag)
        {
            var id = string.Empty;
            var result = FK_GetAllUserID_StringID(handle, ref id, ref backupNumber, ref privilege, ref enableFlag);
            if (result == Success)
                userId = uint.Parse(id);
            return result;
        }

        /// <summary>Copies a template into enrollData, or hands out the password or card in password.</summary>
        public static int FK_GetEnrollData_StringID(int handle, string userId, int backupNumber, ref int privilege, byte[] enrollData, ref int password)
        {
            if (!Open(handle)) return NotConnected;
            var user = _state.Users.Find(u => u.Id == userId);
            var data = user?.EnrollData.Find(d => d.Backup == backupNumber);
            if (data == null) return NotCarriedOut;
            privilege = user.Privilege;
            password = data.Value;
            Array.Clear(enrollData, 0, enrollData.Length);
            if (data.Data != null)
                Array.Copy(data.Data, enrollData, Math.Min(data.Data.Length, enrollData.Length));
            return Success;
        }

        public static int FK_GetEnrollData(int handle, uint userId, int backupNumber, ref int privilege, byte[] enrollData, ref int password)
        {
            return FK_GetEnrollData_StringID(handle, userId.ToString(), backupNumber, ref privilege, enrollData, ref password);
        }

        /// <summary>Read mark 1 loads the records not handed out yet and moves the mark past them; 0 loads them all.</summary>
        public static int FK_LoadGeneralLogData(int handle, int readMark)
        {
            if (!Open(handle)) return NotConnected;
            var from = readMark == 1 ? Math.Min(_state.ReadMark, _state.Records.Count) : 0;
            _log = new Queue<HysoonRecord>(_state.Records.Skip(from));
            _state.ReadMark = _state.Records.Count;
            return Saved();
        }

        public static int FK_GetGeneralLogData_StringID(int handle, ref string userId, ref int verifyMode, ref int inOutMode, ref DateTime time)
        {
            if (!Open(handle)) return NotConnected;
            if (_log == null || _log.Count == 0) return DataEnd;
            var record = _log.Dequeue();
            userId = record.Id;
            verifyMode = record.VerifyMode;
            inOutMode = record.InOutMode;
            time = record.Time;
            return Success;
        }

        public static int FK_GetGeneralLogData(int handle, ref uint userId, ref int verifyMode, ref int inOutMode, ref DateTime time)
        {
            var id = string.Empty;
            var result = FK_GetGeneralLogData_StringID(handle, ref id, ref verifyMode, ref inOutMode, ref time);
            if (result == Success)
                userId = uint.Parse(id);
            return result;
        }

        public static int FK_EmptyGeneralLogData(int handle)
        {
            if (!Open(handle)) return NotConnected;
            _state.Records.Clear();
            _state.ReadMark = 0;
            return Saved();
        }
    }
}
