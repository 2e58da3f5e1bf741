/*
 * Declares ClockGetIoImagesState, which ReadRecordImage in Clock.cs reads to decide which records
 * get their images fetched, and the Clock events for fingerprint identify, enroll (completion and
 * progress) and verify operations.
 */
namespace TorleTor
{
    public enum ClockGetIoImagesState
    {
        None,
        CardsOnly,
        All
    }

    public partial class Clock : Device
    {
        #region IdentifyFingerprint

        public event IdentifyFingerprintCompletedEventHandler IdentifyFingerprintCompleted;

        #endregion IdentifyFingerprint

        #region EnrollFingerprint

        public event EnrollFingerprintCompletedEventHandler EnrollFingerprintCompleted;

        public event EnrollFingerprintChangedProgressEventHandler EnrollFingerprintChangedProgress;

        #endregion EnrollFingerprint

        #region VerifyFingerprint

        public event VerifyFingerprintCompletedEventHandler VerifyFingerprintCompleted;

        #endregion VerifyFingerprint
    }
}
