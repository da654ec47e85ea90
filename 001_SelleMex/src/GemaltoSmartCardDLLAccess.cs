/*
 * Loads a native smart-card access library into the process, picking the 32-bit or 64-bit build
 * from Environment.Is64BitProcess. It resolves nine of the library's exports into delegate fields,
 * and the base class's protected on* hooks are implemented by forwarding to those delegates. The
 * constructor runs loadGemaltoDLL, which loads the module and then calls mapGemaltoMethods, and it
 * throws on any nonzero result, so a constructed instance has every delegate mapped. The module
 * handle and loaded flag are shared state, cleared by unloadGemaltoDLL, which the finalizer also
 * calls. Each hook null-checks its delegate, catches exceptions, logs them through NLog and turns
 * them into an integer error code instead of rethrowing.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

using TaltaRen;
using BravaRaAPI;
using NLog;

namespace SelleMex
{
    /// <summary>
    /// Adapts the abstract GemaltoSCardDll hooks to native calls; each hook works only after the
    /// constructor has loaded and mapped the library.
    /// </summary>
    public class GemaltoSmartCardDLLAccess : GemaltoSCardDll
    {
        #region Delegate Definitions
        /// <summary>
        /// All delegates use the cdecl convention with ANSI string marshalling, so each .NET string
        /// reaches the native side as a null-terminated single-byte string. The ref Int32 retries
        /// is passed as a pointer and is both read and written by the native code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 APDUValidateSmartCardPINPtr(string readerName, string pinNumber, ref Int32 retries, string logFilePath);

        /// <summary>
        /// The return value is a pointer to a native ANSI string that onCreateKeyPair copies out;
        /// an IntPtr.Zero return means the call produced nothing.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate IntPtr CreateKeyPairPtr(string ReaderName, string CDN, string KeyContainerName, string KeySize, string pinCode, string LogFilePath, string CertType);

        /// <summary>
        /// The bool return uses default delegate marshalling, which reads a 4-byte Win32 BOOL from
        /// the native function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool DeleteAllPtr(string readerName, string pinCode, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 DeleteByContainerPtr(string readerName, string pinCode, string containerName, string logFilePath);

        /// <summary>
        /// The response array is marshalled as a pointer to its own data, so the native code writes
        /// straight into the caller's array, and respSz goes in as the capacity and comes back as
        /// the length written.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 EnumerateKeyContainersPtr(string readerName, byte[] response, ref UInt32 respSz, string logFilePath);

        /// <summary>
        /// Both byte arrays are caller-allocated output buffers, and each size is passed by
        /// reference as capacity in and length out.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 GetCertificateByContainerPtr(string readerName, string containerName, string pinCode, byte[] certBuffer, ref UInt32 certBufferSz, byte[] subjectBuffer, ref UInt32 subjectBufferSz, string logFilePath);

        /// <summary>
        /// ATRValueSz follows the same in/out convention: capacity on entry, bytes written on
        /// return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate Int32 GetSCardATRPtr(string readerName, byte[] ATRValue, ref Int32 ATRValueSz, string logFilePath);

        /// <summary>
        /// Returns a raw pointer that onGetSCardSerialNumber hands back unchanged. Nothing in this
        /// class frees it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate IntPtr GetSerialNumberPtr(string readerName, string logFilePath);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool ImportCertificatePtr(string ReaderName, string CertName, string CertData, string KeyContainerName, string pinCode, string LogFilePath, string CertType);

        #endregion

        #region Delegate Storage
        /// <summary>
        /// Delegate slots, one per native export. They stay null until mapGemaltoMethods fills
        /// them, and every hook refuses to call a null slot.
        /// </summary>
        private GemaltoSmartCardDLLAccess.APDUValidateSmartCardPINPtr _APDUValidateSmartCardPINDelegate = null;
        private GemaltoSmartCardDLLAccess.GetSerialNumberPtr _GetSerialNumberDelegate = null;
        private GemaltoSmartCardDLLAccess.GetSCardATRPtr _GetSCardATRDelegate = null;
        private GemaltoSmartCardDLLAccess.EnumerateKeyContainersPtr _EnumerateKeyContainersDelegate = null;
        private GemaltoSmartCardDLLAccess.DeleteByContainerPtr _DeleteByContainerDelegate = null;
        private GemaltoSmartCardDLLAccess.DeleteAllPtr _DeleteAllDelegate = null;
        private GemaltoSmartCardDLLAccess.GetCertificateByContainerPtr _GetCertificateByContainerDelegate = null;
        private GemaltoSmartCardDLLAccess.CreateKeyPairPtr _CreateKeyPairDelegate = null;
        private GemaltoSmartCardDLLAccess.ImportCertificatePtr _ImportCertificateDelegate = null;
        #endregion

        #region Storage Variables

        /// <summary>
        /// Library file names for each bitness. The constructor sets both, and loadGemaltoDLL
        /// copies one of them into _activeDllName.
        /// </summary>
        private string _dllName64Bit = null;
        private string _dllName32Bit = null;
        private string _activeDllName = null;

        /// <summary>
        /// _hModule and _libraryLoaded are set and cleared together. unloadGemaltoDLL needs both to
        /// be set before it frees anything.
        /// </summary>
        private IntPtr _hModule = IntPtr.Zero;
        private bool _libraryLoaded = false;

        #endregion


        #region Construction, Initialization, Destruction

        /// <summary>
        /// Loads and maps the library immediately, so an object that constructs successfully is
        /// ready for every hook.
        /// </summary>
        public GemaltoSmartCardDLLAccess(string logFilePathLocal) : base(logFilePathLocal, false)
        {
            _dllName32Bit = "smartcardaccess32.dll";
            _dllName64Bit = "smartcardaccess64.dll";

            // Ensure the delegates are set to null.
            _APDUValidateSmartCardPINDelegate = null;
            _GetSerialNumberDelegate = null;
            _GetSCardATRDelegate = null;
            _EnumerateKeyContainersDelegate = null;
            _DeleteByContainerDelegate = null;
            _DeleteAllDelegate = null;
            _GetCertificateByContainerDelegate = null;
            _CreateKeyPairDelegate = null;
            _ImportCertificateDelegate = null;
            
            // Load the Gemalto shared library
            if (loadGemaltoDLL() != 0)
            {
                // Both a load failure (code 2) and a mapping failure (code 1) end here, so
                // construction never returns a half-mapped instance.
                throw new System.Exception("Failed to load the Gemalto DLL into the process.");
            }

        }

        /// <summary>
        /// Frees the module when the object is collected. If the library was already unloaded,
        /// unloadGemaltoDLL simply returns 1 and does nothing.
        /// </summary>
        ~GemaltoSmartCardDLLAccess()
        {
            unloadGemaltoDLL();
        }


        #endregion


        #region Methods

        /// <summary>
        /// Method to load the Gemalto DLL into the process address space (via LoadLibary WinAPI), 
        /// and to locate the required functions, retrieving and storing the procedures addresses for
        /// use at runtime.
        /// </summary>
        /// <returns></returns>
        protected Int32 loadGemaltoDLL()
        {
            // Return codes: 0 means loaded and mapped, 1 means already loaded or a mapping failure
            // reported by mapGemaltoMethods, and 2 means an exception during loading.
            Int32 rCode = 0;

            try
            {
                // Does not import Library unless it has already been loaded.
                if (_libraryLoaded == false)
                {
                    // Get the full DLL name based upon the required bit-level of the client process,
                    // whether this be a 32 or a 64 bit process.
                    if (Environment.Is64BitProcess == true)
                    {
                        // A process can only load a native DLL of its own bitness, so a 64-bit
                        // process must use the 64-bit build.
                        _activeDllName = _dllName64Bit;
                    }
                    else
                    {
                        _activeDllName = _dllName32Bit;
                    }

                    // Load the library using the lpLibFilename parameter.
                    _hModule = Utilities.loadLibrary(_activeDllName);
                    // Utilities.loadLibrary signals failure with IntPtr.Zero; throwing here routes
                    // that failure into the catch below, which yields code 2.
                    if (_hModule == IntPtr.Zero)
                    {
                        throw new System.Exception(String.Format("Failed to load library '{0}'", _activeDllName));
                    }
                    // The flag is set before mapping, so if the mapping step throws, the catch
                    // block sees a loaded library and unloads it.
                    _libraryLoaded = true;

                    // The result from mapGemaltoMethods is passed through as-is: 0 when all nine
                    // exports map and 1 otherwise.
                    rCode = mapGemaltoMethods(_hModule);
                }
                else
                {
                    // A second call leaves the existing handle and delegates untouched and reports
                    // 1.
                    rCode = 1;
                }
            }
            catch (Exception ex)
            {
                // Unloading on failure keeps _hModule and _libraryLoaded consistent, so a later
                // load attempt starts from a clean state.
                rCode = 2;
                if (_libraryLoaded == true)
                {
                    unloadGemaltoDLL();
                }

                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }
            }

            return rCode;
        }

        /// <summary>
        /// Simple oppoiste of the LoadGemaltoDLL method, allowing the consumer object to forcibly unload
        /// the DLL. 
        /// </summary>
        /// <returns>Usually this will not have to be called since
        /// the destructor for the consumer object will be called upon application exit.</returns>
        protected Int32 unloadGemaltoDLL()
        {
            // Return codes: 0 means freed, 1 means nothing was loaded, 2 means an exception, and
            // any other value is the CommonReturnCode from Utilities.freeLibrary cast to an
            // integer.
            Int32 rCode = 0;

            try
            {
                // Both conditions must hold, so a handle without the flag, or the flag without a
                // handle, is treated as not loaded and returns 1.
                if ((_hModule != IntPtr.Zero) && (_libraryLoaded == true))
                {
                    // Even when freeing reports a failure, the handle and flag are still cleared
                    // below, so this object never tries to free the same handle twice.
                    CommonReturnCode isFreed = Utilities.freeLibrary(_hModule);
                    if (isFreed != CommonReturnCode.OK)
                    {
                        rCode = (Int32)isFreed;
                    }

                    _hModule = IntPtr.Zero;
                    _libraryLoaded = false;
                }
                else
                {
                    // Reached on a second unload or from the finalizer after an explicit unload;
                    // it is harmless.
                    rCode = 1;
                }
            }
            catch (Exception ex)
            {
                // The handle and flag are left as they were when freeLibrary throws.
                rCode = 2;

                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }
            }

            return (Int32)rCode;
        }

        /// <summary>
        /// By providing the module handle to the DLL that exports the methods used to access a Gemalto Smart Card,
        /// this method will assign class level delegates to each method. If any individual method fails to map, the entire method fails.
        /// The method will return 0 if successful, 1 on failure.
        /// </summary>
        /// <param name="hModule">The DLL module handle, returned from the call to LoadLibrary (Win32 API).</param>
        /// <returns>Integer return code - 0 on success, 1 on failure</returns>
        protected Int32 mapGemaltoMethods(IntPtr hModule)
        {
            // The exports are mapped one by one in a fixed order, and the first one that fails
            // throws and stops the rest. Delegates mapped before the failure keep their values,
            // but the constructor discards the instance anyway.
            Int32 rCode = 0;
            IntPtr routineAddr = IntPtr.Zero;

            try
            {
                // Utilities.mapDLLFuncPtrToDelegate receives the delegate field by ref and fills
                // it in. Each export name string must match the native symbol exactly.
                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.APDUValidateSmartCardPINPtr>(hModule, "APDUValidateSmartCardPIN", ref _APDUValidateSmartCardPINDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'APDUValidateSmartCardPIN' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.GetSerialNumberPtr>(hModule, "GetSerialNumber", ref _GetSerialNumberDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'GetSerialNumber' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.GetSCardATRPtr>(hModule, "GetSCardATR", ref _GetSCardATRDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'GetSCardATR' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.EnumerateKeyContainersPtr>(hModule, "EnumerateKeyContainers", ref _EnumerateKeyContainersDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'EnumerateKeyContainers' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.DeleteByContainerPtr>(hModule, "DeleteByContainer", ref _DeleteByContainerDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'DeleteByContainer' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.DeleteAllPtr>(hModule, "DeleteAll", ref _DeleteAllDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'DeleteAll' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.GetCertificateByContainerPtr>(hModule, "GetCertificateByContainer", ref _GetCertificateByContainerDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'GetCertificateByContainer' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.CreateKeyPairPtr>(hModule, "CreateKeyPair", ref _CreateKeyPairDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'CreateKeyPair' method.");
                }

                if (Utilities.mapDLLFuncPtrToDelegate<GemaltoSmartCardDLLAccess.ImportCertificatePtr>(hModule, "ImportCertificate", ref _ImportCertificateDelegate) != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("Could not successfully map the 'ImportCertificate' method.");
                }

            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                // Every mapping failure becomes code 1 after the message naming the export has
                // been logged.
                rCode = 1;
            }

            return rCode;
        }

        #endregion


        #region Mandatory Interface Method Implementations (from GemaltoSCardDll)

        /// <summary>
        /// Returns 0 once the native call returns, even if the pointer it gave back is IntPtr.Zero,
        /// so callers must check serialNo themselves; 2 means an exception.
        /// </summary>
        protected override Int32 onGetSCardSerialNumber(string readerName, ref IntPtr serialNo, string logFilePath)
        {
            Int32 rc;
            IntPtr pAnsiResult = IntPtr.Zero;

            // Cleared first so that an exception path hands the caller IntPtr.Zero rather than a
            // stale pointer.
            serialNo = IntPtr.Zero;

            try
            {
                if (_GetSerialNumberDelegate == null)
                {
                    throw new InvalidOperationException("GetSerialNumberDelegate is NULL.");
                }

                pAnsiResult = _GetSerialNumberDelegate(readerName, logFilePath);
                // The pointer is passed through without copying, so the memory it points to stays
                // owned by the native library.
                serialNo = pAnsiResult;
                rc = 0;
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                rc = 2;
            }

            return rc;
        }

        /// <summary>
        /// Uses the PIN-validation export with a null PIN and reads the retry count back through
        /// retryCount. The native result is returned as-is: 0 is success, a negative value is a
        /// native-side error described in the DLL's log, and a positive value is logged as an error
        /// code. An exception returns 2.
        /// </summary>
        protected override Int32 onGetSCardRetryCount(string readerName, ref Int32 retryCount, string logFilePath = null)
        {
            Int32 rc;

            try
            {
                if (_APDUValidateSmartCardPINDelegate == null)
                {
                    throw new InvalidOperationException("APDUValidateSmartCardPINDelegate is NULL.");
                }

                // The null PIN is marshalled as a null pointer, and retryCount is overwritten by
                // whatever the native code writes.
                rc = _APDUValidateSmartCardPINDelegate(readerName, null, ref retryCount, logFilePath);
                if (rc == 0)
                {
                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Info(String.Format("Successfully retrieved PIN Retry Count = {0}", retryCount));
                    }
                }
                else if (rc < 0)
                {
                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error("Error obtaining Smart Card PIN Retry Count. DLL logs may contain more information.");
                    }
                }
                else if (rc > 0)
                {
                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error(String.Format("Failed to obtain Smart Card PIN Retry Count. Error Code - {0}", rc));
                    }
                }
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                rc = 2;
            }

            return rc;
        }

        /// <summary>
        /// Uses the same return convention as onGetSCardRetryCount, except that an exception
        /// returns -99, which keeps it apart from positive native codes. Even on a positive result,
        /// retryCount still holds the value the native code wrote.
        /// </summary>
        protected override Int32 onValidateSCardPIN(string readerName, string pinNumber, ref Int32 retryCount, string logFilePath = null)
        {
            Int32 rc = 0;

            try
            {
                if (_APDUValidateSmartCardPINDelegate == null)
                {
                    throw new InvalidOperationException("APDUValidateSmartCardPINDelegate NULL.");
                }

                // The PIN is passed as an ANSI string, so characters outside the current code page
                // do not reach the card as typed.
                rc = _APDUValidateSmartCardPINDelegate(readerName, pinNumber, ref retryCount, logFilePath);
                if (rc == 0)
                {
                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Info(String.Format("Successfully validated Smart Card PIN. Retry Count = {0}", retryCount));
                    }
                }
                else if (rc < 0)
                {
                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error("Error validating the Smart Card PIN. DLL logs may contain more information.");
                    }
                }
                else if (rc > 0)
                {
                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error(String.Format("Failed to validate Smart Card PIN Retry Count = {0}", retryCount));
                    }
                }
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                // -99 is returned only from this catch and is not produced by the code above it.
                rc = -99;
            }

            return rc;
        }

        /// <summary>
        /// Returns the native result, or 2 on an exception. ATRValue is set only when the native
        /// call returns 0, so on any failure the caller's string is left unchanged.
        /// </summary>
        protected override Int32 onGetSCardATR(string readerName, ref string ATRValue, string logFilePath = null)
        {
            Int32 rc = 0;

            // retLen goes in as the buffer capacity of 512 bytes and comes back as the number of
            // bytes written. For example, if the native side writes 20 bytes and sets retLen to
            // 20, the string below has 20 characters.
            Int32 retLen = 512;
            Byte[] ATRBytes = new Byte[retLen];

            try
            {
                if (_GetSCardATRDelegate == null)
                {
                    throw new InvalidOperationException("GetSCardATRDelegate is NULL.");
                }

                rc = _GetSCardATRDelegate(readerName, ATRBytes, ref retLen, logFilePath);
                if (rc == 0)
                {
                    // ASCII decoding maps each byte to one character and turns bytes above 0x7F
                    // into '?'. Only the first retLen bytes are read, and the rest of the buffer
                    // is ignored.
                    ATRValue = System.Text.Encoding.ASCII.GetString(ATRBytes, 0, retLen);
                }
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                rc = 2;
            }

            return rc;
        }

        /// <summary>
        /// The caller must allocate response and set respSz to its capacity. The native result is
        /// returned directly, or 2 on an exception.
        /// </summary>
        protected override Int32 onEnumerateKeyContainers(string readerName, ref byte[] response, ref UInt32 respSz, string logFilePath)
        {
            try
            {
                if (_EnumerateKeyContainersDelegate == null)
                {
                    throw new InvalidOperationException("GetSCardATRDelegate is NULL.");
                }

                // The array reference itself is never replaced. Only its contents and respSz
                // change.
                return _EnumerateKeyContainersDelegate(readerName, response, ref respSz, logFilePath);
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                // This catch also handles a null delegate, so code 2 cannot be told apart from a
                // native code of 2.
                return 2;
            }
        }

        /// <summary>
        /// A thin pass-through: it returns the native result from DeleteByContainer, or 2 if the
        /// delegate is missing or the call throws.
        /// </summary>
        protected override Int32 onDeleteKeyContainer(string readerName, string pinCode, string containerName, string logFilePath)
        {
            try
            {
                if (_DeleteByContainerDelegate == null)
                {
                    throw new InvalidOperationException("DeleteByContainerDelegate is NULL");
                }

                return _DeleteByContainerDelegate(readerName, pinCode, containerName, logFilePath);
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                return 2;
            }
        }

        /// <summary>
        /// Turns the native bool into the class's integer convention: 0 for true, 1 for false, 2
        /// for an exception.
        /// </summary>
        protected override Int32 onDeleteAllContainersOnApplet(string readerName, string pinCode, string logFilePath)
        {
            Int32 rCode = 0;

            try
            {
                if (_DeleteAllDelegate == null)
                {
                    throw new InvalidOperationException("DeleteAllDelegate is NULL");
                }

                // The result depends only on the BOOL returned by the native call. No further
                // detail is available here beyond the DLL's own log.
                rCode = _DeleteAllDelegate(readerName, pinCode, logFilePath) == true ? 0 : 1;
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                rCode = 2;
            }

            return rCode;
        }

        /// <summary>
        /// Both buffers must be allocated by the caller with their sizes set to capacity. The
        /// native code fills the arrays in place and updates both sizes. The native result is
        /// returned, or 2 on an exception.
        /// </summary>
        protected override Int32 onGetCertificateByContainer(string readerName, string keyContainer, string pinCode, ref Byte[] rawCertificate, ref UInt32 rawCertificateSize, ref Byte[] rawSubject, ref UInt32 rawSubjectSize, string logFilePath = null)
        {
            Int32 rc = 0;

            try
            {
                if (_GetCertificateByContainerDelegate == null)
                {
                    throw new InvalidOperationException("GetCertificateByContainerDelegate is NULL");
                }

                // The arrays are passed by value to the delegate, so their references stay the
                // same and only their contents and the two size values change.
                rc = _GetCertificateByContainerDelegate(readerName, keyContainer, pinCode, rawCertificate, ref rawCertificateSize, rawSubject, ref rawSubjectSize, logFilePath);
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                rc = 2;
            }

            return rc;
        }

        /// <summary>
        /// Codes: 0 means the request bytes were copied out, 1 means the native call returned a
        /// null pointer, 2 means it returned an empty string, and 3 means an exception. certRequest
        /// and certRequestSz are non-empty only when the code is 0.
        /// </summary>
        protected override Int32 onCreateKeyPair(string readerName, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref Byte[] certRequest, ref UInt32 certRequestSz, string logFilePath = null)
        {
            Int32 rc = 0;

            IntPtr unMngBuffer = IntPtr.Zero;

            // Resetting the outputs first means every failure path leaves the caller with null and
            // 0 rather than stale data.
            certRequest = null;
            certRequestSz = 0;
            try
            {
                if (_CreateKeyPairDelegate == null)
                {
                    throw new InvalidOperationException("CreateKeyPairDelegate is NULL");
                }

                // Note that the native parameter order differs from this method's: CDN comes
                // before keyContainer, and certType comes last, after logFilePath.
                unMngBuffer = _CreateKeyPairDelegate(readerName, CDN, keyContainer, keySize, pinCode, logFilePath, certType);
                if (unMngBuffer != IntPtr.Zero)
                {
                    // Buffer contains an ASCII string.
                    String pendingCertCSR = Marshal.PtrToStringAnsi(unMngBuffer);

                    // PtrToStringAnsi stops at the first null byte, so an empty result means the
                    // native side returned a buffer whose first byte is zero.
                    if (String.IsNullOrEmpty(pendingCertCSR) == true)
                    {
                        // An exception was thrown during the CreateKeyPair process.
                        rc = 2;
                        NLog.Logger logger = LogManager.GetCurrentClassLogger();
                        if (logger != null)
                        {
                            logger.Error(String.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", rc));
                        }
                    }
                    else
                    {
                        // The string length is used as the byte count, which equals the byte
                        // length for single-byte ANSI text. For example, a 1,000-character request
                        // becomes a 1,000-byte array with certRequestSz of 1,000 and no trailing
                        // null.
                        certRequest = new Byte[pendingCertCSR.Length];
                        // The bytes are copied straight from native memory rather than re-encoded
                        // from the string, so the caller gets the exact bytes the native side
                        // produced.
                        Marshal.Copy(unMngBuffer, certRequest, 0, pendingCertCSR.Length);
                        certRequestSz = (UInt32)certRequest.Length;
                    }
                }
                else
                {
                    // A null pointer gets its own code, 1, separate from the empty-string case,
                    // which returns 2.
                    rc = 1;
                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error(String.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", rc));
                    }
                }
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                // The exception code here is 3, not 2, because 2 already means an empty native
                // result in this method.
                rc = 3;
            }

            return rc;
        }

        /// <summary>
        /// Sends certificateData to the native import as an ASCII string, so the data must be text:
        /// any byte above 0x7F becomes '?'. The whole array is decoded. Codes: 0 means the native
        /// call returned true, 1 means false, 2 means an exception or a null delegate.
        /// </summary>
        protected override Int32 onImportCertificate(string readerName, string KeyContainer, string pinCode, string certificateName, byte[] certificateData, UInt32 certificateDataSize, string certType, string logFilePath = null)
        {
            Int32 rc;

            try
            {
                if (_ImportCertificateDelegate == null)
                {
                    throw new InvalidOperationException("ImportCertificateDelegate is NULL");
                }
                // The argument order follows the native signature: name, data, container, PIN, log
                // path, type.
                if (_ImportCertificateDelegate(readerName, certificateName, System.Text.Encoding.ASCII.GetString(certificateData), KeyContainer, pinCode, logFilePath, certType) == false)
                {
                    // A false result carries no native error code, so the DLL's log file is the
                    // only source of further detail.
                    rc = 1;

                    NLog.Logger logger = LogManager.GetCurrentClassLogger();
                    if (logger != null)
                    {
                        logger.Error("Failed during pinvoke invocation of ImportCertificate. The log file may contain further details.");
                    }
                }
                else
                {
                    rc = 0;
                }
            }
            catch (Exception ex)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                if (logger != null)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }

                rc = 2;
            }
            return rc;
        }


        #endregion

    }
}
