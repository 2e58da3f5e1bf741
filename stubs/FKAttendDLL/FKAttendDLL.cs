// Stand-in for FKAttendDLL, the wrapper of the Hysoon terminal vendor's SDK used by StClockH, which
// can't be had here: only the members that TorleTor calls. A member not yet filled throws
// NotImplementedException.
using System;

namespace ConsoleApplication1
{
    public static class FKAttendDLL
    {
        public static int nCommHandleIndex;

        public static int FK_ConnectNet(int machineNumber, string ipAddress, int netPort, int timeOut, int protocolType, int netPassword, int license)
        {
            throw new NotImplementedException();
        }

        public static void FK_DisConnect(int handle)
        {
            throw new NotImplementedException();
        }

        public static string ReturnResultPrint(int result)
        {
            throw new NotImplementedException();
        }

        public static int FK_EmptyGeneralLogData(int handle)
        {
            throw new NotImplementedException();
        }

        public static int FK_EnableDevice(int handle, byte enable)
        {
            throw new NotImplementedException();
        }

        public static int FK_ReadAllUserID(int handle)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetIsSupportStringID(int handle)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetAllUserID(int handle, ref uint userId, ref int backupNumber, ref int privilege, ref int enableFlag)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetAllUserID_StringID(int handle, ref string userId, ref int backupNumber, ref int privilege, ref int enableFlag)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetEnrollData(int handle, uint userId, int backupNumber, ref int privilege, byte[] enrollData, ref int password)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetEnrollData_StringID(int handle, string userId, int backupNumber, ref int privilege, byte[] enrollData, ref int password)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetDeviceTime(int handle, ref DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public static int FK_SetDeviceTime(int handle, DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public static int FK_LoadGeneralLogData(int handle, int readMark)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetLogDataIsSupportStringID(int handle)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetGeneralLogData(int handle, ref uint userId, ref int verifyMode, ref int inOutMode, ref DateTime time)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetGeneralLogData_StringID(int handle, ref string userId, ref int verifyMode, ref int inOutMode, ref DateTime time)
        {
            throw new NotImplementedException();
        }

        public static int FK_GetProductData(int handle, int dataIndex, ref string result)
        {
            throw new NotImplementedException();
        }
    }
}
