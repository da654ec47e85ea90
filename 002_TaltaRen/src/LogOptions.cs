using System;

namespace TaltaRen
{
    /// <summary>
    /// Decides which levels LogFile writes and whether entries are echoed to the console.
    /// </summary>
    [Flags]
    public enum LogOptions : uint
    {
        NONE = 0,
        INFO = 0x01,
        WARN = 0x02,
        ERROR = 0x04,
        DEBUG = 0x08,
        CONSOLE = 0x10,
        /// <summary> configuration "ALL" </summary>
        NONVERBOSE_OPTIONS = INFO | WARN | ERROR,
        /// <summary> configuration "ALLDBG" </summary>
        VERBOSE_OPTIONS = NONVERBOSE_OPTIONS | DEBUG,
        DEFAULT_OPTIONS = NONVERBOSE_OPTIONS
    }
}
