/*
 * Declares the operations each face-only device must provide, such as user records, images,
 * templates, firmware, serial number, groups and time zones, as abstract members for subclasses to
 * implement. SetAutoDateTime is its only concrete member.
 */
using System.Drawing.Imaging;
using System.Collections.Generic;
using TorleTor.Utilities.Entities;
using TorleTor.Utilities;
using TorleTor.Utilities.Extensions;
using System.Data.SqlClient;

namespace TorleTor
{
    public abstract class FaceDevice : Device
    {
        protected FaceDevice()
        {
            
        }
        
        public abstract StFaceUserInfo GetUserInfo(long userId);
        
        public abstract int GetDeviceCapacity();

        public abstract List<StFaceUserInfo> GetUserList();

        public abstract bool GetUserListAsync(out List<StFaceUserInfo> stFaceUserInfoList);

        public abstract bool DeleteAllUsers();

        public abstract bool DeleteUser(long userId);
        
        public abstract bool SetUserInfo(StFaceUserInfo userInfo);

        public abstract void SendImageToDevice(string personList, string filePath);

        public abstract void GetImageFromDevice(string personList, string path);

        public abstract bool GetIsItOldOrNot();

        public abstract StFaceType GetDeviceType();

        public abstract bool DeleteUserFaceTemplate(long perno, int fingerIndex);

        public abstract bool UpdateFirmware(string filePath);
        
        public abstract bool GetSerialNumber(out string serialNumber);

        public abstract int GetUserGroupIndex(long userId);

        public abstract bool SetUserGroupIndex(long userId, int userGroup);
        
        public abstract List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex);

        /// <summary>
        /// Passes the text to Helper.SetAutoDateTime. Any exception is caught and reported as
        /// false, so a false result can mean either a refusal or a failure.
        /// </summary>
        public bool SetAutoDateTime(string formatedText)
        {
            try
            {
                return Helper.SetAutoDateTime(formatedText);
            }
            catch { }
            return false;
        }
    }
}
