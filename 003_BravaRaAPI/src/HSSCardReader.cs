using System;
using System.Collections.Generic;
using System.Threading;
using TaltaRen;
using NLog;

namespace BravaRaAPI {
    /// <summary>
    /// Watches a single reader slot on its own thread. It connects when a card arrives, builds the
    /// card through OnCreateSmartCard and raises the detected and removed events.
    /// </summary>
    public abstract class HSSCardReader : WinSCard, ISCardReader {
        private readonly object _guard = new object();
        private SCardPrefferedProtocols _activeProtocol;
        private SCard _activeSCard;
        private readonly SCardAttribs _cardAttribs;
        private SCardReaderType _cardReaderType;
        protected OnCreateSmartCardDelegate _onCreateSmartCard;
        private Thread _thrdCardMon;
        private bool _thrdRdrRunThread;

        protected HSSCardReader(SCardAttribs scardAttribs) {
            if (scardAttribs == null) {
                throw new Exception("Smartcard Attributes object is null");
            }

            _onCreateSmartCard = null;
            OnCardDetectedDel = null;
            OnRemoved = null;
            _activeSCard = null;
            _cardAttribs = scardAttribs;
            // This captures the reader type once at construction. CardReaderTypeName uses this
            // cached value, not the live attribute.
            _cardReaderType = CardReaderType;
            _activeProtocol = SCardPrefferedProtocols.SCARD_PROTOCOL_UNDEFINED;

        }

        // delegate passed in from client allows the SCard instance to be created
        // the object here is created with a SCard constructor
        public OnCreateSmartCardDelegate OnCreateSmartCard {
            get { return _onCreateSmartCard; }
            set { _onCreateSmartCard = value; }
        }

        private event OnCardDectectedDelegate OnCardDetectedDel;
        private event OnCardRemovedDelegate OnRemoved;

        // so client library applications can register for the event when a card has been detected

        public event OnCardDectectedDelegate OnCardDetected {
            add {
                lock (_guard) {
                    OnCardDetectedDel += value;
                }
            }
            remove {
                lock (_guard) {
                    OnCardDetectedDel -= value;
                }
            }
        }

        // allows the card has been removed event to be registered

        public event OnCardRemovedDelegate OnCardRemoved {
            add {
                lock (_guard) {
                    OnRemoved += value;
                }
            }
            remove {
                lock (_guard) {
                    OnRemoved -= value;
                }
            }
        }


        public string CardReaderName {
            get {
                lock (_guard) {
                    return _cardAttribs?.CardReaderName;
                }
            }

            set {
                lock (_guard) {
                    if (_cardAttribs != null) {
                        _cardAttribs.CardReaderName = value;
                    }
                }
            }
        }

        public SCardReaderType CardReaderType {
            get {
                lock (_guard) {
                    if (_cardAttribs != null) {
                        // The ID is cast straight to the enum, so an ID with no matching member
                        // still comes back as that raw number.
                        return (SCardReaderType)(int)_cardAttribs.CrdRdrTypeID;
                    }

                    return SCardReaderType.SCARD_READER_TYPE_UNKNOWN;
                }
            }
            // Assignments are ignored. The type always comes from the card attributes.
            set {
            }
        }

        public string CardReaderTypeName {
            get {
                lock (_guard) {
                    return SCardReadTypeToString(_cardReaderType);
                }
            }
        }

        public string DeviceInstanceId {
            get {
                lock (_guard) {
                    return _cardAttribs?.StrDevInstID;
                }
            }
        }

        public Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> HardwareProperties {
            get {
                lock (_guard) {
                    return _cardAttribs?.HardwareProperties;
                }
            }
        }

        public int StartSmartCardMonitor() {
            int ret = 0;

            try {
                // A monitor asked to stop is waited for first, so it cannot run on beside the new
                // one.
                if (!_thrdRdrRunThread) {
                    WaitForStop();
                }

                lock (_guard) {
                    // The flag has to be set before Start, or the loop would see false and exit at
                    // once. Calling this again starts a second thread and replaces the reference
                    // to the first one.
                    _thrdRdrRunThread = true;
                    _thrdCardMon = new Thread(MonitorSmartCard);

                    // create the new thread that starts the read monitor

                    if (_thrdCardMon != null) {
                        _thrdCardMon.Start();
                        ret = 0;
                    }
                    else {
                        ret = 1;
                    }
                }
            }
            catch (Exception e) {
                LogManager.GetCurrentClassLogger()
                    ?.Error("Exception occurred in startCardReaderMonitor - " + e);
            }

            return ret;
        }

        public int StopSmartCardMonitor() {
            int ret = 0;

            try {
                lock (_guard) {
                    if (_thrdCardMon != null) {
                        // This only asks the loop to end. It exits within about one 100 ms status
                        // wait, and WaitForStop is what actually blocks until it is gone.
                        _thrdRdrRunThread = false;
                        ret = 0;
                    }
                    else {
                        ret = 1;
                    }
                }
            }
            catch (Exception e) {
                LogManager.GetCurrentClassLogger()
                    ?.Error("Exception occurred in startCardReaderMonitor - " + e);
            }

            return ret;
        }

        public int WaitForStop() {
            try {
                // _thrdCardMon is read without the lock, so call this after StartSmartCardMonitor
                // has returned.
                if (_thrdCardMon != null) {
                    _thrdCardMon.Join();
                    return 0;
                }

                return 1;
            }
            catch (Exception e) {
                LogManager.GetCurrentClassLogger()
                    ?.Error("Exception occurred whilst waiting for thread to join - " + e);
            }

            return 2;
        }


        /// <summary>
        /// Thread body. It owns the context and card handle for its whole life and releases them
        /// on every exit path except a failed establish, where none was obtained.
        /// </summary>
        protected void MonitorSmartCard() {
            SCardFunctionReturnCodes ret = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            int err = 0;
            IntPtr hWinSCardContext = IntPtr.Zero; // smart card context
            IntPtr hCard = IntPtr.Zero; // handle to connected smart card

            LogManager.GetCurrentClassLogger()
                ?.Info("Started Smartcard Monitor thread for '" + CardReaderName + "'.");

            try {
                // establish a smart card context to be used in this thread
                ret = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero,
                    out hWinSCardContext);
                if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS) {
                    LogManager.GetCurrentClassLogger()?.Error("Failed during SCardEstablishContext - 0x" +
                                ret.ToString("X") + " - " +
                                WinScardErrorString(ret));
                    // If the context can't be established, the thread ends and the run flag goes
                    // back to false.
                    _thrdRdrRunThread = false;
                    return;
                }

                // set up variables needed to monitor the card reader slot
                uint noOfSlotsToMon = 1; // monitor one card reader slot
                // The short timeout lets the loop notice both the stop flag and an invalid card
                // about ten times a second.
                uint timeout = 100; // 100 ms timeout
                uint status;

                // define readers we want to monitor - we only use one reader in our monitor function
                SCARD_READERSTATE[] readerState = new SCARD_READERSTATE[noOfSlotsToMon];
                status = 0;

                readerState[0].szReader = CardReaderName;

                // A current state of 0 (unaware) makes the first call return the reader's real
                // state at once, so a card that is already inserted is reported as an insertion.
                readerState[0].dwCurrentState = 0;
                readerState[0].pvUserData = IntPtr.Zero;
                readerState[0].dwEventState = 0;
                readerState[0].cbAtr = 0;

                // 7 is passed as the preferred protocol mask in the SCardConnect call below.
                uint dwActiveProtocol = 7; // for SCardConnect call
                IntPtr dwPci = IntPtr.Zero; // for SCardConnect call


                // start monitoring loop
                while (_thrdRdrRunThread) {
                    // we use the timeout value so we are not constantly polling

                    ret = SCardGetStatusChange(hWinSCardContext, timeout, readerState, noOfSlotsToMon);

                    // test whether we have a failure or a timeout
                    if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS &&
                        ret != SCardFunctionReturnCodes.SCARD_E_TIMEOUT) {
                        LogManager.GetCurrentClassLogger()?.Error("Failed during SCardGetStatusChange - 0x" +
                                    ret.ToString("X") + " - " +
                                    WinScardErrorString(ret));
                        // A hard status error ends the loop. A card still present is reported
                        // removed here and released below.
                        if (_activeSCard != null) {
                            OnRemoved?.Invoke(_activeSCard, HSCardStatus.REMOVED);
                        }
                        if (hWinSCardContext != IntPtr.Zero) {
                            SCardReleaseContext(hWinSCardContext); // release the context
                            hWinSCardContext = IntPtr.Zero;
                        }

                        break;
                    }

                    if (ret == SCardFunctionReturnCodes.SCARD_E_TIMEOUT) {
                        // On a timeout the card can be dropped with the INVALID status when it
                        // reports itself invalid. Its worker thread is stopped, and hCard is kept
                        // until the EMPTY path disconnects it.
                        if (_activeSCard != null && !_activeSCard.IsValid) {
                            // very corner case - if we get timeout and active card is not valid assume it has been removed
                            LogManager.GetCurrentClassLogger()?.Error("Detected invalid Smartcard in '" + CardReaderName +
                                        "'. Raising remove event.");
                            OnRemoved?.Invoke(_activeSCard, HSCardStatus.INVALID);
                            _activeSCard.StopWorkerThread();
                            _activeSCard.WaitForWorkerStop();
                            _activeSCard = null;
                        }
                        continue;
                    }

                    lock (_guard) {
                        // something has changed in the card slot - process what has happened
                        LogManager.GetCurrentClassLogger()?.Info("Smartcard status change detected - " +
                                    SCardStateToString((SCardState)(int)readerState[0].dwEventState, ", "));

                        // EMPTY takes priority over every other flag in this event.
                        if ((readerState[0].dwEventState & (uint)SCardState.EMPTY) > 0) {
                            // card removed
                            if (hCard != IntPtr.Zero) {
                                // A card dropped as invalid, or never built, has no object left.
                                if (_activeSCard != null) {
                                    if (OnRemoved != null) {
                                        OnRemoved(_activeSCard, HSCardStatus.REMOVED);
                                    }
                                    // The worker is stopped and joined only after the handlers
                                    // have seen the card.
                                    _activeSCard.StopWorkerThread();
                                    _activeSCard.WaitForWorkerStop();
                                    _activeSCard = null;
                                }

                                SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);
                            }

                            hCard = IntPtr.Zero;
                            LogManager.GetCurrentClassLogger()
                                ?.Info("No Smartcard is present in reader '" + CardReaderName + "'");
                        }
                        else if ((readerState[0].dwEventState & (uint)SCardState.CHANGED) ==
                                 (uint)SCardState.CHANGED &&
                                 (status & (uint)SCardState.PRESENT) != (uint)SCardState.PRESENT) {
                            // card inserted - stale events where the card was already present are ignored

                            if (_activeSCard != null) {
                                LogManager.GetCurrentClassLogger()?.Warn("Smartcard already present in reader but status change detected. Possible double event that can be ignored. Smartcard status change detected - " +
                                            SCardStateToString((SCardState)(int)readerState[0].dwEventState, ", "));
                            }

                            // The non-zero hCard check stops a second connect over a card that is
                            // already connected.
                            if (hCard == IntPtr.Zero &&
                                (readerState[0].dwEventState & (uint)SCardState.PRESENT) ==
                                (uint)SCardState.PRESENT) {

                                LogManager.GetCurrentClassLogger()
                                    ?.Info("Smartcard present in reader '" + CardReaderName + "'");

                                // connect to card
                                LogManager.GetCurrentClassLogger()
                                    ?.Info("Smartcard Connecting...");

                                ret = SCardConnect(hWinSCardContext, CardReaderName,
                                    SCardShareMode.SCARD_SHARE_SHARED, dwActiveProtocol, out hCard,
                                    out dwPci);
                                if (ret != SCardFunctionReturnCodes.SCARD_S_SUCCESS) {
                                    LogManager.GetCurrentClassLogger()?.Error("Failed during SCardConnect- 0x" +
                                                ret.ToString("X") + " - " +
                                                WinScardErrorString(ret));
                                    hCard = IntPtr.Zero;
                                    // The failed state is acknowledged so the next wait blocks for
                                    // a new change instead of returning this one again.
                                    readerState[0].dwCurrentState = readerState[0].dwEventState;
                                    continue;
                                }

                                LogManager.GetCurrentClassLogger()?.Info("Smartcard Connected.");
                                // The PCI pointer value is taken as a protocol flag: 1, 2 and
                                // 0x10000 are logged as T0, T1 and RAW.
                                _activeProtocol = (SCardPrefferedProtocols)(int)dwPci;
                                if ((int)dwPci == 1) {
                                    LogManager.GetCurrentClassLogger()?.Info("Active Protocol : SCARD_PCI_T0.");
                                }
                                else if ((int)dwPci == 2) {
                                    LogManager.GetCurrentClassLogger()?.Info("Active Protocol : SCARD_PCI_T1.");
                                }
                                else if ((int)dwPci == (int)SCardPrefferedProtocols.SCARD_PROTOCOL_RAW) {
                                    LogManager.GetCurrentClassLogger()?.Info("Active Protocol : SCARD_PCI_RAW.");
                                }

                                // create our smartcard object using this card reader object and the handle for the newly present smartcard
                                if (_onCreateSmartCard != null) {
                                    LogManager.GetCurrentClassLogger()?.Info("Creating Smartcard Object...");

                                    try {
                                        // update the cards card info ATR related info
                                        if ((int)_cardAttribs.UpdateAtrInfo(hCard) == 0) {
                                            // create the SCard derived object from the delegate passed to us                                            
                                            _activeSCard = _onCreateSmartCard(hCard, this, _cardAttribs);
                                            if (_activeSCard == null) {
                                                throw new Exception("Failed to create Smartcard object.");
                                            }

                                            // initialize the smartcard object
                                            err = _activeSCard.InitCard();
                                            if (err == 0) {
                                                // now start the smartcard attribute update
                                                LogManager.GetCurrentClassLogger()
                                                    ?.Info("Created and intialized Smartcard Object.");
                                                // Attribute updates start only after InitCard
                                                // returns 0. Clients are told about the card only
                                                // after that point.
                                                _activeSCard.StartAttributeUpdate(hCard);

                                                // Successfully created our smartcard object - now call any registered client card inserted handlers
                                                if (OnCardDetectedDel != null) {
                                                    OnCardDetectedDel(_activeSCard);
                                                }
                                            }
                                            else {
                                                LogManager.GetCurrentClassLogger()
                                                    ?.Warn("Failed to intialized Smartcard Object. Error Code " + err);
                                                _activeSCard = null;
                                                // On any failure the card is disconnected and hCard
                                                // zeroed, so the next insert event can connect again.
                                                SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);
                                                hCard = IntPtr.Zero;
                                            }
                                        }
                                        else {
                                            LogManager.GetCurrentClassLogger()?.Error("Error occurred whilst processing Smartcard. Try again.");
                                            _activeSCard = null;
                                            SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);
                                            hCard = IntPtr.Zero;
                                        }
                                    }
                                    catch (Exception e) {
                                        LogManager.GetCurrentClassLogger()
                                            ?.Warn("Exception occurred during Smartcard creation and initialization - " +
                                             e);
                                        _activeSCard = null;
                                        SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);
                                        hCard = IntPtr.Zero;
                                    }
                                }
                                else {
                                    LogManager.GetCurrentClassLogger()
                                        ?.Warn("Can not create a Smartcard instance as no event handler present.");
                                }
                            }
                        }

                        // The event state is acknowledged as the new current state and also saved
                        // in status, which the insertion test above reads on the next change.
                        status = readerState[0].dwCurrentState = readerState[0].dwEventState;
                    }
                }
            }
            catch (Exception e) {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred when executing Smartcard Reader Monitor Thread - " + e.Message);
            }


            // A card still present when the loop ends has its worker stopped and its handle
            // released.
            if (_activeSCard != null) {
                _activeSCard.StopWorkerThread();
                _activeSCard.WaitForWorkerStop();
                _activeSCard = null;
            }
            if (hCard != IntPtr.Zero) {
                SCardDisconnect(hCard, SCardDisposition.SCARD_LEAVE_CARD);
            }

            // make sure smart card is closed
            if (hWinSCardContext != IntPtr.Zero) {
                ret = SCardReleaseContext(hWinSCardContext);
            }

            LogManager.GetCurrentClassLogger()
                ?.Info("Stopped Smartcard Monitor thread for '" + CardReaderName + "'.");
        }
    }
}
