/*
 * Detects two smart card middlewares, one through a LocalMachine registry value and one through a
 * JSON report from a DLL interface, and caches the results for callers. DetectMiddleware runs each
 * check only while its cached flag is below 1 and packs failures into a bit mask. The two int
 * flags use -1 for never checked, 0 for cleared, 1 for installed or supported and 2 for
 * unsupported, and the Detected/Supported properties read them. A successful detection raises its
 * status event and then queries the ATR mode, plus the enrollment mode for the DLL-reported
 * middleware, raising those events too. All state and handler lists share the Guard lock, which
 * nested calls on the same thread re-enter because Monitor locks are reentrant.
 */
using System;
using System.Linq;
using BravaRaAPI;
using Microsoft.Win32;
using TaltaRen;
using NLog;
using System.Web.Script.Serialization;

namespace SelleMex
{
    /// <summary>
    /// Class to detect and manage the supported middlewares.
    /// </summary>
    public class MiddlewareMngr
    {
        /// <summary>
        /// Single lock for the flags, version fields and event backing delegates; every public
        /// member and detection step takes it.
        /// </summary>
        protected object Guard = new object();
        private readonly bool _infoLogging;
        /// <summary>
        /// Holds -1 before any check, 0 after ClearInstalledFlags and 1 once the registry value is
        /// found; failed checks leave it unchanged.
        /// </summary>
        private int _gemaltoMiddlewareInstalled;
        /// <summary>
        /// Holds -1 or 0 when not detected, 1 for a supported version and 2 for an installed but
        /// unsupported version; failed or errored checks leave it unchanged.
        /// </summary>
        private int _oberthurMiddlewareInstalled;
        private readonly OberthurSCardDll _OTDLLInterface;
        private readonly SCardDllContainer _SCardDLLCont;

        //Oberthur Middleware Version Info.
        private int _OTMWBuildNo;
        private int _OTMWVersionMajor;
        private int _OTMWVersionMinor;

        /// <summary>
        /// The container must yield the DLL object for the "OBERTHUR" key; a null result is
        /// rejected below, while an object of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public MiddlewareMngr(SCardDllContainer DLLContainer, bool infoLogging = false)
        {
            if(DLLContainer == null)
            {
                throw new Exception("DLL Container is NULL.");
            }

            _SCardDLLCont = DLLContainer;


            //Get the Oberthur DLL interface.
            _OTDLLInterface = (OberthurSCardDll)_SCardDLLCont.GetSmartCardDll("OBERTHUR");
            if (_OTDLLInterface == null)
            {
                throw new Exception("OT DLL interface is unavailable!");
            }

            // -1 marks "never checked"; it differs from the 0 written by ClearInstalledFlags, but
            // the properties and DetectMiddleware treat both as not detected.
            _gemaltoMiddlewareInstalled = -1;
            _oberthurMiddlewareInstalled = -1;

            //Oberthur Initial Values
            _OTMWBuildNo = -1;
            _OTMWVersionMajor = -1;
            _OTMWVersionMinor = -1;

            _infoLogging = infoLogging;
        }

        public bool GemaltoMiddlewareDetected
        {
            get
            {
                lock (Guard)
                {
                    // Only 1 is ever stored above 0 for this flag, so true means the registry
                    // value was found.
                    if (_gemaltoMiddlewareInstalled > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        public bool OberthurMiddlewareDetected
        {
            get
            {
                lock (Guard)
                {
                    if(_oberthurMiddlewareInstalled > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        public OTInstalledMiddleware OberthurMiddlewareSupported
        {
            get
            {
                lock (Guard)
                {
                    // Maps the flag as 1 to SUPPORTED and 2 to UNSUPPORTED; for -1 or 0 control
                    // leaves the lock and reaches the NOT_INSTALLED return.
                    if (_oberthurMiddlewareInstalled > 0)
                    {
                        if(_oberthurMiddlewareInstalled == 1)
                        {
                            return OTInstalledMiddleware.SUPPORTED;
                        }
                       
                        return OTInstalledMiddleware.UNSUPPORTED;
                    }
                }

                return OTInstalledMiddleware.NOT_INSTALLED;
            }
        }

        /// <summary>
        /// Backing delegates for the public events; the custom add and remove accessors change them
        /// under Guard, the same lock held while detection raises them.
        /// </summary>
        private event OnMiddlewareStatusDelegate _onGemaltoStatus;
        private event OnMiddlewareStatusDelegate _onOberthurStatus;
        private event OnAtrStatusDelegate _onATRStatus;
        private event OnEnrollmentModeStatusDelegate _onEnrollmentModeStatus;

        public event OnAtrStatusDelegate OnATRStatus
        {
            add
            {
                lock (Guard)
                {
                    _onATRStatus = _onATRStatus + value;
                }
            }
            remove
            {
                lock (Guard)
                {
                    _onATRStatus = _onATRStatus - value;
                }
            }
        }

        /// <summary>
        /// Event that is invoked to indicate status of the Gemalto Middleware.
        /// </summary>
        public event OnMiddlewareStatusDelegate OnGemaltoMiddlewareStatus
        {
            add
            {
                lock (Guard)
                {
                    _onGemaltoStatus = _onGemaltoStatus + value;
                }
            }
            remove
            {
                lock (Guard)
                {
                    _onGemaltoStatus = _onGemaltoStatus - value;
                }
            }
        }

        /// <summary>
        /// Event that is invoked to indicate status of the OberThur Middleware.
        /// </summary>
        public event OnMiddlewareStatusDelegate OnOberthurMiddlewareStatus
        {
            add
            {
                lock (Guard)
                {
                    _onOberthurStatus = _onOberthurStatus + value;
                }
            }
            remove
            {
                lock (Guard)
                {
                    _onOberthurStatus = _onOberthurStatus - value;
                }
            }
        }

        /// <summary>
        /// Event that is invoked to indicate the OberThur enrollment mode.
        /// </summary>
        public event OnEnrollmentModeStatusDelegate OnEnrollmentModeStatus
        {
            add
            {
                lock (Guard)
                {
                    _onEnrollmentModeStatus = _onEnrollmentModeStatus + value;
                }
            }
            remove
            {
                lock (Guard)
                {
                    _onEnrollmentModeStatus = _onEnrollmentModeStatus - value;
                }
            }
        }

        /// <summary>
        /// Get the build number of the detected Oberthur Middleware.
        /// </summary>
        public int OTMiddlewareBuildNo
        {
            get
            {
                lock (Guard)
                {
                    // Guard is re-entered through OberthurMiddlewareSupported; an unsupported
                    // install still reports its number, so 5.2.200 gives 200 here rather than -1.
                    if(OberthurMiddlewareSupported != OTInstalledMiddleware.NOT_INSTALLED)
                    {
                        return _OTMWBuildNo;
                    }

                    return -1;
                }
            }
        }

        /// <summary>
        /// Get the major version of the detected Oberthur Middleware.
        /// </summary>
        public int OTMiddlewareVersionMajor
        {
            get
            {
                lock (Guard)
                {
                    if(OberthurMiddlewareSupported != OTInstalledMiddleware.NOT_INSTALLED)
                    {
                        return _OTMWVersionMajor;
                    }

                    return -1;
                }
            }
        }

        /// <summary>
        /// Get the minor build version of the detected Oberthur Middleware.
        /// </summary>
        public int OTMiddlewareVersionMinor
        {
            get
            {
                lock (Guard)
                {
                    if(OberthurMiddlewareSupported != OTInstalledMiddleware.NOT_INSTALLED)
                    {
                        return _OTMWVersionMinor;
                    }

                    return -1;
                }
            }
        }


        /// <summary>
        /// Check if Gemalto and Oberthur Middlewares are installed on this
        /// machine.
        /// </summary>
        /// <returns>0 = Success.
        /// Bit 1 set, Gemalto middleware not detected.
        /// Bit 2 set, Oberthur middleware not detected or detection failed.
        /// </returns>
        public int DetectMiddleware()
        {
            lock (Guard)
            {
                // Bit 1 means the registry middleware was not found and bit 2 that the DLL
                // middleware was not found or errored; for example, a missing registry value plus
                // a failed DLL report gives 3.
                int rv = 0;
                MiddlewareStatus res;

                // A flag of 1 skips the check, so a found middleware is not re-queried and raises
                // no events until ClearInstalledFlags.
                if(_gemaltoMiddlewareInstalled < 1)
                {
                    res = DetectGemaltoMiddleware();
                    if(res != MiddlewareStatus.INSTALLED)
                    {
                        rv |= 1;
                    }
                    else
                    {
                        _gemaltoMiddlewareInstalled = 1;
                    }
                }

                if(_oberthurMiddlewareInstalled < 1)
                {
                    res = DetectOberthurMiddleware();
                    // UNSUPPORTED counts as detected, so it sets no bit; because it stores 2,
                    // which is not below 1, later calls also skip this check until the flags are
                    // cleared.
                    if(res != MiddlewareStatus.INSTALLED && res != MiddlewareStatus.UNSUPPORTED)
                    {
                        rv |= 2;
                    }
                    else if(res == MiddlewareStatus.UNSUPPORTED)
                    {
                        _oberthurMiddlewareInstalled = 2;
                    }
                    else
                    {
                        _oberthurMiddlewareInstalled = 1;
                    }
                }

                return rv;
            }
        }

        /// <summary>
        /// Clear installed flags.
        /// </summary>
        public void ClearInstalledFlags()
        {
            lock (Guard)
            {
                // Writing 0 makes the next DetectMiddleware re-run both checks; the stored version
                // numbers remain but the getters return -1 until a new detection sets the flag.
                _gemaltoMiddlewareInstalled = 0;
                _oberthurMiddlewareInstalled = 0;
            }
        }

        /// <summary>
        /// Detect Oberthur middleware registry settings.
        /// </summary>
        public void DetectOTRegistrySettings()
        {
            // Runs only when the flag is 1 and re-queries the DLL for ATR and enrollment modes
            // without repeating detection, raising both events again; the lock is taken inside the
            // called methods.
            if(OberthurMiddlewareSupported != OTInstalledMiddleware.SUPPORTED)
            {
                return;
            }

            DetectATRMode();
            DetectEnrollmentMode();
        }

        /// <summary>
        /// Check if Gemalto middleware is installed on this machine.
        /// </summary>
        /// <returns>MiddlewareStatus enum.</returns>
        public MiddlewareStatus DetectGemaltoMiddleware()
        {
            // Starts as UNKNOWN, but every path that does not throw overwrites it with INSTALLED
            // or NOT_INSTALLED, and the catch sets ERROR.
            MiddlewareStatus status = MiddlewareStatus.UNKNOWN;
            RegistryKey rk = null;

            lock (Guard)
            {
                string logStr;
                string regKey = "SOFTWARE\\Gemplus\\Cryptography\\Pkcs11";
                string regVal = "BinPath";

                try
                {
                    string ret = null;
                    // Opens the key read-only; only the presence of the string value matters and
                    // its content is not checked, while a value of another registry type makes the
                    // cast throw and the result becomes ERROR.
                    rk = Registry.LocalMachine.OpenSubKey(regKey, false);
                    if (rk != null)
                    {
                        ret = (string)rk.GetValue(regVal);
                        if (ret != null)
                        {
                            if (_infoLogging)
                            {
                                logStr = "Successfully detected Gemalto Middleware.";
                                LogManager.GetCurrentClassLogger()?.Info(logStr);
                            }

                            status = MiddlewareStatus.INSTALLED;
                        }
                    }

                    // Covers both a missing key and a missing value; this warning is logged
                    // whether or not info logging is on.
                    if (rk == null || ret == null)
                    {
                        int lastError = Utilities.GetLastError();
                        logStr = "Failed to detect Gemalto Middleware." +
                                      string.Format("Could not access registry entry '{0}' ", regKey + regVal) +
                                      string.Format("Error Code({0}) - '{1}", lastError, Utilities.GetLastErrorMessage(lastError));
                        LogManager.GetCurrentClassLogger()?.Warn(logStr);
                        status = MiddlewareStatus.NOT_INSTALLED;
                    }

                    // Handlers run synchronously while Guard is held and before the ATR query; an
                    // exception before this point skips the event.
                    if (_onGemaltoStatus != null)
                    {
                        _onGemaltoStatus(status);
                    }

                    if (status == MiddlewareStatus.INSTALLED)
                    {
                        // The ATR mode is read through the DLL interface even for this
                        // registry-detected middleware, raising the ATR event.
                        DetectATRMode();
                    }

                }
                catch (Exception e)
                {
                    logStr = string.Format("Exception Occurred whilst attempting to detect the Gemalto Middleware - {0}", e.Message);
                    LogManager.GetCurrentClassLogger()?.Error(logStr);
                    status = MiddlewareStatus.ERROR;
                }
                finally
                {
                    // Closes the key on every path, including the exception path, when it was
                    // opened.
                    rk?.Close();
                }
            }

            return status;
        }

        /// <summary>
        /// Check if Oberthur middleware is installed on this machine.
        /// </summary>
        /// <returns>MiddlewareStatus enum.</returns>
        public MiddlewareStatus DetectOberthurMiddleware()
        {
            lock (Guard)
            {
                // err encodes the parsed outcome as -1 for a reported error, 0 for not detected
                // and 1 for detected; status is derived from it below.
                MiddlewareStatus status = MiddlewareStatus.NOT_INSTALLED;
                int err = 0;

                try
                {
                    // The call receives a null argument; a null result is turned into an exception
                    // so the catch reports ERROR.
                    string middlewareJSONInfo = _OTDLLInterface.OTJSONMiddlewareDetection(null);
                    if(middlewareJSONInfo == null)
                    {
                        throw new Exception("OTJSONMiddlewareDetection Returned null string!");
                    }

                    //Extract the Detected/Error information from the JSON string.

                    //Parse the JSON.
                    JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                    // For a JSON object Deserialize<object> returns a string-keyed dictionary that
                    // the dynamic calls below index; other JSON shapes make those member calls
                    // throw, ending in ERROR.
                    dynamic mwInfo = jsonParser.Deserialize<object>(middlewareJSONInfo);
                    if (mwInfo.Count <= 0 || !mwInfo.ContainsKey("OTMiddleware"))
                    {
                        throw new Exception("Returned JSON String is invalid.");
                    }

                    // Detected must be the string "true" or "false"; any other string leaves err
                    // at 0, so the result is NOT_INSTALLED.
                    if(mwInfo["OTMiddleware"]["Detected"] == "true")
                    {
                        // Convert.ToInt32 accepts numbers or numeric strings; a missing key throws
                        // and ends in ERROR, and any fields already assigned keep their new
                        // values.
                        _OTMWVersionMajor = Convert.ToInt32(mwInfo["OTMiddleware"]["VersionMajor"]);
                        _OTMWVersionMinor = Convert.ToInt32(mwInfo["OTMiddleware"]["VersionMinor"]);
                        _OTMWBuildNo = Convert.ToInt32(mwInfo["OTMiddleware"]["BuildNo"]);
                        err = 1;
                    }
                    else
                    {
                        if(mwInfo["OTMiddleware"]["Detected"] == "false")
                        {
                            //Check if its an error.
                            if(mwInfo["OTMiddleware"].ContainsKey("Exception"))
                            {
                                err = -1;
                            }
                            else
                            {
                                err = 0;
                            }
                        }
                    }

                    if (err < 0)
                    {
                        if(_infoLogging)
                        {
                            String logStr = "Failed to detect Oberthur Middleware. " +
                                                 string.Format("Error Code({0}).", err);
                            LogManager.GetCurrentClassLogger()?.Warn(logStr);
                        }

                        status = MiddlewareStatus.ERROR;
                    }
                    else if(err == 0)
                    {
                        if(_infoLogging)
                        {
                            LogManager.GetCurrentClassLogger()?.Warn("No Oberthur Middleware detected.");
                        }
                        status = MiddlewareStatus.NOT_INSTALLED;
                    }
                    else
                    {
                        //Check for a supported version.
                        if(_OTMWVersionMajor == 5 && _OTMWVersionMinor == 2 && _OTMWBuildNo > 237)
                        {
                            if(_infoLogging)
                            {
                                LogManager.GetCurrentClassLogger()?.Info("Successfully detected Oberthur Middleware" +
                                                                         _OTMWVersionMajor + "." +
                                                                         _OTMWVersionMinor + "." +
                                                                         _OTMWBuildNo + ".");
                            }
                            
                            status = MiddlewareStatus.INSTALLED;
                        }
                        else
                        {
                            if(_infoLogging)
                            {
                                string logStr = "Unsupported Oberthur Middleware Detected " +
                                                _OTMWVersionMajor + "." +
                                                _OTMWVersionMinor + "." +
                                                _OTMWBuildNo + ".";

                                LogManager.GetCurrentClassLogger()?.Info(logStr);
                            }

                            status = MiddlewareStatus.UNSUPPORTED;
                        }
                    }

                    // Raised under Guard for the ERROR, NOT_INSTALLED, UNSUPPORTED and INSTALLED
                    // outcomes; an exception thrown earlier skips it.
                    if(_onOberthurStatus != null)
                    {
                        _onOberthurStatus(status);
                    }

                    //Detect the ATR Mode
                    if (status == MiddlewareStatus.INSTALLED)
                    {
                        DetectATRMode();
                        DetectEnrollmentMode();
                    }

                }
                catch (Exception e)
                {
                    string logStr = string.Format("Exception Occurred whilst attempting to detect the Oberthur Middleware - {0}", e.Message);
                    LogManager.GetCurrentClassLogger()?.Error(logStr);
                    status = MiddlewareStatus.ERROR;
                }

                return status;
            }
        }

        /// <summary>
        /// Detect smartcard ATR regsitry settings.
        /// </summary>
        /// <returns>AtrMode enum</returns>
        protected AtrMode DetectATRMode()
        {
            // Passed by reference to the DLL call; if the call fails the event still fires with
            // whatever value atrMode then holds, UNKNOWN unless the call changed it.
            AtrMode atrMode = AtrMode.UNKNOWN;

            lock (Guard)
            {
                if (_OTDLLInterface != null)
                {
                    if (!_OTDLLInterface.GetSeries8ATRMiddlewareDetection(ref atrMode, null))
                    {
                        LogManager.GetCurrentClassLogger()?.Error("Failed to determine Series 8 Smartcard ATR detection mode.");
                    }
                }

                // Handlers run while Guard is held, inside whichever detection method called this.
                if (_onATRStatus != null)
                {
                    _onATRStatus(atrMode);
                }
                return atrMode;
            }
        }


        /// <summary>
        /// Detect Oberthur enrollment mode.
        /// </summary>
        /// <returns>OTEnrollmentMode</returns>
        protected OTEnrollmentMode DetectEnrollmentMode()
        {
            // Same pattern as the ATR query: the value starts UNKNOWN, is filled through the
            // reference argument, and the event fires even when the call reports failure.
            OTEnrollmentMode enrollmentMode = OTEnrollmentMode.UNKNOWN;

            lock (Guard)
            {
                if (_OTDLLInterface != null)
                {
                    if (!_OTDLLInterface.GetEnrollmentMode(ref enrollmentMode, null))
                    {
                        LogManager.GetCurrentClassLogger()?.Error("Failed to determine Series 8 Smartcard Enrollment mode.");
                    }
                }

                if (_onEnrollmentModeStatus != null)
                {
                    _onEnrollmentModeStatus(enrollmentMode);
                }

                // The returned value is the same one passed to the event handlers.
                return enrollmentMode;
            }
        }
    }
}
