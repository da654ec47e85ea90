/*
 * Connects the base OberthurSCardDll's overridable smart-card hooks to the 64-bit native library
 * otsmartcardaccess64.dll. Each override forwards its arguments to one P/Invoke entry point and
 * turns the native result into the form the hook returns: a bool or int code, a pointer, a filled
 * byte buffer, or a decoded ASCII string. Failures are written to NLog's logger for the current
 * class, and the log file path is passed through to the native call each time. The class keeps no
 * state of its own, so the overrides can be called in any order.
 */
using TaltaRen;
using Microsoft.Win32;
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using static SelleMex.SCardAPI;


namespace SelleMex
{
    /// <summary>
    /// Hands the log path and a false flag to the base constructor; all behaviour below comes from
    /// overriding the base class's "on" hooks.
    /// </summary>
    public class OberthurSCard64Dll : OberthurSCardDll
    {

        /// <summary>
        /// Every import below binds to the same native library with the cdecl calling convention
        /// and ANSI marshalling, so managed strings reach native code as null-terminated
        /// single-byte strings. Arrays marked In/Out are filled in place and their ref size
        /// arguments pass the capacity in.
        /// </summary>
        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected static extern bool GetATRMiddlewareDetection([In, Out] Byte[] respVal, ref uint respValSz, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected static extern Int32 ValidateSmartCardPIN([In] string readerName, [In] UInt32 options, [In] string pinNumber, ref int retries, [In] string logFilePath);

        /// <summary>
        /// Returns a native pointer rather than a string; the serial-number hook hands this pointer
        /// to its caller unchanged.
        /// </summary>
        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected static extern IntPtr sCardGetSerialNumber(string readerName, string logFilePath);

        /// <summary>
        /// Returns an int where zero means success, unlike the bool-returning imports around it.
        /// </summary>
        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int GetEnrollmentMode([In, Out] Byte[] response, ref uint respSz, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern bool SwitchEnrollmentMode(string enrollmentMode, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern bool SetATRMiddlewareDetection(String ATRMode, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int OTMiddlewareDetection(UInt32 MWOptions, string logFilePath);
        
        /// <summary>
        /// Takes no log path, unlike the other imports; the size is a signed Int32 that goes in as
        /// capacity.
        /// </summary>
        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int OTJSONMiddlewareDetection([In, Out] Byte[] JSONValue, [In, Out] ref Int32 JSONValueSz);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int GetSCardATR([In] string readerName, [In, Out] Byte[] ATRValue, ref Int32 ATRValueSz, [In] string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int EnumerateKeyContainers(string readerName, Byte[] response, ref uint respSz, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int DeleteByContainer(string readerName, string pinCode, string containerName, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern bool DeleteAll(string readerName, string pinCode, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int GetCertificateByContainer(string readerName, string containerName, string pinCode, [In, Out] Byte[] certBuffer, ref uint certBufferSz, [In, Out] Byte[] subjectBuffer, ref uint subjectBufferSz, string logFilePath);

        /// <summary>
        /// Returns a pointer to a null-terminated ANSI string holding the certificate request, or a
        /// null pointer on failure; onCreateKeyPair reads it.
        /// </summary>
        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern IntPtr CreateKeyPair(string readerName, string CDN, string keyContainerName, string keySize, string pinCode, string certType, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern bool sCardImportCertificate(string readerName, string certName, string certData, string keyContainerName, string pinCode, string logFilePath, string certType);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int OTCheckCardContentValidity(string readerName, string logFilePath);

        [DllImport("otsmartcardaccess64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal static extern int OTCheckCardContentAndCacheClear(string readerName, string pin, string logFilePath);

        /// <summary>
        /// Passes false as the second base argument; callers supply only the log file path.
        /// </summary>
        public OberthurSCard64Dll(string logFilePathLocal) :
            base(logFilePathLocal, false)
        {

        }

        protected override bool onGetSeries8ATRMiddlewareDetection(ref byte[] response, ref uint respSz, string logFilePath)
        {
            // The caller's array is filled in place and is never replaced, so the ref on response
            // only matters to the base signature.
            bool retValue = OberthurSCard64Dll.GetATRMiddlewareDetection(response, ref respSz, logFilePath);

            if (!retValue)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error("Failed to invoke GetATRMiddlewareDetection from otsmartcardaccess64.dll.");
                }

            }
            return retValue;
        }

        protected override Int32 onGetSCardRetryCount(string readerName, ref int retryCount, string logFilePath = null)
        {
            // The same native entry serves both the retry-count query and PIN validation; the
            // GET_RETRY_COUNT option selects the query, so no PIN is passed. The native code
            // writes the count into retryCount.
            Int32 result = OberthurSCard64Dll.ValidateSmartCardPIN(readerName, (UInt32)PIN_OPTIONS.GET_RETRY_COUNT, null, ref retryCount, logFilePath);
            // The result sign is read three ways: zero is success, a negative value is an error
            // detailed in the DLL's own log, and a positive value is a failure. Each case is only
            // logged, and the raw code is returned unchanged.
            if (result == 0)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Info(String.Format("Successfully retrieved PIN Retry Count = {0}", retryCount));
                }
            }
            else if (result < 0)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error("Error obtaining Smart Card PIN Retry Count. DLL logs may contain more information.");
                }
            }
            else if (result > 0)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error("Failed to obtain Smart Card PIN Retry Count.");
                }
            }
            return result;
        }



        protected override Int32 onValidateSCardPIN(string readerName, string pinNumber, ref int retryCount, string logFilePath = null)
        {
            // ACTUAL_PIN makes the native call check pinNumber against the card. retryCount comes
            // back through the ref argument whatever the outcome, so callers can show the attempts
            // left.
            Int32 result = OberthurSCard64Dll.ValidateSmartCardPIN(readerName, (UInt32)PIN_OPTIONS.ACTUAL_PIN, pinNumber, ref retryCount, logFilePath);
            if (result == 0)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Info(String.Format("Successfully validated Smart Card PIN. Retry Count = {0}", retryCount));
                }
            }
            else if (result < 0)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error("Error validating the Smart Card PIN. DLL logs may contain more information.");
                }
            }
            else if (result > 0)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    // A positive result is logged together with its code, because here it carries
                    // the native failure reason.
                    logger.Error(String.Format("Failed to validate Smart Card PIN Retry Count. Error Code - {0}", result));

                }
            }
            return result;

        }

        protected override int onGetSCardSerialNumber(string readerName, ref IntPtr serialNo, string logFilePath)
        {
            // Cleared first so that an exception thrown by the call, such as the library or entry
            // point not being found, leaves the caller with IntPtr.Zero.
            serialNo = IntPtr.Zero;
            int retCode = 0;
            try
            {
                // A null pointer from native code still yields return code 0; only an exception
                // changes the code, to 2.
                IntPtr unmanagedPointer = OberthurSCard64Dll.sCardGetSerialNumber(readerName, logFilePath);
                serialNo = unmanagedPointer;
                retCode = 0;
            }
            catch (Exception ex)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }
                retCode = 2;
            }

            return retCode;

        }

        protected override bool onGetEnrollmentMode(ref Byte[] response, ref UInt32 respSz, string logFilePath)
        {

            // Maps the native int to the hook's bool: only a zero code counts as success.
            int retCode = OberthurSCard64Dll.GetEnrollmentMode(response, ref respSz, logFilePath);
            if (retCode != 0)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error("Failed to invoke GetATRMiddlewareDetection from otsmartcardaccess64.dll.");
                }
            }
            return (retCode == 0);
        }


        protected override bool onSwitchEnrollmentMode(string enrollmentMode, string logFilePath)
        {
            // Returns the native bool directly, without logging.
            return OberthurSCard64Dll.SwitchEnrollmentMode(enrollmentMode, logFilePath);

        }
        protected override bool onSetATRMiddlewareDetection(string ATRMode, string logFilePath)
        {

            return OberthurSCard64Dll.SetATRMiddlewareDetection(ATRMode, logFilePath);

        }
        protected override int onOTMiddlewareDetection(OTMiddlewareDetection MWOption, string logFilePath)
        {
            // The enum value is cast to UInt32 as the native option flags.
            return OberthurSCard64Dll.OTMiddlewareDetection((UInt32)MWOption, logFilePath);
        }


        protected override string onJSONOTMiddlewareDetection(string logFilePath)
        {
            // The native code fills at most this 512-byte buffer.
            Byte[] pJSONBuffer = new Byte[512];
            Int32 iJSONBufferSize = 512;
            // The size goes in as the buffer capacity of 512 and is read back as the length to
            // decode. A failed call returns null, which the caller reports as an error.
            if (OTJSONMiddlewareDetection(pJSONBuffer, ref iJSONBufferSize) != 0)
            {
                return null;
            }

            // Decodes exactly the number of bytes the native call reported, not the whole 512-byte
            // buffer.
            return Encoding.ASCII.GetString(pJSONBuffer, 0, iJSONBufferSize);
        }

        protected override int onGetSCardATR(string readerName, ref string ATRValue, string logFilePath = null)
        {
            // The size starts at the 512-byte capacity. A successful call sets it to the ATR text
            // length, and that many bytes are decoded.
            Byte[] CardATR = new Byte[512];
            Int32 CardATRLength = 512;

            int result = GetSCardATR(readerName, CardATR, ref CardATRLength, logFilePath);

            // ATRValue is assigned only on success; on any non-zero result the caller's string is
            // left as it was, and the native code is returned unchanged.
            if (result == 0)
            {
                ATRValue = Encoding.ASCII.GetString(CardATR, 0, CardATRLength);
            }
            return result;
        }

        protected override int onEnumerateKeyContainers(string readerName, ref byte[] response, ref uint respSz, string logFilePath)
        {

            // The caller owns and sizes the response buffer; respSz carries its capacity in, and
            // the native int result is returned without interpretation.
            return OberthurSCard64Dll.EnumerateKeyContainers(readerName, response, ref respSz, logFilePath);

        }

        protected override int onDeleteKeyContainer(string readerName, string pinCode, string containerName, string logFilePath)
        {
            
            // Passes the arguments in the native order: reader, PIN, then container.
            return OberthurSCard64Dll.DeleteByContainer(readerName, pinCode, containerName, logFilePath);
        }

        protected override int onDeleteAllContainersOnApplet(string readerName, string pinCode, string logFilePath)
        {

            // Turns the native bool into the int convention used by the other hooks: 0 for
            // success, 1 for failure.
            bool success = OberthurSCard64Dll.DeleteAll(readerName, pinCode, logFilePath);
            if (!success)
            {
                return 1;
            }
            return 0;
        }

        protected override int onGetCertificateByContainer(string readerName, string keyContainer, string pinCode, ref Byte[] rawCertificate, ref uint rawCertificateSize, ref Byte[] rawSubject, ref uint rawSubjectSize, string logFilePath = null)
        {

            // Both buffers belong to the caller and are filled in place, with their sizes
            // exchanged through the ref arguments; the native code is returned as is.
            return OberthurSCard64Dll.GetCertificateByContainer(readerName, keyContainer, pinCode, rawCertificate, ref rawCertificateSize, rawSubject, ref rawSubjectSize, logFilePath);

        }

        protected override int onCreateKeyPair(string readerName, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref Byte[] certRequest, ref UInt32 certRequestSize, string logFilePath = null)
        {

            // Return codes: 0 means a request was copied out, 1 a null native pointer, 2 an empty
            // request string, and 3 an exception during the call or copy.
            int retVal = 0;
            // Outputs are reset up front, so every failure path leaves the caller with a null
            // array and size 0.
            certRequest = null;
            certRequestSize = 0;
            try
            {
                // The native argument order differs from this method's: CDN comes before the
                // container name, and keySize before the PIN.
                IntPtr unmanagedPointer = OberthurSCard64Dll.CreateKeyPair(readerName, CDN, keyContainer, keySize, pinCode, certType, logFilePath);
                if (IntPtr.Zero != unmanagedPointer)
                {
                    // Reading the pointer as ANSI text is used only to find the request length up
                    // to its terminator.
                    string managedString = Marshal.PtrToStringAnsi(unmanagedPointer);
                    if (String.IsNullOrEmpty(managedString))
                    {
                        retVal = 2;
                        var logger = NLog.LogManager.GetCurrentClassLogger();
                        if (null != logger)
                        {

                            logger.Error(String.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", retVal));
                        }

                    }
                    else
                    {
                        // The text's character count is used as the byte count. For example, a
                        // 1,000-character request gives a 1,000-byte array and certRequestSize
                        // 1000, with the null terminator left out.
                        certRequest = new Byte[managedString.Length];
                        Marshal.Copy(unmanagedPointer, certRequest, 0, managedString.Length);
                        certRequestSize = Convert.ToUInt32(certRequest.Length);
                    }
                }
                else
                {
                    retVal = 1;
                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    if (null != logger)
                    {
                        logger.Error(String.Format("Failed during pinvoke invocation of CreateKeyPair result code ({0}). The log file may contain further details.", retVal));
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }
                retVal = 3;
            }

            return retVal;
        }

        protected override int onImportCertificate(string readerName, string KeyContainer, string pinCode, string certificateName, byte[] certificateData, uint certificateDataSize, string certType, string logFilePath = null)
        {
            int retVal = 0;
            try
            {
                // The certificate bytes are decoded as ASCII into a string for the native call.
                // The arguments are also reordered: name and data come before the container and
                // PIN, and certType comes last.
                bool succeeded = OberthurSCard64Dll.sCardImportCertificate(readerName, certificateName, Encoding.ASCII.GetString(certificateData), KeyContainer, pinCode, logFilePath, certType);
                // Return codes: 0 for success, 1 when the native call reports false, and 2 when
                // the call throws.
                if (!succeeded)
                {
                    retVal = 1;
                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    if (null != logger)
                    {

                        logger.Error("Failed during pinvoke invocation of ImportCertificate. The log file may contain further details.");
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }
                retVal = 2;
            }
            return retVal;
        }

        protected override int onOTCheckCardContentValidity(string readerName, string logFilePath)
        {
            int retVal = 0;
            try
            {
                // The native code is passed through as is; only negative values are logged here,
                // and positive values reach the caller without a log entry.
                retVal = OberthurSCard64Dll.OTCheckCardContentValidity(readerName, logFilePath);
                if (retVal < 0)
                {
                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    if (null != logger)
                    {
                        logger.Error("Failed during pinvoke invocation of OTCheckCardContentValidity. The log file may contain further details.");
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }
                // An exception is reported as 2.
                retVal = 2;
            }
            return retVal;
        }

        protected override int onOTCheckCardContentAndCacheClear(string readerName, string pin, string logFilePath)
        {
            int retVal = 0;
            try
            {
                // Behaves like the content-validity check but also passes the PIN; the native code
                // is returned unchanged, with only negative values logged.
                retVal = OberthurSCard64Dll.OTCheckCardContentAndCacheClear(readerName, pin, logFilePath);
                if (retVal < 0)
                {
                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    if (null != logger)
                    {
                        logger.Error("Failed during pinvoke invocation of OTCheckCardContentAndCacheClear. The log file may contain further details.");
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = NLog.LogManager.GetCurrentClassLogger();
                if (null != logger)
                {
                    logger.Error(String.Format("Exception Occurred - {0}", ex.Message));
                }
                // As in the validity check, an exception sets the result to 2.
                retVal = 2;
            }
            return retVal;
        }

    }
}
