// Stand-in for StESeyeDLL, the wrapper of the Face122 terminal vendor's SDK, with its utility and
// log-record types, which can't be had here: only the members that TorleTor calls. A member not
// yet filled throws NotImplementedException.
using System;

public static class StESeyeDLL
{
    public static bool ConnectTcpip(int deviceId, string ipAddress, int netPort, int netPassword)
    {
        throw new NotImplementedException();
    }

    public static bool DeleteEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int backupNumber)
    {
        throw new NotImplementedException();
    }

    public static bool EmptyEnrollData(int deviceId)
    {
        throw new NotImplementedException();
    }

    public static bool EmptyGeneralLogData(int deviceId)
    {
        throw new NotImplementedException();
    }

    public static bool EnableDevice(int deviceId, byte enable)
    {
        throw new NotImplementedException();
    }

    public static bool GeneralOperationXML(int deviceId, ref string xmlstr)
    {
        throw new NotImplementedException();
    }

    public static bool GetAllUserID(int deviceId, out int enrollNumber, out int password, out int lowerBits, out int higherBits, out int privilage)
    {
        throw new NotImplementedException();
    }

    public static bool GetDepartName(int deviceId, int departmentIndex, int kind, out string name)
    {
        throw new NotImplementedException();
    }

    public static bool GetDeviceInfo(int deviceId, int parameterNo, out uint outData)
    {
        throw new NotImplementedException();
    }

    public static bool GetDeviceLongInfo(int deviceId, int infoIndex, IntPtr buffer)
    {
        throw new NotImplementedException();
    }

    public static bool GetDeviceStatus(int deviceId, int statusIndex, out uint value)
    {
        throw new NotImplementedException();
    }

    public static bool GetDeviceTime(int deviceId, out int iYear, out int iMonth, out int iDay, out int iHour, out int iMinute, out int iSecond, out int iWeekDay)
    {
        throw new NotImplementedException();
    }

    public static bool GetEnrollData1(int deviceId, int enrollNumber, int backupNumber, out int outData, IntPtr intPtrbuffer, out int bufferLength)
    {
        throw new NotImplementedException();
    }

    public static bool GetGeneralLogData(int deviceId, out int tmno, out int seno, out int smno, out int vmode, out int yr, out int mon, out int day, out int hr, out int min, out int sec)
    {
        throw new NotImplementedException();
    }

    public static bool GetProductCode(int deviceId, out string model)
    {
        throw new NotImplementedException();
    }

    public static bool GetSerialNumber(int deviceId, out string serialNumber)
    {
        throw new NotImplementedException();
    }

    public static bool GetUserName1(int deviceId, int enrollNumber, out string name)
    {
        throw new NotImplementedException();
    }

    public static bool ReadAllUserID(int deviceId)
    {
        throw new NotImplementedException();
    }

    public static bool ReadGeneralLogData(int deviceId, int filter)
    {
        throw new NotImplementedException();
    }

    public static bool SetDepartName(int deviceId, int departmentIndex, int kind, string name)
    {
        throw new NotImplementedException();
    }

    public static bool SetDeviceLongInfo(int deviceId, int infoIndex, IntPtr buffer)
    {
        throw new NotImplementedException();
    }

    public static bool SetDeviceTime(int deviceId)
    {
        throw new NotImplementedException();
    }

    public static bool SetEnrollData1(int deviceId, int enrollNumber, int backupNumber, int privilege, IntPtr intPtrbuffer, int departmentId)
    {
        throw new NotImplementedException();
    }

    public static bool SetUserName1(int deviceId, int userId, string name)
    {
        throw new NotImplementedException();
    }

    public static bool XML_ParseBinaryLong(ref string xmlstr, string name, IntPtr data, int size)
    {
        throw new NotImplementedException();
    }

    public static int XML_ParseInt(ref string xmlstr, string name)
    {
        throw new NotImplementedException();
    }

    public static void _DisableTranseiveCallback()
    {
        throw new NotImplementedException();
    }

    public static void Disconnect(int deviceId)
    {
        throw new NotImplementedException();
    }

    public static void DotNET()
    {
        throw new NotImplementedException();
    }

    public static bool GetLastBigUserId_AsString1(int deviceId, out string enrollNumber, bool asString)
    {
        throw new NotImplementedException();
    }

    public static bool GetLastError(int deviceId, out int dwErrorCode)
    {
        throw new NotImplementedException();
    }

    public static bool SetLastBigUserId_AsString1(int deviceId, string enrollNumber, bool asString)
    {
        throw new NotImplementedException();
    }

    public static bool XML_AddBinaryLong(ref string xmlstr, string name, IntPtr data, int size)
    {
        throw new NotImplementedException();
    }

    public static bool XML_AddBoolean(ref string xmlstr, string name, bool value)
    {
        throw new NotImplementedException();
    }

    public static bool XML_AddLong(ref string xmlstr, string name, int value)
    {
        throw new NotImplementedException();
    }

    public static bool XML_AddString(ref string xmlstr, string name, string value)
    {
        throw new NotImplementedException();
    }

    public static bool XML_ParseString(ref string xmlstr, string name, out string value)
    {
        throw new NotImplementedException();
    }
}

public static class StESeyeUtility
{
    public const int gCompressPhotoSize_8K = 8 * 1024;
    public const int gCompressPhotoSize_64K = 64 * 1024;

    public static string ErrorPrint(int errorCode)
    {
        throw new NotImplementedException();
    }

    public static void MakeXMLRequestHeader(ref string xml, string requestName)
    {
        throw new NotImplementedException();
    }
}

public class StESeyeGLogInfo
{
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
        get { throw new NotImplementedException(); }
    }
}
