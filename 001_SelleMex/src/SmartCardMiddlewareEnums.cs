/*
 * Value sets for middleware installation state and detection results, plus callback signatures for
 * ATR mode, enrollment mode and middleware status changes.
 */
namespace SelleMex
{
    public enum OTInstalledMiddleware
    {
        NOT_INSTALLED = 0,
        UNSUPPORTED = 1,
        SUPPORTED = 2,
    }

    public enum OTMiddlewareDetection
    {
        UNKNOWN = -99,

        OT520SR1 = 2,
        OT520SR5 = 1,
        /// <summary>
        /// Aliases OT520SR5, so the general range runs from 1 up to 0x400 (1024), a value that ANY
        /// shares.
        /// </summary>
        ALL_MIN = OT520SR5,
        ALL_MAX = 0x400,
        ANY = 0x400,

        OT64_520SR1 = 2001,
        OT64_520SR5 = 3001,
        OT64_520SR5_ADMIN = 3002,
        OT32_520SR5 = 3003,
        OT32_520SR5_ADMIN = 3004,

        /// <summary>
        /// Aliases OT64_520SR5, so the individual range covers 3001 to 3004.
        /// </summary>
        INDV_MIN = OT64_520SR5,
        INDV_MAX = 3004,
    }

    public delegate void OnAtrStatusDelegate(AtrMode mMode);
    public delegate void OnEnrollmentModeStatusDelegate(OTEnrollmentMode mEnrollmentMode);
    public delegate void OnMiddlewareStatusDelegate(MiddlewareStatus mStatus);
}
