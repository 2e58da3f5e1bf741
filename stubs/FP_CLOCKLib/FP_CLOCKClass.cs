// Stand-in for the terminal vendor's COM SDK (FP_CLOCKLib), which can't be had here: only the
// members that TorleTor calls. A member not yet filled throws NotImplementedException.
using System;

namespace FP_CLOCKLib
{
    public class FP_CLOCKClass
    {
        public bool DeleteEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int backupNumber)
        {
            throw new NotImplementedException();
        }

        public bool DeleteEnrollPhotoLongID(int deviceId, ref object vEnrollNumber)
        {
            throw new NotImplementedException();
        }

        public bool DeleteFPDataLongID(int deviceId, ref object vEnrollNumber, int faceID)
        {
            throw new NotImplementedException();
        }

        public bool DeleteUserCtrl(int deviceId, int userId)
        {
            throw new NotImplementedException();
        }

        public bool DeleteUserInfoLongID(int deviceId, ref object vEnrollNumber)
        {
            throw new NotImplementedException();
        }

        public bool EmptyEnrollData(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool EmptyGeneralLogData(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool EnableDevice(int deviceId, int enabled10)
        {
            throw new NotImplementedException();
        }

        public bool GetAllGLogDataWithSecond(int deviceId, ref int dwTMachineNumber, ref int dwEnrollNumber, ref int dwEMachineNumber, ref int dwVerifyMode, ref int dwInout, ref int dwEvent, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            throw new NotImplementedException();
        }

        public bool GetAllUserID(int deviceId, ref int enrollNumber, ref int machineNumber, ref int backupNumber, ref int privilage, ref int temp)
        {
            throw new NotImplementedException();
        }

        public bool GetAllUserIDLongID(int deviceId, ref object vnEnrollNumber, ref int nBackupNumber, ref int nPrivilage, ref int nTemp)
        {
            throw new NotImplementedException();
        }

        public bool GetEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int cardData, ref int tmpBackupNumber, ref object tmpData, ref int privilege)
        {
            throw new NotImplementedException();
        }

        public bool GetEnrollPhotoCS(int deviceId, int enrollNumber, ref int faceDataLength, IntPtr pFaceData)
        {
            throw new NotImplementedException();
        }

        public bool GetEnrollPhotoCSLongID(int deviceId, ref object vEnrollNumber, ref int faceSize, IntPtr packetPtr)
        {
            throw new NotImplementedException();
        }

        public bool GetFPDataLongID(int deviceId, ref object vEnrollNumber, int backupNumber, ref object tmpData)
        {
            throw new NotImplementedException();
        }

        public bool GetGLogDataLongID(int deviceId, ref object vAliasID, ref int dwVerifyMode, ref int dwInout, ref int dwEvent, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            throw new NotImplementedException();
        }

        public bool GetLastError(ref int lastEror)
        {
            throw new NotImplementedException();
        }

        public bool GetProductCode(int deviceId, ref string str)
        {
            throw new NotImplementedException();
        }

        public bool GetSerialNumber(int deviceId, ref string serial)
        {
            throw new NotImplementedException();
        }

        public bool GetUserName(int deviceId, int machineNumber, int enrollNumber, int enrollMachineNumber, ref object userName)
        {
            throw new NotImplementedException();
        }

        public bool OpenCommPort(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadAllGLogData(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadAllUserID(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadAllUserIDLongID(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadGLogDataLongID(int deviceId, int p1)
        {
            throw new NotImplementedException();
        }

        public bool SetDeviceTime(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool SetEnrollData(int deviceId, int enrollNumber, int enrollMachineNumber, int backupNumber, int privilege, ref object data, int photoSize)
        {
            throw new NotImplementedException();
        }

        public bool SetEnrollPhotoCS(int deviceId, int enrollNumber, int length, IntPtr ptr)
        {
            throw new NotImplementedException();
        }

        public bool SetUserName(int deviceId, int machineNumber, int enrollNumber, int enrollMachineNumber, ref object userName)
        {
            throw new NotImplementedException();
        }

        public bool SetDoorStatus(int deviceId, int p1)
        {
            throw new NotImplementedException();
        }

        public bool AddUser(int deviceId, ref object vEnrollNumber, int backupNumber, int fingerNoOrfaceDataSize, ref object vUserName)
        {
            throw new NotImplementedException();
        }

        public bool GetUserCtrl(int deviceId, int userId, ref int weeklyScheduleId, ref int groupId, ref int startYear, ref int startMonth, ref int startDay, ref int verifyMode, ref int unlockingDuration, ref int endYear, ref int endMonth, ref int endDay, ref int telecontrolSetting, ref int useVerifyMode)
        {
            throw new NotImplementedException();
        }

        public bool SetUserCtrl(int deviceId, int userId, int weeklyScheduleId, int groupId, int year, int month, int verifyMode, int unlockingDuration, int day, int endYear, int endMonth, int endDay, int useVerifyMode, int telecontrolSetting)
        {
            throw new NotImplementedException();
        }

        public bool CloseCommPort()
        {
            throw new NotImplementedException();
        }

        public bool GetDeviceStatus(int deviceId, int p1, ref int count)
        {
            throw new NotImplementedException();
        }

        public bool GetDeviceTime(int deviceId, ref int year, ref int month, ref int day, ref int hour, ref int minute, ref int second)
        {
            throw new NotImplementedException();
        }

        public bool GetUserInfoLongID(int deviceId, ref object vEnrollNumber, ref object vUserName, ref int nPW, ref int nCard, ref int nGrpNo, ref int nTZ, ref int nStartYear, ref int nStartMonth, ref int nStartDay, ref int nEndYear, ref int nEndMonth, ref int nEndDay, ref int nMachineNumberLocal, ref int nBackupNumberLocal, ref int nPrivilageLocal, ref int nTempLocal)
        {
            throw new NotImplementedException();
        }

        public bool ModifyPrivilege(int deviceId, int id, int enrollMachineNumber, int p3, int privilege)
        {
            throw new NotImplementedException();
        }

        public bool SetIPAddress(ref string ipAddress, int port, int password)
        {
            throw new NotImplementedException();
        }
    }
}
