// Stand-in for StESeyeDLL, the wrapper of the Face122 terminal vendor's SDK, with its utility and
// log-record types, which can't be had here: only the members that TorleTor calls, each doing its
// work on the plain simulated terminal in EsEyeTerminal.cs. Every call but ConnectTcpip,
// GetLastError and the XML helpers needs a connection; a failed call returns false and leaves its
// reason for GetLastError.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

public static class StESeyeDLL
{
    public const int Success = 0;
    public const int NotConnected = -1;
    public const int ConnectFailed = -2;
    public const int NoData = -3;
    public const int NotSupported = -4;

    /// <summary>Ints in a finger or face template buffer.</summary>
    public const int TemplateSize = 6917;

    // Backup numbers, as TorleTor's StESeyeBackupMode numbers them: 0-9 are the fingers.
    public const int BackupAll = 10;
    public const int BackupFace = 11;
    public const int BackupCard = 12;
    public const int BackupPassword = 13;
    public const int BackupAllFingers = 14;
    public const int BackupDepartment = 16;
    public const int BackupFaceTemplate = 17;

    // GetDeviceStatus indexes, as TorleTor's StESeyeStatusParameters numbers them.
    public const int StatusUsers = 0;
    public const int StatusFingers = 1;
    public const int StatusFaces = 2;

    private static EsEyeTerminalState _state;
    private static int _lastError;
    private static List<EsEyeUser> _userCursor;
    private static List<EsEyeRecord> _logCursor;
    private static int _userIndex;
    private static int _logIndex;
    private static string _lastBigId = "0";
    private static string _bigId;

    private static bool Fail(int error)
    {
        _lastError = error;
        return false;
    }

    private static bool Ready()
    {
        _lastError = Success;
        return _state != null || Fail(NotConnected);
    }

    private static bool Done()
    {
        _state.Save();
        return true;
    }

    /// <summary>
    /// A user number of 1 stands for the big id set last, when there is one.
    /// </summary>
    private static string UserKey(int enrollNumber)
    {
        return enrollNumber == 1 && _bigId != null ? _bigId : enrollNumber.ToString();
    }

    public static void DotNET()
    {
    }

    public static void _DisableTranseiveCallback()
    {
    }

    public static bool ConnectTcpip(int deviceId, string ipAddress, int netPort, int netPassword)
    {
        var state = EsEyeTerminalState.Load();
        if (state.Address != ipAddress || state.Port != netPort || state.Password != netPassword)
        {
            _state = null;
            return Fail(ConnectFailed);
        }
        _state = state;
        _lastError = Success;
        return true;
    }

    public static void Disconnect(int deviceId)
    {
        _state = null;
    }

    public static bool GetLastError(int deviceId, out int dwErrorCode)
    {
        dwErrorCode = _lastError;
        return true;
    }

    public static bool EnableDevice(int deviceId, byte enable)
    {
        if (!Ready()) return false;
        _state.Enabled = enable != 0;
        return Done();
    }

    public static bool GetSerialNumber(int deviceId, out string serialNumber)
    {
        serialNumber = Ready() ? _state.SerialNumber : null;
        return serialNumber != null;
    }

    public static bool GetProductCode(int deviceId, out string model)
    {
        model = Ready() ? _state.ProductCode : null;
        return model != null;
    }

    public static bool GetDeviceTime(int deviceId, out int iYear, out int iMonth, out int iDay, out int iHour, out int iMinute, out int iSecond, out int iWeekDay)
    {
        var now = DateTime.Now.AddSeconds(_state?.ClockOffsetSeconds ?? 0);
        iYear = now.Year; iMonth = now.Month; iDay = now.Day; iHour = now.Hour; iMinute = now.Minute; iSecond = now.Second;
        iWeekDay = (int)now.DayOfWeek;
        return Ready();
    }

    /// <summary>
    /// The terminal takes the PC's time.
    /// </summary>
    public static bool SetDeviceTime(int deviceId)
    {
        if (!Ready()) return false;
        _state.ClockOffsetSeconds = 0;
        return Done();
    }

    public static bool GetDeviceStatus(int deviceId, int statusIndex, out uint value)
    {
        value = 0;
        if (!Ready()) return false;
        switch (statusIndex)
        {
            case StatusUsers:
                value = (uint)_state.Users.Count;
                return true;
            case StatusFingers:
                value = (uint)_state.Users.Sum(u => u.Entries.Count(e => e.Backup < 10));
                return true;
            case StatusFaces:
                value = (uint)_state.Users.Count(u => u.Entries.Any(e => e.Backup == BackupFaceTemplate));
                return true;
            default:
                return Fail(NoData);
        }
    }

    public static bool GetDeviceInfo(int deviceId, int parameterNo, out uint outData)
    {
        outData = 0;
        if (!Ready()) return false;
        var value = _state.DeviceInfo.Find(v => v.Name == parameterNo.ToString());
        if (value == null) return Fail(NoData);
        outData = uint.Parse(value.Value);
        return true;
    }

    /// <summary>
    /// A long-info item is a table of LongInfoSize ints, as the time zones are.
    /// </summary>
    public static bool GetDeviceLongInfo(int deviceId, int infoIndex, IntPtr buffer)
    {
        if (!Ready()) return false;
        var item = _state.LongInfo.Find(i => i.Backup == infoIndex);
        Marshal.Copy(item?.Data ?? new int[EsEyeTerminalState.LongInfoSize], 0, buffer, EsEyeTerminalState.LongInfoSize);
        return true;
    }

    public static bool SetDeviceLongInfo(int deviceId, int infoIndex, IntPtr buffer)
    {
        if (!Ready()) return false;
        var data = new int[EsEyeTerminalState.LongInfoSize];
        Marshal.Copy(buffer, data, 0, data.Length);
        _state.LongInfo.RemoveAll(i => i.Backup == infoIndex);
        _state.LongInfo.Add(new EsEyeEntry { Backup = infoIndex, Data = data });
        return Done();
    }

    #region Users

    public static bool ReadAllUserID(int deviceId)
    {
        if (!Ready()) return false;
        _userCursor = _state.Users.ToList();
        _userIndex = 0;
        return true;
    }

    /// <summary>
    /// The next user read by ReadAllUserID; a user whose number is too big for an int comes as
    /// number 1, with its id from GetLastBigUserId_AsString1.
    /// </summary>
    public static bool GetAllUserID(int deviceId, out int enrollNumber, out int enrollMachineNumber, out int backupNumber, out int privilege, out int enable)
    {
        enrollNumber = enrollMachineNumber = backupNumber = privilege = enable = 0;
        if (!Ready()) return false;
        if (_userCursor == null || _userIndex >= _userCursor.Count)
            return Fail(NoData);
        var user = _userCursor[_userIndex++];
        _lastBigId = user.EnrollNumber;
        int number;
        enrollNumber = int.TryParse(user.EnrollNumber, out number) ? number : 1;
        enrollMachineNumber = deviceId;
        backupNumber = user.Entries.Count > 0 ? user.Entries[0].Backup : 0;
        privilege = user.Privilege;
        enable = 1;
        return true;
    }

    public static bool GetLastBigUserId_AsString1(int deviceId, out string enrollNumber, bool asString)
    {
        enrollNumber = _lastBigId;
        return Ready();
    }

    public static bool SetLastBigUserId_AsString1(int deviceId, string enrollNumber, bool asString)
    {
        _bigId = string.IsNullOrEmpty(enrollNumber) ? null : enrollNumber;
        return Ready();
    }

    public static bool GetUserName1(int deviceId, int enrollNumber, out string name)
    {
        name = null;
        if (!Ready()) return false;
        var user = _state.FindUser(UserKey(enrollNumber));
        if (user == null) return Fail(NoData);
        name = user.Name;
        return true;
    }

    public static bool SetUserName1(int deviceId, int enrollNumber, string name)
    {
        if (!Ready()) return false;
        _state.GetOrAddUser(UserKey(enrollNumber)).Name = name;
        return Done();
    }

    /// <summary>
    /// A finger (0-9) or face template (17) comes in the buffer; any other backup's value, the
    /// card number, the coded password or the department, comes as the length.
    /// </summary>
    public static bool GetEnrollData1(int deviceId, int enrollNumber, int backupNumber, out int privilege, IntPtr buffer, out int length)
    {
        privilege = length = 0;
        if (!Ready()) return false;
        var user = _state.FindUser(UserKey(enrollNumber));
        var entry = user?.Entries.Find(e => e.Backup == backupNumber);
        if (entry == null) return Fail(NoData);
        privilege = user.Privilege;
        length = entry.Value;
        if (entry.Data != null)
            Marshal.Copy(entry.Data, 0, buffer, TemplateSize);
        return true;
    }

    public static bool SetEnrollData1(int deviceId, int enrollNumber, int backupNumber, int privilege, IntPtr buffer, int length)
    {
        if (!Ready()) return false;
        var user = _state.GetOrAddUser(UserKey(enrollNumber));
        user.Privilege = privilege;
        var entry = new EsEyeEntry { Backup = backupNumber, Value = length };
        if (backupNumber < 10 || backupNumber == BackupFaceTemplate)
        {
            entry.Data = new int[TemplateSize];
            Marshal.Copy(buffer, entry.Data, 0, TemplateSize);
        }
        user.Entries.RemoveAll(e => e.Backup == backupNumber);
        user.Entries.Add(entry);
        return Done();
    }

    /// <summary>
    /// BackupAll removes the user, BackupAllFingers its fingers, BackupFace its face template and
    /// photo; any other backup number that one entry.
    /// </summary>
    public static bool DeleteEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int backupNumber)
    {
        if (!Ready()) return false;
        var user = _state.FindUser(UserKey(enrollNumber));
        if (user == null) return Fail(NoData);
        int removed;
        switch (backupNumber)
        {
            case BackupAll:
                _state.Users.Remove(user);
                removed = 1;
                break;
            case BackupAllFingers:
                removed = user.Entries.RemoveAll(e => e.Backup < 10);
                break;
            case BackupFace:
                removed = user.Entries.RemoveAll(e => e.Backup == BackupFaceTemplate);
                user.Photo = null;
                break;
            default:
                removed = user.Entries.RemoveAll(e => e.Backup == backupNumber);
                break;
        }
        return removed > 0 ? Done() : Fail(NoData);
    }

    public static bool EmptyEnrollData(int deviceId)
    {
        if (!Ready()) return false;
        _state.Users.Clear();
        return Done();
    }

    public static bool GetDepartName(int deviceId, int departmentIndex, int kind, out string name)
    {
        name = null;
        if (!Ready()) return false;
        name = _state.Departments.Find(d => d.Name == departmentIndex.ToString())?.Value;
        return name != null || Fail(NoData);
    }

    public static bool SetDepartName(int deviceId, int departmentIndex, int kind, string name)
    {
        if (!Ready()) return false;
        _state.Departments.RemoveAll(d => d.Name == departmentIndex.ToString());
        _state.Departments.Add(new EsEyeNamedValue { Name = departmentIndex.ToString(), Value = name });
        return Done();
    }

    #endregion

    #region Attendance log

    public static bool ReadGeneralLogData(int deviceId, int filter)
    {
        if (!Ready()) return false;
        _logCursor = _state.Records.ToList();
        _logIndex = 0;
        return _logCursor.Count > 0 || Fail(NoData);
    }

    public static bool GetGeneralLogData(int deviceId, out int tmno, out int seno, out int smno, out int vmode, out int yr, out int mon, out int day, out int hr, out int min, out int sec)
    {
        tmno = seno = smno = vmode = yr = mon = day = hr = min = sec = 0;
        if (!Ready()) return false;
        if (_logCursor == null || _logIndex >= _logCursor.Count)
            return Fail(NoData);
        var record = _logCursor[_logIndex++];
        _lastBigId = record.EnrollNumber;
        int number;
        seno = int.TryParse(record.EnrollNumber, out number) ? number : 1;
        tmno = smno = deviceId;
        vmode = record.VerifyMode;
        yr = record.Time.Year; mon = record.Time.Month; day = record.Time.Day;
        hr = record.Time.Hour; min = record.Time.Minute; sec = record.Time.Second;
        return true;
    }

    public static bool EmptyGeneralLogData(int deviceId)
    {
        if (!Ready()) return false;
        _state.Records.Clear();
        return Done();
    }

    #endregion

    #region XML operations

    private static string Element(string xml, string name)
    {
        var match = Regex.Match(xml ?? "", "<" + name + ">(.*?)</" + name + ">", RegexOptions.Singleline);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static bool XML_AddString(ref string xml, string name, string value)
    {
        xml = (xml ?? "") + "<" + name + ">" + value + "</" + name + ">";
        return true;
    }

    public static bool XML_AddLong(ref string xml, string name, int value)
    {
        return XML_AddString(ref xml, name, value.ToString());
    }

    public static bool XML_AddBoolean(ref string xml, string name, bool value)
    {
        return XML_AddString(ref xml, name, value ? "true" : "false");
    }

    public static bool XML_AddBinaryLong(ref string xml, string name, IntPtr data, int size)
    {
        var bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, size);
        return XML_AddString(ref xml, name, Convert.ToBase64String(bytes));
    }

    public static bool XML_ParseString(ref string xml, string name, out string value)
    {
        value = Element(xml, name);
        return value != null;
    }

    public static int XML_ParseInt(ref string xml, string name)
    {
        int value;
        return int.TryParse(Element(xml, name), out value) ? value : 0;
    }

    public static bool XML_ParseBinaryLong(ref string xml, string name, IntPtr data, int size)
    {
        var text = Element(xml, name);
        if (text == null) return false;
        var bytes = Convert.FromBase64String(text);
        Marshal.Copy(bytes, 0, data, Math.Min(size, bytes.Length));
        return true;
    }

    /// <summary>
    /// Answers GetUserPhotoData with the user's photo, and SetUserPhotoData by storing the photo
    /// sent, or removing it when none is sent.
    /// </summary>
    public static bool GeneralOperationXML(int deviceId, ref string xml)
    {
        if (!Ready()) return false;
        var userId = Element(xml, "UserID");
        switch (Element(xml, "REQUEST"))
        {
            case "GetUserPhotoData":
                var photo = _state.FindUser(userId)?.Photo;
                if (photo == null) return Fail(NoData);
                xml = "";
                StESeyeUtility.MakeXMLRequestHeader(ref xml, "GetUserPhotoData");
                xml = xml.Replace("<MSGTYPE>request</MSGTYPE>", "<MSGTYPE>response</MSGTYPE>");
                XML_AddString(ref xml, "ResultCode", "Success");
                XML_AddLong(ref xml, "PhotoSize", photo.Length);
                XML_AddString(ref xml, "PhotoData", Convert.ToBase64String(photo));
                return true;
            case "SetUserPhotoData":
                var data = Element(xml, "PhotoData");
                _state.GetOrAddUser(userId).Photo = data == null ? null : Convert.FromBase64String(data);
                return Done();
            default:
                return Fail(NotSupported);
        }
    }

    #endregion
}

public static class StESeyeUtility
{
    public const int gCompressPhotoSize_8K = 8 * 1024;
    public const int gCompressPhotoSize_64K = 64 * 1024;

    public static string ErrorPrint(int errorCode)
    {
        switch (errorCode)
        {
            case StESeyeDLL.Success: return "Success";
            case StESeyeDLL.NotConnected: return "Not connected";
            case StESeyeDLL.ConnectFailed: return "Could not connect";
            case StESeyeDLL.NoData: return "No data";
            case StESeyeDLL.NotSupported: return "Not supported";
            default: return "Error " + errorCode;
        }
    }

    public static void MakeXMLRequestHeader(ref string xml, string requestName)
    {
        StESeyeDLL.XML_AddString(ref xml, "REQUEST", requestName);
        StESeyeDLL.XML_AddString(ref xml, "MSGTYPE", "request");
    }
}

/// <summary>
/// One attendance record as GetGeneralLogData hands it out. The verify mode is a set of bits:
/// 1 finger, 2 password, 4 card, 8 face, and for the punch 16 in, 32 out, 64 duty, 128 overtime.
/// </summary>
public class StESeyeGLogInfo
{
    private static readonly string[] Words = { "fp", "password", "card", "face", "goin", "goout", "dutyon", "overon" };

    public int tmno;
    public int seno;
    public int smno;
    public int vmode;
    public int yr;
    public int mon;
    public int day;
    public int hr;
    public int min;
    public int sec;
    public string sEnrollNumber;

    public string verify_mode
    {
        get { return string.Join(" ", Words.Where((word, bit) => (vmode & (1 << bit)) != 0)); }
    }
}
