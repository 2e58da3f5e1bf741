namespace TorleTor
{
    /// <summary>
    /// Controls which records get their photo downloaded: none, only those not made by fingerprint,
    /// or all of them.
    /// </summary>
    public enum ClockGetIoImagesState
    {
        None,
        CardsOnly,
        All
    }

    public partial class Clock : Device
    {
        #region IdentifyFingerprint

        public delegate void IdentifyFingerprintCompletedEventHandler(bool cancelled, bool fingerprintNotFound, long id);

        public event IdentifyFingerprintCompletedEventHandler IdentifyFingerprintCompleted;

        #endregion IdentifyFingerprint

        #region EnrollFingerprint

        /// <summary>
        /// The array gives one flag per enrolled template slot; duplicationPosion is passed as
        /// received.
        /// </summary>
        public delegate void EnrollFingerprintCompletedEventHandler(bool cancelled, bool[] enrlled_Fmd_Index,
            bool mergeFailed, byte duplicationPosion);

        public event EnrollFingerprintCompletedEventHandler EnrollFingerprintCompleted;

        /// <summary>
        /// Raised during enrollment with the number of captures taken so far.
        /// </summary>
        public delegate void EnrollFingerprintChangedProgressEventHandler(bool cancelled, int progressCount);

        public event EnrollFingerprintChangedProgressEventHandler EnrollFingerprintChangedProgress;

        #endregion EnrollFingerprint

        #region VerifyFingerprint

        public delegate void VerifyFingerprintCompletedEventHandler(long id, bool fingerprintNotFound);

        public event VerifyFingerprintCompletedEventHandler VerifyFingerprintCompleted;

        #endregion VerifyFingerprint
    }
}
