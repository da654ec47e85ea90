/*
 * Wraps the native smart-card operations for a Gemalto applet behind the SCardCppDll overrides,
 * turning each native status into a logged numeric result. Each public method follows the same
 * path: replace a null log path with LogFilePath, check the applet against the registered list
 * where the method takes one, call the matching on-prefixed routine, log the outcome through NLog,
 * and map a caught exception to a fixed code. Zero means success throughout. Native non-zero codes
 * are returned unchanged except where a method replaces them, such as 1 for serial-number failures
 * and 7 for enumeration failures. The constructor registers the HSSGemlatoAppletDetails applet,
 * which the later applet checks rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using NLog;
using BravaRaAPI;

namespace SelleMex
{
    public abstract class GemaltoSCardDll : SCardCppDll
    {
        /// <summary>
        /// Info-logging flag taken from the constructor; the methods here call NLog's Info and
        /// Error the same way whatever its value.
        /// </summary>
        bool _mInfoLogging;

        /// <summary>
        /// Passes the log path to the base and also stores it in LogFilePathLocal. The applet is
        /// registered here so that ContainsApplet accepts it in the container and certificate
        /// methods.
        /// </summary>
        protected GemaltoSCardDll(string logFilePathLocal, bool infoLogging = false) : base(logFilePathLocal)
        {
            LogFilePathLocal = logFilePathLocal;
            _mInfoLogging = infoLogging;

            AddApplet(new HSSGemlatoAppletDetails());
        }

        /// <summary>
        /// Returns 0 on success, the native code unchanged on failure, or 2 if an exception is
        /// thrown. retryCount holds whatever the native call leaves in it.
        /// </summary>
        public override int GetSCardRetryCount(string readerName, ref int retryCount, string logFilePath = null)
        {
            try
            {
                // A null log path falls back to LogFilePath; every method below does the same.
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                int ret = onGetSCardRetryCount(readerName, ref retryCount, logFilePath);

                if (ret == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info("Successfully obtained the number of available PIN retries.");
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the number of available PIN retries.");
                }

                return ret;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred - {0}", ex.Message));
                return 2;
            }
        }

        /// <summary>
        /// Uses the same result mapping as GetSCardRetryCount: 0, the native code, or 2 on
        /// exception. retryCount is logged on both outcomes, so the log shows the value the native
        /// call wrote back even when validation fails.
        /// </summary>
        public override int ValidateSCardPIN(string readerName, string pinNumber, ref int retryCount, string logFilePath = null)
        {
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                int ret = onValidateSCardPIN(readerName, pinNumber, ref retryCount, logFilePath);

                if (ret == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info(string.Format("Successfully validated Smart Card PIN. Retry Count = {0}.", retryCount));
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to validate Smart Card PIN. Retry Count = {0}. DLL logs may contain more information.", retryCount));
                }

                return ret;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred - {0}", ex.Message));
                return 2;
            }
        }

        /// <summary>
        /// Any native failure becomes 1 with serialNo set to empty, so callers never see the native
        /// code; it is only logged. An exception returns 2 and leaves serialNo as it was.
        /// </summary>
        public override int GetSCardSerialNumber(string readerName, ref string serialNo, string logFilePath = null)
        {
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                string res;
                // The native call returns a pointer to an ANSI string rather than filling a
                // managed buffer.
                IntPtr intStr = (IntPtr)0;
                int ret = onGetSCardSerialNumber(readerName, ref intStr, logFilePath);

                if (ret == 0)
                {
                    // Success also needs a non-null pointer and a non-empty string. A zero status
                    // with an empty serial counts as failure and returns 1.
                    if (intStr != (IntPtr)0 && (res = Marshal.PtrToStringAnsi(intStr)).Length > 0)
                    {
                        serialNo = res;
                        ret = 0;
                    }
                    else
                    {
                        LogManager.GetCurrentClassLogger()?.Error("Failed to obtain the Smart Card Serial Number. DLL logs may contain more information.");
                        serialNo = string.Empty;
                        ret = 1;
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to obtain the Smart Card Serial Number error Code {0}. DLL logs may contain more information.", ret));
                    serialNo = string.Empty;
                    ret = 1;
                }
                
                return ret;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred - {0}", ex.Message));
                return 2;
            }
        }

        /// <summary>
        /// Returns 1 for a null reader or applet, 2 for an unsupported applet, 0 with the parsed
        /// list, 7 when the native call fails, or 9 on exception. On exception containers is left
        /// untouched. The argument and applet checks run outside the try.
        /// </summary>
        public override int EnumerateKeyContainers(string readerName, AppletDetails appletDetails, ref List<KeyContainer> containers, string logFilePath = null)
        {
            int result;

            List<KeyContainer> localContainers = null;

            if(readerName == null || appletDetails == null)
            {
                return 1;
            }

            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }

            if (!ContainsApplet(appletDetails))
            {
                LogManager.GetCurrentClassLogger()?.Error("Unsupported Applet selected.");
                return 2;
            }

            try
            {
                // Uses a fixed 3842-byte buffer. desArrSize goes in as the capacity and comes back
                // as the length the native call reports. Zeroing first means any byte the native
                // call does not write reads as a terminator.
                byte[] desStrArr = new byte[3842];
                uint desArrSize = 3842;
                Array.Clear(desStrArr, 0, (int)desArrSize);

                result = onEnumerateKeyContainers(readerName, ref desStrArr, ref desArrSize, logFilePath);

                if (result == 0)
                {
                    localContainers = new List<KeyContainer>();

                    // The buffer holds NUL-separated ASCII names. Each pass measures the run j up
                    // to the next zero byte and decodes it. i += j plus the loop's i++ then steps
                    // over that terminator. Example: bytes 'A','B',0,'C',0 with size 5 give i=0,
                    // j=2 → "AB"; then i=3, j=1 → "C"; then i=5 ends the loop.
                    for (int i = 0; i < desArrSize; i++)
                    {
                        int j = 0;

                        while (desStrArr[i + j] != 0 && j < desArrSize)
                        {
                            j++;
                        }

                        string str = Encoding.ASCII.GetString(desStrArr, i, j);

                        if (str != null)
                        {
                            // Consecutive zero bytes give empty runs, which are skipped rather
                            // than added as nameless containers.
                            if (str.Length > 0)
                            {
                                localContainers.Add(new KeyContainer(str));
                            }
                        }

                        i += j;
                    }


                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed Enumerate Key Containers for the  '{0}' applet. Error Code {1}.", appletDetails.AppletName, result));
                    // The native code is only logged; callers see 7.
                    result = 7;
                }

                // On native failure localContainers is still null, so the caller's list is
                // replaced with null rather than left as it was.
                containers = localContainers;

                return result;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred whilst enumerating key containers - {0}", e.Message));
                return 9;
            }
        }

        /// <summary>
        /// Returns 2 for an unsupported applet, the native code otherwise, or 5 on exception. Here
        /// the applet check sits inside the try, unlike in DeleteKeyContainer.
        /// </summary>
        public override int DeleteAllContainersOnApplet(string readerName, AppletDetails applet, string pinCode, string logFilePath = null)
        {
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                if (!ContainsApplet(applet))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Unsupported Applet selected.");
                    return 2;
                }

                int ret = onDeleteAllContainersOnApplet(readerName, pinCode, logFilePath);

                if (ret != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to delete all Key Containers on Applet '{0}'.", applet.AppletName));
                }

                return ret;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred whilst attempting to delete all Key Containers on applet '{0}' - {1}", applet.AppletName, e.Message));
                return 5;
            }
        }

        public override int DeleteKeyContainer(string readerName, AppletDetails applet, string keyContainer, string pinCode, string logFilePath = null)
        {
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }

            if (!ContainsApplet(applet))
            {
                LogManager.GetCurrentClassLogger()?.Error("Unsupported Applet selected.");
                return 2;
            }

            try
            {

                // The native routine takes the PIN before the container name, the reverse of this
                // method's parameter order.
                int ret = onDeleteKeyContainer(readerName, pinCode, keyContainer, logFilePath);

                if (ret != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to delete the key container '{0}' from applet '{1}' from the active Smart Card.", keyContainer, applet.AppletName));
                }

                return ret;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred whilst deleting key container - {0}", e.Message));
                return 5;
            }
        }

        /// <summary>
        /// Returns 2 for an unsupported applet, and then leaves all outputs untouched. Otherwise it
        /// returns the native code, or 5 on exception with subject cleared.
        /// </summary>
        public override int GetCertificateByContainer(string readerName, AppletDetails applet, string keyContainer, string pinCode, ref Byte[] rawCertificate, ref UInt32 rawCertificateSize, ref string subject, string logFilePath = null)
        {

            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                if (!ContainsApplet(applet))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Unsupported Applet selected.");
                    return 2;
                }

                // Passes an 8192-byte certificate buffer and a 1024-byte subject buffer with their
                // capacities by ref. This lets the native call report the lengths it used, which
                // the subject decoding below depends on.
                rawCertificate = new byte[8192];
                rawCertificateSize = 8192;

                Array.Clear(rawCertificate, 0, (int)rawCertificateSize);

                Byte[] subjectArray = new byte[1024];
                UInt32 subjectArraySize = 1024;
                Array.Clear(subjectArray, 0, (int)subjectArraySize);

                int ret = onGetCertificateByContainer(readerName, keyContainer, pinCode, ref rawCertificate, ref rawCertificateSize, ref subjectArray, ref subjectArraySize, logFilePath);

                if (ret != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to get certificate for Container '{0}' on Applet '{1}'.", keyContainer, applet.AppletName));
                    // On failure only subject is cleared. rawCertificate and rawCertificateSize
                    // keep whatever the native call left, so callers must check the return code
                    // before using them.
                    subject = null;
                }
                else
                {
                    // Decodes exactly subjectArraySize bytes as ASCII, so the subject's length
                    // follows the size the native call returned, not the first zero byte.
                    subject = Encoding.ASCII.GetString(subjectArray, 0, (int)subjectArraySize);
                }

                return ret;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred whilst attempting to delete all Key Containers on applet '{0}' - {1}", applet.AppletName, e.Message));
                subject = null;
                return 5;
            }
        }

        /// <summary>
        /// Returns 0 with ATRValue filled by the native call, the native code on failure, or 2 on
        /// exception.
        /// </summary>
        public override int GetSCardATR(string readerName, ref string ATRValue, string logFilePath = null)
        {
            if (logFilePath == null)
            {
                logFilePath = LogFilePath;
            }

            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                int ret = onGetSCardATR(readerName, ref ATRValue, logFilePath);

                if (ret == 0)
                {
                    LogManager.GetCurrentClassLogger()?.Info(string.Format("Successfully obtained the Smart Card ATR '{0}'.", ATRValue));
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to obtain Smart Card ATR. Error Code {0}. The DLL logs may contain more information.", ret));
                }

                return ret;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred - {0}", e.Message));
                return 2;
            }
        }

        /// <summary>
        /// The outputs are reset to null and 0 before anything else. As a result, the
        /// unsupported-applet return (2) and the exception return (5) both leave callers with no
        /// request. After a native call, the request bytes and size come back by ref.
        /// </summary>
        public override int CreateKeyPair(string readerName, AppletDetails applet, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref Byte[] certRequest, ref UInt32 certRequestSize, string logFilePath = null)
        {
            certRequest = null;
            certRequestSize = 0;

            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                if (!ContainsApplet(applet))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Unsupported Applet selected.");
                    return 2;
                }

                int ret = onCreateKeyPair(readerName, keyContainer, pinCode, keySize, CDN, certType, ref certRequest, ref certRequestSize, logFilePath);

                if (ret != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to create Key Pair for Key Container '{0}' on Applet '{1}'.", keyContainer, applet.AppletName));
                }

                return ret;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred whilst attempting to create Key Pair on applet '{0}' - {1}", applet.AppletName, e.Message));
                return 5;
            }
        }

        /// <summary>
        /// Passes the certificate bytes and declared size straight to the native routine. Returns 2
        /// for an unsupported applet, the native code otherwise, or 5 on exception.
        /// </summary>
        public override int ImportCertificate(string readerName, AppletDetails applet, string keyContainer, string userPin, string certificateName, byte[] certificateData, uint certificateDataSize, string certType, string logFilePath = null)
        {
            try
            {
                if (logFilePath == null)
                {
                    logFilePath = LogFilePath;
                }

                if (!ContainsApplet(applet))
                {
                    LogManager.GetCurrentClassLogger()?.Error("Unsupported Applet selected.");
                    return 2;
                }

                int ret = onImportCertificate(readerName, keyContainer, userPin, certificateName, certificateData, certificateDataSize, certType, logFilePath);

                if (ret != 0)
                {
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Failed to create Key Pair for Key Container '{0}' on Applet '{1}'.", keyContainer, applet.AppletName));
                }

                return ret;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred whilst attempting to delete all Key Containers on applet '{0}' - {1}", applet.AppletName, e.Message));
                return 5;
            }
        }
    }
}
