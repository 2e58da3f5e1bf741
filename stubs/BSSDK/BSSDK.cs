// Stand-in for the fingerprint terminal vendor's SDK (BSSDK), which can't be had here: only the
// members that TorleTor calls, each doing its work on the simulated BioStation in BioStation.cs.
// BS_OpenSocket connects only to the address and port set there and hands out a handle that the
// other calls need; the UDP configuration calls find the terminal by its address and device id.
// Calls answer 0 for success and a negative code otherwise; times are seconds since 1970.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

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

    private const int Success = 0;
    private const int NotConnected = -1;
    private const int NoDevice = -2;
    /// <summary>Records handed out by one BS_ReadLog or BS_ReadNextLog call at most.</summary>
    private const int LogChunk = 32768;
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

    private static int _lastHandle;
    private static int _openHandle;
    private static BioStationState _state;
    private static Queue<BioLogEntry> _logCursor;

    private static bool Open(int handle)
    {
        return handle != 0 && handle == _openHandle && _state != null;
    }

    private static int Seconds(DateTime time)
    {
        return (int)(time - Epoch).TotalSeconds;
    }

    public static int BS_InitSDK()
    {
        return Success;
    }

    public static int BS_OpenInternalUDP(ref int handle)
    {
        handle = ++_lastHandle;
        return Success;
    }

    public static int BS_OpenSocket(string ipAddress, int port, ref int handle)
    {
        var state = BioStationState.Load();
        if (state.Address != ipAddress || state.Port != port)
            return NoDevice;
        _state = state;
        handle = _openHandle = ++_lastHandle;
        return Success;
    }

    public static int BS_CloseSocket(int handle)
    {
        if (!Open(handle)) return NotConnected;
        _state = null;
        _openHandle = 0;
        return Success;
    }

    public static int BS_CloseConnection(uint deviceId)
    {
        return Success;
    }

    public static int BS_SetDeviceID(int handle, uint deviceId, int p2)
    {
        return Open(handle) ? Success : NotConnected;
    }

    public static int BS_GetTime(int handle, ref int timeSec)
    {
        if (!Open(handle)) return NotConnected;
        timeSec = Seconds(DateTime.Now.AddSeconds(_state.ClockOffsetSeconds));
        return Success;
    }

    public static int BS_SetTime(int handle, int newTimeStamp)
    {
        if (!Open(handle)) return NotConnected;
        _state.ClockOffsetSeconds = newTimeStamp - Seconds(DateTime.Now);
        _state.Save();
        return Success;
    }

    public static int BS_ReadSysInfoConfig(int handle, IntPtr ptr)
    {
        if (!Open(handle)) return NotConnected;
        Marshal.StructureToPtr(new BSSysInfoConfig
        {
            ID = _state.DeviceId,
            productName = Fixed(_state.ProductName, 32),
            firmwareVer = Fixed(_state.FirmwareVersion, 16)
        }, ptr, false);
        return Success;
    }

    private static byte[] Fixed(string text, int size)
    {
        var bytes = new byte[size];
        var encoded = Encoding.ASCII.GetBytes(text);
        Array.Copy(encoded, bytes, Math.Min(encoded.Length, size));
        return bytes;
    }

    public static int BS_GetLogCount(int handle, ref int logCount)
    {
        if (!Open(handle)) return NotConnected;
        logCount = _state.Log.Count;
        return Success;
    }

    /// <summary>Writes the log entries between from and to (0 leaves a side open) into the caller's buffer.</summary>
    public static int BS_ReadLog(int handle, int from, int to, ref int logReadCount, IntPtr logRecordsPtr)
    {
        if (!Open(handle)) return NotConnected;
        _logCursor = new Queue<BioLogEntry>(_state.Log.Where(e =>
            (from == 0 || Seconds(e.Time) >= from) && (to == 0 || Seconds(e.Time) <= to)));
        return BS_ReadNextLog(handle, from, to, ref logReadCount, logRecordsPtr);
    }

    public static int BS_ReadNextLog(int handle, int from, int to, ref int logReadCount, IntPtr logRecordsPtr)
    {
        if (!Open(handle)) return NotConnected;
        var size = Marshal.SizeOf(typeof(BSLogRecord));
        logReadCount = 0;
        while (_logCursor != null && _logCursor.Count > 0 && logReadCount < LogChunk)
        {
            var entry = _logCursor.Dequeue();
            Marshal.StructureToPtr(new BSLogRecord
            {
                eventType = entry.EventType,
                tnaEvent = entry.TnaEvent,
                eventTime = (uint)Seconds(entry.Time),
                userID = entry.UserId
            }, IntPtr.Add(logRecordsPtr, logReadCount++ * size), false);
        }
        return Success;
    }

    /// <summary>Deletes the oldest count entries, or all of them for 0; response is how many went.</summary>
    public static int BS_DeleteLog(int handle, int p1, ref int response)
    {
        if (!Open(handle)) return NotConnected;
        response = p1 == 0 ? _state.Log.Count : Math.Min(p1, _state.Log.Count);
        _state.Log.RemoveRange(0, response);
        _state.Save();
        return Success;
    }

    private static BioStationState Addressed(uint address, uint deviceId)
    {
        var state = BioStationState.Load();
        return new IPAddress(address).ToString() == state.Address && deviceId == state.DeviceId ? state : null;
    }

    public static int BS_ReadConfigUDP(int handle, uint localIp, uint deviceId, int p3, ref int received, IntPtr configPtr)
    {
        var state = Addressed(localIp, deviceId);
        if (state == null) return NoDevice;
        Marshal.StructureToPtr(new BSIPConfig
        {
            ipAddr = IPAddress.Parse(state.IpConfig.IpAddress).GetAddressBytes(),
            useServer = state.IpConfig.UseServer,
            port = state.IpConfig.Port,
            serverPort = state.IpConfig.ServerPort
        }, configPtr, false);
        received = Marshal.SizeOf(typeof(BSIPConfig));
        return Success;
    }

    public static int BS_WriteConfigUDP(int handle, uint address, uint deviceId, int p3, int size, IntPtr config)
    {
        var state = Addressed(address, deviceId);
        if (state == null) return NoDevice;
        var written = (BSIPConfig)Marshal.PtrToStructure(config, typeof(BSIPConfig));
        state.IpConfig = new BioIpConfig
        {
            IpAddress = new IPAddress(written.ipAddr).ToString(),
            UseServer = written.useServer,
            Port = written.port,
            ServerPort = written.serverPort
        };
        state.Save();
        return Success;
    }
}
