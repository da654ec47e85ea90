/*
 * Watches the smart-card service for readers that appear and disappear, using a background thread
 * that polls about every 100 ms. StartCardReaderMonitor launches MonitorCardReaders. On each pass
 * that method opens a system-scope context, lists the readers, and compares their names with the
 * names it has already seen. A new name goes through GetCardReaderDetails, which checks that the
 * reader is supported and asks the OnCreateCardReader delegate to build a reader object;
 * OnAddedCardReader then fires and the reader's own monitor may be started. A name that has
 * vanished fires OnRemovedCardReader, and its reader is stopped and dropped. StopCardReaderMonitor
 * only clears the run flag and WaitForStop joins the thread, while _guard serializes start, stop
 * and each polling pass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NLog;
using System.Threading;
using TaltaRen;

namespace BravaRaAPI
{
    public class SCardReaderMonitor : WinSCard, IHSSCardReaderMonitor
    {

        /// <summary>
        /// All callbacks start null. AutoStartReaderThread defaults to true, so each detected
        /// reader's own monitor starts as soon as it is added; a subclass can clear it to start
        /// readers itself.
        /// </summary>
        public SCardReaderMonitor()
        {
            _thrdRdrMonRes = 0;
            _thrdRdrMonRunning = false;
            _thrdRdrRunThread = false;
            _onAddedCardReader = null;
            _onRemovedCardReader = null;
            OnCreateCardReader = null;
            AutoStartReaderThread = true;

            _cardReaders = new List<HSSCardReader>();
        }

        /// <summary>
        /// Factory that GetCardReaderDetails calls with the gathered attributes. When it is unset,
        /// no reader objects are made: new readers are logged and remembered by name but are never
        /// put in _cardReaders.
        /// </summary>
        public OnCreateCardReaderDelegate OnCreateCardReader { get; set; }

        protected bool AutoStartReaderThread;

        /// <summary>
        /// The setter assigns the delegate outright, so it replaces any handlers already attached
        /// instead of adding one.
        /// </summary>
        public OnAddedCardReaderDelegate OnAddedCardReader
        {
            get { return _onAddedCardReader; }
            set { _onAddedCardReader = value; }
        }

        public OnRemovedCardReaderDelegate OnRemovedCardReader
        {
            get { return _onRemovedCardReader; }
            set { _onRemovedCardReader = value; }
        }

        private event OnAddedCardReaderDelegate _onAddedCardReader;
        private event OnRemovedCardReaderDelegate _onRemovedCardReader;
        private Thread _thrdRdrMon;
        private long _thrdRdrMonRes;
        /// <summary>
        /// Set true when the thread body begins and cleared only after the tracked readers have
        /// been stopped. It reports that the thread is alive, whereas _thrdRdrRunThread is the
        /// request flag that the loop polls.
        /// </summary>
        private bool _thrdRdrMonRunning;

        /// <summary>
        /// Loop condition for the monitor thread. Start sets it; Stop clears it, and so does the
        /// thread itself after a failed WinSCard call.
        /// </summary>
        private bool _thrdRdrRunThread;
        private readonly object _guard = new object();
        /// <summary>
        /// Reader objects created by this monitor. Every change to it shown here happens while
        /// _guard is held.
        /// </summary>
        private readonly List<HSSCardReader> _cardReaders;

        /// <summary>
        /// Returns 0 both when a new thread is started and when the run flag is already set, so a
        /// second call does nothing. Returns 2 when an exception is thrown, after clearing the run
        /// flag.
        /// </summary>
        public int StartCardReaderMonitor()
        {
            int result = 0;

            try
            {
                // A monitor asked to stop is waited for first, so it cannot run on beside the new
                // one.
                if (!_thrdRdrRunThread)
                {
                    // On the first start no thread exists yet, so WaitForStop returns 1 at once
                    // without blocking.
                    WaitForStop();
                }

                lock (_guard)
                {
                    // The flag is checked again under the lock because another caller may have
                    // started a thread between the unlocked check and acquiring _guard.
                    if (!_thrdRdrRunThread)
                    {
                        _thrdRdrRunThread = true;
                        _thrdRdrMon = new Thread(MonitorCardReaders);
                        if (_thrdRdrMon != null)
                        {
                            _thrdRdrMon.Start();
                            result = 0;
                        }
                        else
                            result = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                result = 2;
                _thrdRdrRunThread = false;
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred in startCardReaderMonitor - " + ex);
            }

            return result;
        }

        /// <summary>
        /// Only asks the thread to stop and returns before it ends. Because it takes _guard, it
        /// waits for any polling pass in progress. Returns 1 if Start never created a thread.
        /// </summary>
        public int StopCardReaderMonitor()
        {
            int result = 0;

            try
            {
                lock (_guard)
                {
                    if (_thrdRdrMon != null)
                    {
                        _thrdRdrRunThread = false;
                        result = 0;
                    }
                    else
                        result = 1;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred in startCardReaderMonitor - " + ex);
            }

            return result;
        }

        /// <summary>
        /// Joins with no timeout, so it blocks until the monitor thread has stopped every reader.
        /// Returns 0 after the join, 1 if no thread was ever created, and 2 if Join throws.
        /// </summary>
        public int WaitForStop()
        {
            int result = 0;

            try
            {
                if (_thrdRdrMon != null)
                {
                    _thrdRdrMon.Join();
                    result = 0;
                }
                else
                    result = 1;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred whilst waiting for thread to join - " + ex);
                result = 2;
            }

            return result;
        }

        /// <summary>
        /// Thread body started by StartCardReaderMonitor; it loops for as long as the run flag
        /// stays set.
        /// </summary>
        public void MonitorCardReaders()
        {
            int cardReadersLength = 0;
            SCardFunctionReturnCodes result = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;
            IntPtr hCardReaders = IntPtr.Zero;
            // Persists across passes and holds the names already announced. lstTmpCdRdrNames is
            // rebuilt on each pass and holds only the names listed now.
            List<string> lstTmpCardReaderNames = null;
            string tmpStr = null;

            try
            {
                _thrdRdrMonRunning = true;

                LogManager.GetCurrentClassLogger()?.Info("Card Reader Monitor Thread Started.");
               
                while (_thrdRdrRunThread)
                {
                    // A whole pass runs under _guard, so Stop and Start wait until it ends. The
                    // sleep falls outside the lock, which lets callers get in between passes.
                    lock (_guard)
                    {
                        uint tmpHSCdRdrsLen;
                        // A fresh context is opened on each pass and released at the end of it, so
                        // every listing reflects the service's current state.
                        result = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero,
                            out hContext);
                        if (result != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            LogManager.GetCurrentClassLogger()?
                                .Error(String.Format("Failed during SCardEstablishContext - 0x{0:X} - {1}", result,
                                    WinScardErrorString(result)));
                            _thrdRdrRunThread = false;
                            // With the flag cleared, continue leaves the loop and falls through to
                            // the reader cleanup below.
                            continue;
                        }

                        // uint.MaxValue is WinSCard's SCARD_AUTOALLOCATE, which asks the service
                        // to allocate the name buffer; that is why the buffer is later released
                        // with SCardFreeMemory.
                        tmpHSCdRdrsLen = uint.MaxValue;
                        var lstTmpCdRdrNames = new List<string>();

                        result = SCardListReaders(hContext, null, ref hCardReaders, ref tmpHSCdRdrsLen);
                        // No readers and a stopped service are not treated as errors. The pass
                        // goes on with an empty current list, so every reader known before is then
                        // handled as removed.
                        if (result != SCardFunctionReturnCodes.SCARD_S_SUCCESS &&
                            result != SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE &&
                            result != SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED)
                        {
                            LogManager.GetCurrentClassLogger()?
                                .Error(String.Format("Failed during SCardListReaders - 0x{0:X} - {1}", result,
                                    WinScardErrorString(result)));
                            SCardReleaseContext(hContext);
                            hContext = IntPtr.Zero;
                            _thrdRdrRunThread = false;
                            continue;
                        }

                        if (result == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            // The buffer is a multi-string: names ending in NUL, followed by one
                            // more NUL, with the length counted in characters. For example,
                            // "A\0B\0\0" has length 5. The first step takes "A", leaves 3 and
                            // keeps "B\0\0"; the second takes "B", leaves 1 and keeps "\0"; the
                            // loop then stops on the leading NUL.
                            var tmpBitStr = Marshal.PtrToStringAuto(hCardReaders, (int)tmpHSCdRdrsLen);
                            cardReadersLength = (int)tmpHSCdRdrsLen;

                            if (lstTmpCardReaderNames == null)
                                lstTmpCardReaderNames = new List<string>();

                            const char charTerm = '\0';
                            int posTerm = -1;

                            tmpStr = null;
                            while (tmpBitStr[0] != charTerm)
                            {
                                posTerm = tmpBitStr.IndexOf(charTerm);
                                tmpStr = tmpBitStr.Substring(0, posTerm);
                                cardReadersLength -= (tmpStr.Length + 1);

                                // Only names not seen before count as additions. The name is
                                // remembered even when GetCardReaderDetails returns null or
                                // throws, so an unsupported reader is not retried while it stays
                                // listed.
                                if (!lstTmpCardReaderNames.Contains(tmpStr))
                                {
                                    lstTmpCardReaderNames.Add(tmpStr);
                                    LogManager.GetCurrentClassLogger()?.Info(String.Format("Detected presence of Smartcard Reader '{0}'.", tmpStr));

                                    try
                                    {
                                        var rdrObject = GetCardReaderDetails(tmpStr);
                                        if (rdrObject != null)
                                        {
                                            //Notify client smart card reader has been added
                                            if (_onAddedCardReader != null)
                                                _onAddedCardReader(rdrObject);

                                            _cardReaders.Add(rdrObject);

                                            if (AutoStartReaderThread)
                                            {
                                                //Start actual reader thread in the background for the specified card reader
                                                rdrObject.StartSmartCardMonitor();
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception occurred when executing OnAddedCardReader event - {0}", ex.Message));
                                    }
                                }
                                // Every listed name goes into this pass's list, whether it is new
                                // or not.
                                lstTmpCdRdrNames.Add(tmpStr);
                                tmpBitStr = tmpBitStr.Substring(posTerm + 1, cardReadersLength);
                            }
                            // The buffer is freed while the context that allocated it is still
                            // open; the context is released afterwards.
                            result = SCardFreeMemory(hContext, hCardReaders);

                            if (result != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            {
                                LogManager.GetCurrentClassLogger()?
                                    .Error(String.Format("Failed during SCardFreeMemory - 0x{0:X} - {1}", result,
                                        WinScardErrorString(result)));
                                SCardReleaseContext(hContext);
                                hContext = IntPtr.Zero;
                                hCardReaders = IntPtr.Zero;
                                _thrdRdrRunThread = false;
                                continue;
                            }
                        }

                        // Each listed name has just been added to the known list, so the known
                        // list contains every current name. A smaller current count therefore
                        // means at least one reader has vanished.
                        if (lstTmpCdRdrNames != null && lstTmpCardReaderNames != null &&
                            lstTmpCdRdrNames.Count < lstTmpCardReaderNames.Count)
                        {
                            HSSCardReader tmpRdr = null;

                            //Remove all card readers from the list which are no longer present
                            for (int curRdrNamePos = 0;
                                curRdrNamePos < lstTmpCardReaderNames.Count;)
                            {
                                tmpStr = lstTmpCardReaderNames[curRdrNamePos];
                                if (!lstTmpCdRdrNames.Contains(tmpStr))
                                {
                                    LogManager.GetCurrentClassLogger()?.Info(String.Format("Detected removal of Smartcard Reader '{0}'.", tmpStr));

                                    try
                                    {
                                        //Find the card reader in the list
                                        tmpRdr = _cardReaders.Find((rdr) => rdr.CardReaderName == tmpStr);
                                        // No object is found when creating it failed earlier; in
                                        // that case only the name is forgotten.
                                        if (tmpRdr != null)
                                        {
                                            //Notify client smart card reader is being removed from the system
                                            if (_onRemovedCardReader != null)
                                                _onRemovedCardReader(tmpStr);

                                            //Stop the card reader thread in the background for the specified card reader
                                            tmpRdr.StopSmartCardMonitor();

                                            //Wait for the background thread to stop
                                            tmpRdr.WaitForStop();

                                            //Remove the card reader from the global card reader list
                                            _cardReaders.Remove(tmpRdr);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception occurred when executing OnAddedCardReader event - {0}", ex.Message));
                                    }

                                    //Remove card reader from the list if it is not correct
                                    lstTmpCardReaderNames.RemoveAt(curRdrNamePos);                                   
                                }
                                else
                                    curRdrNamePos++;
                            }
                        }

                        SCardReleaseContext(hContext);
                        hContext = IntPtr.Zero;
                    }

                    //Let the thread sleep for 100ms
                    Thread.Sleep(100);
                }
            }
            catch (Exception ioEx)
            {
                // On an exception the buffer and context are released if they are still held,
                // before the shared cleanup below runs.
                if (hContext != IntPtr.Zero && hCardReaders != IntPtr.Zero)
                {
                    result = SCardFreeMemory(hContext, hCardReaders);
                    if (result != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?
                            .Error(String.Format("Failed during SCardFreeMemory - 0x{0:X} - {1}", result,
                                WinScardErrorString(result)));
                    }
                    hCardReaders = IntPtr.Zero;
                }

                if (hContext != IntPtr.Zero)
                {
                    SCardReleaseContext(hContext);
                    hContext = IntPtr.Zero;
                }

                LogManager.GetCurrentClassLogger()?.Error(String.Format(
                    "Exception occurred when executing Smartcard Reader Monitor Thread - result({0}) {1}",
                    result, ioEx.Message));
            }

            // Runs after the loop ends, whether through the flag or an exception, and stops and
            // removes the tracked readers.
            lock (_guard)
            {
                //Stop all card reader threads in the background and remove all card
                //readers which are listed in the global list of card readers

                HSSCardReader tmpRdr = null;

                int curPos = 0;
                // curPos is never advanced; removing the reader at index 0 brings the next one
                // into that slot.
                while (curPos < _cardReaders.Count)
                {
                    tmpRdr = _cardReaders[curPos];
                    if (tmpRdr != null)
                    {
                        //Stop the card reader thread in the background for the specified card reader
                        tmpRdr.StopSmartCardMonitor();

                        //Wait for the background thread to stop
                        tmpRdr.WaitForStop();

                        _cardReaders.Remove(tmpRdr);
                    }
                }
            }             

            LogManager.GetCurrentClassLogger()?.Info("Card Reader Monitor Thread Stopped.");

            // Cleared last, so it stays true until the reader threads have been joined.
            _thrdRdrMonRunning = false;
        }

        /// <summary>
        /// Builds the attributes for one reader name using its own short-lived context, checks that
        /// the reader is supported, and hands the attributes to OnCreateCardReader. Failures are
        /// logged rather than thrown: an unsupported reader, a failed step or a missing factory all
        /// make it return null.
        /// </summary>
        protected HSSCardReader GetCardReaderDetails(string crdRdrName)
        {
            HSSCardReader crdRdrObject = null;
            SCardFunctionReturnCodes result = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;
            SCardAttribs tmpCrdRdrInfo = null;

            bool tmpIsSupportedRdr = false;
            Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> attrLst = null;

            try
            {
                if (crdRdrName == null)
                {
                    // The result code is set before throwing so that the catch logs the matching
                    // error text.
                    result = SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;
                    throw new Exception("Card Reader Name argument is invalid");
                }

                tmpCrdRdrInfo = new SCardAttribs();
                tmpCrdRdrInfo.CardReaderName = crdRdrName;

                result = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero,
                out hContext);
                if (result != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new Exception("Failed during SCardEstablishContext");
                }

                // Reading device info needs an open context, which is why the context is
                // established first.
                tmpCrdRdrInfo.UpdateDeviceInfo(hContext);

                LogManager.GetCurrentClassLogger()?.Info(String.Format("Reader Type : {0} ({1}).", SCardReadTypeToString((SCardReaderType)(int)tmpCrdRdrInfo.CrdRdrTypeID), tmpCrdRdrInfo.CrdRdrTypeID));
                LogManager.GetCurrentClassLogger()?.Info(String.Format("Reader Device Inst ID : {0}", tmpCrdRdrInfo.StrDevInstID));

                result = isSupportedSmartCardReader(hContext, tmpCrdRdrInfo.CardReaderName, ref tmpIsSupportedRdr, out attrLst);
                // An unsupported-feature result is accepted here; tmpIsSupportedRdr then decides
                // whether the reader is used.
                if ((result != SCardFunctionReturnCodes.SCARD_S_OK) && (result != SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE))
                {
                    throw new Exception("Failed to determine whether Smartcard Reader is supported or not");
                }

                tmpCrdRdrInfo.HardwareProperties = attrLst;

                if (!tmpIsSupportedRdr)
                {
                    result = SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED;
                    throw new Exception(String.Format("Smartcard Reader '{0}' is not supported", tmpCrdRdrInfo.CardReaderName));
                }

                if (OnCreateCardReader != null)
                {
                    crdRdrObject = OnCreateCardReader(tmpCrdRdrInfo);
                    if (crdRdrObject == null)
                    {
                        result = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                        throw new Exception("Failed to create Card Reader Object.");
                    }
                }
                else
                    LogManager.GetCurrentClassLogger()?.Warn("Failed to create Card Reader Object as no Event Handler exists to handle the request.");
            }
            catch (Exception ex)
            {
                // When no specific code was set, the exception is reported as an unexpected error.
                if (result == SCardFunctionReturnCodes.SCARD_S_OK)
                    result = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;

                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception occurred {0} - {1}", ex.Message, WinScardErrorString(result)));
                crdRdrObject = null;
            }
            finally
            {
                // The finally block releases the context on both the success and failure paths.
                if (hContext != IntPtr.Zero)
                {
                    SCardReleaseContext(hContext);
                }
            }

            return crdRdrObject;
        }



    }
}
