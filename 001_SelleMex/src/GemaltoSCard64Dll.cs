using NLog;
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SelleMex
{
    /// <summary>
    /// Mirrors the 32-bit wrapper entry for entry but binds to smartcardaccess64.dll. It only loads
    /// in a 64-bit process, and a 32-bit process gets BadImageFormatException on the first call.
    /// </summary>
    public class GemaltoSCard64Dll : GemaltoSCardDll
    {
        #region DLLImports
        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected static extern int APDUValidateSmartCardPIN(string readerName, string pinNumber, ref int retries, string logFilePath);

        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected static extern IntPtr GetSerialNumber(string readerName, string logFilePath);

        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int GetSCardATR(string readerName, byte[] ATRValue, ref int ATRValueSz, string logFilePath);

        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int EnumerateKeyContainers(string readerName, byte[] response, ref UInt32 respSz, string logFilePath);

        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int DeleteByContainer(string readerName, string pinCode, string containerName, string logFilePath);

        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern bool DeleteAll(string readerName, string pinCode, string logFilePath);


        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern int GetCertificateByContainer(string readerName, string containerName, string pinCode,
            byte[] certBuffer, ref uint certBufferSz, byte[] subjectBuffer, ref uint subjectBufferSz, string logFilePath);


        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern IntPtr CreateKeyPair(string ReaderName, string CDN,
            string KeyContainerName, string KeySize, string pinCode, string LogFilePath, string CertType);


        [DllImport("smartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        protected internal static extern bool ImportCertificate(string ReaderName, string CertName, string CertData,
            string KeyContainerName, string pinCode, string LogFilePath, string CertType);
        #endregion
        #region Constructors
        public GemaltoSCard64Dll(string logFilePathLocal) : base(logFilePathLocal, false)
        {
        }
        #endregion
        #region Function implementations

        protected override int onGetSCardRetryCount(string readerName, ref int retryCount, string logFilePath = null)
        {
            // Passing a null PIN asks only for the retry count. The native return code is returned
            // unchanged, with negative and positive values logged differently.
            int retVal = APDUValidateSmartCardPIN(readerName, null, ref retryCount, logFilePath);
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
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to obtain Smart Card PIN Retry Count. Error Code - {0}", retVal));
            }
            return retVal;
        }
        protected override int onValidateSCardPIN(string readerName, string pinNumber, ref int retryCount, string logFilePath = null)
        {
            int retVal = 0;
            // retryCount is written back by the native call on both success and failure.
            retVal = APDUValidateSmartCardPIN(readerName, pinNumber, ref retryCount, logFilePath);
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
            // Reset first so that a thrown exception leaves serialNo zero. A zero pointer from the
            // DLL still yields 0, so callers must test it.
            serialNo = IntPtr.Zero;
            try
            {
                szSerialNo = GetSerialNumber(readerName, logFilePath);
                serialNo = szSerialNo;
                retVal = 0;
            }
            catch(Exception Ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception Occurred - {0}", Ex.Message));
                retVal = 2;
            }
            return retVal;
        }

        protected override int onGetSCardATR(string readerName, ref string ATRValue, string logFilePath = null)
        {
            int retVal = 0;
            byte[] val = new byte[512];
            // size is the 512-byte capacity going in and the ATR length coming out. Only that many
            // bytes are decoded, and only when the result is 0.
            int size = 512;
            retVal = GetSCardATR(readerName, val, ref size, logFilePath);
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
            // respSz is in/out. On code 1 it holds the required size, and the caller must allocate
            // a larger array and call again.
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
            // true maps to 0 and false maps to 1. The bool is marshaled as a 4-byte Win32 BOOL.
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
            // Buffers and their sizes pass straight through. The sizes go in as capacities and
            // come out as the lengths written.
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
        /// <param name="certRequestSz"></param>
        /// <param name="logFilePath"></param>
        /// <returns>Return Code -Refer SCardBaseAPI.cs for further details on error codes</returns>
        protected override int onCreateKeyPair(string readerName, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref byte[] certRequest, ref uint certRequestSz, string logFilePath = null)
        {
            int retVal = 0;
            IntPtr szCertRequest = IntPtr.Zero;
            // The outputs are cleared up front, so return codes 1, 2 and 3 all leave certRequest
            // null and certRequestSz 0.
            certRequest = null;
            certRequestSz = 0;
            try
            {
                // The native order puts CDN before the container name, followed by key size, PIN,
                // log path and cert type. Keeping it different from the method signature is
                // required, because misordered strings still compile.
                szCertRequest = CreateKeyPair(readerName, CDN, keyContainer, keySize, pinCode, logFilePath, certType);
                if (szCertRequest != IntPtr.Zero)
                {
                    // PtrToStringAnsi stops at the first null byte. A pointer to an empty string
                    // is therefore reported as 2, not 1.
                    string certRequestString = string.Copy(Marshal.PtrToStringAnsi(szCertRequest));
                    if (string.IsNullOrEmpty(certRequestString))
                    {
                        retVal = 2;
                        LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", retVal));
                    }
                    else
                    {
                        // The copy length is the string's character count, without the trailing
                        // null byte. For example, a 1200-character request yields a 1200-byte
                        // array, and certRequestSz is 1200.
                        certRequest = new byte[certRequestString.Length];
                        Marshal.Copy(szCertRequest, certRequest, 0, certRequestString.Length);
                        certRequestSz = (uint)certRequest.Length;
                    }
                }
                else
                {
                    // 1 means the native call returned a null pointer, as opposed to an empty
                    // request (2) or an exception (3).
                    retVal = 1;
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", retVal));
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
                // The whole certificateData array is decoded as ASCII, so it must be text such as
                // Base64, and non-ASCII bytes turn into '?'. The native call takes the certificate
                // name before the container name.
                if (!ImportCertificate(readerName, certificateName, Encoding.ASCII.GetString(certificateData),
                    KeyContainer, pinCode, logFilePath, certType))
                {
                    retVal = 1;
                    LogManager.GetCurrentClassLogger()?.Error("Failed during pinvoke invocation of ImportCertificate. The log file may contain further details.");
                }
            }
            catch (Exception Ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception Occurred - {0}", Ex.Message));
                // Exceptions, for example a missing DLL or null certificateData, map to 2. A false
                // result from the DLL maps to 1.
                retVal = 2;
            }
            return retVal;
        }
        #endregion
    }
}
