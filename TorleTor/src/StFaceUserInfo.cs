using System;

namespace TorleTor
{
    /// <summary>
    /// A face terminal's user: the StFaceFingerUserInfo fields with how the user is checked and how
    /// the door opens for them.
    /// </summary>
    [Serializable]
    public class StFaceUserInfo : StFaceFingerUserInfo
    {
        public FaceIdCheckmethodType CheckmethodType { get; set; }

        public FaceIdCheckmethodType OpenDoorType { get; set; }
    }
}
