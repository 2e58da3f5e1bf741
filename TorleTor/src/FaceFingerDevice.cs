/*
 * Declares the shared contract for devices that store finger, face and palm templates. Besides
 * user, image, firmware, serial, group and time-zone operations, it adds per-media template
 * deletion, batch-update calls, a data refresh, finger enrollment and device enable or disable.
 * Connected, UserName and SetAutoDateTime are the only concrete members, and the rest are left to
 * subclasses.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using TorleTor.Utilities;
using TorleTor.Utilities.Entities;
using TorleTor.Utilities.Extensions;
using FP_CLOCKLib;

namespace TorleTor
{
    public abstract class FaceFingerDevice : Device
    {
        /// <summary>
        /// Values are powers of two so they can be combined. For example, FingerPrint | FacePrint
        /// gives 3, and PalmPrint alone gives 4.
        /// </summary>
        [Flags]
        public enum MediaSupport
        {
            FingerPrint = 1,
            FacePrint = 2,
            PalmPrint = 4
        }
        public bool Connected { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string UserName { get; set; }=string.Empty;

        /// <summary>
        /// Works the same as FaceDevice.SetAutoDateTime: any exception from Helper is swallowed and
        /// false is returned.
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

        /// <summary>
        /// Nullable, so null can stand for no media filter, while a set value may combine several
        /// MediaSupport flags.
        /// </summary>
        public abstract FaceFingerDevice.MediaSupport? TemplateFilterType { get; set; }
        public abstract int EnrolledFingerPrintCount { get; set; }

        public abstract StFaceFingerUserInfo GetUserInfo(long userId);

        public abstract int GetDeviceCapacity();

        public abstract List<StFaceFingerUserInfo> GetUserList();

        public abstract bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList);

        public abstract bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList);

        public abstract bool DeleteAllUsers();

        public abstract bool DeleteUser(long userId);
        
        public abstract bool SetUserInfo(StFaceFingerUserInfo userInfo);

        public abstract void SendImageToDevice(string personId, string path);

        public abstract void GetImageFromDevice(string personId, string path);

        public abstract bool GetIsItOldOrNot();

        public abstract StFaceType GetDeviceType();

        public abstract bool DeleteUserFingerTemplate(long perno, int fingerIndex);

        public abstract bool DeleteUserFaceTemplate(long perno, int fingerIndex);

        public abstract bool DeleteUserPalmTemplate(long perno, int fingerIndex);

        public abstract bool UpdateFirmware(string filePath);
        
        public abstract bool GetSerialNumber(out string serialNumber);

        public abstract int GetUserGroupIndex(long userId);

        public abstract bool SetUserGroupIndex(long userId, int userGroup);
        
        public abstract List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex);

        
        public abstract void ChangeDeviceAbility(bool Enable);

        public abstract bool BeginBatchUpdate();

        public abstract bool EndBatchUpdate();

        public abstract bool CancelBatchUpdate();

        public abstract bool RefreshData();

        /// <summary>
        /// The int and long overloads let callers pass either width of person number. VerifyFinger
        /// has only the int form.
        /// </summary>
        public abstract bool EnrollFinger(int personNo, int fingerNo);
        public abstract bool EnrollFinger(long personNo, int fingerNo);
        public abstract bool VerifyFinger(int personNo, int fingerNo);
      
    }
}
