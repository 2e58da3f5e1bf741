/*
 * Extension methods convert between ScanState and ScanStateZk in both directions. ToScanStateZk
 * maps through an explicit switch, while ToScanState matches member names as text. Renaming a
 * member on either side can therefore change the reverse mapping without any compile error.
 */
using TorleTor.Enum;

namespace TorleTor
{
    public static class ScanStateExtensions
    {
        /// <summary>
        /// Each listed state maps to the ScanStateZk member of the same name, except Scan_Fail,
        /// which becomes Fail.
        /// </summary>
        public static ScanStateZk ToScanStateZk(this ScanState value)
        {
            switch (value)
            {
                case ScanState.Success:
                    return ScanStateZk.Success;
                case ScanState.Scan_Success:
                    return ScanStateZk.Scan_Success;
                case ScanState.Scan_Fail:
                    return ScanStateZk.Fail;
                case ScanState.Not_Found:
                    return ScanStateZk.Not_Found;
                case ScanState.Not_Matched:
                    return ScanStateZk.Not_Matched;
                case ScanState.Try_Again:
                    return ScanStateZk.Try_Again;
                case ScanState.Time_Out:
                    return ScanStateZk.Time_Out;
                case ScanState.Mem_Full:
                    return ScanStateZk.Mem_Full;
                case ScanState.Exist_ID:
                    return ScanStateZk.Exist_ID;
                case ScanState.Finger_Limit:
                    return ScanStateZk.Finger_Limit;
                case ScanState.Continue:
                    return ScanStateZk.Continue;
                case ScanState.Unsupported:
                    return ScanStateZk.Unsupported;
                case ScanState.Invalid_ID:
                    return ScanStateZk.Invalid_ID;
                case ScanState.Timeout_Match:
                    return ScanStateZk.Timeout_Match;
                case ScanState.Busy:
                    return ScanStateZk.Busy;
                case ScanState.Canceled:
                    return ScanStateZk.Canceled;
                case ScanState.Data_Error:
                    return ScanStateZk.Data_Error;
                case ScanState.Data_Ok:
                    return ScanStateZk.Data_Ok;
                case ScanState.Exist_Finger:
                    return ScanStateZk.Exist_Finger;
                case ScanState.Duress_Finger:
                    return ScanStateZk.Duress_Finger;
                case ScanState.Locked:
                    return ScanStateZk.Locked;
                case ScanState.Rejected_Id:
                    return ScanStateZk.Rejected_Id;
                case ScanState.Entrance_Limit:
                    return ScanStateZk.Entrance_Limit;
                // Unlisted or undefined values become Data_Error instead of throwing.
                default:
                    return ScanStateZk.Data_Error;
            }

        }

        /// <summary>
        /// The inverse of ToScanStateZk: each Zk state maps to the state of the same name, except
        /// Fail, which becomes Scan_Fail.
        /// </summary>
        public static ScanState ToScanState(this ScanStateZk value)
        {
            ScanState result;
            // Fail is handled first because the name-based lookup below would not turn it into
            // Scan_Fail.
            if (value == ScanStateZk.Fail)
                return ScanState.Scan_Fail;
            // Parses the member's name case-sensitively. For example, Time_Out becomes
            // ScanState.Time_Out, and a name with no ScanState counterpart gives Data_Error. An
            // undefined numeric value prints as digits, which TryParse accepts, so it passes
            // through as that number.
            return System.Enum.TryParse(value.ToString(), out result) ? result : ScanState.Data_Error;
        }
    }
}
