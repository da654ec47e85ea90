using System;
using NLog.Targets;

using System.IO;
using NLog;
using NLog.Config;
using NLog.Layouts;

namespace TaltaRen
{
    /// <summary>
    /// singleton class to handle logging events
    /// </summary>
    public sealed class LogFile
    {
        /// <summary>
        /// variable used to hold instance of logger handle
        /// </summary>
        static Logger _logger = null;

        /// <summary>
        /// Kept so that UninitLogFile can dispose the file target after shutdown.
        /// </summary>
        static FileTarget _fileTarget = null;

        static LoggingConfiguration _logConfig = null;

        /// <summary>
        /// lock object guarding access to the logger
        /// </summary>
        static readonly object _guard = new object();

        /// <summary>
        /// private handle to a singleton instance of the log file object
        /// </summary>
        static readonly LogFile _logObj = new LogFile();

        /// <summary>
        /// private variable to track wheter the logger is initialized or not.
        /// </summary>
        static bool _isInitd = false;

        /// <summary>
        /// Layout without a call site, used only for the startup banner.
        /// </summary>
        string layoutNoFunc = @"${time} [${level:uppercase=true}] - ${message} ${exception:format=tostring}";

        string layoutDefault = @"${time} [${level:uppercase=true}] ${callsite:className=false:fileName=true:includeSourcePath=false:methodName=true} - ${message} ${exception:format=tostring}";

        /// <summary>
        /// skipFrames=2 passes over the instance method and the static *Entry wrapper, so the
        /// caller of LogInfoEntry and the other wrappers is reported. Calling LogInfo and its
        /// siblings directly reports a frame beyond the real caller.
        /// </summary>
        string layoutSkip2 = @"${time} [${level:uppercase=true}] ${callsite:className=false:fileName=true:includeSourcePath=false:methodName=true:skipFrames=2} - ${message} ${exception:format=tostring}";
        

        /// <summary>
        /// flag to track the logging options - used for determining
        /// which levels are written and whether entries are echoed to the console.
        /// </summary>
        LogOptions _logOptions;

        /// <summary>
        /// private constructor
        /// </summary>
        private LogFile() { }

        /// <summary>
        /// property identifying if logger is intialized or not.
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                lock (LogFile._guard)
                {
                    return LogFile._isInitd;
                }
            }
        }

        /// <summary>
        /// static getter for LogFile Object
        /// @return LogFile - instance
        /// </summary>
        public static LogFile GetInstance
        {
            // Returns null until InitializeLogging has succeeded, so callers must check the result
            // before use.
            get
            {
                lock (LogFile._guard)
                {
                    if (LogFile._isInitd == true)
                    {
                        return LogFile._logObj;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }


        /// <summary>
        /// Method to perform initization for the logging svc.
        /// @param logFile - string containing log file path
        /// @param appName - User application name.
        /// @param appVersion - User application version.
        /// @param storeLast - user flag to toggle storing. of old logs
        /// @param options -  options for how this is to initialized.
        /// @return int - zero for success and non-zero for failure.
        /// </summary>
        public static int InitializeLogging(String logFile, string appName, string appVersion, bool storeLast, LogOptions options)
        {
            // 2 is the failure code returned here. A second call while initialized returns
            // HS_RET_SVC_ALREADY_INIT and leaves the existing configuration in place.
            int retVal = 2;

            // InitLogFile takes the same lock. Monitor locks are re-entrant, so this nesting does
            // not deadlock.
            lock (_guard)
            {
                try
                {
                    if (LogFile._isInitd == true)
                    {
                        // ALREADY INITD
                        return (int)ErrorCodes.HS_RET_SVC_ALREADY_INIT;
                    }

                    retVal = LogFile._logObj.InitLogFile(logFile, appName, appVersion, storeLast, options);

                    if (retVal == (int)ErrorCodes.HS_RET_SUCCESS)
                    {
                        LogFile._isInitd = true;
                    }

                    else
                    {
                        Console.WriteLine(Utilities.__FUNCTION__ + " Failed to initialize the log file '" + logFile + "'.");
                        LogFile._isInitd = false;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(Utilities.__FUNCTION__ + " : Exception occurred - " + e.Message);
                    retVal = 2;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Private method to perform actual log initilisation
        /// @param logFile  
        /// @param appName
        /// @param appVersion
        /// @param storeLast
        /// @param options
        /// @return int - zero if success other wise return value react relevent HS_ERROR_CODES
        /// </summary>
        private int InitLogFile(String logFile, string appName, string appVersion, bool storeLast, LogOptions options)
        {
            int retVal = (int)ErrorCodes.HS_RET_SUCCESS;

            lock (LogFile._guard)
            {
                try
                {
                    // The previous log is copied to logFile + ".last", overwriting any earlier
                    // copy, so "app.log" becomes "app.log.last", and then removed so that the new
                    // session starts an empty file. A failed copy is only printed, and
                    // initialization continues.
                    if (storeLast == true)
                    {
                        try
                        {
                            if (File.Exists(logFile) == true)
                            {
                                File.Copy(logFile, logFile + ".last", true);
                                File.Delete(logFile);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(Utilities.__FUNCTION__ + " : Exception occurred - " + e.Message);
                        }
                    }

                    _logConfig = new LoggingConfiguration();

                    // Targets where to log to: File
                    _fileTarget = new FileTarget("logfile") { FileName = logFile};
                    _fileTarget.Layout = layoutNoFunc;

                    //Rules for mapping loggers to target (use "*" for any and a "," to seperate target values)
                    _logConfig.AddRule(LogLevel.Debug, LogLevel.Fatal, _fileTarget, "*");
                    
                    // Apply config           
                    LogManager.Configuration = _logConfig;

                    // Get Logger instance
                    LogFile._logger = LogManager.GetCurrentClassLogger();

                    // Now that we are logging set the default format to include the function.
                    LogFile._logger.Info("===============================================================================");
                    LogFile._logger.Info("\t" + appName + " " + appVersion + " - " + DateTime.Now.ToString(@"dd\/MM\/yyyy h\:mm\:ss tt"));
                    LogFile._logger.Info("===============================================================================");
                    // The banner is written before the layout switch, so it has no call site.
                    LogFile._logger.Info("");

                    FileTarget changeTarget = null;

                    // Assumes the rule added above is rule 0 and that its only target is the file
                    // target. Every Log* method repeats this lookup, so any added rule or target
                    // must keep that position.
                    changeTarget = (FileTarget) LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutDefault;

                    //apply new config after changing target
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    // initialize to whatever options are supplied.
                    this._logOptions = options;

                    LogFile._isInitd = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(Utilities.__FUNCTION__ + " : Exception occurred - " + e.Message);
                    retVal = 2;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Method to close the log file and unintialize it.
        /// It is the user responsibility to call this method.
        /// ideal time - during application shutdown.
        /// @return int - zero for success and non-zero for failure.
        /// </summary>
        public static int UninitializeLogging()
        {
            // Returns 0 when logging was never initialized, so repeated calls are harmless.
            int retVal = 0;

            lock (LogFile._guard)
            {
                if (LogFile._isInitd == true)
                {
                    retVal = LogFile._logObj.UninitLogFile();

                    LogFile._isInitd = false;
                }
                else
                {
                    retVal = 0;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Method to close the log file and unintialize it.
        /// It is the user responsibility to call this method.
        /// ideal time - during application shutdown.
        /// @return int - zero for success and non-zero for failure.
        /// </summary>
        private int UninitLogFile()
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                try
                {
                    if (LogFile._isInitd == true)
                    {
                        if (LogFile._logger != null)
                        {
                            // close the logger
                            LogManager.Shutdown();

                            LogFile._logger = null;

                            LogFile._fileTarget.Dispose();
                            LogFile._logConfig = null;
                        }
                        // Cleared so that the instance Log* methods write nothing until logging is
                        // initialized again.
                        this._logOptions = LogOptions.NONE;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(Utilities.__FUNCTION__ + " : Exception occurred - " + e.Message);
                    retVal = 1;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns HS_RET_SVC_NOT_INITIALIZED before initialization. The function argument is used
        /// only for the console echo, because the file line takes its call site from the layout.
        /// </summary>
        public static int LogInfoEntry(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((LogFile._logObj != null) && (LogFile._isInitd == true))
                {
                    retVal = LogFile._logObj.LogInfo(function, entry);
                }
                else
                {
                    retVal = (int)ErrorCodes.HS_RET_SVC_NOT_INITIALIZED;
                }
            }
            return retVal;
        }

        /// <summary>
        /// The layout is switched for this single write and then restored. The whole sequence runs
        /// under _guard, so concurrent entries cannot pick up each other's layout. The method
        /// returns 0 whether or not anything was written.
        /// </summary>
        public int LogInfo(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                FileTarget changeTarget = null;

                // The entry is skipped, with no console echo either, unless the INFO flag given at
                // initialization is set.
                if (((this._logOptions & LogOptions.INFO) == LogOptions.INFO))
                {
                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutSkip2;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    _logger.Info(entry);

                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutDefault;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    if ((this._logOptions & LogOptions.CONSOLE) == LogOptions.CONSOLE)
                    {
                        string consoleString = DateTime.Now.ToString(@"dd\/MM\/yyyy h\:mm\:ss tt");

                        consoleString += " : [INFO]  : " + function + " : " + entry;

                        Utilities.DebugConsoleEntry(consoleString, false);
                    }
                }
                
            }
            

            return retVal;
        }

        /// <summary>
        /// Same pattern as LogInfoEntry, at Warn level.
        /// </summary>
        public static int LogWarnEntry(string function, string entry)
        {

            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((LogFile._logObj != null) && (LogFile._isInitd == true))
                {
                    retVal = LogFile._logObj.LogWarn(function, entry);
                }
                else
                {
                    retVal = (int)ErrorCodes.HS_RET_SVC_NOT_INITIALIZED;
                }
            }

            return retVal;
        }

        public int LogWarn(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((this._logOptions & LogOptions.WARN) == LogOptions.WARN)
                {
                    FileTarget changeTarget = null;

                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutSkip2;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    _logger.Warn(entry);

                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutDefault;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    if ((this._logOptions & LogOptions.CONSOLE) == LogOptions.CONSOLE)
                    {
                        string consoleString = DateTime.Now.ToString(@"dd\/MM\/yyyy h\:mm\:ss tt");

                        consoleString += " : [WARN]  : " + function + " : " + entry;

                        Utilities.DebugConsoleEntry(consoleString, false);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same pattern as LogInfoEntry, at Error level.
        /// </summary>
        public static int LogErrorEntry(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((LogFile._logObj != null) && (LogFile._isInitd == true))
                {
                    retVal = LogFile._logObj.LogError(function, entry);
                }
                else
                {
                    retVal = (int)ErrorCodes.HS_RET_SVC_NOT_INITIALIZED;
                }
            }

            return retVal;
        }

        public int LogError(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((this._logOptions & LogOptions.ERROR) == LogOptions.ERROR)
                {
                    FileTarget changeTarget = null;

                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutSkip2;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    _logger.Error(entry);

                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutDefault;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    if ((this._logOptions & LogOptions.CONSOLE) == LogOptions.CONSOLE)
                    {
                        string consoleString = DateTime.Now.ToString(@"dd\/MM\/yyyy h\:mm\:ss tt");

                        consoleString += " : [ERROR] : " + function + " : " + entry;

                        Utilities.DebugConsoleEntry(consoleString, false);
                    }

                }
            }

            return retVal;
        }

        /// <summary>
        /// Same pattern as LogInfoEntry, at Debug level.
        /// </summary>
        public static int LogDebugEntry(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((LogFile._logObj != null) && (LogFile._isInitd == true))
                {
                    retVal = LogFile._logObj.LogDebug(function, entry);
                }
                else
                {
                    retVal = (int)ErrorCodes.HS_RET_SVC_NOT_INITIALIZED;
                }
            }

            return retVal;
        }

        public int LogDebug(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((this._logOptions & LogOptions.DEBUG) == LogOptions.DEBUG)
                {
                    FileTarget changeTarget = null;

                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutSkip2;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    _logger.Debug(entry);

                    changeTarget = (FileTarget)LogManager.Configuration.LoggingRules[0].Targets[0];
                    changeTarget.Layout = layoutDefault;
                    LogManager.ReconfigExistingLoggers();
                    LogManager.Configuration.Reload();

                    if ((this._logOptions & LogOptions.CONSOLE) == LogOptions.CONSOLE)
                    {
                        string consoleString = DateTime.Now.ToString(@"dd\/MM\/yyyy h\:mm\:ss tt");

                        consoleString += " : [DEBUG] : " + function + " : " + entry;

                        Utilities.DebugConsoleEntry(consoleString, false);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Routes through LogConsole, so the entry reaches the console whatever the flags.
        /// </summary>
        public static int LogConsoleEntry(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((LogFile._logObj != null) && (LogFile._isInitd == true))
                {
                    retVal = LogFile._logObj.LogConsole(function, entry);
                }
                else
                {
                    retVal = (int)ErrorCodes.HS_RET_SVC_NOT_INITIALIZED;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes straight to the console through Utilities and ignores the stored options.
        /// </summary>
        public int LogConsole(string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                retVal = Utilities.DebugConsoleEntry(function, entry, true);
            }

            return retVal;
        }
        
        public static int LogForceEntry(LogOptions options, string function, string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                if ((LogFile._logObj != null) && (LogFile._isInitd == true))
                {
                    retVal = LogFile._logObj.LogForce(options, function, entry);
                }
                else
                {
                    retVal = (int)ErrorCodes.HS_RET_SVC_NOT_INITIALIZED;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Ignores the stored level flags and writes one entry, at the first level set in options
        /// in the order INFO, WARN, ERROR, DEBUG. The layout is not switched, so the call site
        /// shows this method. It returns 1 if no level bit is set and 1000 on an exception.
        /// </summary>
        public int LogForce(LogOptions options, string function, string entry)
        {
            int retVal = 1;

            try
            {
                lock (LogFile._guard)
                {
                    string consoleString = null;

                    consoleString = DateTime.Now.ToString(@"dd\/MM\/yyyy h\:mm\:ss tt");

                    if ((options & LogOptions.INFO) == LogOptions.INFO)
                    {
                        consoleString += " : [INFO]  : " + function + " : " + entry;
                        retVal = (int)ErrorCodes.HS_RET_SUCCESS;

                        _logger.Info(entry);

                    }
                    else if ((options & LogOptions.WARN) == LogOptions.WARN)
                    {
                        consoleString += " : [WARN]  : " + function + " : " + entry;
                        retVal = (int)ErrorCodes.HS_RET_SUCCESS;

                        _logger.Warn(entry);
                    }
                    else if ((options & LogOptions.ERROR) == LogOptions.ERROR)
                    {
                        consoleString += " : [ERROR] : " + function + " : " + entry;
                        retVal = (int)ErrorCodes.HS_RET_SUCCESS;
                        
                        _logger.Error(entry);
                    }
                    else if ((options & LogOptions.DEBUG) == LogOptions.DEBUG)
                    {
                        consoleString += " : [DEBUG] : " + function + " : " + entry;
                        retVal = (int)ErrorCodes.HS_RET_SUCCESS;

                        _logger.Debug(entry);
                    }

                    // The console echo still depends on the CONSOLE flag given at initialization,
                    // not on options.
                    if ((retVal == (int)ErrorCodes.HS_RET_SUCCESS)
                            && ((this._logOptions & LogOptions.CONSOLE) == LogOptions.CONSOLE))
                    {
                        Utilities.DebugConsoleEntry(consoleString, false);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(Utilities.__FUNCTION__ + " : Exception occurred - " + e.Message);
                retVal = 1000; // Exception
            }

            return retVal;
        }

        /// Obsolete method for writing a log entry; logging is done through NLog.
        /// @param string - entry to be written.
        /// @return int - always zero.
        private int WriteLogEntry(string entry)
        {
            int retVal = 0;

            lock (LogFile._guard)
            {
                try
                {
                    // THIS METHOD IS DEPRICATED ON ITS USE! SHOULD USE NLOG. FOR NOW LETS NOT USE THIS.
                    throw (new Exception("METHOD NO LONGER SUPPORTED. Use NLog alternative."));
                }
                catch (Exception e)
                {
                    Console.WriteLine(Utilities.__FUNCTION__ + " : Exception occurred - " + e.Message);
                }
            }

            return retVal;
        }
        
    }
}
