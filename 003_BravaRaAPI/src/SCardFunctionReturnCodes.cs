/*
 * Holds the WinSCard status values as unsigned 32-bit numbers, so the 0x8010xxxx failures keep
 * their high bit without a negative cast.
 */
using System;

namespace BravaRaAPI
{
    /// <summary>
    /// Return codes of the Windows smart card API (WinError.h), as WINSCARD.DLL returns them.
    /// </summary>
    public enum SCardFunctionReturnCodes : uint
    {
        SCARD_S_SUCCESS = 0x00000000,
        /// <summary>
        /// SCARD_S_OK is a second name for success, so it compares equal to zero.
        /// </summary>
        SCARD_S_OK = 0x00000000,
        SCARD_F_INTERNAL_ERROR = 0x80100001,
        SCARD_E_INVALID_PARAMETER = 0x80100004,
        SCARD_E_TIMEOUT = 0x8010000A,
        SCARD_E_INVALID_VALUE = 0x80100011,
        SCARD_F_UNKNOWN_ERROR = 0x80100014,
        SCARD_E_READER_UNSUPPORTED = 0x8010001A,
        SCARD_E_SERVICE_STOPPED = 0x8010001E,
        SCARD_E_UNEXPECTED = 0x8010001F,
        SCARD_E_UNSUPPORTED_FEATURE = 0x80100022,
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
        SCARD_W_RESET_CARD = 0x80100068,
        SCARD_W_REMOVED_CARD = 0x80100069
    }
}
