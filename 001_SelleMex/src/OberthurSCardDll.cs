using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using NLog;

using TaltaRen;
using BravaRaAPI;

namespace SelleMex
{
    /// <seealso cref="BravaRaAPI.SCardCppDll" />
    public abstract class OberthurSCardDll : SCardCppDll
    {
        #region Private Constant/Read-only variables

        private readonly bool _infoLogging;

        #endregion

        /// <summary>
        /// Mutes xecute Option access for Enrollment Mode and ATR Mode.
        /// </summary>
        protected readonly object cardOptsGuard = new object();

        #region Protected native extern abstract methods declarations

        // New version specific to OT Middleware handling
        // Although performs just ATR Middleware detection for now...
        // Expandable trhough OTMiddlewareDetection enumeration set.
        // MW_OPTION_ATR_MODE
        protected abstract int onOTMiddlewareDetection(OTMiddlewareDetection MWOption, string logFilePath);

        // Returns JSON struct with following:
        //  -   ATR Mode    (Gemalto or Oberthur)
        //  -   Serial#     (System or Internal Card)
        //  -   IAS Mode Supported
        protected abstract string onJSONOTMiddlewareDetection(string logFilePath);

        // Enrollment mode specific to Oberthur Cards
        protected abstract bool onGetEnrollmentMode(ref byte[] response, ref uint respSz, string logFilePath);

        // Get the middleware handling of Series 8 Cards default detection
        protected abstract bool onGetSeries8ATRMiddlewareDetection(ref byte[] response, ref uint respSz, string logFilePath);

        // Switches the enrollment mode of Series 8 OT Cards to operate as Gemalto Cards
        protected abstract bool onSwitchEnrollmentMode(string enrollmentMode, string logFilePath);

        // Sets the middleware handling detection of Series 8 Cards - OBERTHUR or GEMALTO
        // Will normally set  default ATR mode to being Oberthur based and not Gemalto based
        protected abstract bool onSetATRMiddlewareDetection(string ATRMode, string logFilePath);

        // Should be called once token is inserted. Should be performed before calling any other PIV Card Functions.
        protected abstract int onOTCheckCardContentValidity(string readerName, string logFilePath);

        // Should be called when token is removed. Should be performed as last call to PIV Card Functions.
        // Also clears any card/session cached data.
        protected abstract int onOTCheckCardContentAndCacheClear(string readerName, string pin, string logFilePath);

        #endregion

        #region Construcotrs

        /// <param name="logFilePathLocal">The log file path local.</param>
        /// <param name="infoLogging">if set to <c>true</c> [information logging].</param>
        protected OberthurSCardDll(string logFilePathLocal, bool infoLogging = false)
            : base(logFilePathLocal)
        {
            // Make sure that the file log path is saved
            LogFilePathLocal = logFilePathLocal;
            _infoLogging = infoLogging;

            // Add Known Applets
            AddApplet(new HSCompatibilityAppletDetails());
            AddApplet(new HSOberthurAgileAppletDetails());
        }

        #endregion

        /// <summary>
        /// Determines what middleware is supported and currently handling Series 8 Cards.
        /// </summary>
        /// <param name="currATRMode">Current ATR Mode</param>
        /// <param name="logFilePath">The log file path.</param>
        /// <returns></returns>
        public bool GetSeries8ATRMiddlewareDetection(ref AtrMode currATRMode, string logFilePath = null)
        {
            // This stays true only when the native call succeeds and the response is one of the
            // two known names. Any other text gives UNKNOWN and false.
            bool retVal;
            // Expecting either 'PIVMINIDRIVER' or 'GEMSAFE'
            byte[] expectedResponse = new byte[256];
            uint respLen = 256;

            lock (cardOptsGuard)
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                retVal = onGetSeries8ATRMiddlewareDetection(ref expectedResponse, ref respLen, logFilePath);
                if (retVal)
                {
                    string strInfo = null;
                    // Convert from bytes array (with expected size) to string
                    string odmStr = System.Text.Encoding.ASCII.GetString(expectedResponse, 0, (int)respLen);
                    if (_infoLogging)
                    {
                        strInfo = "Series 8 Cards will be detected by ";
                    }
                    switch (odmStr)
                    {
                        // A PIVMINIDRIVER response means the Oberthur middleware handles the card,
                        // and GEMSAFE means the Gemalto middleware does.
                        // SetSeries8MiddlewareDetection writes the same two strings.
                        case "PIVMINIDRIVER":
                            currATRMode = AtrMode.OBERTHUR;
                            if (_infoLogging)
                            {
                                strInfo += "Oberthur Middleware.";
                                LogManager.GetCurrentClassLogger()?.Info(strInfo);
                            }
                            break;
                        case "GEMSAFE":
                            currATRMode = AtrMode.GEMALTO;
                            if (_infoLogging)
                            {
                                strInfo += "Gemalto middleware.";
                                LogManager.GetCurrentClassLogger()?.Info(strInfo);
                            }
                            break;
                        default:
                            currATRMode = AtrMode.UNKNOWN;
                            LogManager.GetCurrentClassLogger()?.Error(
                                "Unknown Middleware response for handling Series 8 Smart Cards. The DLL Log file may contain more information.");
                            retVal = false;
                            break;
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error(
                        "Failed to determine what Middleware handles Series 8 Smart Cards. The DLL Log file may contain more information.");

                    // A failed native call reports UNKNOWN here. GetEnrollmentMode reports
                    // UNAVAILABLE in the equivalent case.
                    currATRMode = AtrMode.UNKNOWN;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sets the Series 8 middleware detection (eGEMALTO or eOBERTHUR)
        /// </summary>
        /// <param name="eATRMode">The new series 8 middleware mode (eGEMALTO or eOBERTHUR)</param>
        /// <param name="logFilePath">The log file path.</param>
        /// <returns>
        ///   <c>true</c> if the series 8 middleware was set, <c>false</c> otherwise.
        /// </returns>
        public bool SetSeries8MiddlewareDetection(AtrMode eATRMode, string logFilePath = null)
        {
            // UNKNOWN cannot be written back to the card. Rejecting it up front keeps the native
            // call from receiving a null mode string.
            if (eATRMode == AtrMode.UNKNOWN)
            {
                return false;
            }
            lock (cardOptsGuard)
            {
                string atrModeStr = null;
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                switch (eATRMode)
                {
                    case AtrMode.GEMALTO:
                        atrModeStr = "GEMSAFE";
                        break;
                    case AtrMode.OBERTHUR:
                        atrModeStr = "PIVMINIDRIVER";
                        break;
                    default:
                        break;
                }
                // atrModeStr is null only for enum values other than GEMALTO, OBERTHUR and
                // UNKNOWN.
                bool retVal = onSetATRMiddlewareDetection(atrModeStr, logFilePath);
                if (retVal == false)
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to set the ATR Middleware detection.");
                }
                return retVal;
            }
        }

        /// <summary>
        /// Determines what enrollment mode is compatible with the Series8 Card.
        /// </summary>
        /// <param name="currEnrollment">Current enrollment mode for series 8 Card.</param>
        /// <param name="logFilePath">The log file path.</param>
        /// <returns></returns>
        public bool GetEnrollmentMode(ref OTEnrollmentMode currEnrollment, string logFilePath = null)
        {
            bool retVal;
            // Expecting either 'AGILE' or 'COMPATIBILITY'
            byte[] expectedResponse = new byte[256];
            uint respLen = 256;

            lock (cardOptsGuard)
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                retVal = onGetEnrollmentMode(ref expectedResponse, ref respLen, logFilePath);
                if (retVal)
                {
                    string strInfo = null;
                    // Convert from bytes array (with expected size) to string
                    string odmStr = System.Text.Encoding.ASCII.GetString(expectedResponse, 0, (int)respLen);
                    if (_infoLogging)
                    {
                        strInfo = "Series 8 Card enrollment mode ";
                    }
                    switch (odmStr)
                    {
                        case "AGILE":
                            currEnrollment = OTEnrollmentMode.AGILE;
                            if (_infoLogging)
                            {
                                strInfo += "'AGILE' applet (Oberthur applet).";
                                LogManager.GetCurrentClassLogger()?.Info(strInfo);
                            }
                            break;
                        case "COMPATIBILITY":
                            currEnrollment = OTEnrollmentMode.COMPATIBILITY;
                            if (_infoLogging)
                            {
                                strInfo += "'COMPATIBILIITY' (Gemalto compatible applet).";
                                LogManager.GetCurrentClassLogger()?.Info(strInfo);
                            }
                            break;
                        default:
                            currEnrollment = OTEnrollmentMode.UNKNOWN;
                            LogManager.GetCurrentClassLogger()?.Error("Unknown Enrollment mode response for handling Series 8 Smart Cards. The DLL Log file may contain more information.");
                            // An unrecognised response counts as failure, so callers that need a
                            // mode to restore abort instead of switching.
                            retVal = false;
                            break;
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to determine what Enrollment mode handles Series 8 Smart Cards. The DLL Log file may contain more information.");
                    // UNAVAILABLE is used when the native call itself failed, and UNKNOWN when it
                    // returned unrecognised text. Both are rejected by SwitchEnrollmentMode.
                    currEnrollment = OTEnrollmentMode.UNAVAILABLE;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Sets the Series 8 Enrollment Mode (agile or compatibility)
        /// </summary>
        /// <param name="eEnrollment">The new series 8 enrollment mode</param>
        /// <param name="logFilePath">The log file path.</param>
        /// <returns>
        ///   <c>true</c> if the series 8 enrollment mode was set accordingly, <c>false</c> otherwise.
        /// </returns>
        public bool SwitchEnrollmentMode(OTEnrollmentMode eEnrollment, string logFilePath = null)
        {
            // Only AGILE and COMPATIBILITY can be written. This check also covers the restore
            // paths, which pass back whatever mode was read earlier.
            if (eEnrollment == OTEnrollmentMode.UNKNOWN || eEnrollment == OTEnrollmentMode.UNAVAILABLE)
            {
                return false;
            }
            lock (cardOptsGuard)
            {
                string enrollmentModeStr = null;
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                switch (eEnrollment)
                {
                    case OTEnrollmentMode.COMPATIBILITY:
                        enrollmentModeStr = "COMPATIBILITY";
                        break;
                    case OTEnrollmentMode.AGILE:
                        enrollmentModeStr = "AGILE";
                        break;
                    default:
                        break;
                }
                bool retVal = onSwitchEnrollmentMode(enrollmentModeStr, logFilePath);
                if (retVal == false)
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to set the ATR Middleware detection.");
                }
                return retVal;
            }
        }

        /// <summary>
        /// Interfaces with the Manage Middleware option for Series 8 Cards (MW_OPTION_ATR_MODE).
        /// </summary>
        /// <param name="MWOption">The operation to perform.</param>
        /// <param name="logFilePath">The log file path.</param>
        /// <returns>
        /// An <see cref="int" /> error code stating the result of the operation.
        ///    MW_ERR_OK           = 0
        ///    MW_ERR_INVALID_ARG  = -1
        ///    INER_ERROR          = 1,
        /// </returns>
        public int OTMiddlewareDetection(OTMiddlewareDetection MWOption, string logFilePath = null)
        {
            // -99 lies outside the native result codes listed above, so it marks a request
            // rejected before the native call.
            if (MWOption == SelleMex.OTMiddlewareDetection.UNKNOWN)
            {
                return -99;
            }

            int retVal;
            lock (cardOptsGuard)
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                retVal = onOTMiddlewareDetection(MWOption, logFilePath);
                // Only negative native codes are logged as failures. Positive codes are returned
                // without a log entry.
                if (retVal < 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to set the ATR Middleware detection.");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns a response from the DLL with JSON format regarding: 
        ///  -   ATR Mode    (Gemalto or Oberthur)
        ///  -   Serial#     (System or Internal Card)
        ///  -   IAS Mode Supported
        /// </summary>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        public string OTJSONMiddlewareDetection(string logFilePath = null)
        {
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }
            return onJSONOTMiddlewareDetection(logFilePath);
        }

        /// <summary>
        /// Should be called once token is inserted. Should be performed before calling any other PIV Card Functions.
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        public int CheckCardContentValidity(string readerName, string logFilePath = null)
        {
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }
            return onOTCheckCardContentValidity(readerName, logFilePath);
        }

        /// <summary>
        /// Should be called when token is removed. Should be performed as last call to PIV Card Functions.
        /// Also clears any card/session cached data.
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="pin"></param>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        public int CheckCardContentAndCacheClear(string readerName, string pin, string logFilePath = null)
        {
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }

            return onOTCheckCardContentAndCacheClear(readerName, pin, logFilePath);
        }

        #region New SmartCard DLL Methods

        /// <summary>
        /// Gets the number of remaining retries to the current User PIN, if available.
        /// </summary>
        /// <param name="readerName">Supplied Reader Name to access the smart card.</param>
        /// <param name="retryCount">Returned number of remaining PIN retries, if successful or -1 of PIN is blocked.</param>
        /// <param name="logFilePath">Log file path for the DLL to log critical errors if any.</param>
        /// <returns></returns>
        public override int GetSCardRetryCount(string readerName, ref int retryCount, string logFilePath = null)
        {
            int retVal;
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                // On success, retryCount is set by the native call. The documentation above gives
                // -1 as meaning the PIN is blocked.
                retVal = onGetSCardRetryCount(readerName, ref retryCount, logFilePath);
                if (retVal == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info($"Successfully obtained the number of available PIN retries.");
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to obtain the number of available PIN retries.");
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exc.Message}");
                // 2 is reserved for exceptions here. Native error codes are otherwise returned
                // unchanged, so 2 may also be a native value.
                retVal = 2;
            }
            return retVal;
        }

        /// <summary>
        /// Validates the current Smart Card PIN and returns with the retry count.
        /// </summary>
        /// <param name="readerName">Specified Reader Name that is connected to the Smart Card.</param>
        /// <param name="pinNumber">PIN number to verify.</param>
        /// <param name="retryCount">Updated retry count value.</param>
        /// <param name="logFilePath">Log file path.</param>
        /// <returns>
        /// An <see cref="int" /> indicating the result of the function.
        ///    = 0 (OK) 
        ///    = 1 (INVALID ARG), 
        ///    = 2 (EXCEPTION)
        /// </returns>
        public override int ValidateSCardPIN(string readerName, string pinNumber, ref int retryCount, string logFilePath = null)
        {
            int retVal;
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                // retryCount is passed by reference, so it shows the card's remaining attempts
                // even when validation fails, and both log lines include it.
                retVal = onValidateSCardPIN(readerName, pinNumber, ref retryCount, logFilePath);
                if (retVal == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info($"Successfully validated Smart Card PIN. Retry Count = {retryCount}.");
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to validate Smart Card PIN. Retry Count = {retryCount}. DLL logs may contain more information.");
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exc.Message}");
                retVal = 2;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the Serial Number from the Card.
        /// </summary>
        /// <param name="readerName">Specified Reader Name to access the card.</param>
        /// <param name="serialNo">The return card serial number, if successful.</param>
        /// <param name="logFilePath">Log file path to cater for any logging by the DLL.</param>
        /// <returns>
        /// An <see cref="int" /> indicating the result of the function.
        ///    = 0 (OK), 
        ///    = 1 (INVALID ARG), 
        ///    = 2 (EXCEPTION)
        /// </returns>
        public override int GetSCardSerialNumber(string readerName, ref string serialNo, string logFilePath = null)
        {
            int retVal;
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                // The native side supplies a pointer to a NUL-terminated ANSI string. This method
                // only reads it and never frees it.
                IntPtr responseString = IntPtr.Zero;
                retVal = onGetSCardSerialNumber(readerName, ref responseString, logFilePath);
                if (retVal == 0)
                {
                    string respStr;
                    // Returned by native is a '0' EOL so Convert from ANSI String to C# string.
                    if (responseString == IntPtr.Zero || (respStr = Marshal.PtrToStringAnsi(responseString)).Length == 0)
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to obtain the Smart Card Serial Number. DLL logs may contain more information.");
                        serialNo = string.Empty;
                        retVal = 1;
                    }
                    else
                    {
                        serialNo = respStr;
                        retVal = 0;
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to obtain the Smart Card Serial Number error Code {retVal}. DLL logs may contain more information.");
                    serialNo = string.Empty;
                    // Every native error code is collapsed to 1. The specific code appears only in
                    // the log.
                    retVal = 1;
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exc.Message}");
                retVal = 2;
            }
            return retVal;
        }

        /// <summary>
        /// Enumerates the Key Containers stored on a specified Applet from the smart card connect to the supplied Reader Name.
        /// </summary>
        /// <param name="readerName">Card Reader Name.</param>
        /// <param name="appletDetails">Applet Details from IDD_OS9_AppletType_t.</param>
        /// <param name="containers">Key Container names.</param>
        /// <param name="logFilePath">Log File Path.</param>
        /// <returns>
        /// <para>0 : Success</para>
        /// <para>1 : Invalid Argument</para>
        /// <para>2 : Unsupported Applet</para>
        /// <para>3 : Applet not compatible with OT Series 8 Card</para>
        /// <para>4 : Failed to get current enrollment mode</para>
        /// <para>5 : Invalid current enrollment mode</para>
        /// <para>6 : Failed to set required enrollment mode</para>
        /// <para>7 : Failed to enumerate key containers</para>
        /// <para>8 : Failed to re-set enrollment mode to previous type</para>
        /// <para>9 : Exception Caught</para>
        /// </returns>
        public override int EnumerateKeyContainers(string readerName, AppletDetails appletDetails, ref List<KeyContainer> containers, string logFilePath = null)
        {
            int retVal;
            OTEnrollmentMode currEnrollMode = OTEnrollmentMode.UNKNOWN;
            // Null arguments are rejected before any enrollment query, so the card's mode is never
            // changed on this path.
            if (readerName == null || appletDetails == null)
            {
                return 1;
            }

            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }

            List<KeyContainer> retrievedContainers = null;

            // Applets are registered in the constructor. Anything not registered is rejected
            // before the card is touched.
            if (!ContainsApplet(appletDetails))
            {
                LogManager.GetCurrentClassLogger()?.Error($"Unsupported Applet selected.");
                return 2;
            }

            // The cast throws for any other AppletDetails type rather than yielding null; that
            // exception is raised before the try block, so it reaches the caller instead of being
            // turned into code 9.
            HSOTSeries8CardAppletDetails crdDetails = (HSOTSeries8CardAppletDetails)appletDetails;
            // Only applets carrying the OBERTHURSERIES8 bit can be handled. The mask test requires
            // that bit to be set and ignores any others.
            if (crdDetails == null || (appletDetails.AppletMask & SupportedAppletDetails.OBERTHURSERIES8) != SupportedAppletDetails.OBERTHURSERIES8)
            {
                LogManager.GetCurrentClassLogger()?.Error("Supplied Applet Details are not compatible with OT Series 8 Card Details.");
                return 3;
            }
            try
            {
                // Obtain the current enrollment mode to restore to later
                if (!GetEnrollmentMode(ref currEnrollMode, logFilePath))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the current Enrollment Mode.");
                    return 4;
                }
                // GetEnrollmentMode already returns false for UNKNOWN and UNAVAILABLE. This check
                // keeps the later restore from ever passing one of those values to
                // SwitchEnrollmentMode, which would reject it.
                if (currEnrollMode == OTEnrollmentMode.UNKNOWN || currEnrollMode == OTEnrollmentMode.UNAVAILABLE)
                {
                    LogManager.GetCurrentClassLogger()?.Error("The returned Enrollment Mode is invalid.");
                    return 5;
                }

                // Store Key Container data here
                byte[] keyContainerData = new byte[3842];
                uint keyContainerDataLen = (uint)keyContainerData.Length;
                // A freshly allocated array is already zeroed. The explicit clear keeps any
                // unfilled bytes as NUL separators, which the parser skips.
                Array.Clear(keyContainerData, 0, (int)keyContainerDataLen);

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (currEnrollMode != crdDetails.EnrollmentMode)
                {
                    if (!SwitchEnrollmentMode(crdDetails.EnrollmentMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{appletDetails.AppletName}'.");
                        return 6;
                    }
                }

                retVal = onEnumerateKeyContainers(readerName, ref keyContainerData, ref keyContainerDataLen, logFilePath);
                if (retVal == 0)
                {
                    // The list is created only on a successful enumeration. On error code 7 it
                    // stays null and the caller's list is never replaced.
                    if (retrievedContainers == null)
                    {
                        retrievedContainers = new List<KeyContainer>();
                    }
                    int i = 0;
                    // The native call rewrites keyContainerDataLen to the number of bytes it
                    // filled, so parsing stops at the returned data and never reaches the zeroed
                    // tail of the 3842-byte buffer.
                    while (i < keyContainerDataLen)
                    {
                        // Find EOL within the container name
                        int eolIdx = 0;
                        while (keyContainerData[i + eolIdx] != 0 && eolIdx < keyContainerDataLen)
                        {
                            eolIdx++;
                        }
                        // Convert to string and add to container list
                        string container = System.Text.Encoding.ASCII.GetString(keyContainerData, i, eolIdx);
                        // Two NULs in a row produce an empty name, which is skipped, so padding or
                        // a double terminator adds no blank containers.
                        if (!string.IsNullOrEmpty(container))
                        {
                            retrievedContainers.Add(new KeyContainer(container));
                        }
                        // This skips past the name and its NUL. With i = 0 and eolIdx = 2, the
                        // next name starts at 3.
                        i += (eolIdx + 1);
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed Enumerate Key Containers for the  '{appletDetails.AppletName}' applet. Error Code {retVal}.");
                    retVal = 7;
                }

                // Restore Enrollment Mode
                if (currEnrollMode != crdDetails.EnrollmentMode)
                {
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{appletDetails.AppletName}'.");
                        return 8;
                    }
                }

                // Update containers
                containers = retrievedContainers;
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred whilst enumerating key containers - {exc.Message}");
                // Restore the enrollment mode if it was obtained
                if (currEnrollMode != OTEnrollmentMode.UNKNOWN && currEnrollMode != OTEnrollmentMode.UNAVAILABLE && !SwitchEnrollmentMode(currEnrollMode, logFilePath))
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{HSOTSeries8CardAppletDetails.GetEnrollmentModeString(currEnrollMode)}'.");
                }
                retVal = 9;
            }
            return retVal;
        }

        /// <summary>
        /// Deletes all of the Key Containers on a specified applet from the smart card connect to the supplied Reader Name.
        /// </summary>
        /// <param name="readerName">Card Reader Name.</param>
        /// <param name="applet">Applet Details from SCardAccess.AppletDetails.</param>
        /// <param name="pinCode">User PIN Number.</param>
        /// <param name="logFilePath">Log File Path.</param>
        /// <returns>
        /// <para>0 : Success</para>
        /// <para>1 : Invalid Argument</para>
        /// <para>2 : Failed to get current enrollment mode</para>
        /// <para>3 : Failed to set required enrollment mode>/para>
        /// <para>4 : Failed to re-set enrollment mode to previous type>/para>
        /// <para>5 : Exception Caught</para>
        /// </returns>
        public override int DeleteAllContainersOnApplet(string readerName, AppletDetails applet, string pinCode, string logFilePath = null)
        {
            int retVal;
            OTEnrollmentMode currEnrollMode = OTEnrollmentMode.UNKNOWN;
            // The cast runs before the null check. A null applet gives null here and returns 1,
            // while a different AppletDetails type throws from this line.
            HSOTSeries8CardAppletDetails crdDetails = (HSOTSeries8CardAppletDetails)applet;

            if (crdDetails == null)
            {
                return 1;
            }
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }
            if (!ContainsApplet(applet))
            {
                LogManager.GetCurrentClassLogger()?.Error($"Unsupported Applet selected.");
                return 2;
            }
            try
            {
                // Obtain the current enrollment mode to restore to later
                if (!GetEnrollmentMode(ref currEnrollMode, logFilePath))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the current Enrollment Mode.");
                    // A failure to read the current mode shares code 2 with an unsupported applet.
                    return 2;
                }
                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(crdDetails.EnrollmentMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 3;

                    }
                }
                // A nonzero native result is logged but returned unchanged. It can therefore
                // overlap with the documented codes 1 through 5.
                retVal = onDeleteAllContainersOnApplet(readerName, pinCode, logFilePath);
                if (retVal != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to delete all Key Containers on Applet '{crdDetails.EnrollmentModeString}'.");
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    // The restore runs even when deletion failed, and a restore failure (4)
                    // replaces the native result.
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 4;

                    }
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred whilst attempting to delete all Key Containers on applet '{crdDetails.EnrollmentModeString}' - {exc.Message}");
                // currEnrollMode may still be UNKNOWN here if the exception came from
                // GetEnrollmentMode. In that case SwitchEnrollmentMode rejects it and returns
                // false, so only the log line results.
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                    }
                }
                retVal = 5;
            }
            return retVal;
        }

        /// <summary>
        /// Deletes the Key Container from the specified applet on the smart card connect to the supplied Reader Name.
        /// </summary>
        /// <param name="readerName">Card Reader Name.</param>
        /// <param name="applet">Applet Details from SCardAccess.AppletDetails.</param>
        /// <param name="keyContainer">Key Container Name.</param>
        /// <param name="pinCode">User PIN Number.</param>
        /// <param name="logFilePath">Log File Path.</param>
        /// <returns>
        /// <para>0 : Success</para>
        /// <para>1 : Invalid argument</para>
        /// <para>2 : Invalid selected Applet</para>
        /// <para>3 : Failed to set required enrollment mode>/para>
        /// <para>4 : Failed to re-set enrollment mode to previous type>/para>
        /// <para>5 : Exception Caught</para>
        /// </returns>
        public override int DeleteKeyContainer(string readerName, AppletDetails applet, string keyContainer, string pinCode, string logFilePath = null)
        {
            int retVal;
            OTEnrollmentMode currEnrollMode = OTEnrollmentMode.UNKNOWN;
            HSOTSeries8CardAppletDetails crdDetails = (HSOTSeries8CardAppletDetails)applet;

            if (crdDetails == null)
            {
                return 1;
            }
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }
            if (!ContainsApplet(applet))
            {
                LogManager.GetCurrentClassLogger()?.Error($"Unsupported Applet selected.");
                return 2;
            }
            try
            {
                // Obtain the current enrollment mode to restore to later
                if (!GetEnrollmentMode(ref currEnrollMode, logFilePath))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the current Enrollment Mode.");
                    // As in the other container methods, a failed mode query reuses code 2.
                    return 2;
                }
                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode !=OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(crdDetails.EnrollmentMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 3;
                    }
                }
                
                System.Console.WriteLine("PERFORM DELTION OF KEY CONTAINER!");
                // The native argument order is reader, PIN, then container, which differs from the
                // order of this method's parameters.
                retVal = onDeleteKeyContainer(readerName, pinCode, keyContainer, logFilePath);
                if (retVal != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to delete the key container '{keyContainer}' from applet '{crdDetails.EnrollmentModeString}' from the active Smart Card.");
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    // The mode is restored regardless of whether deletion succeeded.
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 4;
                    }
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred whilst deleting key container - {exc.Message}");
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                    }
                }
                retVal = 5;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the Certificate from a specified Key Container and Applet on the smart card connect to the supplied Reader Name.
        /// </summary>
        /// <param name="readerName">Card Reader Name.</param>
        /// <param name="applet">Applet Details from BravaRaAPI.AppletDetails.</param>
        /// <param name="keyContainer">Key Container Name.</param>
        /// <param name="pinCode">User PIN Number.</param>
        /// <param name="rawCertificate">Certificate raw data buffer.</param>
        /// <param name="rawCertificateSize">Certificate raw data size.</param>
        /// <param name="subject">Certificate Subject returned from Windows X509Certificate Methods.</param>
        /// <param name="logFilePath">Log File Path.</param>
        /// <returns></returns>
        public override int GetCertificateByContainer(string readerName, AppletDetails applet, string keyContainer, string pinCode, ref byte[] rawCertificate, ref uint rawCertificateSize, ref string subject, string logFilePath = null)
        {
            int retVal;
            OTEnrollmentMode currEnrollMode = OTEnrollmentMode.UNKNOWN;
            // The cast sits outside the try, so a wrong AppletDetails type throws to the caller.
            // The null check inside the try returns 1.
            HSOTSeries8CardAppletDetails crdDetails = (HSOTSeries8CardAppletDetails)applet;
            try
            {
                if (crdDetails == null)
                {
                    return 1;
                }
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                if (!ContainsApplet(applet))
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Unsupported Applet selected.");
                    return 2;
                }

                // Obtain the current enrollment mode to restore to later
                if (!GetEnrollmentMode(ref currEnrollMode, logFilePath))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the current Enrollment Mode.");
                    return 2;
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode !=OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(crdDetails.EnrollmentMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 3;
                    }
                }

                // Create maximum space for certificate
                rawCertificate = new byte[8192];
                // Cast from "int" to "uint"
                rawCertificateSize = 8192;
                Array.Clear(rawCertificate, 0, (int)rawCertificateSize);

                // The native side fills the subject as ASCII and rewrites certSubjectLen to the
                // number of bytes used, out of 1024.
                byte[] certSubject = new byte[1024];
                uint certSubjectLen = 1024;
                Array.Clear(certSubject, 0, (int)certSubjectLen);

                // Perform operation
                retVal = onGetCertificateByContainer(readerName, keyContainer, pinCode, ref rawCertificate, ref rawCertificateSize, ref certSubject, ref certSubjectLen, logFilePath);
                if (retVal != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to get certificate from Key Container '{keyContainer}' on Applet '{applet.AppletName}'.");
                    subject = null;
                }
                else
                {
                    // Convert subject from ASCII to string
                    subject = System.Text.Encoding.ASCII.GetString(certSubject, 0, (int)certSubjectLen);
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        // When restoring fails, the subject is discarded even though the
                        // certificate was read, and the method returns 4.
                        subject = null;
                        return 4;
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception path nulls subject. rawCertificate keeps whatever the native call
                // left in it.
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred whilst attempting to get the certificate data for container '{keyContainer}' on applet '{applet.AppletName}' - {exc.Message}");
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                    }
                }
                subject = null;
                retVal = 5;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the smart card ATR (Answer To Reset) response.
        /// </summary>
        /// <param name="readerName">Supplied Reader Name to access the smart card.</param>
        /// <param name="ATRValue">The returned ATR response, if appropriate.</param>
        /// <param name="logFilePath">Log file path for the DLL to log critical errors if any.</param>
        /// <returns></returns>
        public override int GetSCardATR(string readerName, ref string ATRValue, string logFilePath = null)
        {
            // LogFilePath is substituted for a null logFilePath before the try. The repeated check
            // inside the try then finds a non-null path.
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }
            int retVal;
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }
                // The ATR is returned through ATRValue as the native side formats it. A native
                // failure code is logged and returned unchanged.
                retVal = onGetSCardATR(readerName, ref ATRValue, logFilePath);
                if (retVal == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info($"Successfully obtained the Smart Card ATR '{ATRValue}'.");
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to obtain Smart Card ATR. Error Code {retVal}. The DLL logs may contain more information.");
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exc.Message}");
                retVal = 2;
            }
            return retVal;
        }

        /// <summary>
        /// Creates an asymmetric key pair within the specified key container.
        /// </summary>
        /// <param name="readerName">The card reader name.</param>
        /// <param name="keyContainer">Key container to generate the keys in asymmetrically.</param>
        /// <param name="pinCode">The end user code - if appropriate.</param>
        /// <param name="keySize">The key size.</param>
        /// <param name="CDN">The Common Name.</param>
        /// <param name="certType">the certificate type (CRYPT_XXXX).</param>
        /// <param name="certRequest">The request certificate, if successful generated or NULL otherwise.</param>
        /// <param name="certRequestSize">Size of the certificate request generated, or 0 otherwise.</param>
        /// <param name="logFilePath">The DLL log file path.</param>
        /// <returns>
        ///     0 = OK
        ///     1 = Invalid args
        ///     2 = Unsupported Applet or failed to get current enrollment mode
        ///     3 = Failed to set required enrollment mode
        ///     4 = Failed to re-set enrollment mode to previous type
        ///     5 = Exception
        /// </returns>
        public override int CreateKeyPair(string readerName, AppletDetails applet, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref byte[] certRequest, ref uint certRequestSize, string logFilePath = null)
        {
            int retVal;
            OTEnrollmentMode currEnrollMode = OTEnrollmentMode.UNKNOWN;
            // As in the other methods, the cast runs before any check. A null applet returns 1,
            // and any other type throws to the caller.
            HSOTSeries8CardAppletDetails crdDetails = (HSOTSeries8CardAppletDetails)applet;
            if (crdDetails == null)
            {
                return 1;
            }
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }
            if (!ContainsApplet(applet))
            {
                LogManager.GetCurrentClassLogger()?.Error($"Unsupported Applet selected.");
                return 2;
            }
            try
            {
                // Obtain the current enrollment mode to restore to later
                if (!GetEnrollmentMode(ref currEnrollMode, logFilePath))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the current Enrollment Mode.");
                    return 2;
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(crdDetails.EnrollmentMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 3;
                    }
                }

                // certRequest and certRequestSize are passed through unchanged. Their capacity and
                // size are set by the caller and the native side.
                retVal = onCreateKeyPair(readerName, keyContainer, pinCode, keySize, CDN, certType, ref certRequest, ref certRequestSize, logFilePath);
                if (retVal != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to create Key Pair for Key Container '{keyContainer}' on Applet '{applet.AppletName}'.");
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    // The previous mode is restored even after a failed key generation, and a
                    // restore failure (4) overrides the native result.
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 4;
                    }
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred whilst creating key pair - {exc.Message}");
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                    }
                }
                retVal = 5;
            }
            return retVal;
        }

        /// <summary>
        /// Imports the specified certificate into the smart card, in the specified Key Container.
        /// </summary>
        /// <param name="readerName">The reader containing the smart card.</param>
        /// <param name="keyContainer">The key container to store the issued certificate.</param>
        /// <param name="userPin">The User PIN for the key container.</param>
        /// <param name="certificateName">Specifies the RFC822 or GUID name to associate with the certificate.</param>
        /// <param name="certificateData">The certificate data to import.</param>
        /// <param name="certificateDataSize">Size of the certificate data.</param>
        /// <param name="certType">the certificate type (CRYPT_XXX_CER).</param>
        /// <param name="logFilePath">The DLL log file path.</param>
        /// <returns>
        ///     0 = OK
        ///     1 = Invalid args
        ///     2 = Unsupported Applet or failed to get current enrollment mode
        ///     3 = Failed to set required enrollment mode
        ///     4 = Failed to re-set enrollment mode to previous type
        ///     5 = Exception
        /// </returns>
        public override int ImportCertificate(string readerName, AppletDetails applet, string keyContainer, string userPin, string certificateName, byte[] certificateData, uint certificateDataSize, string certType, string logFilePath = null)
        {
            int retVal;
            OTEnrollmentMode currEnrollMode = OTEnrollmentMode.UNKNOWN;
            // The cast runs before any check. A null applet returns 1, and any other type throws
            // to the caller.
            HSOTSeries8CardAppletDetails crdDetails = (HSOTSeries8CardAppletDetails)applet;
            if (crdDetails == null)
            {
                return 1;
            }
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }
            if (!ContainsApplet(applet))
            {
                LogManager.GetCurrentClassLogger()?.Error($"Unsupported Applet selected.");
                return 2;
            }
            try
            {
                // Obtain the current enrollment mode to restore to later
                if (!GetEnrollmentMode(ref currEnrollMode, logFilePath))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the current Enrollment Mode.");
                    return 2;
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(crdDetails.EnrollmentMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 3;
                    }
                }

                // certificateDataSize is passed separately from the array, so it can be smaller
                // than certificateData.Length.
                retVal = onImportCertificate(readerName, keyContainer, userPin, certificateName, certificateData, certificateDataSize, certType, logFilePath);
                if (retVal != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed to create Key Pair for Key Container '{keyContainer}' on Applet '{applet.AppletName}'.");
                }

                // Check if the requested enrollment mode and active mode is different
                // and change to that enrollment mode, if required
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    // The mode is restored whether the import succeeded or not. A failed restore
                    // returns 4 in place of the import result.
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                        return 4;
                    }
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred whilst importing certificate  - {exc.Message}");
                if (crdDetails.EnrollmentMode != OTEnrollmentMode.UNKNOWN && crdDetails.EnrollmentMode != OTEnrollmentMode.UNAVAILABLE 
                    && crdDetails.EnrollmentMode != currEnrollMode)
                {
                    if (!SwitchEnrollmentMode(currEnrollMode, logFilePath))
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed to switch the Enrollment Mode to '{crdDetails.EnrollmentModeString}'.");
                    }
                }
                retVal = 5;
            }
            return retVal;
        }
        #endregion
    }
}
