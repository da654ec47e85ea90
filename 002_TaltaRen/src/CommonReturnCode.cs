using System;
using System.Collections.Generic;

namespace TaltaRen
{
    /// <summary>
    /// Return codes shared by the libraries. SUCCESS, OK and Ok all mean success (0); the
    /// failures stay clear of 1 and 2, which the unload methods return beside these.
    /// </summary>
    public enum CommonReturnCode : int
    {
        SUCCESS = 0,
        OK = 0,
        Ok = 0,
        FAIL = -1,
        CALLFAIL = -2,
        UNINITIALIZED = -3,
        UNKNOWN = -4,
        INVALID_XML_CONFIG = -5,
        GENERAL_EXCEPTION = -6,
        INVALID = -7,
        INITIALIZE = -8
    }

    /// <summary>
    /// Text for the common return codes.
    /// </summary>
    public static class CommonReturnCodeExtension
    {
        static readonly Dictionary<CommonReturnCode, string> Table = new Dictionary<CommonReturnCode, string>()
        {
            { CommonReturnCode.SUCCESS, "Success" },
            { CommonReturnCode.FAIL, "Failure" },
            { CommonReturnCode.CALLFAIL, "Call failed" },
            { CommonReturnCode.UNINITIALIZED, "Not initialized" },
            { CommonReturnCode.UNKNOWN, "Unknown" },
            { CommonReturnCode.INVALID_XML_CONFIG, "Invalid XML configuration" },
            { CommonReturnCode.GENERAL_EXCEPTION, "General exception" },
            { CommonReturnCode.INVALID, "Invalid" },
            { CommonReturnCode.INITIALIZE, "Initialization failed" }
        };

        /// <summary>
        /// Returns the text of a common return code, or the number for a value outside the enum.
        /// </summary>
        public static string ConvertToCommonErrorString(this CommonReturnCode code)
        {
            string text = null;

            return Table.TryGetValue(code, out text) ? text : string.Format("Unknown return code ({0})", (int)code);
        }
    }
}
