using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using TaltaRen;
using NLog;

namespace SelleMex
{
    /// <summary>
    /// This class encapsulates all wrapper methods around native calls specific to middlewares provided by
    /// Oberthur, exposed through otsmartcardaccess32.dll.
    /// </summary>
    public class OberthurSCard32Dll : OberthurSCardDll
    {
        // Pinvoke declarations and internal method wrappers.

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected static extern int ValidateSmartCardPIN(string readerName, UInt32 options, string pinNumber,
            ref int retries, string logFilePath);

        /// <summary>
        /// A bool return is marshalled as a 4-byte Win32 BOOL by default, so any nonzero native
        /// value reads as true.
        /// </summary>
        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected static extern bool GetATRMiddlewareDetection(byte[] respVal, ref UInt32 respValSz,
            string logFilePath);

        /// <summary>
        /// Returns IntPtr rather than string so the marshaler never frees the native buffer; the
        /// raw pointer is passed to the caller unconverted.
        /// </summary>
        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected static extern IntPtr sCardGetSerialNumber(string readerName, string logFilePath);

        /// <summary>
        /// The [Out] byte array gets native writes. respSz must hold the buffer length on entry and
        /// receives the response length.
        /// </summary>
        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected static extern int GetEnrollmentMode(
          [Out] byte[] response,
          ref UInt32 respSz,
          string logFilePath);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern bool SwitchEnrollmentMode(
            [In] string enrollmentMode, [In] string logFileName);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern bool
            SetATRMiddlewareDetection(string ATRMode, string logFileName);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int OTMiddlewareDetection(uint MWOptions,
            string logFilePath);

        /// <summary>
        /// This entry point takes no log path, so the logFilePath given to the wrapper cannot be
        /// passed on.
        /// </summary>
        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int OTJSONMiddlewareDetection([Out] byte[] JSONValue,
            ref int JSONValueSz);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int GetSCardATR(string readerName,
            [Out] byte[] ATRValue, ref int ATRValueSz, string logFilePath);

        /// <summary>
        /// The caller supplies the response buffer and sets respSz to its length. Native code
        /// writes the container list and updates respSz.
        /// </summary>
        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int EnumerateKeyContainers(string readerName,
            [Out] byte[] response, ref UInt32 respSz, string logFilePath);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int DeleteByContainer(string readerName, string pinCode,
            string containerName, string logFilePath);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern bool DeleteAll(string readerName, string pinCode,
            string logFilePath);

        /// <summary>
        /// Both buffers are sized by the caller through their ref sizes. Each size is updated by
        /// native code to the length it wrote.
        /// </summary>
        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int GetCertificateByContainer(string readerName,
            string containerName, string pinCode,
            [Out] byte[] certBuffer, ref UInt32 certBufferSz,
            [Out] byte[] subjectBuffer, ref UInt32 subjectBufferSz,
            string logFilePath);

        /// <summary>
        /// Returns IntPtr rather than string so the marshaler never frees the native buffer itself,
        /// which it would do for a string return; onCreateKeyPair reads the text from the pointer
        /// instead.
        /// </summary>
        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern IntPtr CreateKeyPair(string readerName, string CDN,
            string keyContainerName, string keySize, string pinCode, string certType,
            string logFilePath);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern bool sCardImportCertificate(string readerName,
            string certName, string certData, string keyContainerName,
            string pinCode, string logFilePath, string certType);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int OTCheckCardContentValidity(string readerName,
            string logFilePath);

        [DllImport("otsmartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        protected internal static extern int OTCheckCardContentAndCacheClear(string readerName,
            string pin, string logFilePath);

        /// <summary>
        /// Class Constructor
        /// This class encapsulates all wrapper methods around native calls specific to middlewares provided by
        /// Oberthur, exposed through otsmartcardaccess32.dll.
        /// </summary>
        /// <param name="logFilePathLocal">The log file path for the methods that come from otsmartcardaccess32.dll.
        /// </param>
        public OberthurSCard32Dll(String logFilePathLocal) : base(logFilePathLocal, false) { }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to retrieve the smart card
        /// PIN retry count.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="retryCount">Variable to store the PIN Retry Count.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, >0 on failure, <0 on error invoking native api. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onGetSCardRetryCount(string readerName,
            ref int retryCount, string logFilePath = null)
        {
            // method is called with only one option specified to fetch the retry count.
            int _rc = ValidateSmartCardPIN(readerName, 1, null, ref retryCount, logFilePath);

            // Three ranges are used: 0 is success, below 0 means the native call could not be
            // carried out, and above 0 is a failure code from the card or middleware. The code is
            // returned unchanged in every case.
            if(_rc == 0)
            {
                LogManager.GetCurrentClassLogger()?.Info($"Successfully retrieved PIN Retry Count = {retryCount}");
            }
            else if(_rc <0)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Error obtaining Smart Card PIN Retry Count. DLL logs may contain more information.");
            }
            else if(_rc > 0)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Failed to obtain Smart Card PIN Retry Count. Error Code - {_rc}");
            }

            return _rc; 
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to validate the
        /// smart card PIN code.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="pinNumber">The smart card PIN number.</param>
        /// <param name="retryCount">Variable to store the PIN Retry Count.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, >0 on failure, <0 on error invoking native api. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onValidateSCardPIN(string readerName, string pinNumber,
            ref int retryCount, string logFilePath = null)
        {
            // The failure log prints retryCount as it stands after the call.
            int _rc = ValidateSmartCardPIN(readerName, (UInt32)SCardAPI.PIN_OPTIONS.ACTUAL_PIN, pinNumber, ref retryCount, logFilePath);
            if (_rc == 0)
            {
                LogManager.GetCurrentClassLogger()?.Info($"Successfully validated Smart Card PIN. Retry Count = {retryCount}");
            }
            else if (_rc < 0)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Error validating the Smart Card PIN. DLL logs may contain more information.");
            }
            else if (_rc > 0)
            {
                // The retry count is logged here, but the PIN is not, so the PIN never reaches the
                // log.
                LogManager.GetCurrentClassLogger()?.Error($"Failed to validate Smart Card PIN Retry Count = {retryCount}");
            }

            return _rc;
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to obtain the ATR based
        /// middleware detection response.</para>
        /// </summary>
        /// <param name="response">A byte array that will contain the response.</param>
        /// <param name="respSz">The size of the response array; receives the size of the response.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>true on Success, false on failure. On failure
        /// please review the log file for any relevant details.</returns>
        protected override bool onGetSeries8ATRMiddlewareDetection(ref byte[] response, ref UInt32 respSz,
            string logFilePath)
        {
            // The byte array is not marked [Out], but a blittable byte array is pinned during the
            // call. Native writes still land in the caller's buffer, and respSz comes back with
            // the response length.
            bool retCode = GetATRMiddlewareDetection(response, ref respSz, logFilePath);

            if (!retCode)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Failed to invoke GetATRMiddlewareDetection from otsmartcardaccess32.dll.");
            }

            return retCode;
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to obtain the smart card
        /// serial number.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="serialNo">Receives the pointer to the serial number returned by native code.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, 2 on an exception invoking the native api.</returns>
        protected override int onGetSCardSerialNumber(string readerName, ref IntPtr serialNo,
            string logFilePath)
        {
            int retCode = 0;
            IntPtr retIntPtr = IntPtr.Zero;

            // Reset first so that an exception leaves Zero in serialNo. A Zero pointer from native
            // code still returns 0, so callers must check serialNo as well as the result code.
            serialNo = IntPtr.Zero;

            try
            {
                retIntPtr = sCardGetSerialNumber(readerName, logFilePath);
                serialNo = retIntPtr;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception Occurred - {ex.Message}");
                // An exception from the call, such as a missing DLL or entry point, is turned into
                // 2 instead of being thrown to the caller.
                retCode = 2;
            }

            return retCode;
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to obtain the enrollment mode
        /// of the card.</para>
        /// </summary>
        /// <param name="response">The raw response containing the enrollment mode.</param>
        /// <param name="respSz">The size of the response from this call.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>true on Success, false on failure. On failure
        /// please review the log file for any relevant details.</returns>
        protected override bool onGetEnrollmentMode(ref byte[] response, ref UInt32 respSz,
            string logFilePath)
        {
            // The native int result is reduced to a bool: only 0 counts as success. Any other code
            // is lost after it is logged.
            int retCode = GetEnrollmentMode(response, ref respSz, logFilePath);
            if (retCode != 0)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Failed to invoke GetEnrollmentMode from otsmartcardaccess32.dll.");
            }

            return (retCode == 0);
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to switch the enrollment mode
        /// of the card.</para>
        /// </summary>
        /// <param name="enrollmentMode">The enrollment mode to be set.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>true the mode has been successfully switched, false mode switching failed. On failure
        /// please review the log file for any relevant details.</returns>
        protected override bool onSwitchEnrollmentMode(string enrollmentMode, string logFilePath)
        {
            // The native bool is returned directly, with no logging here.
            return SwitchEnrollmentMode(enrollmentMode, logFilePath);
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to set the ATR detection mode.</para>
        /// </summary>
        /// <param name="ATRMode">The ATR detection mode to be set.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>true if the mode has been successfully switched to the paramter specified.
        /// false if the mode switching failed. On failure
        /// please review the log file for any relevant details.</returns>
        protected override bool onSetATRMiddlewareDetection(string ATRMode, String logFilePath)
        {
            // The native bool is returned directly, with no logging here.
            return SetATRMiddlewareDetection(ATRMode, logFilePath);
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to detect the middleware
        /// using the specified option.</para>
        /// </summary>
        /// <param name="MWOption">The middleware detection option.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>The result returned by the native api.</returns>
        protected override int onOTMiddlewareDetection(OTMiddlewareDetection MWOption,
            string logFilePath)
        {
            // The enum is cast to int first and then to uint for the native option flags. A
            // negative member would wrap around, for example -1 becomes 4294967295.
            return OTMiddlewareDetection((uint)(int)MWOption, logFilePath);
        }

        /// <summary>
        /// <para>This method invokes into the otsmartcardaccess32.dll to obtain the middleware
        /// detection details as a JSON string.</para>
        /// </summary>
        /// <param name="logFilePath">Not used by the native api.</param>
        /// <returns>The JSON response returned by the native api, or null when the call fails.</returns>
        protected override string onJSONOTMiddlewareDetection(string logFilePath)
        {
            // The buffer size and the in/out size must start equal, so native code knows it may
            // write at most 512 bytes.
            byte[] respBuffer = new byte[512];
            int respBufferSize = 512;

            // A failed call returns null, which the caller reports as an error.
            if (OTJSONMiddlewareDetection(respBuffer, ref respBufferSize) != 0)
            {
                return null;
            }

            // Decodes only the length written back by native code, not the whole 512 byte buffer.
            // For example, a reported size of 40 turns just the first 40 bytes into the JSON
            // string.
            return Encoding.ASCII.GetString(respBuffer, 0, respBufferSize);
        }

        /// <summary>
        /// <para>This method obtains the ATR of the card.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="ATRValue">Receives the ATR value on success.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, >0 on failure, <0 on error invoking native api. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onGetSCardATR(string readerName, ref string ATRValue,
            string logFilePath = null)
        {
            // The 512 byte buffer and the starting size must match, because native code uses the
            // size as its limit and writes back the real ATR length.
            byte[] retResponse = new byte[512];
            int retRespSize = 512;
            int _rc = GetSCardATR(readerName, retResponse, ref retRespSize, logFilePath);

            // ATRValue is only assigned on success. On any other result it keeps the caller's
            // value.
            if (_rc == 0)
            {
                ATRValue = Encoding.ASCII.GetString(retResponse, 0, retRespSize);
            }
            return _rc;
        }

        /// <summary>
        /// <para>This method retrieves the list of all key containers on the
        /// smart card in a specific reader.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="response">Buffer that receives the container names.</param>
        /// <param name="respSz">Size of the response buffer; receives the size of the response.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, >0 on failure, <0 on error invoking native api. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onEnumerateKeyContainers(string readerName, ref byte[] response,
            ref UInt32 respSz, string logFilePath)
        {
            // The response array and respSz are passed through as they are. The caller owns the
            // buffer and must set respSz to its length before the call.
            return EnumerateKeyContainers(readerName, response, ref respSz, logFilePath);
        }

        /// <summary>
        /// <para>This method deletes a specific container from the smart card.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="pinCode">Pin Code of the smart card.</param>
        /// <param name="containerName">Container name.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, >0 on failure, <0 on error invoking native api. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onDeleteKeyContainer(string readerName, string pinCode,
            string containerName, string logFilePath)
        {
            // The native result is returned as it is, with no logging, so the caller must handle
            // and log failures.
            return DeleteByContainer(readerName, pinCode, containerName, logFilePath);
        }

        /// <summary>
        /// <para>This method deletes all containers on the applet.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="pinCode">Pin Code of the smart card.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, 1 on failure. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onDeleteAllContainersOnApplet(string readerName, string pinCode,
            string logFilePath)
        {
            // The native bool is mapped to 0 or 1 so this method follows the same int result
            // convention as the other delete call.
            return DeleteAll(readerName, pinCode, logFilePath) ? 0 : 1;
        }

        /// <summary>
        /// <para>This method gets the certificate stored in a key container of the smart card.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="keyContainer">The key container holding the certificate.</param>
        /// <param name="pinCode">pin Code of the smart card.</param>
        /// <param name="rawCertificate">Buffer that receives the certificate data.</param>
        /// <param name="rawCertificateSize">The size of the certificate buffer; receives the size of the certificate.</param>
        /// <param name="rawSubject">Buffer that receives the subject name.</param>
        /// <param name="rawSubjectSize">The size of the subject buffer; receives the size of the subject.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, >0 on failure, <0 on error invoking native api. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onGetCertificateByContainer(string readerName, string keyContainer,
            string pinCode, ref byte[] rawCertificate, ref UInt32 rawCertificateSize,
            ref byte[] rawSubject, ref UInt32 rawSubjectSize, string logFilePath = null)
        {
            // This is a direct pass-through. The caller-sized buffers and their in/out sizes go to
            // native code unchanged, and the native code is returned.
            return GetCertificateByContainer(readerName, keyContainer, pinCode,
                rawCertificate, ref rawCertificateSize, rawSubject, ref rawSubjectSize,
                logFilePath);
        }

        /// <summary>
        /// <para>This method creates a key pair on the smart card and returns the certificate request data
        /// needed for certificate issuance.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="keyContainer">The key container name.</param>
        /// <param name="pinCode">pin Code of the smart card.</param>
        /// <param name="keySize">Key size in bits.</param>
        /// <param name="CDN">The distinguished name.</param>
        /// <param name="certType">The certificate type.</param>
        /// <param name="certRequest">Receives the certificate request bytes.</param>
        /// <param name="certRequestSize">Receives the size of the certificate request.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, 1 when no request was returned, 2 when an empty request was returned,
        /// 3 on an exception invoking the native api.</returns>
        protected override int onCreateKeyPair(string readerName, string keyContainer,
            String pinCode, string keySize, string CDN, string certType,
            ref byte[] certRequest, ref UInt32 certRequestSize, string logFilePath = null)
        {
            int retCode = 0;
            IntPtr retIntPtr = IntPtr.Zero;

            // Cleared before the call so that on codes 1, 2 and 3 the caller always gets a null
            // array and a size of 0. Only code 0 fills them.
            certRequest = null;
            certRequestSize = 0;

            try
            {
                retIntPtr = CreateKeyPair(readerName, CDN, keyContainer, keySize, pinCode,
                    certType, logFilePath);
                if (retIntPtr != IntPtr.Zero)
                {
                    String retString = Marshal.PtrToStringAnsi(retIntPtr);
                    // A non-null pointer to an empty string is kept apart from a null pointer,
                    // giving 2 instead of 1, so callers can tell the two native outcomes apart.
                    if (String.IsNullOrEmpty(retString))
                    {
                        retCode = 2;
                        LogManager.GetCurrentClassLogger()?.Error($"Failed during pinvoke invocation of CreateKeyPair result code ({retCode})."
                            + " The log file may contain further details.");
                    }
                    else
                    {
                        // Sizes the copy from the decoded ANSI text, which stops at the first null
                        // byte, so the terminator is not copied. For example, a 300 character
                        // request gives a 300 byte array and certRequestSize of 300.
                        certRequest = new byte[retString.Length];
                        Marshal.Copy(retIntPtr, certRequest, 0, retString.Length);
                        certRequestSize = (uint)certRequest.Length;
                    }
                }
                else
                {
                    retCode = 1;
                    LogManager.GetCurrentClassLogger()?.Error($"Failed during pinvoke invocation of CreateKeyPair result code ({retCode})."
                        + " The log file may contain further details.");
                }


            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception Occurred - {ex.Message}");
                // An exception from the call or from marshalling the result gives 3, and
                // certRequest stays null.
                retCode = 3;
            }

            return retCode;
        }

        /// <summary>
        /// <para>This method imports a certificate into the smart card.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="KeyContainer">The key container the certificate belongs to.</param>
        /// <param name="pinCode">Pin Code of the smart card.</param>
        /// <param name="certificateName">The name of the certificate.</param>
        /// <param name="certificateData">The certificate data.</param>
        /// <param name="certificateDataSize">Size of the certificate data.</param>
        /// <param name="certType">The certificate type.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>0 on Success, 1 on failure, 2 on an exception invoking the native api. On failure
        /// please review the log file for any relevant details.</returns>
        protected override int onImportCertificate(string readerName, string KeyContainer,
            string pinCode, string certificateName, byte[] certificateData, uint certificateDataSize,
            string certType, string logFilePath = null)
        {
            int retCode = 0;
            try
            {
                // The byte array is turned into a string with Encoding.ASCII. Bytes above 0x7F
                // become '?', so the data must be 7-bit text. The whole array is decoded, whatever
                // certificateDataSize says.
                if (!sCardImportCertificate(readerName, certificateName,
                    Encoding.ASCII.GetString(certificateData), KeyContainer, pinCode,
                    logFilePath, certType))
                {
                    retCode = 1;
                    LogManager.GetCurrentClassLogger()?.Error("Failed during pinvoke invocation of ImportCertificate. The log file may contain further details.");
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception Occurred - {ex.Message}");
                // An exception from the call gives 2, kept apart from a plain false result from
                // native code, which gives 1.
                retCode = 2;
            }

            return retCode;
        }

        /// <summary>
        /// <para>This method performs the card content validation.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>The result of the native api, <0 on error; 2 on an exception invoking the native api.</returns>
        protected override int onOTCheckCardContentValidity(string readerName, string logFilePath)
        {
            int retCode = 0;

            try
            {
                retCode = OTCheckCardContentValidity(readerName, logFilePath);
                // Only negative native results are logged. Zero and positive values are returned
                // as they are, without a log entry.
                if(retCode < 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed during pinvoke invocation of OTCheckCardContentValidity. The log file may contain further details.");
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception Occurred - {ex.Message}");
                // An exception from the call, such as a missing DLL or entry point, is turned into
                // 2 instead of being thrown to the caller.
                retCode = 2;
            }

            return retCode;
        }

        /// <summary>
        /// <para>This method performs the card content check and clears the card cache.</para>
        /// </summary>
        /// <param name="readerName">The smart card reader name.</param>
        /// <param name="pin">The pin of the card</param>
        /// <param name="logFilePath">The path to the log file used by native code.</param>
        /// <returns>The result of the native api, <0 on error; 2 on an exception invoking the native api.</returns>
        protected override int onOTCheckCardContentAndCacheClear(string readerName, string pin,
            string logFilePath)
        {
            int retCode = 0;

            try
            {
                retCode = OTCheckCardContentAndCacheClear(readerName, pin, logFilePath);
                // Only negative native results are logged. Zero and positive values are returned
                // as they are, without a log entry.
                if (retCode < 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed during pinvoke invocation of OTCheckCardContentAndCacheClear. The log file may contain further details.");
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception Occurred - {ex.Message}");
                // An exception from the call, such as a missing DLL or entry point, is turned into
                // 2 instead of being thrown to the caller.
                retCode = 2;
            }

            return retCode;
        }
    }
}
