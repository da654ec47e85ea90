/*
 * Wraps one smart card found in a reader as an abstract base. Each public operation checks that
 * the card was initialised, brackets the card work with read/write status events, picks the target
 * applets by ID from a cached applet-to-key-container map, and hands each applet to an abstract
 * hook that a subclass implements. A counter under its own lock folds nested Active and Inactive
 * events into a single busy/idle change notification. InitCard must get 0 from OnInitCard before
 * the card operations run; until then they return -10. A worker thread and an attribute-update
 * thread start on request, and separate lock objects guard the worker state, the counter, the
 * applet map and the attributes.
 */
#region NameSpaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaltaRen;
using TaltaRen.Native;
using NLog;
using SCardResult = System.UInt32;
using SCardHandle = System.IntPtr;
using SCardContext = System.IntPtr;

#endregion

namespace BravaRaAPI
{
    /// <summary>
    /// Most card operations return 0 on success and a negative code on failure, with -10 meaning
    /// the card is not valid. Each method catches and logs its own exceptions and turns them into a
    /// code, so callers branch on the integer rather than on exceptions.
    /// </summary>
    public abstract class SCard : WinSCard, ISCard
    {
        /// <summary>
        /// Serialises StartWorkerThread and StopWorkerThread around WorkerRunning and WorkerThread;
        /// WaitForWorkerStop and the first WorkerRunning check in StartWorkerThread run outside it.
        /// </summary>
        protected readonly object Guard = new object();
        /// <summary>
        /// Protects RwAccessCounter; OnReadWriteChanged handlers are invoked while it is held.
        /// </summary>
        protected readonly object rwCounterGuard = new object();
        /// <summary>
        /// Protects AppletsAndKeyContainers and the lists inside it. The delete, enumerate,
        /// certificate, key-pair and import operations hold it across their whole applet loop,
        /// including the calls into the abstract hooks.
        /// </summary>
        protected readonly object appletGuard = new object();
        /// <summary>
        /// Taken only by the attribute getters below; OnAttributeUpdate calls
        /// CardAttribs.UpdateAttribs without it.
        /// </summary>
        protected readonly object attribGuard = new object();

        /// <summary>
        /// Set once in the constructor, which rejects null, so the ?. in the attribute getters
        /// never meets a null CardAttribs here.
        /// </summary>
        protected readonly SCardAttribs CardAttribs;

        /// <summary>
        /// Null means no applets are known yet. Each key maps to the cached key containers of that
        /// applet, which start as an empty list. Dictionary lookups use AppletDetails' own
        /// equality, while most searches below match on AppletID instead.
        /// </summary>
        protected Dictionary<AppletDetails, List<KeyContainer>> AppletsAndKeyContainers;

        protected HSSCardReader CardRdr;

        /// <summary>
        /// Holds the context handle passed to the constructor, which rejects IntPtr.Zero.
        /// </summary>
        protected SCardHandle HCardContext;

        /// <summary>
        /// Becomes true only when OnInitCard returns 0, and false when an attribute update reports
        /// a card reset. The card operations return -10 while it is false.
        /// </summary>
        protected bool _isValid;
        /// <summary>
        /// Number of Active events not yet matched by an Inactive one; OnReadWriteChanged fires
        /// only when it leaves zero or returns to it.
        /// </summary>
        protected int RwAccessCounter;

        /// <summary>
        /// Null until GetSerialNumber runs, then the value read from the card or "Unknown".
        /// </summary>
        protected string SerialNo;

        /// <summary>
        /// Replaced on each StartAttributeUpdate call without waiting for the previous thread.
        /// </summary>
        protected Thread ThrdAttribUpdate;

        /// <summary>
        /// StopWorkerThread clears it as the stop request. StartWorkerThread reads it before taking
        /// Guard to decide whether to join the old thread first.
        /// </summary>
        protected bool WorkerRunning;
        /// <summary>
        /// Keeps the last started thread after it ends, so WaitForWorkerStop can still join it; it
        /// is null only before the first start.
        /// </summary>
        protected Thread WorkerThread;

        /// <summary>
        /// The argument checks run before any field is set, so a zero context, a null reader or
        /// null attributes throws and no instance is created.
        /// </summary>
        protected SCard(SCardContext hCardContext, HSSCardReader cardRdr, SCardAttribs cardAttribs,
                        List<AppletDetails> supportedApplets)
        {
            if (hCardContext == IntPtr.Zero)  throw new Exception("Handle to the Smartcard Context is NULL.");
            if (cardRdr == null) throw new Exception("Card Reader Object in NULL.");
            if (cardAttribs == null) throw new Exception("Card Attributes Object is NULL.");

            RwAccessCounter = 0;
            HCardContext = hCardContext;
            CardRdr = cardRdr;
            CardAttribs = cardAttribs;

            WorkerRunning = false;
            WorkerThread = null;

            // The map is created lazily inside the loop, so an empty list leaves it null exactly
            // like a null list, and the card then counts as having no identified applets. An
            // applet equal to one already added makes Dictionary.Add throw out of the constructor.
            if (supportedApplets != null)
            {
                foreach (var applet in supportedApplets)
                {
                    if (AppletsAndKeyContainers == null)
                    {
                        AppletsAndKeyContainers = new Dictionary<AppletDetails, List<KeyContainer>>();
                    }

                    AppletsAndKeyContainers.Add(applet, new List<KeyContainer>());
                }
            }
            else
            {
                AppletsAndKeyContainers = null;
            }

            // Drops any handler on the info event; the other two events start with no handlers as
            // field-like events.
            OnReadWriteInfo = null;
        }

        /// <summary>
        /// Read without a lock. InitCard sets it, and the attribute-update thread can clear it.
        /// </summary>
        public virtual bool IsValid
        {
            get { return _isValid; }
        }

        /// <summary>
        /// The info handlers see every event first; the change handlers then see only transitions.
        /// The flag tests run in order, so a value that carries ActiveRead or ActiveWrite along
        /// with another flag is handled as active. Example: ActiveRead, ActiveWrite, Inactive,
        /// Inactive moves the counter 0→1→2→1→0 and raises OnReadWriteChanged twice, for the first
        /// ActiveRead and the last Inactive.
        /// </summary>
        public virtual void RaiseOnReadWriteInfoEvent(CardReadWriteState rwEvent, string infoString)
        {
            if (OnReadWriteInfo != null)
            {
                OnReadWriteInfo(rwEvent, infoString);
            }

            if ((rwEvent & CardReadWriteState.ActiveRead) == CardReadWriteState.ActiveRead ||
                (rwEvent & CardReadWriteState.ActiveWrite) == CardReadWriteState.ActiveWrite)
            {
                // The test and the increment sit under one lock, so two threads starting work at
                // the same moment produce one change notification.
                lock (rwCounterGuard)
                {
                    if (RwAccessCounter == 0)
                    {
                        if (OnReadWriteChanged != null)
                        {
                            OnReadWriteChanged(rwEvent, infoString);
                        }
                    }
                    RwAccessCounter++;
                }
            }
            else if ((rwEvent & CardReadWriteState.Inactive) == CardReadWriteState.Inactive)
            {
                lock (rwCounterGuard)
                {
                    // Kept at 0 when a NoCard, Invalid or Error event has reset it meanwhile.
                    RwAccessCounter = Math.Max(RwAccessCounter - 1, 0);

                    // Only the Inactive that brings the count back to zero is reported, such as
                    // the second of two nested Inactive events.
                    if (RwAccessCounter == 0)
                    {
                        if (OnReadWriteChanged != null)
                        {
                            OnReadWriteChanged(rwEvent, infoString);
                        }
                    }
                }
            }
            else if ((rwEvent & CardReadWriteState.NoCard) == CardReadWriteState.NoCard)
            {
                lock (rwCounterGuard)
                {
                    // A missing card ends all outstanding work, so the count is reset and the
                    // change is reported whatever the count was.
                    RwAccessCounter = 0;
                    if (OnReadWriteChanged != null)
                    {
                        OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
            else if ((rwEvent & CardReadWriteState.Invalid) == CardReadWriteState.Invalid)
            {
                lock (rwCounterGuard)
                {
                    // Same reset as for NoCard; the next Active event is again reported as a
                    // change.
                    RwAccessCounter = 0;
                    if (OnReadWriteChanged != null)
                    {
                        OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
            else if ((rwEvent & CardReadWriteState.Error) == CardReadWriteState.Error)
            {
                lock (rwCounterGuard)
                {
                    // Same reset as for NoCard, so an error during nested work does not leave the
                    // counter stuck above zero.
                    RwAccessCounter = 0;
                    if (OnReadWriteChanged != null)
                    {
                        OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
            else
            {
                lock (rwCounterGuard)
                {
                    // Any other state value also resets the counter and is always passed on.
                    RwAccessCounter = 0;
                    if (OnReadWriteChanged != null)
                    {
                        OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
        }

        /// <summary>
        /// OnAttributeUpdate calls this, so these handlers run on the attribute-update thread.
        /// </summary>
        public virtual void RaiseOnUpdateAttributesEvent()
        {
            if (OnUpdatedAttributes != null)
            {
                OnUpdatedAttributes();
            }
        }

        /// <summary>
        /// The three explicit events forward to the public events declared further down, so
        /// subscribing under either name adds to the same invocation list.
        /// </summary>
        public virtual event OnCardReadWriteStatusInfoDelegate OnCardReadWriteStatusInfoDelegate
        {
            add { OnReadWriteInfo += value; }
            remove { OnReadWriteInfo -= value; }
        }

        public virtual event OnCardReadWriteStatusChangedDelegate OnCardReadWriteStatusChangedDelegate
        {
            add { OnReadWriteChanged += value; }
            remove { OnReadWriteChanged -= value; }
        }

        public virtual event OnUpdatedAttributesDelegate OnUpdatedAttributesDelegate
        {
            add { OnUpdatedAttributes += value; }
            remove { OnUpdatedAttributes -= value; }
        }

        /// <summary>
        /// Only a return of 0 sets _isValid. Any other code, or an exception (mapped to -1), leaves
        /// the previous value, so a card that was already valid stays valid after a failed re-init.
        /// </summary>
        public virtual int InitCard()
        {
            int returnCode;

            try
            {
                returnCode = OnInitCard();

                if (returnCode == 0)
                {
                    _isValid = true;
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -1;
            }

            return returnCode;
        }


        /// <summary>
        /// Returns 0 when a worker was started, -2 if one is already running, -3 if the card is not
        /// valid, -4 on an exception. The new thread runs OnStartWorkerThread, and WorkerRunning is
        /// set to true before the thread starts.
        /// </summary>
        public virtual int StartWorkerThread()
        {
            try
            {
                // A worker asked to stop is waited for first, so it cannot run on beside the new
                // one.
                if (!WorkerRunning)
                {
                    // The join happens outside Guard, so StopWorkerThread can still take the lock
                    // meanwhile. When no thread was ever created it returns at once.
                    WaitForWorkerStop();
                }

                lock (Guard)
                {
                    if (_isValid)
                    {
                        // A second call while the worker runs is refused with -2 instead of
                        // creating another thread.
                        if (!WorkerRunning)
                        {
                            WorkerRunning = true;
                            WorkerThread = new Thread(OnStartWorkerThread);

                            if (WorkerThread != null)
                            {
                                WorkerThread.Start();
                                return 0;
                            }
                            WorkerRunning = false;
                            return -1;
                        }
                        var logger = LogManager.GetCurrentClassLogger();
                        logger?.Warn("Worker thread is already executing.");
                        return -2;
                    }
                    // An invalid card never gets a worker, and the flag is left false.
                    WorkerRunning = false;
                    var log = LogManager.GetCurrentClassLogger();
                    log?.Error("Smartcard is not valid.");
                    return -3;
                }
            }
            catch (Exception e)
            {
                WorkerRunning = false;
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                return -4;
            }
        }


        /// <summary>
        /// Only clears WorkerRunning; it does not join. A caller that must know the thread has
        /// ended follows with WaitForWorkerStop. Returns 1 when no worker was ever created.
        /// </summary>
        public virtual int StopWorkerThread()
        {
            var retVal = 0;
            try
            {
                lock (Guard)
                {
                    if (WorkerThread != null)
                    {
                        WorkerRunning = false;
                        retVal = 0;
                    }
                    else
                    {
                        retVal = 1;
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred in startCardReaderMonitor - {e.ToString()}");
                WorkerRunning = false;
            }

            return retVal;
        }


        /// <summary>
        /// Blocks until the last worker thread has ended. Returns 0 after joining, 1 when none was
        /// created, 2 when Join throws. On a thread still running and not told to stop, it waits
        /// for as long as that thread runs.
        /// </summary>
        public virtual int WaitForWorkerStop()
        {
            try
            {
                if (WorkerThread != null)
                {
                    WorkerThread.Join();
                    return 0;
                }
                return 1;
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred whilst waiting for thread to join - {e.ToString()}");
                return 2;
            }
        }

        /// <summary>
        /// True once at least one applet has been added, since the map is only created when an
        /// applet is inserted and no code here removes it.
        /// </summary>
        public bool hasAppletsAndKeyContainers
        {
            get
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                        return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 1 for a null applet, 0 once it is added with an empty container list, and 2 when
        /// Add throws, for example for an applet equal to an existing key.
        /// </summary>
        public virtual int AddAppletDetails(AppletDetails applet)
        {
            if (applet == null)
                return 1;
            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers == null)
                    {
                        AppletsAndKeyContainers = new Dictionary<AppletDetails, List<KeyContainer>>();
                    }

                    AppletsAndKeyContainers.Add(applet, new List<KeyContainer>());

                    return 0;
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");
            }

            return 2;
        }

        /// <summary>
        /// Returns the first key whose AppletID equals appletID exactly, unlike the bitmask match
        /// the card operations use. Returns null when none matches or no applets are known.
        /// </summary>
        public virtual AppletDetails GetAppletDetails(int appletID)
        {
            AppletDetails appletDetails = null;

            try
            {
                // The map reference is tested before appletGuard is taken; the loop below then
                // reads it under the lock.
                if (AppletsAndKeyContainers == null)
                {
                    // Applets not yet identified!
                    return null;
                }

                lock (appletGuard)
                {
                    foreach (var pair in AppletsAndKeyContainers)
                    {
                        if (pair.Key?.AppletID == appletID)
                        {
                            appletDetails = pair.Key;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                return null;
            }

            return appletDetails;
        }

        /// <summary>
        /// Returns -10 when the card is not valid, -20 on an exception, and otherwise the code from
        /// OnGetPinRetryCount, which fills retryCount.
        /// </summary>
        public virtual int GetPINRetryCount(ref int retryCount)
        {
            int returnCode;
            var rwInfo = false;

            if (!_isValid)
            {
                return -10;
            }

            try
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Obtaining PIN Retry Count");
                // Set only after the Active event has gone out, so the Inactive below is sent only
                // to pair with it and the counter stays balanced.
                rwInfo = true;
                returnCode = OnGetPinRetryCount(ref retryCount);
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -20;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }

        /// <summary>
        /// Same pattern as GetPINRetryCount. The PIN goes to OnValidateSCardPin unchanged, and the
        /// hook's code is returned as is.
        /// </summary>
        public virtual int ValidateSCardPIN(string pinNumber, ref int retryCount)
        {
            int returnCode;
            var rwInfo = false;

            if (!_isValid)
            {
                return -10;
            }

            try
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Validating PIN Number");
                rwInfo = true;
                returnCode = OnValidateSCardPin(pinNumber, ref retryCount);
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -20;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }


        /// <summary>
        /// Calls OnDeleteAllContainersOnApplet on every matching applet and continues after a
        /// failure. Returns 0 when all succeeded, 1 when any failed, -40 when none matched or an
        /// exception occurred, and -20 when no applets are known. The cached container lists are
        /// not changed here.
        /// </summary>
        public virtual int DeleteAllContainersOnApplet(int appletID, string pinCode)
        {
            var returnCode = 0;
            var rwInfo = false;
            var appletFound = false;

            if (!_isValid)
            {
                return -10;
            }

            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        // The card series only chooses the wording of the status text; the applet
                        // selection below is the same for both branches.
                        if ((appletID & AppletType.ALL_FOR_CARDTYPE) == AppletType.ALL_FOR_CARDTYPE &&
                            SmartCardInfo?.CardSeries == 8)
                        {
                            RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveWrite,
                                "Deleting All Key Containers from all Applets on Smartcard");
                        }
                        else
                        {
                            RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveWrite, "Deleting All Key Containers on Applet");
                        }
                        rwInfo = true;

                        // Applet selection shared by the card operations: a request with all
                        // ALL_FOR_CARDTYPE bits set takes every applet; otherwise an applet
                        // matches when its AppletID contains all bits of appletID. With plain
                        // bits, a request of 0x2 matches an applet with ID 0x6 but not one with
                        // 0x1, and a request of 0 matches every applet.
                        for (var i = 0; i < AppletsAndKeyContainers.Count; i++)
                        {
                            // ElementAt on a Dictionary walks the enumeration from the start each
                            // time, so entries are visited in the map's enumeration order.
                            var supportedApplet = AppletsAndKeyContainers.ElementAt(i);
                            if ((supportedApplet.Key != null) &&
                                (((appletID & AppletType.ALL_FOR_CARDTYPE) == AppletType.ALL_FOR_CARDTYPE) ||
                                 ((supportedApplet.Key.AppletID & appletID) == appletID)))
                            {
                                appletFound = true;
                                // A failure stays in returnCode when a later applet succeeds.
                                if (OnDeleteAllContainersOnApplet(supportedApplet.Key, pinCode) == 0)
                                {
                                    var log = LogManager.GetCurrentClassLogger();
                                    log?.Info($"Successfully deleted all key containers from applet '{supportedApplet.Key.AppletName}'.");
                                }
                                else
                                {
                                    var log = LogManager.GetCurrentClassLogger();
                                    log?.Error($"Failed to delete all key containers from applet '{supportedApplet.Key.AppletName}'.");
                                    returnCode = 1;
                                }
                            }
                        }

                        // -40 replaces any earlier code when no applet matched the request.
                        if (appletFound == false)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Error($"Requested Smartcard Applet(s) with ID of {appletID} does not exist on this card.");
                            returnCode = -40;
                        }
                    }
                    else
                    {
                        var logger = LogManager.GetCurrentClassLogger();
                        logger?.Error("The Smartcards Supported Applet list in invalid!");
                        returnCode = -20;
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -40;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }

        /// <summary>
        /// Tries the container on each matching applet in turn and stops at the first failure with
        /// -30. After all matches succeed, the last hook's 0 is returned. Returns -40 when none
        /// matched, -20 when no applets are known, and -50 on an exception.
        /// </summary>
        public virtual int DeleteKeyContainer(int appletID, string keyContainer, string pinCode)
        {
            var returnCode = 0;
            var rwInfo = false;
            var appletFound = false;

            if (!_isValid)
            {
                return -10;
            }

            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveWrite, "Deleting Key Container");
                        rwInfo = true;

                        for (var i = 0; i < AppletsAndKeyContainers.Count; i++)
                        {
                            var supportedApplet = AppletsAndKeyContainers.ElementAt(i);

                            if ((supportedApplet.Key != null) &&
                                (((appletID & AppletType.ALL_FOR_CARDTYPE) == AppletType.ALL_FOR_CARDTYPE) ||
                                 ((supportedApplet.Key.AppletID & appletID) == appletID)))
                            {
                                appletFound = true;
                                returnCode = OnDeleteKeyContainer(supportedApplet.Key, keyContainer, pinCode);
                                if (returnCode == 0)
                                {
                                    var logger = LogManager.GetCurrentClassLogger();
                                    logger?.Error($"Successfully deleted Key Container {keyContainer} from applet '{supportedApplet.Key.AppletName}'.");
                                }
                                else
                                {
                                    var logger = LogManager.GetCurrentClassLogger();
                                    logger?.Error($"Failed to delete Key Container {keyContainer} from applet '{supportedApplet.Key.AppletName}'.");
                                    returnCode = -30;
                                    break;
                                }
                            }
                        }

                        if (appletFound == false)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Error($"Requested Smartcard Applet(s) with ID of {appletID} does not exist on this card.");
                            returnCode = -40;
                        }
                    }
                    else
                    {
                        var logger = LogManager.GetCurrentClassLogger();
                        logger?.Error("The Smartcards Supported Applet list in invalid!");
                        returnCode = -20;
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -50;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }


        /// <summary>
        /// Calls OnEnumerateKeyContainers on each matching applet and stops with -1001 at the first
        /// failure. The early null check returns -20 without raising any status event. Unlike the
        /// delete methods, the Active event here is raised before appletGuard is taken.
        /// </summary>
        public virtual int EnumerateKeyContainers(int appletID)
        {
            var returnCode = 0;
            var rwInfo = false;
            var appletFound = false;

            if (!_isValid)
            {
                return -10;
            }

            if (AppletsAndKeyContainers == null)
            {
                return -20;
            }
            try
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Enumerating Containers");
                rwInfo = true;

                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        for (var i = 0; i < AppletsAndKeyContainers.Count; i++)
                        {
                            var supportedApplet = AppletsAndKeyContainers.ElementAt(i);

                            if ((supportedApplet.Key != null) &&
                                (((appletID & AppletType.ALL_FOR_CARDTYPE) == AppletType.ALL_FOR_CARDTYPE) ||
                                 ((supportedApplet.Key.AppletID & appletID) == appletID)))
                            {
                                appletFound = true;
                                returnCode = OnEnumerateKeyContainers(supportedApplet.Key);
                                if (returnCode != 0)
                                {
                                    var logger = LogManager.GetCurrentClassLogger();
                                    logger?.Error($"Failed to Enumerate Key Containers on '{supportedApplet.Key.AppletName}' applet.");
                                    returnCode = -1001;
                                    break;
                                }
                            }
                        }

                        if (appletFound == false)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Error($"Requested Smartcard Applet(s) with ID of {appletID} does not exist on this card.");
                            returnCode = -40;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -50;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }


        /// <summary>
        /// Only the first matching applet is asked: the loop breaks after one hook call whether it
        /// succeeded or not. With an all-applets request, the certificate comes from whichever
        /// matching applet the map enumerates first. A failure returns -1001, and the ref outputs
        /// keep whatever the hook left in them.
        /// </summary>
        public virtual int GetCertificateByKeyContainer(int appletID, string keyContainer, string pinCode,
                                                        ref byte[] rawCertificate, ref uint rawCertificateSize,
                                                        ref string subject)
        {
            var returnCode = 0;
            var rwInfo = false;
            var appletFound = false;

            if (!_isValid)
            {
                return -10;
            }

            if (AppletsAndKeyContainers == null)
            {
                return -20;
            }

            try
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Obtaining Certificate");
                rwInfo = true;

                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        for (var i = 0; i < AppletsAndKeyContainers.Count; i++)
                        {
                            var supportedApplet = AppletsAndKeyContainers.ElementAt(i);

                            if ((supportedApplet.Key != null) &&
                                (((appletID & AppletType.ALL_FOR_CARDTYPE) == AppletType.ALL_FOR_CARDTYPE) ||
                                 ((supportedApplet.Key.AppletID & appletID) == appletID)))
                            {
                                appletFound = true;

                                returnCode = OnGetCertificateByKeyContainer(supportedApplet.Key, keyContainer, pinCode,
                                                                            ref rawCertificate, ref rawCertificateSize,
                                                                            ref subject);
                                if (returnCode == 0)
                                {
                                    break;
                                }
                                var logger = LogManager.GetCurrentClassLogger();
                                logger?.Error($"Failed to obtain certificate content from Key Container '{keyContainer}' on the '{supportedApplet.Key.AppletName}' applet.");
                                returnCode = -1001;
                                break;
                            }
                        }

                        if (appletFound == false)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Error($"Requested Smartcard Applet(s) with ID of {appletID} does not exist on this card.");
                            returnCode = -40;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -50;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }

        /// <summary>
        /// Like the certificate read, only the first matching applet is used, and a nonzero hook
        /// result becomes -1001. The status event raised is ActiveRead; the counter treats it the
        /// same as ActiveWrite.
        /// </summary>
        public virtual int CreateKeyPair(int appletID, string keyContainer, string pinCode, string keySize, string CDN,
                                         string certType, ref byte[] certRequest, ref uint certRequestSize)
        {
            var returnCode = 0;
            var rwInfo = false;
            var appletFound = false;

            // Reset before any check, so every early return hands back null and 0.
            certRequest = null;
            certRequestSize = 0;

            if (!_isValid)
            {
                return -10;
            }

            if (AppletsAndKeyContainers == null)
            {
                return -20;
            }

            try
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Creating Key Pair");
                rwInfo = true;

                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        for (var i = 0; i < AppletsAndKeyContainers.Count; i++)
                        {
                            var supportedApplet = AppletsAndKeyContainers.ElementAt(i);
                            if ((supportedApplet.Key != null) &&
                                (((appletID & AppletType.ALL_FOR_CARDTYPE) == AppletType.ALL_FOR_CARDTYPE) ||
                                 ((supportedApplet.Key.AppletID & appletID) == appletID)))
                            {
                                appletFound = true;

                                returnCode = OnCreateKeyPair(supportedApplet.Key, keyContainer, pinCode, keySize, CDN,
                                                             certType, ref certRequest, ref certRequestSize);
                                if (returnCode == 0)
                                {
                                    break;
                                }
                                var logger = LogManager.GetCurrentClassLogger();
                                logger?.Error($"Failed to create Key Pair for Key Container '{keyContainer}' on the '{supportedApplet.Key.AppletName}' applet.");
                                returnCode = -1001;
                                break;
                            }
                        }

                        if (appletFound == false)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Error($"Requested Smartcard Applet(s) with ID of {appletID} does not exist on this card.");
                            returnCode = -40;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -50;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }

        /// <summary>
        /// Only the first matching applet receives the certificate; a nonzero hook result becomes
        /// -1001. Returns -40 when no applet matched, -20 when no applets are known, and -50 on an
        /// exception.
        /// </summary>
        public virtual int ImportCertificate(int appletID, string keyContainer, string pinCode, string certificateName,
                                             byte[] certificateData, uint certificateDataSz, string certType)
        {
            var returnCode = 0;
            var rwInfo = false;
            var appletFound = false;

            if (!_isValid)
            {
                return -10;
            }

            if (AppletsAndKeyContainers == null)
            {
                return -20;
            }

            try
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Importing Certificate");
                rwInfo = true;

                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        for (var i = 0; i < AppletsAndKeyContainers.Count; i++)
                        {
                            var supportedApplet = AppletsAndKeyContainers.ElementAt(i);

                            if ((supportedApplet.Key != null) &&
                                (((appletID & AppletType.ALL_FOR_CARDTYPE) == AppletType.ALL_FOR_CARDTYPE) ||
                                 ((supportedApplet.Key.AppletID & appletID) == appletID)))
                            {
                                appletFound = true;
                                returnCode = OnImportCertificate(supportedApplet.Key, keyContainer, pinCode,
                                                                 certificateName, certificateData, certificateDataSz,
                                                                 certType);
                                if (returnCode == 0)
                                {
                                    break;
                                }
                                {
                                    var logger = LogManager.GetCurrentClassLogger();
                                    logger?.Error($"Failed to Import Certificate to Key Container '{keyContainer}' on the '{supportedApplet.Key.AppletName}' applet.");
                                    returnCode = -1001;
                                    break;
                                }
                            }
                        }

                        if (appletFound == false)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Error($"Requested Smartcard Applet(s) with ID of {appletID} does not exist on this card.");
                            returnCode = -40;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -50;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }

            return returnCode;
        }

        /// <summary>
        /// Hands out the live map, not a copy. The lock covers only reading the reference, so a
        /// caller's later use of the map and its lists happens outside appletGuard.
        /// </summary>
        public virtual Dictionary<AppletDetails, List<KeyContainer>> AllkeyContainers
        {
            get
            {
                lock (appletGuard)
                {
                    return AppletsAndKeyContainers;
                }
            }
        }


        /// <summary>
        /// Matches AppletID exactly and returns the cached list itself, so changes the caller makes
        /// show up in the cache. Returns null when nothing matches or no applets are known.
        /// </summary>
        public virtual List<KeyContainer> GetAppletKeyContainers(int appletID)
        {
            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers == null)
                    {
                        // Not identified Applets yet.
                        return null;
                    }

                    foreach (var applet in AppletsAndKeyContainers)
                    {
                        if (applet.Key.AppletID == appletID)
                        {
                            return applet.Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                return null;
            }

            return null;
        }

        /// <summary>
        /// Sums the sizes of all cached lists; lists of 3 and 2 give 5. One null list makes the
        /// whole total 0, no known applets gives 0 too, and an exception gives -1.
        /// </summary>
        public virtual int TotalNumberOfContainers
        {
            get
            {
                var totalCount = 0;

                try
                {
                    lock (appletGuard)
                    {
                        if (AppletsAndKeyContainers != null)
                        {
                            foreach (var applet in AppletsAndKeyContainers)
                            {
                                if (applet.Value != null)
                                {
                                    totalCount += applet.Value.Count;
                                }
                                else
                                {
                                    return 0;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error($"Exception occurred - {e.Message}");

                    totalCount = -1;
                }

                return totalCount;
            }
        }

        /// <summary>
        /// Returns the count of the first applet whose AppletID contains all bits of appletID.
        /// Returns 0 when none matches, no applets are known or the list is null, and -1 on an
        /// exception. There is no all-applets branch here, so ALL_FOR_CARDTYPE bits are matched
        /// like any others.
        /// </summary>
        public virtual int GetAppletKeyContainerCount(int appletID)
        {
            var containerCount = 0;
            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        foreach (var applet in AppletsAndKeyContainers)
                        {
                            if (applet.Key != null)
                            {
                                if ((applet.Key.AppletID & appletID) == appletID)
                                {
                                    if (applet.Value == null)
                                    {
                                        break;
                                    }

                                    containerCount = applet.Value.Count;
                                    break;
                                }

                                // Logged once for each non-matching applet passed before a match,
                                // not only when applets are missing.
                                var logger = LogManager.GetCurrentClassLogger();
                                logger?.Warn("Smartcard has not identified applets at this time.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                containerCount = -1;
            }

            return containerCount;
        }

        /// <summary>
        /// Looks the applet up as a key first. If that fails, it falls back to the first key with
        /// the same AppletID, so a separate AppletDetails object describing the same applet still
        /// finds its list. Returns -1 for null, -2 when not found, -3 on an exception, and 0 when
        /// no applets are known or the list is null.
        /// </summary>
        public virtual int GetAppletKeyContainerCount(AppletDetails applet)
        {
            var containerCount = 0;

            if (applet == null)
            {
                return -1;
            }

            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        AppletDetails mappedApplet = null;

                        // ContainsKey relies on AppletDetails' Equals and GetHashCode, which can
                        // differ from a plain AppletID comparison.
                        if (!AppletsAndKeyContainers.ContainsKey(applet))
                        {
                            foreach (var entry in AppletsAndKeyContainers)
                            {
                                if ((entry.Key != null) && (entry.Key.AppletID == applet.AppletID))
                                {
                                    mappedApplet = entry.Key;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            mappedApplet = applet;
                        }

                        if (mappedApplet != null)
                        {
                            if (AppletsAndKeyContainers[mappedApplet] != null)
                            {
                                containerCount = AppletsAndKeyContainers[mappedApplet].Count;
                            }
                        }
                        else
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Warn($"Applet with ID of {applet.AppletID} named {applet.AppletName} does not exist on this Smartcard ");
                            containerCount = -2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                containerCount = -3;
            }

            return containerCount;
        }

        /// <summary>
        /// Empties only the first matching applet's cached list and leaves the card untouched.
        /// Returns 0 whether or not an applet matched, and 1 on an exception.
        /// </summary>
        public virtual int ClearAppletKeyContainers(int appletID)
        {
            var returnVal = 0;

            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        foreach (var applet in AppletsAndKeyContainers)
                        {
                            if (applet.Key != null)
                            {
                                if ((applet.Key.AppletID & appletID) == appletID)
                                {
                                    if (applet.Value == null)
                                    {
                                        break;
                                    }

                                    // Clearing the list inside the foreach is allowed because the
                                    // dictionary itself is not modified.
                                    applet.Value.Clear();
                                    break;
                                }

                                var logger = LogManager.GetCurrentClassLogger();
                                logger?.Warn("Smartcard has not identified applets at this time.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnVal = 1;
            }

            return returnVal;
        }

        /// <summary>
        /// Uses the same key-then-AppletID lookup as the AppletDetails overload of
        /// GetAppletKeyContainerCount. Returns 1 for null, 2 when not found, 3 on an exception.
        /// </summary>
        public virtual int ClearAppletKeyContainers(AppletDetails applet)
        {
            var returnVal = 0;

            if (applet == null)
            {
                return 1;
            }

            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        AppletDetails mappedApplet = null;

                        if (!AppletsAndKeyContainers.ContainsKey(applet))
                        {
                            foreach (var entry in AppletsAndKeyContainers)
                            {
                                if ((entry.Key != null) && (entry.Key.AppletID == applet.AppletID))
                                {
                                    mappedApplet = entry.Key;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            mappedApplet = applet;
                        }

                        if (mappedApplet != null)
                        {
                            if (AppletsAndKeyContainers[mappedApplet] != null)
                            {
                                AppletsAndKeyContainers[mappedApplet].Clear();
                            }
                        }
                        else
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Warn($"Applet with ID of {applet.AppletID} named {applet.AppletName} does not exist on this Smartcard ");
                            returnVal = 2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnVal = 3;
            }

            return returnVal;
        }

        /// <summary>
        /// Works on the first applet whose AppletID contains all bits of appletID. Returns 0 even
        /// when no applet matched or nothing was removed, and 1 on an exception.
        /// </summary>
        public virtual int RemoveKeyContainerReference(int appletID, string keyContainer)
        {
            int returnVal = 0;
            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        foreach (var applet in AppletsAndKeyContainers)
                        {
                            if (applet.Key != null)
                            {
                                if ((applet.Key.AppletID & appletID) == appletID)
                                {
                                    if (applet.Value == null)
                                    {
                                        break;
                                    }

                                    // Removes every cached entry whose ContainerName equals
                                    // keyContainer with the ordinal, case-sensitive string ==, so
                                    // duplicates go too.
                                    applet.Value.RemoveAll(obj => obj.ContainerName == keyContainer);

                                    break;
                                }
                                else
                                {
                                    var logger = LogManager.GetCurrentClassLogger();
                                    logger?.Warn("Smartcard has not identified applets at this time.");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnVal = 1;
            }

            return returnVal;
        }

        /// <summary>
        /// Uses the same key-then-AppletID lookup as the other AppletDetails overloads and the same
        /// name comparison as the ID overload. Returns 1 for null, 2 when not found, 3 on an
        /// exception.
        /// </summary>
        public virtual int RemoveKeyContainerReference(AppletDetails applet, string keyContainer)
        {
            int returnVal = 0;

            if (applet == null)
            {
                return 1;
            }

            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        AppletDetails mappedApplet = null;

                        if (!AppletsAndKeyContainers.ContainsKey(applet))
                        {
                            foreach (var entry in AppletsAndKeyContainers)
                            {
                                if ((entry.Key != null) && (entry.Key.AppletID == applet.AppletID))
                                {
                                    mappedApplet = entry.Key;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            mappedApplet = applet;
                        }

                        if (mappedApplet != null)
                        {
                            if (AppletsAndKeyContainers[mappedApplet] != null)
                            {
                                AppletsAndKeyContainers[mappedApplet].RemoveAll(obj => obj.ContainerName == keyContainer);
                            }
                        }
                        else
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Warn($"Applet with ID of {applet.AppletID} named {applet.AppletName} does not exist on this Smartcard ");
                            returnVal = 2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnVal = 3;
            }

            return returnVal;
        }

        /// <summary>
        /// Empties every applet's cached list but keeps the applets, so hasAppletsAndKeyContainers
        /// stays true afterwards.
        /// </summary>
        public virtual int ClearAllKeyContainers()
        {
            var returnVal = 0;

            try
            {
                lock (appletGuard)
                {
                    if (AppletsAndKeyContainers != null)
                    {
                        foreach (var applet in AppletsAndKeyContainers)
                        {
                            applet.Value?.Clear();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnVal = 1;
            }

            return returnVal;
        }

        /// <summary>
        /// The lock covers only reading the reference; the returned object is used by the caller
        /// after attribGuard is released.
        /// </summary>
        public virtual SCardAtr DecodedATR
        {
            get
            {
                lock (attribGuard)
                {
                    return CardAttribs?.DecodedCardATR;
                }
            }
        }

        public virtual string ATRString
        {
            get
            {
                lock (attribGuard)
                {
                    return CardAttribs?.ATRString;
                }
            }
        }

        /// <summary>
        /// Null when the decoded ATR or its card info is missing. DeleteAllContainersOnApplet reads
        /// CardSeries from here for its status text.
        /// </summary>
        public virtual SCardInfo SmartCardInfo
        {
            get
            {
                lock (attribGuard)
                {
                    return CardAttribs?.DecodedCardATR?.cardInfo;
                }
            }
        }

        public virtual SCardAttribs CardAttributes
        {
            get
            {
                lock (attribGuard)
                {
                    return CardAttribs;
                }
            }
        }

        /// <summary>
        /// Read without a lock; null until GetSerialNumber has run.
        /// </summary>
        public virtual string SerialNumber
        {
            get
            {
                return SerialNo;
            }
        }

        public virtual string PinCode { get; set; }

        #region OnReadWriteInfo

        /// <summary>
        /// The same event is also reached through the OnCardReadWriteStatusInfoDelegate accessors
        /// above.
        /// </summary>
        public event OnCardReadWriteStatusInfoDelegate OnReadWriteInfo;

        #endregion

        #region OnReadWriteEvent

        public event OnCardReadWriteStatusChangedDelegate OnReadWriteChanged;

        #endregion

        #region OnUpdatedAttributes

        public event OnUpdatedAttributesDelegate OnUpdatedAttributes;

        #endregion

        /// <summary>
        /// The update itself runs on a new thread. The Active/Inactive pair here brackets only the
        /// thread start, so the Inactive is raised as soon as Start returns, without waiting for
        /// the update; completion is signalled by OnUpdatedAttributes. Returns 0 once started and 2
        /// on an exception, and does not check _isValid.
        /// </summary>
        public virtual int StartAttributeUpdate(SCardContext hContext)
        {
            var returnCode = 0;
            try
            {
                ThrdAttribUpdate = new Thread(() => { OnAttributeUpdate(hContext); });

                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Obtaining Card Details.");

                ThrdAttribUpdate.Start();

                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Idle");
            }
            catch (Exception e)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");
                returnCode = 2;
            }

            return returnCode;
        }

        /// <summary>
        /// Returns -10 when the card is not valid, -20 on an exception, and otherwise the hook's
        /// code. On a nonzero hook result or an exception, both the ref argument and the cached
        /// SerialNo become "Unknown".
        /// </summary>
        public virtual int GetSerialNumber(ref string serialNo)
        {
            int returnCode;
            var rwInfo = false;

            if (!_isValid)
            {
                return -10;
            }

            try
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.ActiveRead, "Attempting to Obtain Serial Number");
                rwInfo = true;

                returnCode = OnGetSerialNumber(ref serialNo);
                if (returnCode == 0)
                {
                    // Caches the value that the SerialNumber property returns.
                    SerialNo = serialNo;
                }
                else
                {
                    serialNo = "Unknown";
                    SerialNo = "Unknown";
                }
            }
            catch (Exception e)
            {
                serialNo = "Unknown";
                SerialNo = "Unknown";

                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error($"Exception occurred - {e.Message}");

                returnCode = -20;
            }

            if (rwInfo)
            {
                RaiseOnReadWriteInfoEvent(CardReadWriteState.Inactive, "Serial Number processing complete");
            }

            return returnCode;
        }

        /// <summary>
        /// Runs on ThrdAttribUpdate. Only SCARD_W_RESET_CARD marks the card invalid; other nonzero
        /// codes leave _isValid as it was. The update event is raised in every case that returns
        /// from UpdateAttribs.
        /// </summary>
        protected virtual void OnAttributeUpdate(SCardContext hContext)
        {
            var rCode = CardAttribs.UpdateAttribs(hContext);

            if ((rCode != 0) && (rCode == SCardFunctionReturnCodes.SCARD_W_RESET_CARD))
            {
                // if Card was reset the instance is no longer relevant!
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error("Smartcard Reset Detected. Mark card instance invalid!");
                // Written from the attribute thread without a lock; the card operations see it on
                // their next validity check and return -10.
                _isValid = false;
            }

            RaiseOnUpdateAttributesEvent();
        }

        #region Abstract Methods


        /// <summary>
        /// InitCard calls this; returning 0 is what makes the card valid for every operation above.
        /// </summary>
        public abstract int OnInitCard();
        /// <summary>
        /// Body of WorkerThread, started by StartWorkerThread after WorkerRunning is set.
        /// StopWorkerThread only clears that flag, so the thread ends only when this method
        /// returns.
        /// </summary>
        protected abstract void OnStartWorkerThread();
        /// <summary>
        /// Return 0 with serialNo filled; any other code makes GetSerialNumber store "Unknown".
        /// </summary>
        protected abstract int OnGetSerialNumber(ref string serialNo);

        /// <summary>
        /// Its return code reaches the caller of GetPINRetryCount unchanged.
        /// </summary>
        protected abstract int OnGetPinRetryCount(ref int retryCount);
        /// <summary>
        /// Receives the PIN exactly as passed to ValidateSCardPIN; its code is returned unchanged.
        /// </summary>
        protected abstract int OnValidateSCardPin(string pinNumber, ref int retryCount);

        /// <summary>
        /// Called once per matching applet inside appletGuard. A nonzero result marks the run as
        /// failed, but the remaining applets are still processed.
        /// </summary>
        protected abstract int OnDeleteAllContainersOnApplet(AppletDetails appletDetails,
                                                             string pinCode);
        /// <summary>
        /// A nonzero result stops the applet loop and is replaced by -30.
        /// </summary>
        protected abstract int OnDeleteKeyContainer(AppletDetails appletDetails, string keyContainer,
                                                             string pinCode);
        /// <summary>
        /// Called under appletGuard. Monitor locks are re-entrant, so the hook can update the
        /// applet's cached list under appletGuard on the same thread. A nonzero result becomes
        /// -1001.
        /// </summary>
        protected abstract int OnEnumerateKeyContainers(AppletDetails appletDetails);

        /// <summary>
        /// Called only for the first matching applet; it fills the ref outputs, and a nonzero
        /// result becomes -1001.
        /// </summary>
        protected abstract int OnGetCertificateByKeyContainer(AppletDetails applet, string keyContainer,
                                                              string pinCode, ref byte[] rawCertificate,
                                                              ref uint rawCertificateSize, ref string subject);
        /// <summary>
        /// Called only for the first matching applet, with certRequest already null and its size 0;
        /// a nonzero result becomes -1001.
        /// </summary>
        protected abstract int OnCreateKeyPair(AppletDetails applet, string keyContainer, string pinCode,
                                               string keySize, string CND, string certType,
                                               ref byte[] certRequest, ref uint certRequestSize);

        /// <summary>
        /// Called only for the first matching applet with the data as given; a nonzero result
        /// becomes -1001.
        /// </summary>
        protected abstract int OnImportCertificate(AppletDetails applet, string KeyContainer,
                                                   string pinCode, string certificateName,
                                                   byte[] certificateData, uint certificateDataSize,
                                                   string certType);

        #endregion
    }
}
