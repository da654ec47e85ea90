/*
 * Registers native smart-card DLL access objects by name and defines the abstract base that each
 * such access object derives from. SupportedDlls.Initialize takes the container's guard, adds an
 * access object under the key "OBERTHUR" and another under "GEMALTO", passes each its log path
 * from the XML config, and marks the container initialized. Any exception clears that flag and is
 * reported as a return code. SCardCppDll pairs each public card operation with a protected
 * on-prefixed hook that derived classes implement. It keeps a lazily created applet list and a log
 * path, each behind its own lock. The enums at the end name middleware kinds, middleware install
 * states and enrollment modes.
 */
using System;
using System.Collections.Generic;
using BravaRaAPI;
using TaltaRen;
using NLog;

namespace SelleMex
{

    #region Supported DLLs

    /// <summary>
    /// Class used to provide list of supported smartcards DLLs that
    /// provide C wrappers to CPP.
    /// </summary>
    public class SupportedDlls : SCardDllContainer
    {

        /// <summary>
        /// Set once by the constructor, which refuses null; Initialize reads the per-DLL log paths
        /// from it.
        /// </summary>
        private readonly SmartCardConfigXml _xmlConfig;
        #region Public Methods

        /// <summary>
        /// Throws instead of returning a code, so a null config stops construction before
        /// Initialize can ever run.
        /// </summary>
        public SupportedDlls(SmartCardConfigXml config) : base()
        {
            if (config == null)
                throw new Exception("Smart Card XML Config file is invalid.");

            _xmlConfig = config;

        }


        /// <summary>
        /// Method is used to initialize the list of smart card dlls that are
        /// available for the entire system.
        /// </summary>
        /// <returns></returns>
        public override TaltaRen.CommonReturnCode Initialize()
        {
            // Starting at UNKNOWN lets the catch block tell whether a specific code was already
            // chosen. A null config sets INVALID_XML_CONFIG before throwing, and that code
            // survives. Any other exception leaves UNKNOWN, which becomes GENERAL_EXCEPTION.
            var result = TaltaRen.CommonReturnCode.UNKNOWN;
            try
            {
                // _guard belongs to the base container; holding it makes registration and setting
                // the flag one step for anyone else locking the same guard.
                lock (_guard)
                {
                    if (_xmlConfig == null)
                    {
                        result = TaltaRen.CommonReturnCode.INVALID_XML_CONFIG;
                        throw new Exception("Config XML is null");
                    }

                    // These key strings are the names callers pass to GetSmartCardDll;
                    // SmartCardReader looks up "OBERTHUR" directly to detect the middleware mode
                    // before it resolves the association ID.
                    _smartCardDLLs.Add("OBERTHUR",
                        new OberthurSmartCardDLLAccess(_xmlConfig?.LogFilePathOTDLL));
                    _smartCardDLLs.Add("GEMALTO",
                        new GemaltoSmartCardDLLAccess(_xmlConfig?.LogFilePathGEMDLL));

                    // Reached only after both registrations succeed; if either one throws, the
                    // catch block sets the flag back to false.
                    _isInitialized = true;


                    result = TaltaRen.CommonReturnCode.SUCCESS;
                }
            }
            catch (Exception e)
            {
                // The check keeps a code that was already assigned, such as INVALID_XML_CONFIG,
                // instead of overwriting it with GENERAL_EXCEPTION.
                if (result == TaltaRen.CommonReturnCode.UNKNOWN)
                    result = TaltaRen.CommonReturnCode.GENERAL_EXCEPTION;

                _isInitialized = false;
                LogManager.GetCurrentClassLogger()
                    ?.Error(
                        $"Exception occurred - {e.Message}. Return Code: {result.ConvertToCommonErrorString()}.");
            }

            // SUCCESS is returned only when both access objects were added without an exception.
            return result;
        }

        #endregion Public Methods
    }

    #endregion Supported DLLs

    #region Smartcard DLL Access Classes

    /// <summary>
    /// Interface describing the access to a C++ Smartcard DLL.
    /// </summary>
    internal interface ISCardCppDll
    {
        /// <summary>
        /// Shared log path for the DLL; every operation below also takes an optional logFilePath
        /// argument of its own.
        /// </summary>
        string LogFilePath { get; set; }

        List<AppletDetails> SupportedApplets { get; }

        int AddApplet(AppletDetails details);

        bool ContainsApplet(AppletDetails details);

        int DeleteAllContainersOnApplet(string readerName, AppletDetails applet,
            string pinCode, string logFilePath = null);

        int DeleteKeyContainer(string readerName, AppletDetails applet,
            string keyContainer, string pinCode, string logFilePath = null);

        /// <summary>
        /// The caller passes the list by ref; SmartCard passes null and stores the resulting list
        /// only when the return code is SUCCESS.
        /// </summary>
        int EnumerateKeyContainers(string readerName, AppletDetails applet,
            ref List<KeyContainer> containers, string logFilePath = null);

        /// <summary>
        /// The certificate bytes, their length and the subject string all come back through ref
        /// parameters alongside the int return code.
        /// </summary>
        int GetCertificateByContainer(string readerName, AppletDetails applet,
            string keyContainer, string pinCode, ref byte[] rawCertificate,
            ref uint rawCertificateSize, ref string subject, string logFilePath = null);

        int CreateKeyPair(string readerName, AppletDetails applet,
            string keyContainer, string pinCode, string keySize, string CDN,
            string certType, ref byte[] certRequest, ref uint certRequestSize,
            string logFilePath = null);

        int ImportCertificate(string readerName, AppletDetails applet,
            string KeyContainer, string userPin, string certificateName,
            byte[] certificateData, uint certificateDataSize, string certType,
            string logFilePath = null);

        int GetSCardRetryCount(string readerName, ref int retryCount,
            string logFilePath = null);

        int GetSCardSerialNumber(string readerName, ref string serialNo,
            string logFilePath = null);

        int GetSCardATR(string readerName, ref string ATRValue,
            string logFilePath = null);

        /// <summary>
        /// The remaining retry count is returned by ref, so the caller gets it alongside the
        /// validation result code.
        /// </summary>
        int ValidateSCardPIN(string readerName, string pinNumber,
            ref int retryCount, string logFilePath = null);
    }

    /// <summary>
    /// This class is used to represent the available 
    /// C++ Smartcard DLL.  Its vital that this class is
    /// implemented thread-safe.
    /// </summary>
    public abstract class SCardCppDll : ISCardCppDll
    {
        #region Protected Members

        protected object Guard = new object();

        /// <summary>
        /// Guards every read and write of _supportedApplets in AddApplet, SupportedApplets and
        /// ContainsApplet.
        /// </summary>
        protected object appletGuard = new object();

        /// <summary>
        /// Guards LogFilePathLocal when it is accessed through the LogFilePath property.
        /// </summary>
        protected object logGuard = new object();

        /// <summary>
        /// Backing value for LogFilePath; the constructor assigns it without taking logGuard.
        /// </summary>
        protected string LogFilePathLocal;


        #endregion Protected Members

        #region Private Members

        /// <summary>
        /// Null until the first AddApplet call, so SupportedApplets returns null before then, and
        /// SmartCardReader treats that as a DLL with no supported applets.
        /// </summary>
        private List<AppletDetails> _supportedApplets;

        #endregion Private Members

        #region Constructor

        protected SCardCppDll(string logFilePathLocal)
        {
            LogFilePathLocal = logFilePathLocal;
        }

        #endregion Constructor

        #region Abstract Methods

        #region Retrofit

        public abstract int GetSCardRetryCount(string readerName,
            ref int retryCount, string logFilePath = null);

        public abstract int ValidateSCardPIN(string readerName, string pinNumber,
            ref int retryCount, string logFilePath = null);

        public abstract int GetSCardSerialNumber(string readerName,
            ref string serialNo, string logFilePath = null);

        public abstract int EnumerateKeyContainers(string readerName,
            AppletDetails applet, ref List<KeyContainer> containers,
            string logFilePath = null);

        public abstract int DeleteKeyContainer(string readerName,
            AppletDetails applet, string keyContainer,
            string pinCode, string logFilePath = null);

        #endregion Retrofit

        public abstract int DeleteAllContainersOnApplet(
            string readerName, AppletDetails applet, string pinCode,
            string logFilePath = null);

        public abstract int GetSCardATR(string readerName, ref string ATRValue,
            string logFilePath = null);

        public abstract int GetCertificateByContainer(
            string readerName, AppletDetails applet, string keyContainer,
            string pinCode, ref byte[] rawCertificate, ref uint rawCertificateSize,
            ref string subject, string logFilePath = null);

        public abstract int CreateKeyPair(string readerName, AppletDetails applet,
            string keyContainer, string pinCode, string keySize, string CDN,
            string certType, ref byte[] certRequest, ref uint certRequestSize,
            string logFilePath = null);

        public abstract int ImportCertificate(string readerName,
            AppletDetails applet, string KeyContainer, string pinCode,
            string certificateName,
            byte[] certificateData, uint certificateDataSize,
            string certType, string logFilePath = null);


        #region Protected API

        /// <summary>
        /// The hooks deal in raw forms where the public methods use managed ones: an IntPtr serial
        /// number instead of a string, and a byte buffer plus size instead of a container list or
        /// subject string.
        /// </summary>
        protected abstract int onGetSCardATR(string ReaderName,
            ref string ATRValue, string logFilePath = null);

        protected abstract int onValidateSCardPIN(string readerName, string pinNumber,
            ref int retryCount, string logFilePath = null);

        protected abstract int onGetSCardSerialNumber(string readerName,
            ref IntPtr serialNo, string logFilePath = null);

        protected abstract int onGetSCardRetryCount(string readerName,
            ref int retryCount, string logFilePath = null);

        protected abstract int onEnumerateKeyContainers(string readerName,
            ref byte[] response, ref uint respSz, string logFilePath = null);

        protected abstract int onDeleteKeyContainer(string readerName,
            string pinCode, string KeyContainerName, string logFilePath = null);

        /// <summary>
        /// Unlike the other hooks, logFilePath has no default value here, so every call must pass
        /// it explicitly.
        /// </summary>
        protected abstract int onDeleteAllContainersOnApplet(string readerName,
            string pinCode, string logFilePath);

        protected abstract int onGetCertificateByContainer(string readerName,
            string keyContainer, string pinCode,
            ref byte[] rawCertificate, ref uint rawCertificateSize,
            ref byte[] rawSubject, ref uint rawSubjectSize,
            string logFilePath = null);

        protected abstract int onCreateKeyPair(string readerName,
            string keyContainer, string pinCode, string keySize,
            string CDN, string certType, ref byte[] certRequest,
            ref uint certRequestSize, string logFilePath = null);

        protected abstract int onImportCertificate(string readerName,
            string KeyContainer, string userPin, string certificateName,
            byte[] certificateData, uint certificateDataSize, string certType,
            string logFilePath = null);

        #endregion Protected API


        #endregion Abstract Methods

        #region Public Methods

        /// <summary>
        /// Method is used to add an Smartcard applet that is supported to the list of
        /// applets currently supported by the smartcard.
        /// </summary>
        /// <param name="details">Applet Details</param>
        /// <returns>0 on success, 1 on failure</returns>
        public int AddApplet(AppletDetails details)
        {
            // Starts at SUCCESS (0); the catch block replaces it with 1, so callers see only those
            // two values.
            var result = (int) TaltaRen.CommonReturnCode.SUCCESS;


            try
            {
                lock (appletGuard)
                {
                    // Creating the list inside the lock means two concurrent first calls still
                    // produce a single list.
                    if (_supportedApplets == null)
                        _supportedApplets = new List<AppletDetails>();

                    // List.Add does no duplicate check, so adding the same applet twice stores it
                    // twice.
                    _supportedApplets.Add(details);
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()
                    ?.Error($"Exception occurred - {e.Message}");
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Property is used to retrieve the list of applets supported
        /// by the C++ DLL connecting to a smartcard.
        /// </summary>
        public List<AppletDetails> SupportedApplets
        {
            get
            {
                lock (appletGuard)
                {
                    // Hands out the list itself, not a copy; the lock covers only the read of the
                    // field.
                    return _supportedApplets;
                }
            }
        }

        /// <summary>
        /// Method is used to determine if the specified applet exists
        /// in the C++ DLL applet list.
        /// </summary>
        /// <param name="details">AppletDetils object.</param>
        /// <returns>true/false</returns>
        public bool ContainsApplet(AppletDetails details)
        {
            // Stays false when no applet was ever added, and that case returns without logging.
            var result = false;

            try
            {
                lock (appletGuard)
                {
                    if (_supportedApplets != null)
                    {
                        // Both tests must pass. Contains uses AppletDetails equality, and Find
                        // compares AppletID, so an applet that matches on only one of them is
                        // logged and reported missing.
                        if (!_supportedApplets.Contains(details) ||
                            _supportedApplets.Find(i => (i.AppletID == details.AppletID)) == null)
                        {
                            // Log an error indicating that the smartcard does not
                            // contain the specified applet.
                            LogManager.GetCurrentClassLogger()
                                ?.Error(
                                    $"Applet '{details.AppletName}' with applet ID of '{details.AppletID}' does not exist in on Smart Card.");

                            // Returning from inside the lock statement still releases appletGuard.
                            return false;
                        }

                        // Applet exists, so return true.
                        result = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()
                    ?.Error($"Exception occurred - {e.Message}");
                // An exception raised while checking, such as a null details argument, is logged
                // and reported as false rather than propagated.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Property is used to provide access to the logfile path.
        /// </summary>
        public string LogFilePath
        {
            get
            {
                lock (logGuard)
                {
                    return LogFilePathLocal;
                }
            }
            set
            {
                lock (logGuard)
                {
                    LogFilePathLocal = value;
                }
            }
        }

        #endregion Public Methods
    }

    #endregion Smartcard DLL Access Classes

    #region Supported Smartcard DLL Areas

    /// <summary>
    /// Enumeration that identifies that the DLL supporting
    /// reading/accessing the associated card reader onto the smartcard.
    /// </summary>
    public enum AtrMode
    {
        /// <summary>
        /// CreateSmartCard compares the mode detected for series 8 cards against each association's
        /// ATRMode; UNKNOWN is the value before detection.
        /// </summary>
        UNKNOWN = 0,
        GEMALTO = 1,
        OBERTHUR = 2
    }
    
    /// <summary>
    /// Negative values mark states where detection failed or could not apply; zero and above
    /// describe what was found.
    /// </summary>
    public enum MiddlewareStatus
    {
        UNSUPPORTED = -3,
        UNKNOWN = -2,
        ERROR = -1,
        NOT_INSTALLED = 0,
        INSTALLED = 1,
        NO_ACCESS = 2
    }

    /// <summary>
    /// No member has the value 0, so default(OTEnrollmentMode) is not one of the named values.
    /// </summary>
    public enum OTEnrollmentMode
    {
        UNKNOWN = -2,
        UNAVAILABLE = -1,
        COMPATIBILITY = 1,
        AGILE = 2
    }

    #endregion Supported Smartcard DLL Areas
}
