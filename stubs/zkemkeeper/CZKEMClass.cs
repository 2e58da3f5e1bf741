// Stand-in for the terminal vendor's COM SDK (zkemkeeper), which can't be had here: only the
// members that TorleTor calls. A member not yet filled throws NotImplementedException.
using System;

namespace zkemkeeper
{
    public class CZKEMClass
    {
        public bool ClearGLog(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool GetDeviceFirmwareVersion(int deviceId, ref string firmwareVersion)
        {
            throw new NotImplementedException();
        }

        public bool GetFirmwareVersion(int deviceId, ref string firmwareVersion)
        {
            throw new NotImplementedException();
        }

        public bool GetSerialNumber(int deviceId, out string vsBuffer)
        {
            throw new NotImplementedException();
        }

        public bool Connect_Net(string ipAddress, int netPort)
        {
            throw new NotImplementedException();
        }

        public bool DownloadUserPhoto(int deviceId, string fname, string path)
        {
            throw new NotImplementedException();
        }

        public bool GetDeviceStatus(int deviceId, int statusIndex, ref int info)
        {
            throw new NotImplementedException();
        }

        public bool GetDeviceTime(int deviceId, ref int y, ref int m, ref int d, ref int h, ref int min, ref int sec)
        {
            throw new NotImplementedException();
        }

        public bool GetPhotoByName(int deviceId, string filename, out byte image0, out int photoSize)
        {
            throw new NotImplementedException();
        }

        public bool GetSysOption(int deviceId, string zKFaceVersion, out string opValue)
        {
            throw new NotImplementedException();
        }

        public bool GetTZInfo(int deviceId, int timeZoneIndex, ref string response)
        {
            throw new NotImplementedException();
        }

        public bool GetUserGroup(int deviceId, int userId, ref int group)
        {
            throw new NotImplementedException();
        }

        public bool GetUserTmpExStr(int deviceId, string enrollnumber, int i, out int flag, out string template, out int length)
        {
            throw new NotImplementedException();
        }

        public bool ReadAllGLogData(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadAllTemplate(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadAllUserID(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadFile(int deviceId, string fname, string path)
        {
            throw new NotImplementedException();
        }

        public bool ReadNewGLogData(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ReadTimeGLogData(int deviceId, string fromTime, string toTime)
        {
            throw new NotImplementedException();
        }

        public bool RefreshData(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool SendFile(int deviceId, string fname)
        {
            throw new NotImplementedException();
        }

        public bool SetShortkey(int deviceId, int bShortKey, string fcNumber, string fcFunc, int funKey, int menuid, string fcName, string fileName, int autoState, string schedule)
        {
            throw new NotImplementedException();
        }

        public bool SetUserFaceStr(int deviceId, string enrollNumber, int p2, string faceData, int length)
        {
            throw new NotImplementedException();
        }

        public bool SetUserInfoEx(int deviceId, int id, int verifyStyle, ref byte tmpVerifyStyle)
        {
            throw new NotImplementedException();
        }

        public bool SSR_EnableUser(int deviceId, string userId, bool enable)
        {
            throw new NotImplementedException();
        }

        public bool SSR_GetAllUserInfo(int deviceId, out string enrollnumber, out string name, out string password, out int privilage, out bool enable)
        {
            throw new NotImplementedException();
        }

        public bool SSR_GetDeviceData(int deviceId, out string dataSet, int nMessage, string tableName, string filterFields, string filter, string strOpt)
        {
            throw new NotImplementedException();
        }

        public bool SSR_GetGeneralLogData(int deviceId, out string enrollNumber, out int idwVerifyMode, out int idWInOutMode, out int idwYear, out int idwMonth, out int idwDay, out int idwHour, out int idwMinute, out int idwSecond, ref int idwWorkcode)
        {
            throw new NotImplementedException();
        }

        public bool SSR_GetUserInfo(int deviceId, string enrollNumber, out string name, out string password, out int privilage, out bool enable)
        {
            throw new NotImplementedException();
        }

        public bool SSR_SetUserInfo(int deviceId, string enrollNumber, string userName, string password, int privilege, bool p5)
        {
            throw new NotImplementedException();
        }

        public bool UpdateFirmware(string fileName)
        {
            throw new NotImplementedException();
        }

        public bool ClearPhotoByTime(int deviceId, int p1, string p2, string p3)
        {
            throw new NotImplementedException();
        }

        public bool DelUserFace(int deviceId, string enrollNumber, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public bool GetDeviceInfo(int deviceId, int infoIndex, ref int info)
        {
            throw new NotImplementedException();
        }

        public bool RestartDevice(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool SetDeviceInfo(int deviceId, int infoIndex, int info)
        {
            throw new NotImplementedException();
        }

        public bool SetUserGroup(int deviceId, int userId, int userGroup)
        {
            throw new NotImplementedException();
        }

        public bool SSR_DelUserTmp(int deviceId, string enrollNumber, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public bool SSR_GetUnLockGroup(int deviceId, int combinationId, ref int groupId1, ref int groupId2, ref int groupId3, ref int groupId4, ref int groupId5)
        {
            throw new NotImplementedException();
        }

        public bool SSR_SetHoliday(int deviceId, int holidayID, int beginMonth, int beginDay, int endMonth, int endDay, int timeZoneID)
        {
            throw new NotImplementedException();
        }

        public bool ACUnlock(int deviceId, int delay)
        {
            throw new NotImplementedException();
        }

        public bool BatchUpdate(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool BeginBatchUpdate(int deviceId, int flag)
        {
            throw new NotImplementedException();
        }

        public bool CancelBatchUpdate(int deviceId)
        {
            throw new NotImplementedException();
        }

        public bool ClearData(int deviceId, int p1)
        {
            throw new NotImplementedException();
        }

        public bool DeleteAttlogBetweenTheDate(int deviceId, string fromTime, string toTime)
        {
            throw new NotImplementedException();
        }

        public bool DeleteUserInfoEx(int deviceId, int userId)
        {
            throw new NotImplementedException();
        }

        public bool GetPlatform(int deviceId, ref string platform)
        {
            throw new NotImplementedException();
        }

        public bool SetDaylight(int deviceId, int active10, string begin, string end)
        {
            throw new NotImplementedException();
        }

        public bool SSR_DeleteDeviceData(int deviceId, string tableName, string filter, string options)
        {
            throw new NotImplementedException();
        }

        public bool SSR_DeleteEnrollData(int deviceId, string enrollNumber, int p2)
        {
            throw new NotImplementedException();
        }

        public int SSR_GetDeviceDataCount(string tableName, string filter, string options)
        {
            throw new NotImplementedException();
        }

        public bool SSR_SetUnLockGroup(int deviceId, int combinationId, int groupId1, int groupId2, int groupId3, int groupId4, int groupId5)
        {
            throw new NotImplementedException();
        }

        public bool EnableDevice(int deviceId, bool enable)
        {
            throw new NotImplementedException();
        }

        public bool GetDaylight(int deviceId, ref int flag, ref string beginTime, ref string endTime)
        {
            throw new NotImplementedException();
        }

        public bool GetLastError(ref int dError)
        {
            throw new NotImplementedException();
        }

        public bool GetStrCardNumber(out string card)
        {
            throw new NotImplementedException();
        }

        public bool GetUserFaceStr(int deviceId, string enrollnumber, int p2, ref string faceStr, ref int n)
        {
            throw new NotImplementedException();
        }

        public bool GetUserInfoEx(int deviceId, int personalNumber, out int tmpVerifyStyle, out byte tmpuVerifyStyle)
        {
            throw new NotImplementedException();
        }

        public bool ReadAOptions(string devicetype, out string str)
        {
            throw new NotImplementedException();
        }

        public bool SetDeviceTime2(int deviceId, int year, int month, int day, int hour, int minute, int second)
        {
            throw new NotImplementedException();
        }

        public bool SetStrCardNumber(string enrollNumber)
        {
            throw new NotImplementedException();
        }

        public bool SetSysOption(int deviceId, string oTOut, string p2)
        {
            throw new NotImplementedException();
        }

        public bool SetUserTmpExStr(int deviceId, string enrollNumber, int fingerIndex, int flag, string template)
        {
            throw new NotImplementedException();
        }

        public bool SSR_SetDeviceData(int deviceId, string pers_Biotemplate, string strTmp, string options)
        {
            throw new NotImplementedException();
        }
    }
}
