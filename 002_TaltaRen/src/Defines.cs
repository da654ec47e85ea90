using System;

namespace TaltaRen
{
    /// <summary>
    /// Return codes of the decoders.
    /// </summary>
    public static class Defines
    {
        public enum ReturnCode : int
        {
            RETURN_CODE_SUCCESS = 0,
            RETURN_CODE_ERROR = -1,
            RETURN_CODE_ERROR_INVALID_PARAMETERS = -2
        }
    }

    /// <summary>
    /// Return codes of the logging service; 1, 2 and 1000 are LogFile's own failure codes.
    /// </summary>
    public enum ErrorCodes : int
    {
        HS_RET_SUCCESS = 0,
        HS_RET_SVC_ALREADY_INIT = 3,
        HS_RET_SVC_NOT_INITIALIZED = 4
    }
}
