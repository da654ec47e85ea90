using System;

namespace SelleMex
{
    /// <summary>
    /// Values passed to the middleware smart card API.
    /// </summary>
    public static class SCardAPI
    {
        /// <summary>
        /// What ValidateSmartCardPIN does: report the retry count, or verify the PIN.
        /// </summary>
        public enum PIN_OPTIONS : uint
        {
            GET_RETRY_COUNT = 1,
            ACTUAL_PIN = 2
        }
    }
}
