// Stand-in for the fingerprint terminal vendor's SDK (BSSDK), which can't be had here: only the
// members that TorleTor calls. A member not yet filled throws NotImplementedException.
using System;
using System.Runtime.InteropServices;

public class BSSDK
{
    [StructLayout(LayoutKind.Sequential)]
    public struct BSLogRecord
    {
        public byte eventType;
        public byte tnaEvent;
        public uint eventTime;
        public uint userID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSIPConfig
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ipAddr;
        public bool useServer;
        public uint port;
        public uint serverPort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSSysInfoConfig
    {
        public uint ID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] productName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] firmwareVer;
    }

    public static int BS_ReadLog(int handle, int from, int to, ref int logReadCount, IntPtr logRecordsPtr)
    {
        throw new NotImplementedException();
    }

    public static int BS_ReadNextLog(int handle, int from, int to, ref int logReadCount, IntPtr logRecordsPtr)
    {
        throw new NotImplementedException();
    }

    public static int BS_CloseConnection(uint deviceId)
    {
        throw new NotImplementedException();
    }

    public static int BS_CloseSocket(int handle)
    {
        throw new NotImplementedException();
    }

    public static int BS_DeleteLog(int handle, int p1, ref int response)
    {
        throw new NotImplementedException();
    }

    public static int BS_GetLogCount(int handle, ref int logCount)
    {
        throw new NotImplementedException();
    }

    public static int BS_GetTime(int handle, ref int timeSec)
    {
        throw new NotImplementedException();
    }

    public static int BS_InitSDK()
    {
        throw new NotImplementedException();
    }

    public static int BS_OpenInternalUDP(ref int handle)
    {
        throw new NotImplementedException();
    }

    public static int BS_OpenSocket(string ipAddress, int port, ref int handle)
    {
        throw new NotImplementedException();
    }

    public static int BS_ReadConfigUDP(int handle, uint localIp, uint deviceId, int p3, ref int received, IntPtr configPtr)
    {
        throw new NotImplementedException();
    }

    public static int BS_ReadSysInfoConfig(int handle, IntPtr ptr)
    {
        throw new NotImplementedException();
    }

    public static int BS_SetTime(int handle, int newTimeStamp)
    {
        throw new NotImplementedException();
    }

    public static int BS_WriteConfigUDP(int handle, uint address, uint deviceId, int p3, int size, IntPtr config)
    {
        throw new NotImplementedException();
    }

    public static int BS_SetDeviceID(int handle, uint deviceId, int p2)
    {
        throw new NotImplementedException();
    }
}
