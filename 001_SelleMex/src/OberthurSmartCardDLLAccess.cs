using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TaltaRen;
using NLog;

namespace SelleMex
{
    /// <summary>
    /// Binds the vendor's native smart card library at run time. All native entry points are
    /// declared as Cdecl delegates with ANSI strings, mapped once at construction, and invoked by
    /// the on* overrides that the base class calls.
    /// </summary>
    public class OberthurSmartCardDLLAccess : OberthurSCardDll
    {
        /// <summary>
        /// Delegate Declaration Pointer - ValidateSmartCardPIN
        /// </summary>
        /// <param name="readerName">The valid SmartCard Reader Name</param>
        /// <param name="options">1 to read the retry count, 2 to validate the PIN</param>
        /// <param name="pinNumber">The Entered PIN Number</param>
        /// <param name="retries">The number of PIN retries remaining</param>
        /// <param name="logFilePath">The full path of the log file (if any)</param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int ValidateSmartCardPINPtr(string readerName, uint options, string pinNumber, ref int retries, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - GetATRMiddlewareDetection
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool GetATRMiddlewareDetectionPtr(byte[] respVal, ref UInt32 respValSz, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - sCardGetSerialNumberPtr
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate IntPtr sCardGetSerialNumberPtr(string readerName, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - GetEnrollmentMode
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 GetEnrollmentModePtr(byte[] response, ref UInt32 respSz, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - SwitchEnrollmentMode
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool SwitchEnrollmentModePtr(string enrollmentMode, string logFileName);

        /// <summary>
        /// Delegate Declaration Pointer - SetATRMiddlewareDetection
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool SetATRMiddlewareDetectionPtr([In] string ATRMode, string logFileName);

        /// <summary>
        /// Delegate Declaration Pointer - OTMiddlewareDetection
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int OTMiddlewareDetectionPtr(UInt32 MWOptions, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - OTJSONMiddlewareDetection
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int OTJSONMiddlewareDetectionPtr(byte[] JSONValue, ref int JSONValueSz);

        /// <summary>
        /// Delegate Declaration Pointer - GetSCardATR
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int GetSCardATRPtr(string readerName, byte[] ATRValue, ref int ATRValueSz, string logFilePath);


        /// <summary>
        /// Delegate Declaration Pointer - EnumerateKeyContainers
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int EnumerateKeyContainersPtr(string readerName, byte[] response, ref UInt32 respSz, string logFilePath);


        /// <summary>
        /// Delegate Declaration Pointer - DeleteByContainer
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int DeleteByContainerPtr(string readerName, string pinCode, string containerName, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - DeleteAll
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool DeleteAllPtr(string readerName, string pinCode, string logFilePath);
        

        /// <summary>
        /// Delegate Declaration Pointer - GetCertificateByContainer
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int GetCertificateByContainerPtr(string readerName, string containerName, string pinCode, byte[] certBuffer, ref UInt32 certBufferSz, byte[] subjectBuffer, ref UInt32 subjectBufferSz, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - CreateKeyPair
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate IntPtr CreateKeyPairPtr(string readerName, string CDN, string keyContainerName, string keySize, string pinCode, string certType, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - ImportCertificate
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool sCardImportCertificatePtr(string readerName, string certName, string certData, string keyContainerName, string pinCode, string logFilePath, string certType);

        /// <summary>
        /// Delegate Declaration Pointer - OTCheckCardContentValidity
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int OTCheckCardContentValidityPtr(string readerName, string logFilePath);

        /// <summary>
        /// Delegate Declaration Pointer - OTCheckCardContentAndCacheClear
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int OTCheckCardContentAndCacheClearPtr(string readerName, string pin, string logFilePath);


        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'ValidateSmartCardPIN' function.
        /// It is assumed that this function loads and validates a user PIN from a given valid smart card reader.
        /// If successful, the function also returned the available remaining pin retries for the given card and applet.
        /// </summary>
        private ValidateSmartCardPINPtr _ValidateSmartCardPINDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'GetATRMiddlewareDetection' function.
        /// </summary>
        private GetATRMiddlewareDetectionPtr _GetATRMiddlewareDetectionDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'sCardGetSerialNumber' function.
        /// </summary>
        private sCardGetSerialNumberPtr _sCardGetSerialNumberDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'GetEnrollmentMode' function.
        /// </summary>
        private GetEnrollmentModePtr _GetEnrollmentModeDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'SwitchEnrollmentMode' function.
        /// </summary>
        private SwitchEnrollmentModePtr _SwitchEnrollmentModeDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'SetATRMiddlewareDetection' function.
        /// </summary>
        private SetATRMiddlewareDetectionPtr _SetATRMiddlewareDetectionDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'OTMiddlewareDetection' function.
        /// </summary>
        private OTMiddlewareDetectionPtr _OTMiddlewareDetectionDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'OTJSONMiddlewareDetection' function.
        /// </summary>
        private OTJSONMiddlewareDetectionPtr _OTJSONMiddlewareDetectionDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'GetSCardATR' function.
        /// </summary>
        private GetSCardATRPtr _GetSCardATRDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'EnumerateKeyContainers' function.
        /// </summary>
        private EnumerateKeyContainersPtr _EnumerateKeyContainersDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'DeleteByContainer' function.
        /// </summary>
        private DeleteByContainerPtr _DeleteByContainerDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'DeleteAll' function.
        /// </summary>
        private DeleteAllPtr _DeleteAllDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'GetCertificateByContainer' function.
        /// </summary>
        private GetCertificateByContainerPtr _GetCertificateByContainerDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'CreateKeyPair' function.
        /// </summary>
        private CreateKeyPairPtr _CreateKeyPairDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'sCardImportCertificate' function.
        /// </summary>
        private sCardImportCertificatePtr _sCardImportCertificateDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'OTCheckCardContentValidity' function.
        /// </summary>
        private OTCheckCardContentValidityPtr _OTCheckCardContentValidityDelegate;

        /// <summary>
        /// Stores the value returned by a call to mapDLLFuncPtrToDelegate() function. Represents the function pointer
        /// to the DLL's 'OTCheckCardContentAndCacheClear' function.
        /// </summary>
        private OTCheckCardContentAndCacheClearPtr _OTCheckCardContentAndCacheClearDelegate;

        /// <summary>
        /// 64-Bit DLL Name
        /// </summary>
        private string _dllName64Bit;

        /// <summary>
        /// 32-Bit DLL Name
        /// </summary>
        private string _dllName32Bit;

        /// <summary>
        /// The currently active DLL Name
        /// </summary>
        private string _activeDllName;

        /// <summary>
        /// The module handle retrieved by windows after a successful loadLibrary() call
        /// </summary>
        private IntPtr _hModule;

        /// <summary>
        /// A boolean value indicating whether or not the command DLL has been initialized.
        /// </summary>
        private bool _libraryLoaded;

        /// <summary>
        /// Constructor for OberthurSmartCardDLLAccess
        /// </summary>
        public OberthurSmartCardDLLAccess(string logFilePathLocal)
            : base(logFilePathLocal, false)
        {
            // All delegates start out null. Every wrapper below checks its delegate for null
            // before calling, so an unmapped export surfaces as a logged exception and an error
            // code rather than a crash.
            _hModule = IntPtr.Zero;
            this._dllName32Bit = "otsmartcardaccess32.dll";
            this._dllName64Bit = "otsmartcardaccess64.dll";
            _ValidateSmartCardPINDelegate = null;
            _GetATRMiddlewareDetectionDelegate = null;
            _sCardGetSerialNumberDelegate = null;
            _GetEnrollmentModeDelegate = null;
            _SwitchEnrollmentModeDelegate = null;
            _SetATRMiddlewareDetectionDelegate = null;
            _OTMiddlewareDetectionDelegate = null;
            _OTJSONMiddlewareDetectionDelegate = null;
            _GetSCardATRDelegate = null;
            _EnumerateKeyContainersDelegate = null;
            _DeleteByContainerDelegate = null;
            _DeleteAllDelegate = null;
            _GetCertificateByContainerDelegate = null;
            _CreateKeyPairDelegate = null;
            _sCardImportCertificateDelegate = null;
            _OTCheckCardContentValidityDelegate = null;
            _OTCheckCardContentAndCacheClearDelegate = null;

            // Construction fails with an exception unless the library loads and every export maps.
            // A successfully constructed instance therefore always has non-null delegates.
            if (this.loadOberthurDLL() != 0)
            {
                throw new Exception("Failed to load the Oberthur DLL into the process.");
            }
        }

        /// <summary>
        /// Destructor for OberthurSmartCardDLLAccess
        /// </summary>
        ~OberthurSmartCardDLLAccess()
        {
            // The finalizer frees the native module when the object is collected. Delegates taken
            // from this instance must not be called after that point.
            unloadOberthurDLL();
        }

        /// <summary>
        /// Loads and initializes the DLL.
        /// </summary>
        /// <returns>
        /// A value of 0 if successful, a value greater than 0 otherwise.
        /// </returns>
        protected int loadOberthurDLL()
        {
            int returnCode = 0;

            try
            {
                // Loading is guarded so that a second call on the same instance does not load the
                // library twice. A repeat call returns 1 and leaves the existing module and
                // delegates in place.
                if (this._libraryLoaded == false)
                {
                    // Determine whether we are a 64 Bit OS first, then load the corresponding library file.
                    if (Environment.Is64BitProcess)
                    {
                        this._activeDllName = this._dllName64Bit;
                    }
                    else
                    {
                        this._activeDllName = this._dllName32Bit;
                    }

                    // Load the appropriate DLL and Map all DLL Functions to Function Delegates
                    this._hModule = Utilities.loadLibrary(this._activeDllName);
                    if (this._hModule == IntPtr.Zero)
                    {
                        throw new Exception(String.Format("Failed to load library '{0}'", this._activeDllName));
                    }
                    // The flag is set before mapping. If any export fails to map, the catch or the
                    // caller still sees the library as loaded, so it can be freed.
                    this._libraryLoaded = true;
                    // A mapping failure returns 1 from mapOberthurMethods and is passed straight
                    // through as this method's result. The constructor treats any non-zero result
                    // as fatal.
                    returnCode = this.mapOberthurMethods(this._hModule);
                }
                else
                {
                    // A result of 1 means the library was already loaded. It is distinct from 2,
                    // which means an exception occurred during loading.
                    returnCode = 1;
                }
            }
            catch (Exception e)
            {
                returnCode = 2;

                // If the library was loaded, go ahead and unload it before returning
                if (this._libraryLoaded)
                {
                    unloadOberthurDLL();
                }

                // Log the exception message
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
            }

            return returnCode;
        }

        /// <summary>
        /// Unload (Uninitialize) the DLL by freeing it from the process.
        /// </summary>
        /// <returns>
        /// A value of 0 if successful, a value of 1 if the DLL was not yet loaded
        /// or a value of 2 for general error conditions.
        /// </returns>
        protected int unloadOberthurDLL()
        {
            int returnCode = 0;

            try
            {
                // A result of 1 means nothing was loaded, and 2 means an exception occurred. Any
                // other non-zero value is the CommonReturnCode returned by freeLibrary.
                if (this._libraryLoaded == true)
                {
                    CommonReturnCode ccReturnCode = Utilities.freeLibrary(this._hModule);
                    if (ccReturnCode != CommonReturnCode.Ok)
                    {
                        returnCode = (int)ccReturnCode;
                    }

                    // Cleared whether or not freeLibrary succeeded, so a later load maps the
                    // library again and the finalizer never frees the same handle twice.
                    this._hModule = IntPtr.Zero;
                    this._libraryLoaded = false;
                }
                else
                {
                    returnCode = 1;
                }
            }
            catch (Exception e)
            {
                returnCode = 2;

                // Log the exception message
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
            }

            return returnCode;
        }

        /// <summary>
        /// Maps the DLL functions that will be used by external programs into function pointers.
        /// </summary>
        /// <returns>
        /// A value of 0 if successful or a non zero value if unsuccessful.
        /// </returns>
        protected int mapOberthurMethods(IntPtr hModule)
        {
            // 0 means every export was mapped.
            int returnCode = 0;
            IntPtr functionPtr = IntPtr.Zero;

            // Each export is mapped in turn, and the first one that cannot be found aborts the
            // rest. The DLL must therefore export every name listed here, spelled and cased
            // exactly as given, or the whole load fails.
            try
            {
                // Map the "ValidateSmartCardPIN" function
                if (Utilities.mapDLLFuncPtrToDelegate<ValidateSmartCardPINPtr>(hModule, "ValidateSmartCardPIN", ref _ValidateSmartCardPINDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'ValidateSmartCardPIN' method.");
                }

                // Map the "GetATRMiddlewareDetection" function
                if (Utilities.mapDLLFuncPtrToDelegate<GetATRMiddlewareDetectionPtr>(hModule, "GetATRMiddlewareDetection", ref _GetATRMiddlewareDetectionDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'GetATRMiddlewareDetection' method.");
                }

                // Map the "sCardGetSerialNumberPtr" function
                if (Utilities.mapDLLFuncPtrToDelegate<sCardGetSerialNumberPtr>(hModule, "sCardGetSerialNumber", ref _sCardGetSerialNumberDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'sCardGetSerialNumber' method.");
                }

                // Map the "_GetEnrollmentModeDelegate" function
                if (Utilities.mapDLLFuncPtrToDelegate<GetEnrollmentModePtr>(hModule, "GetEnrollmentMode", ref _GetEnrollmentModeDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'GetEnrollmentMode' method.");
                }

                // Map the "_SwitchEnrollmentModeDelegate" function
                if (Utilities.mapDLLFuncPtrToDelegate<SwitchEnrollmentModePtr>(hModule, "SwitchEnrollmentMode", ref _SwitchEnrollmentModeDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'SwitchEnrollmentMode' method.");
                }

                // Map the "SetATRMiddlewareDetectionPtr" function
                if (Utilities.mapDLLFuncPtrToDelegate<SetATRMiddlewareDetectionPtr>(hModule, "SetATRMiddlewareDetection", ref _SetATRMiddlewareDetectionDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'SetATRMiddlewareDetection' method.");
                }

                // Map the "OTMiddlewareDetectionPtr" function
                if (Utilities.mapDLLFuncPtrToDelegate<OTMiddlewareDetectionPtr>(hModule, "OTMiddlewareDetection", ref _OTMiddlewareDetectionDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'OTMiddlewareDetection' method.");
                }

                // Map the "OTJSONMiddlewareDetectionPtr" function
                if (Utilities.mapDLLFuncPtrToDelegate<OTJSONMiddlewareDetectionPtr>(hModule, "OTJSONMiddlewareDetection", ref _OTJSONMiddlewareDetectionDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'OTJSONMiddlewareDetection' method.");
                }

                // Map the "GetSCardATRPtr" function
                if (Utilities.mapDLLFuncPtrToDelegate<GetSCardATRPtr>(hModule, "GetSCardATR", ref _GetSCardATRDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'GetSCardATR' method.");
                }

                // Map the "EnumerateKeyContainers" function
                if (Utilities.mapDLLFuncPtrToDelegate<EnumerateKeyContainersPtr>(hModule, "EnumerateKeyContainers", ref _EnumerateKeyContainersDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'EnumerateKeyContainers' method.");
                }

                // Map the "DeleteByContainer" function
                if (Utilities.mapDLLFuncPtrToDelegate<DeleteByContainerPtr>(hModule, "DeleteByContainer", ref _DeleteByContainerDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'DeleteByContainer' method.");
                }

                // Map the "DeleteAll" function
                if (Utilities.mapDLLFuncPtrToDelegate<DeleteAllPtr>(hModule, "DeleteAll", ref _DeleteAllDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'DeleteAll' method.");
                }

                // Map the "GetCertificateByContainer" function
                if (Utilities.mapDLLFuncPtrToDelegate<GetCertificateByContainerPtr>(hModule, "GetCertificateByContainer", ref _GetCertificateByContainerDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'GetCertificateByContainer' method.");
                }

                // Map the "CreateKeyPair" function
                if (Utilities.mapDLLFuncPtrToDelegate<CreateKeyPairPtr>(hModule, "CreateKeyPair", ref _CreateKeyPairDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'CreateKeyPair' method.");
                }

                // Map the "sCardImportCertificate" function
                if (Utilities.mapDLLFuncPtrToDelegate<sCardImportCertificatePtr>(hModule, "sCardImportCertificate", ref _sCardImportCertificateDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'sCardImportCertificate' method.");
                }

                // Map the "OTCheckCardContentValidity" function
                if (Utilities.mapDLLFuncPtrToDelegate<OTCheckCardContentValidityPtr>(hModule, "OTCheckCardContentValidity", ref _OTCheckCardContentValidityDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'OTCheckCardContentValidity' method.");
                }

                // Map the "OTCheckCardContentAndCacheClear" function
                if (Utilities.mapDLLFuncPtrToDelegate<OTCheckCardContentAndCacheClearPtr>(hModule, "OTCheckCardContentAndCacheClear", ref _OTCheckCardContentAndCacheClearDelegate) != CommonReturnCode.Ok)
                {
                    throw new Exception("Could not successfully map the 'OTCheckCardContentAndCacheClear' method.");
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // Any mapping failure is reduced to 1. The specific missing export appears only in
                // the log message.
                returnCode = 1;
            }

            return returnCode;
        }

        /// <summary>
        /// Performs the actual pin retry count retrieval by calling the DLL function
        /// after deferring here via the public and authoritative OberthurSCardDll.getSCardRetryCount() function.
        /// </summary>
        /// <param name="readerName">The Name of the card reader that we will be communicating to.</param>
        /// <param name="retryCount">Stores the application pin retry count received from the card via the appp </param>
        /// <param name="logFilePath">The full path of the log file (if any)</param>
        /// <returns>The DLL result: 0 if the retry count was retrieved, a non zero value on failure or -99 if an exception occurred</returns>
        protected override int onGetSCardRetryCount(string readerName, ref int retryCount, string logFilePath = null)
        {
            int returnValue = 0;

            try
            {
                if (this._ValidateSmartCardPINDelegate == null)
                {
                    throw new Exception("ValidateSmartCardPINDelegate is NULL.");
                }

                // To obtain the retry count, call the cached delegate with the options set to (1) and pin value NULL
                returnValue = _ValidateSmartCardPINDelegate(readerName, (uint)0x01, null, ref retryCount, logFilePath);
                // The sign of the result separates failure kinds: 0 is success, a negative value
                // is a call error whose details are in the DLL log, and a positive value is an
                // error code from the card.
                if (returnValue == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info(string.Format("Successfully retrieved PIN Retry Count = {0}", retryCount));
                }
                else if (returnValue < 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error("Error obtaining Smart Card PIN Retry Count. DLL logs may contain more information.");
                }
                else if (returnValue > 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to obtain Smart Card PIN Retry Count. Error Code - {0}", returnValue));
                }
            }
            catch (Exception e)
            {
                // -99 is outside the DLL's own result range, so callers can tell a managed
                // exception apart from a native result.
                returnValue = -99;
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
            }

            return returnValue;
        }

        protected override int onValidateSCardPIN(string readerName, string pinNumber, ref int retryCount, string logFilePath = null)
        {
            int returnCode = 0;

            try
            {
                if (this._ValidateSmartCardPINDelegate == null)
                {
                    throw new Exception("ValidateSmartCardPINDelegate is NULL.");
                }
                // The value is preset to -1 before the call. If the DLL returns without writing
                // the retry count, the -1 remains and shows that no count was reported.
                retryCount = -1; // If the DLL doesn't update the retry count we will record the -1 as an indicator
                // Option 2 asks the DLL to check the supplied PIN, and the remaining retries are
                // written back through retryCount. A positive result means the PIN was rejected, a
                // negative result means the call itself failed, and 0 means success.
                returnCode = _ValidateSmartCardPINDelegate(readerName, (uint)0x02, pinNumber, ref retryCount, logFilePath);
                if (returnCode == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info(string.Format("Successfully validated Smart Card PIN. Retry Count = {0}", retryCount));
                }
                else if (returnCode < 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Error validating the Smart Card PIN. DLL logs may contain more information."));
                }
                else if (returnCode > 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to validate Smart Card PIN Retry Count = {0}", retryCount));
                }
            }
            catch (Exception e)
            {
                returnCode = -99;
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
            }

            return returnCode;
        }

        /// <summary>
        /// The caller's buffer is passed straight to the DLL. It must be allocated with at least
        /// respSz bytes before the call, and respSz is updated to the length written.
        /// </summary>
        protected override bool onGetSeries8ATRMiddlewareDetection(ref byte[] response, ref UInt32 respSz, string logFilePath)
        {
            bool returnValue = false;

            try
            {
                if (this._GetATRMiddlewareDetectionDelegate == null)
                {
                    throw new Exception("GetATRMiddlewareDetectionDelegate is NULL.");
                }

                // Call the cached delegate
                returnValue = this._GetATRMiddlewareDetectionDelegate(response, ref respSz, logFilePath);
                if (returnValue == false)
                {
                    LogManager.GetCurrentClassLogger()?.Error(String.Format("Failed to invoke GetATRMiddlewareDetection from {0}.", this._activeDllName));
                }
            }
            catch (Exception e)
            {
                returnValue = false;
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
            }

            return returnValue;
        }

        /// <summary>
        /// Perform actual SCardGetSerialNumber call on the Oberthur DLL
        /// </summary>
        /// <param name="readerName">The name of the card reader containing the card from which we are retrieving the serial number</param>
        /// <param name="serialNo">A reference to a pointer that should be set to point to a memory location containing the serial number</param>
        /// <param name="logFilePath">The path of the log file (if being used)</param>
        /// <returns>Success (0) if the DLL function was invoked or 2 if an error has occurred</returns>
        protected override int onGetSCardSerialNumber(string readerName, ref IntPtr serialNo, string logFilePath)
        {
            int returnValue;
            IntPtr retPtr = IntPtr.Zero;

            // The output is cleared first, so that on an exception the caller receives IntPtr.Zero
            // rather than its previous value.
            serialNo = IntPtr.Zero;
            try
            {
                if (this._sCardGetSerialNumberDelegate == null)
                {
                    throw new Exception("sCardGetSerialNumberDelegate is NULL.");
                }

                // Call the cached delegate
                retPtr = _sCardGetSerialNumberDelegate(readerName, logFilePath);
                // The pointer is handed to the caller unchanged and may be IntPtr.Zero. Reading or
                // freeing the memory it points to is left to the caller. Success here only means
                // the native call returned without an exception, not that a serial number was
                // found.
                serialNo = retPtr;
                returnValue = 0;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // 2 means the delegate was missing or the call threw; there is no separate native
                // error code for this call.
                returnValue = 2;
            }

            return returnValue;
        }

        protected override bool onGetEnrollmentMode(ref byte[] response, ref UInt32 respSz, string logFilePath)
        {
            int returnCode = 0;

            try
            {
                if (this._GetEnrollmentModeDelegate == null)
                {
                    throw new Exception("GetEnrollmentModeDelegate is NULL.");
                }

                // Call the cached delegate
                returnCode = this._GetEnrollmentModeDelegate(response, ref respSz, logFilePath);
                if (returnCode != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(String.Format("Failed to invoke GetATRMiddlewareDetection from {0}.", this._activeDllName));
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                returnCode = 2;
            }

            // The native GetEnrollmentMode returns an int where 0 means success. The override
            // exposes this as a bool, so every non-zero code, and also an exception, collapses to
            // false.
            return returnCode == 0 ? true : false;
        }

        protected override bool onSwitchEnrollmentMode(string enrollmentMode, string logFilePath)
        {
            bool returnValue = false;

            try
            {
                if (this._SwitchEnrollmentModeDelegate == null)
                {
                    throw new Exception("SwitchEnrollmentModeDelegate is NULL");
                }

                // Call the cached delegate
                returnValue = this._SwitchEnrollmentModeDelegate(enrollmentMode, logFilePath);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // Any exception is reported as false, the same as a native failure to switch the
                // mode.
                returnValue = false;
            }


            return returnValue;
        }

        protected override bool onSetATRMiddlewareDetection(string ATRMode, string logFilePath)
        {
            bool returnValue = false;

            try
            {
                if (this._SetATRMiddlewareDetectionDelegate == null)
                {
                    throw new Exception("SetATRMiddlewareDetectionDelegate is NULL");
                }

                // Call the cached delegate
                returnValue = this._SetATRMiddlewareDetectionDelegate(ATRMode, logFilePath);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // Any exception is reported as false, the same as a native failure to set the
                // detection mode.
                returnValue = false;
            }


            return returnValue;
        }

        protected override int onOTMiddlewareDetection(OTMiddlewareDetection MWOption, string logFilePath)
        {
            int returnCode = 0;

            try
            {
                if (this._OTMiddlewareDetectionDelegate == null)
                {
                    throw new Exception("OTMiddlewareDetectionDelegate is NULL");
                }

                // Call the cached delegate
                returnCode = this._OTMiddlewareDetectionDelegate((uint)MWOption, logFilePath);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // -99 marks a managed exception, as in the PIN functions.
                returnCode = -99;
            }

            return returnCode;
        }

        protected override string onJSONOTMiddlewareDetection(string logFilePath)
        {
            // A fixed 512-byte buffer is passed together with its size. The native side is
            // expected to fill no more than respSz bytes and update respSz to the length actually
            // written.
            byte[] response = new byte[512];
            int respSz = 512;
            string returnedValue = null;

            try
            {
                if (this._OTJSONMiddlewareDetectionDelegate == null)
                {
                    throw new Exception("OTJSONMiddlewareDetectionDelegate is NULL.");
                }

                // Call the cached delegate
                if (this._OTJSONMiddlewareDetectionDelegate(response, ref respSz) != 0)
                {
                    throw new Exception("OTJSONMiddlewareDetection failed.");
                }
                // respSz goes in as the buffer capacity (512) and is read back as the number of
                // bytes the DLL wrote. The string is built from only that many bytes. For example,
                // if the DLL sets respSz to 40, only response[0..39] is decoded.
                returnedValue = Encoding.ASCII.GetString(response, 0, respSz);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // A null result tells the caller the call failed. An empty string would mean the
                // DLL wrote zero bytes.
                returnedValue = null;
            }

            return returnedValue;
        }

        protected override int onGetSCardATR(string readerName, ref string ATRValue, string logFilePath = null)
        {
            // As with the JSON call, the size goes in as capacity (512) and comes back as the
            // number of bytes written. Only those bytes are decoded as ASCII.
            byte[] atrValueBuffer = new byte[512];
            int atrValueBufferSize = 512;
            int returnCode = 0;

            try
            {
                if (this._GetSCardATRDelegate == null)
                {
                    throw new Exception("GetSCardATR is NULL");
                }

                // Call the cached delegate
                returnCode = this._GetSCardATRDelegate(readerName, atrValueBuffer, ref atrValueBufferSize, logFilePath);
                if (returnCode == 0)
                {
                    // ATRValue is only assigned on a zero return code. On failure or exception the
                    // caller's string is left exactly as it was passed in.
                    ATRValue = Encoding.ASCII.GetString(atrValueBuffer, 0, atrValueBufferSize);
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // 2 is used for an exception. Native non-zero codes are returned unchanged, so the
                // two sources can overlap.
                returnCode = 2;
            }

            return returnCode;
        }

        protected override int onEnumerateKeyContainers(string readerName, ref byte[] response, ref UInt32 respSz, string logFilePath)
        {
            int returnCode = 0;

            try
            {
                if (this._EnumerateKeyContainersDelegate == null)
                {
                    throw new Exception("EnumerateKeyContainersDelegate is NULL");
                }

                // The response array must already be allocated by the caller. The reference to it
                // is passed as is and respSz is updated in place.
                returnCode = this._EnumerateKeyContainersDelegate(readerName, response, ref respSz, logFilePath);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // 2 is used for an exception, so it can overlap with a native code of the same
                // value.
                returnCode = 2;
            }

            return returnCode;
        }

        protected override int onDeleteKeyContainer(string readerName, string pinCode, string containerName, string logFilePath)
        {
            int returnCode = 0;

            try
            {
                if (this._DeleteByContainerDelegate == null)
                {
                    throw new Exception("DeleteByContainerDelegate is NULL");
                }

                returnCode = this._DeleteByContainerDelegate(readerName, pinCode, containerName, logFilePath);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // 2 is used for an exception, so it can overlap with a native code of the same
                // value.
                returnCode = 2;
            }

            return returnCode;
        }

        protected override int onDeleteAllContainersOnApplet(string readerName, string pinCode, string logFilePath)
        {
            int returnCode = 0;

            try
            {
                if (this._DeleteAllDelegate == null)
                {
                    throw new Exception("DeleteAllDelegate is NULL.");
                }

                // The native DeleteAll returns a bool. It is converted to the int convention used
                // by the other container calls: 0 for success, 1 for a native failure, 2 for an
                // exception.
                returnCode = this._DeleteAllDelegate(readerName, pinCode, logFilePath) == true ? 0 : 1;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                returnCode = 2;
            }

            return returnCode;
        }

        protected override int onGetCertificateByContainer(string readerName, string keyContainer, string pinCode, ref byte[] rawCertificate, ref UInt32 rawCertificateSize, ref byte[] rawSubject, ref UInt32 rawSubjectSize, string logFilePath = null)
        {
            int returnCode = 0;

            try
            {
                if (this._GetCertificateByContainerDelegate == null)
                {
                    throw new Exception("GetCertificateByContainerDelegate is NULL");
                }

                // Both buffers must be allocated by the caller, and their sizes go in as
                // capacities and come back as lengths written.
                returnCode = this._GetCertificateByContainerDelegate(readerName, keyContainer, pinCode, rawCertificate, ref rawCertificateSize, rawSubject, ref rawSubjectSize, logFilePath);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // 2 is used for an exception, so it can overlap with a native code of the same
                // value.
                returnCode = 2;
            }

            return returnCode;
        }

        protected override int onCreateKeyPair(string readerName, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref byte[] certRequest, ref uint certRequestSize, string logFilePath = null)
        {
            int returnCode = 0;
            IntPtr retPtr = IntPtr.Zero;

            // The outputs are cleared before anything can fail. On any non-zero return the caller
            // sees a null request and a size of 0 rather than stale data.
            certRequest = null;
            certRequestSize = 0;
            try
            {
                if (this._CreateKeyPairDelegate == null)
                {
                    throw new Exception("CreateKeyPairDelegate is NULL");
                }

                // The native parameter order is reader, CDN, container, key size, PIN, cert type,
                // log path. This differs from the order of this method's own parameters, so keep
                // the mapping exactly as written when changing either signature.
                retPtr = _CreateKeyPairDelegate(readerName, CDN, keyContainer, keySize, pinCode, certType, logFilePath);
                if (retPtr != IntPtr.Zero)
                {
                    // Validate the content being returned
                    string resultString = Marshal.PtrToStringAnsi(retPtr);

                    if (string.IsNullOrEmpty(resultString))
                    {
                        returnCode = 2;
                        LogManager.GetCurrentClassLogger()?.Error(String.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", returnCode));
                    }
                    else
                    {
                        // Good stuff!
                        certRequest = new byte[resultString.Length];
                        // Copies the raw ANSI bytes that the DLL returned, not the decoded string.
                        // The length comes from PtrToStringAnsi, so the copy stops just before the
                        // native null terminator. For example, a 900-character request string
                        // produces a 900-byte array with no trailing zero.
                        Marshal.Copy(retPtr, certRequest, 0, resultString.Length);
                        certRequestSize = (uint)certRequest.Length;
                    }
                }
                else
                {
                    // A null pointer from the native call is reported as 1. An empty string is
                    // reported as 2 and an exception as 3, so callers can tell the three failures
                    // apart.
                    returnCode = 1;
                    LogManager.GetCurrentClassLogger()?.Error(String.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", returnCode));
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                returnCode = 3;
            }

            return returnCode;
        }

        protected override int onImportCertificate(string readerName, string KeyContainer, string pinCode, string certificateName, byte[] certificateData, uint certificateDataSize, string certType, string logFilePath = null)
        {
            // Every path through the try and the catch assigns this value before it is returned.
            int returnCode;

            try
            {
                if (this._sCardImportCertificateDelegate == null)
                {
                    throw new Exception("sCardImportCertificateDelegate is NULL");
                }

                // The certificate bytes are passed to the DLL as an ASCII string, so they must
                // already be text, such as PEM or Base64. certificateDataSize is not used; the
                // whole array is decoded.
                bool result = this._sCardImportCertificateDelegate(readerName, certificateName, Encoding.ASCII.GetString(certificateData), KeyContainer, pinCode, logFilePath, certType);
                if (result == false)
                {
                    // A false result from the native import becomes 1, and an exception becomes 2.
                    returnCode = 1;
                    LogManager.GetCurrentClassLogger()?.Error("Failed during pinvoke invocation of ImportCertificate. The log file may contain further details.");
                }
                else
                {
                    returnCode = 0;
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                returnCode = 2;
            }

            return returnCode;
        }

        protected override int onOTCheckCardContentValidity(string readerName, string logFilePath)
        {
            int returnCode = 0;

            try
            {
                if (this._OTCheckCardContentValidityDelegate == null)
                {
                    throw new Exception("OTCheckCardContentValidityDelegate is NULL");
                }

                returnCode = this._OTCheckCardContentValidityDelegate(readerName, logFilePath);
                // Only a negative result is logged as a failure. Zero and positive values are
                // returned as the DLL's own content-validity result.
                if (returnCode < 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(String.Format("Failed during pinvoke invocation of OTCheckCardContentValidity. The log file may contain further details."));
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // -1 is used for an exception so that it falls in the same negative, failure range
                // as native call errors.
                returnCode = -1;
            }

            return returnCode;
        }

        protected override int onOTCheckCardContentAndCacheClear(string readerName, string pin, string logFilePath)
        {
            int returnCode = 0;

            try
            {
                if (this._OTCheckCardContentAndCacheClearDelegate == null)
                {
                    throw new Exception("OTCheckCardContentAndCacheClearDelegate is NULL");
                }

                returnCode = this._OTCheckCardContentAndCacheClearDelegate(readerName, pin, logFilePath);
                // As with the validity check, only negative results are treated as failures here.
                if (returnCode < 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(String.Format("Failed during pinvoke invocation of OTCheckCardContentAndCacheClear. The log file may contain further details."));
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", e.Message));
                // -1 places an exception in the negative failure range that callers test for.
                returnCode = -1;
            }

            return returnCode;
        }
    }
}
