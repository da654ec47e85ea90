using NLog;
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SelleMex
{
    /// <summary>
    /// Wraps the native smartcardaccess32.dll through P/Invoke with Cdecl calls and ANSI strings,
    /// so it only works in a 32-bit process. A 64-bit process gets BadImageFormatException on the
    /// first call. Each override turns native results into int codes where 0 means success.
    /// </summary>
    public class GemaltoSCard32Dll : GemaltoSCardDll
    {
        #region DLLImports
        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected static extern int APDUValidateSmartCardPIN(string readerName, string pinNumber, ref int retries, string logFilePath);

        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected static extern IntPtr GetSerialNumber(string readerName, string logFilePath);

        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int GetSCardATR(string readerName, byte[] ATRValue, ref int ATRValueSz, string logFilePath);

        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int EnumerateKeyContainers(string readerName, byte[] response, ref UInt32 respSz, string logFilePath);

        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int DeleteByContainer(string readerName, string pinCode, string containerName, string logFilePath);

        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern bool DeleteAll(string readerName, string pinCode, string logFilePath);

        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int GetCertificateByContainer(string readerName, string containerName, string pinCode,
            byte[] certBuffer, ref uint certBufferSz, byte[] subjectBuffer, ref uint subjectBufferSz, string logFilePath);


        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern IntPtr CreateKeyPair(string ReaderName, string CDN,
            string KeyContainerName, string KeySize, string pinCode, string LogFilePath, string CertType);


        [DllImport("smartcardaccess32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern bool ImportCertificate(string ReaderName, string CertName, string CertData, 
            string KeyContainerName, string pinCode, string LogFilePath, string CertType);


        #endregion

        #region Constructors
        public GemaltoSCard32Dll(string logFilePathLocal) : base(logFilePathLocal, false)
        {
        }
        #endregion
        #region Function implementations
        protected override int onGetSCardRetryCount(string readerName, ref int retryCount, string logFilePath = null)
        {
            int retVal = 0;

            // A null PIN is passed so the native call only reports the remaining retries through
            // retryCount. The return code is passed back unchanged: negative values are DLL errors
            // and positive values are card failures.
            retVal = APDUValidateSmartCardPIN(readerName, null, ref retryCount, logFilePath);
            if (retVal == 0)
            {
                LogManager.GetCurrentClassLogger()?.Info(string.Format("Successfully retrieved PIN Retry Count = {0}", retryCount));
            }
            else if (retVal < 0)
            {
                LogManager.GetCurrentClassLogger()?.Error("Error obtaining Smart Card PIN Retry Count. DLL logs may contain more information.");
            }
            else if (retVal > 0)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to obtain Smart Card PIN Retry Count. Error Code -  {0}", retVal));
            }
            return retVal;
        }

        protected override int onValidateSCardPIN(string readerName, string pinNumber, ref int retryCount, string logFilePath = null)
        {

            // retryCount is updated by the native call even on failure, so callers can show the
            // attempts left after a wrong PIN.
            int retVal = APDUValidateSmartCardPIN(readerName, pinNumber, ref retryCount, logFilePath);
            if (retVal == 0)
            {
                LogManager.GetCurrentClassLogger()?.Info(string.Format("Successfully validated Smart Card PIN. Retry Count = {0}", retryCount));
            }
            else if (retVal < 0)
            {
                LogManager.GetCurrentClassLogger()?.Error("Error validating the Smart Card PIN. DLL logs may contain more information.");
            }
            else if (retVal > 0)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to validate Smart Card PIN Retry Count = {0}", retryCount));
            }

            return retVal;
        }

        protected override int onGetSCardSerialNumber(string readerName, ref IntPtr serialNo, string logFilePath)
        {
            int retVal = 0;
            IntPtr szSerialNo = IntPtr.Zero;
            // serialNo is reset before the call, so an exception leaves it as IntPtr.Zero. A zero
            // pointer from the DLL still returns 0, so callers must check the pointer itself.
            serialNo = IntPtr.Zero;
            try
            {
                szSerialNo = GetSerialNumber(readerName, logFilePath);
                serialNo = szSerialNo;
                retVal = 0;
            }
            catch (Exception Ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", Ex.Message));
                // This catches load and marshaling failures such as DllNotFoundException and maps
                // them to 2.
                retVal = 2;
            }
            return retVal;
        }

        protected override int onGetSCardATR(string readerName, ref string ATRValue, string logFilePath = null)
        {
            int retVal = 0;
            byte[] val = new byte[512];
            // size goes in as the buffer capacity and comes back as the actual ATR length. For
            // example, a returned size of 20 decodes only the first 20 bytes.
            int size = 512;
            retVal = GetSCardATR(readerName, val, ref size, logFilePath);
            // ATRValue is left unchanged on any non-zero result.
            if (retVal == 0)
            {
                ATRValue = Encoding.ASCII.GetString(val, 0, size);
            }
            return retVal;
        }

        /// <summary>
        /// EnumerateKeyContainers will return key container information in the supplied return buffer.
        /// The caller must supply an array of bytes to contain the key container information and must provide 
        /// the size of the array in the respSz argument.  If the request succeeds (return value = 0), 
        /// the API will return as much key container information as will fit in the buffer.
        /// If this buffer is not large enough to hold all container information, the API will return
        /// the required size of the return buffer in the 'respSz' argument and return a special
        /// return code ('1') indicating this situation.
        /// </summary>
        /// <param name="readerName"> readerName </param>
        /// <param name="response"> response buffer</param>
        /// <param name="respSz"> response buffer size</param>
        /// <returns>response buffer contents will return as containers separated by new line</returns>
        protected override int onEnumerateKeyContainers(string readerName, ref byte[] response, ref UInt32 respSz, string logFilePath)
        {
            // The array is passed without resizing, and respSz goes both ways. On code 1 the
            // caller must allocate respSz bytes and call again.
            return EnumerateKeyContainers(readerName, response, ref respSz, logFilePath);
        }

        /// <summary>
        /// DeleteKeyContainer function deletes the information in a key container that is on the smartcard, including the keys, the certificate, accounting information, and it frees 
        /// the entry in the card's internal name table for this key container.
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="pinCode"></param>
        /// <param name="containerName"></param>
        /// <param name="logFilePath"></param>
        /// <returns>Return Code -Refer SCardBaseAPI.cs for further details on error codes</returns>
        protected override int onDeleteKeyContainer(string readerName, string pinCode, string containerName, string logFilePath)
        {
            return DeleteByContainer(readerName, pinCode, containerName, logFilePath);
        }

        /// <summary>
        /// DeleteAllContainersOnApplet zero-ize the applet
        /// for non-PKCS cards it will recreate the container name table, so it is ready to store new key information.
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="pinCode"></param>
        /// <param name="logFilePath"></param>
        /// <returns>Return Code -Refer SCardBaseAPI.cs for further details on error codes</returns>
        protected override int onDeleteAllContainersOnApplet(string readerName, string pinCode, string logFilePath)
        {
            // The native bool is marshaled as a 4-byte Win32 BOOL. true maps to 0 and false maps
            // to 1.
            bool success = DeleteAll(readerName, pinCode, logFilePath);
            return ((success) ? 0 : 1);
        }

        /// <summary>
        /// GetCertificateByContainer It returns and Error if the container (private key) on the card specified by keyContainer has no corresponding certificate.    
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="keyContainer"></param>
        /// <param name="pinCode"></param>
        /// <param name="rawCertificate"></param>
        /// <param name="rawCertificateSize"></param>
        /// <param name="rawSubject"></param>
        /// <param name="rawSubjectSize"></param>
        /// <param name="logFilePath"></param>
        /// <returns>Return Code -Refer SCardBaseAPI.cs for further details on error codes</returns>
        protected override int onGetCertificateByContainer(string readerName, string keyContainer, string pinCode, ref byte[] rawCertificate, ref uint rawCertificateSize, ref byte[] rawSubject, ref uint rawSubjectSize, string logFilePath = null)
        {
            // Both buffers pass through unchanged. Their size arguments carry the capacity in and
            // the native-written length out.
            return GetCertificateByContainer(readerName, keyContainer, pinCode, rawCertificate, ref rawCertificateSize, rawSubject, ref rawSubjectSize, logFilePath);
        }

        /// <summary>
        /// This function calls CreateKeyPair within applet that will generate a key pair (public/private). The public key will be included with a certificate request.
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="keyContainer"></param>
        /// <param name="pinCode"></param>
        /// <param name="keySize"></param>
        /// <param name="CDN"></param>
        /// <param name="certType"></param>
        /// <param name="certRequest"></param>
        /// <param name="certRequestSize"></param>
        /// <param name="logFilePath"></param>
        /// <returns>Return Code -Refer SCardBaseAPI.cs for further details on error codes</returns>
        protected override int onCreateKeyPair(string readerName, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref byte[] certRequest, ref uint certRequestSize, string logFilePath = null)
        {
            int retVal = 0;
            IntPtr szCertRequest = IntPtr.Zero;
            // The outputs are cleared first, so every failure path (1, 2 or 3) leaves certRequest
            // null and the size 0.
            certRequest = null;
            certRequestSize = 0;
            try
            {
                // The native argument order differs from this method's signature: CDN comes before
                // the container name, then key size, PIN, log path and cert type. Swapping any of
                // these strings still compiles but sends wrong values to the card.
                szCertRequest = CreateKeyPair(readerName, CDN, keyContainer, keySize, pinCode, logFilePath, certType);
                if (szCertRequest != IntPtr.Zero)
                {
                    // PtrToStringAnsi reads up to the first null byte, so a native buffer holding
                    // only a terminator gives an empty string and return code 2.
                    string certRequestString = string.Copy(Marshal.PtrToStringAnsi(szCertRequest));
                    if (string.IsNullOrEmpty(certRequestString))
                    {
                        retVal = 2;
                        LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", retVal));
                    }
                    else
                    {
                        // The byte count comes from the decoded string's length, and the
                        // terminating null is not copied. For example, a 900-character request
                        // copies 900 bytes, and certRequestSize becomes 900.
                        certRequest = new byte[certRequestString.Length];
                        Marshal.Copy(szCertRequest, certRequest, 0, certRequestString.Length);
                        certRequestSize = (uint)certRequest.Length;
                    }
                }
                else
                {
                    // A null pointer from the native call is reported as 1. This keeps it apart
                    // from an empty request (2) and a thrown exception (3).
                    retVal = 1;
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file my container further details.", retVal));
                }
            }
            catch (Exception Ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception Occurred - {0}", Ex.Message));
                retVal = 3;
            }
            return retVal;
        }

        /// <summary>
        /// This function imports the certificate into the specified key container. Currently this function supports only X.509 certificates.
        /// </summary>
        /// <param name="readerName"> readerName </param>
        /// <param name="KeyContainer"> KeyContainer</param>
        /// <param name="pinCode"> pinCode</param>
        /// <param name="certificateName"> certificateName</param>
        /// <param name="certificateData"> certificateData</param>
        /// <param name="certificateDataSize"> certificateDataSize</param>
        /// <param name="certType"></param>
        /// <param name="logFilePath"> logFilePath</param>
        /// <returns>Return Code -Refer SCardBaseAPI.cs for further details on error codes</returns>
        protected override int onImportCertificate(string readerName, string KeyContainer, string pinCode, string certificateName, byte[] certificateData, uint certificateDataSize, string certType, string logFilePath = null)
        {
            int retVal = 0;
            try
            {
                // The certificate bytes are decoded as ASCII over the whole array, so the data
                // must be text such as Base64. Any byte above 127 becomes '?'. The native call
                // takes the certificate name before the container name.
                if (!ImportCertificate(readerName, certificateName, Encoding.ASCII.GetString(certificateData),
                    KeyContainer, pinCode, logFilePath, certType))
                {
                    // A false result maps to 1. Exceptions, such as a missing DLL or a null
                    // certificateData, map to 2.
                    retVal = 1;
                    LogManager.GetCurrentClassLogger()?.Error("Failed during pinvoke invocation of ImportCertificate. The log file may contain further details.");
                }
            }
            catch (Exception Ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception Occurred - {0}", Ex.Message));
                retVal = 2;
            }
            return retVal;
        }

        #endregion
    }
}
