using System;
using System.Collections.Generic;
using BravaRaAPI;
using NLog;

namespace SelleMex
{
    /// <summary>
    /// This class picks the vendor DLL for an inserted card from the card's configured
    /// associations. The actual SmartCard object is built by a factory delegate.
    /// </summary>
    public class SmartCardReader : HSSCardReader
    {
        #region Private Members

        private readonly SCardDllContainer _scardDLLCont;
        private SCardCppDll _activeDLL;

        #endregion Private Members

        #region Constructor

        /// <summary>
        /// scardDLLCont is not null-checked here. CreateSmartCard uses it for the "OBERTHUR" lookup
        /// before it reaches its own null check.
        /// </summary>
        public SmartCardReader(SCardDllContainer scardDLLCont, SCardAttribs scardAttribs) : base(scardAttribs)
        {
            _activeDLL = null;
            _scardDLLCont = scardDLLCont;
            // This hooks CreateSmartCard into the base reader's card-creation callback.
            _onCreateSmartCard += CreateSmartCard;
            // Until a factory assigns this delegate, CreateSmartCard logs a warning and returns
            // null for every card.
            OnCreateDLLSmartCard = null; // Signal to factory that it need to hook a smartcard. 
        }

        #endregion Constructor

        #region Public Properties

        public OnCreateDLLSmartCardDelegate OnCreateDLLSmartCard { set; get; }

        #endregion Public Properties

        #region Event Handlers

        /// <summary>
        /// Returns the card built by OnCreateDLLSmartCard, or null on any failure. Association
        /// choice: first the entry whose ATRMode matches the detected series 8 middleware;
        /// otherwise the first configured association; and with no cardInfo, the factory is called
        /// with a null applet list and a null DLL.
        /// </summary>
        public SCard CreateSmartCard(IntPtr hCardContext, HSSCardReader cardRdr,
            SCardAttribs cardAttribs)
        {
            SCard result = null;

            try
            {
                // Let's see if we have a valid attribute object    
                if (cardAttribs != null)
                {
                    // Let's try to ensure we have an decoded ATR.  In the very least we should
                    // find that the decoded ATR contains information about the AssociationID so that
                    // we can hook up the correct SmartCard DLL access class when we attempt to create
                    // the smart card object.
                    if (cardAttribs.DecodedCardATR != null)
                    {
                        if (cardAttribs.DecodedCardATR.cardInfo != null)
                        {
                            // Determine if the middleware that's running is Gemalto for series 8
                            // cards or if it's Oberthur.  If we don't already know this information,
                            // it'll be available within the OberthurSmartCard DLL access object.
                            // Obtain the reference safely.

                            var mode = AtrMode.UNKNOWN;
                            // This stays null when the associations list is empty, and that case
                            // ends in the "No association ID" warning.
                            string associationId = null;
                            // A null list skips DLL selection altogether and only logs a warning.
                            // An empty list gets through here but gives no association ID.
                            var associations = cardAttribs.DecodedCardATR.cardInfo.Associations;
                            if (associations != null)
                            {
                                // Note that the following call is also responsible for the creation of the smartcards
                                var activeDLL = _scardDLLCont.GetSmartCardDll("OBERTHUR");
                                if (activeDLL != null)
                                {
                                    // Attempt to detect which middleware is in use and how its configured--only required
                                    // on series 8 cards.
                                    if (((OberthurSCardDll) activeDLL).GetSeries8ATRMiddlewareDetection(ref mode))
                                    {
                                        // Determine which association the middleware and card combination should use
                                        var association = associations.Find(o =>
                                        {
                                            var pass = false;
                                            try
                                            {
                                                // Note that the following cast is safe, since the only colleciton that should be
                                                // return for association objects should be of type SupportedDllAssociation as the
                                                // list was parsed at load time...and we should be nowhere near the smartcards at
                                                // this point in time, since we are attempting to create them.
                                                if (((SupportedDllAssociation) o).ATRMode == mode)
                                                {
                                                    // match!
                                                    pass = true;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                LogManager.GetCurrentClassLogger()
                                                    ?.Error($"Excpetion occurred - {e.Message}");
                                            }

                                            return pass;
                                        });

                                        // Let's see if we found an association for the detected middleware's mode
                                        if (association != null)
                                        {
                                            associationId = association.AssociationId;
                                        }
                                        else
                                        {
                                            // The mode is turned into readable text only for this
                                            // warning.
                                            var middlewareDescr = SCardMiddleWareString.GetString(mode);
                                            LogManager.GetCurrentClassLogger()?.Warn(
                                                    $"Could not find an association that defines which DLL is to be used in conjunction with the active {middlewareDescr} middleware which is configured to handle series 8 cards.");

                                            // Since we could not find a valid association for the detected middleware mode,
                                            // let's use the first association ID for the smart card.
                                            if (associations.Count > 0)
                                            {
                                                LogManager.GetCurrentClassLogger()
                                                    ?.Warn("Defaulting to the first configured association.");
                                                associationId = associations[0].AssociationId;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogManager.GetCurrentClassLogger()
                                            ?.Warn(
                                                "Unable to detect the Middleware mode for handling series 8 cards. Defaulting to the first configured association.");

                                        // Since we could not find a valid association for the detected middleware mode,
                                        // let's use the first association ID for the smart card.
                                        if (associations.Count > 0)
                                        {
                                            // Detection failed, so the same first-association
                                            // fallback applies.
                                            associationId = associations[0].AssociationId;
                                        }
                                    }
                                }
                                else
                                {
                                    LogManager.GetCurrentClassLogger()
                                        ?.Warn(
                                            "Oberthur DLL not detected. Unable to detected the Middleware mode for handling series 8 cards. Defaulting to the first configured association.");

                                    // Since we could not find a valid association for the detected middleware mode,
                                    // let's use the first association ID for the smart card.
                                    if (associations.Count > 0)
                                    {
                                        // With no "OBERTHUR" entry in the container, no detection
                                        // is possible and the same first-association fallback
                                        // applies.
                                        associationId = associations[0].AssociationId;
                                    }
                                }

                                // Determine if we have an valid association ID
                                if (associationId != null)
                                {
                                    // Note that the crate DLL map is populated with DLL objects
                                    // prior to the execution of the card reader tasks.  Therefore
                                    // any calls to the container's DLL access methods are done 
                                    // so in a read-only fashion.
                                    if (_scardDLLCont != null)
                                    {
                                        // This overwrites the reader's active DLL on every call. A
                                        // failed lookup leaves it null.
                                        _activeDLL = _scardDLLCont.GetSmartCardDll(associationId);
                                        if (_activeDLL != null)
                                        {
                                            // Only null is rejected. An empty applet list still
                                            // reaches the factory.
                                            if (_activeDLL.SupportedApplets != null)
                                            {
                                                // Pass the supported applets and the DLL object on to the smartcard factory
                                                // so that the corrent derived smartcard object will be instantiated.
                                                if (OnCreateDLLSmartCard != null)
                                                    result = OnCreateDLLSmartCard(hCardContext, cardRdr,
                                                        cardAttribs, _activeDLL.SupportedApplets, _activeDLL);
                                                else
                                                {
                                                    LogManager.GetCurrentClassLogger()
                                                        ?.Warn(
                                                            "Failed to create Smartcard Instance as no Event Handler exists to handle request.");
                                                }
                                            }
                                            else
                                            {
                                                LogManager.GetCurrentClassLogger()
                                                    ?.Warn("Active DLL does not define any supported applets.");
                                            }
                                        }
                                        else
                                        {
                                            LogManager.GetCurrentClassLogger()
                                                ?.Warn(
                                                    $"No Smartcard DLL for association ID '{associationId}'.");
                                        }
                                    }
                                    else
                                    {
                                        LogManager.GetCurrentClassLogger()?.Warn(
                                                "Smartcard DLL Container object is NULL. Can not create Smartcard objects.");
                                    }
                                }
                                else
                                {
                                    LogManager.GetCurrentClassLogger()?.Warn(
                                        $"No association ID avialable in Card information object for ATR '{cardAttribs.ATRString}'.");
                                }
                            }
                            else
                            {
                                LogManager.GetCurrentClassLogger()
                                    ?.Warn("Smartcard DLL Container associations list is null.");
                            }
                        }
                        else
                        {
                            // Without the Card information, we can't create a smartcard
                            // object, however, we may not be aware that we have a card
                            // (GEMALTO + Oberthur ORCA v5.0), so let's defer processing
                            // to the caller who may wish to create a smartcard object
                            // that we don't have information about.  Note that the routine
                            // will not have an DLL access object.
                            LogManager.GetCurrentClassLogger()
                                ?.Warn(
                                    $"No Smartcard information exists for Smartcard with ATR '{cardAttribs.ATRString}'.");


                            // The factory gets null for both the applets and the DLL. A SmartCard
                            // built this way reports hasSmartCardDLL as false, and every
                            // DLL-backed operation returns -10.
                            if (OnCreateDLLSmartCard != null)
                                result = OnCreateDLLSmartCard(hCardContext, cardRdr,
                                    cardAttribs, null, null);
                            else
                            {
                                LogManager.GetCurrentClassLogger()
                                    ?.Warn(
                                        "Failed to create Smartcard Instance as no Event Handler exists to handle request.");
                            }
                        }
                    }
                    else
                    {
                        LogManager.GetCurrentClassLogger()
                            ?.Warn("No decoded ATR available in Smartcard Attributes!");
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger()
                    ?.Error($"Exception occurred - {e.Message}");
                // Any exception, including a bad cast above, makes the method return null rather
                // than a partly set-up card.
                result = null;
            }

            return result;
        }

        #endregion Event Handlers

    }

    /// <summary>
    /// Base class for DLL-backed cards. Return codes: -10 means no DLL or the card is invalid. -20
    /// means there is no applet map, or an exception in the serial, retry and PIN calls. -30 means
    /// the applet is not in the map. -40 means a DLL failure (or an exception when deleting all
    /// containers). -50 means an exception.
    /// </summary>
    public abstract class SmartCard : SCard
    {
        #region Protected Members

        protected SCardCppDll _cardDll;
        /// <summary>
        /// Every DLL call for this card is serialized on this lock. The SmartCardDLL property takes
        /// the same lock again inside the methods, which works because Monitor locks are reentrant.
        /// </summary>
        protected object _dllGuard = new object();

        #endregion Protected Members

        #region Constructor

        public SmartCard(IntPtr hCardContext, HSSCardReader cardRdr,
            SCardAttribs cardAttribs, List<AppletDetails> applets,
            SCardCppDll activeDLL) : base(hCardContext, cardRdr, cardAttribs, applets)
        {
            // A null activeDLL is accepted. The card is still created, but its DLL operations
            // return -10.
            SmartCardDLL = activeDLL;
        }

        #endregion Constructor

        #region Public Methods

        public bool hasSmartCardDLL
        {
            get
            {
                lock (_dllGuard)
                {
                    return _cardDll != null;
                }
            }
        }

        public SCardCppDll SmartCardDLL
        {
            get
            {
                lock (_dllGuard)
                {
                    return _cardDll;
                }
            }
            set
            {
                lock (_dllGuard)
                {
                    _cardDll = value;
                }
            }
        }


        /// <summary>
        /// There is no DLL work at initialization, so this always reports success.
        /// </summary>
        public override int OnInitCard()
        {
            var result = (int) TaltaRen.CommonReturnCode.SUCCESS;


            return result;
        }

        #region Abstract Methods

        protected override abstract void OnStartWorkerThread();

        #endregion Abstract Methods

        /// <summary>
        /// Method is used to retrieve the smartcard serial number
        /// for attributes.
        /// </summary>
        /// <returns>0 on success, otherwise an error code</returns>
        protected override int OnGetSerialNumber(ref string serialNo)
        {
            lock (_dllGuard)
            {
                // This checks the _isValid field, while the applet operations below use the
                // IsValid property.
                if (SmartCardDLL == null || !_isValid)
                {
                    return -10;
                }

                try
                {
                    // Only the reader name identifies the card to the DLL; no applet is involved.
                    return SmartCardDLL.GetSCardSerialNumber(CardRdr.CardReaderName,
                        ref serialNo);
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -20;
                }
            }
        }

        /// <summary>
        /// Method is used to retrieve the number of pin attempts
        /// remaining so that secondary decisions my be made.
        /// </summary>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        protected override int OnGetPinRetryCount(ref int retryCount)
        {
            lock (_dllGuard)
            {
                if (SmartCardDLL == null || !_isValid)
                {
                    return -10;
                }

                try
                {
                    // retryCount is written by the DLL, and the DLL's return code is passed
                    // through unchanged.
                    return SmartCardDLL.GetSCardRetryCount(CardRdr.CardReaderName,
                        ref retryCount);
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -20;
                }
            }
        }

        /// <summary>
        /// Method is used to validate the Smart Cards configured with the Oberthur SmartCard
        /// middleware against the provided PIN number.
        /// </summary>
        /// <param name="pinNumber"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        protected override int OnValidateSCardPin(string pinNumber, ref int retryCount)
        {
            lock (_dllGuard)
            {
                if (SmartCardDLL == null || !IsValid)
                {
                    return -10;
                }

                try
                {
                    // The DLL's code is returned as-is. retryCount carries the number of attempts
                    // left as reported by the DLL.
                    return SmartCardDLL.ValidateSCardPIN(CardRdr.CardReaderName,
                        pinNumber, ref retryCount);
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -20;
                }
            }
        }

        /// <summary>
        /// Method is used to invoke the Oberthur SmartCard API to delete all Key Containers
        /// residing on the specified applet.
        /// </summary>
        /// <param name="applet">AppletDetails object</param>
        /// <param name="pinCode">PIN Code</param>
        /// <returns></returns>
        protected override int OnDeleteAllContainersOnApplet(AppletDetails applet,
            string pinCode)
        {
            lock (_dllGuard)
            {
                if (SmartCardDLL == null || !IsValid)
                {
                    return -10;
                }

                // The applet map is the cached view of the card. Without it no applet can be
                // checked, so nothing is sent to the DLL.
                if (AppletsAndKeyContainers == null)
                {
                    return -20;
                }

                // Check to see if applet exists on card
                if (!AppletsAndKeyContainers.ContainsKey(applet))
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error(
                            $"Applet '{applet.AppletName}' with applet ID of '{applet.AppletID}' does not exist in on Smartcard.");

                    return -30;
                }

                try
                {
                    // A non-success code from the DLL is returned unchanged here, unlike the other
                    // applet operations, which map it to -40.
                    var rv = SmartCardDLL.DeleteAllContainersOnApplet(CardRdr.CardReaderName,
                        applet, pinCode);

                    // If we successfully removed all key containers from the
                    // applet, then delete the references to key containers.
                    if (rv == (int) TaltaRen.CommonReturnCode.SUCCESS)
                        ClearAppletKeyContainers(applet);

                    return rv;
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -40;
                }
            }
        }

        /// <summary>
        /// Method is used to invoke the Oberthur SmartCard API to delete a Key Container
        /// specified from the applet specified.
        /// </summary>
        /// <param name="applet">AppletDetails object</param>
        /// <param name="keyContainer">Key Container name string</param>
        /// <param name="pinCode">PIN Number</param>
        /// <returns></returns>
        protected override int OnDeleteKeyContainer(AppletDetails applet,
            string keyContainer, string pinCode)
        {
            lock (_dllGuard)
            {
                if (SmartCardDLL == null || !IsValid)
                {
                    return -10;
                }

                if (AppletsAndKeyContainers == null)
                {
                    return -20;
                }

                // Check to see if applet exists on card
                if (!AppletsAndKeyContainers.ContainsKey(applet))
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error(
                            $"Applet '{applet.AppletName}' with applet ID of '{applet.AppletID}' does not exist in on Smartcard.");

                    return -30;
                }

                try
                {
                    var rv = SmartCardDLL.DeleteKeyContainer(CardRdr.CardReaderName, applet,
                        keyContainer, pinCode);
                    if (rv == (int) TaltaRen.CommonReturnCode.SUCCESS)
                    {
                        // Success
                        LogManager.GetCurrentClassLogger()?.Info(
                                $"Successfully deleted Key Container {keyContainer} from applet {applet.AppletName}");
                        // Only the named container is removed from the cache, and only after the
                        // DLL reports success.
                        RemoveKeyContainerReference(applet, keyContainer);
                    }
                    else
                    {
                        LogManager.GetCurrentClassLogger()?.Error(
                                $"Failed to delete Key Container {keyContainer} from applet {applet.AppletName}");
                        // The DLL's own failure code is replaced by -40, so callers cannot see it.
                        rv = -40;
                    }

                    return rv;
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -50;
                }
            }
        }

        /// <summary>
        /// Method is used to invoke the Oberthur SmartCard API to enumerate all key
        /// containers residing on the Oberthur SmartCard.
        /// </summary>
        /// <param name="appletDetails"></param>
        /// <returns></returns>
        protected override int OnEnumerateKeyContainers(AppletDetails appletDetails)
        {
            lock (_dllGuard)
            {
                // First, validate the card handle and the reader
                if (SmartCardDLL == null || !IsValid)
                {
                    return -10;
                }

                if (AppletsAndKeyContainers == null)
                {
                    return -20;
                }

                // Check to see if applet exists on card
                if (!AppletsAndKeyContainers.ContainsKey(appletDetails))
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error(
                            $"Applet '{appletDetails.AppletName}' with applet ID of '{appletDetails.AppletID}' does not exist in on Smartcard.");

                    return -30;
                }


                // Issue call to the Oberthur SmartCard DLL to enumerate the applet's key container
                try
                {
                    // Clear the previously enumerated containers from the smartcard
                    List<KeyContainer> containers = null;
                    // The cached list is cleared before the DLL call. If the call fails or throws,
                    // this applet is left with an empty list, not its previous contents.
                    if (AppletsAndKeyContainers[appletDetails] != null)
                        AppletsAndKeyContainers[appletDetails].Clear();

                    // Execute the DLL card access call
                    var rv = SmartCardDLL.EnumerateKeyContainers(
                        CardRdr.CardReaderName, appletDetails,
                        ref containers);
                    if (rv == (int) TaltaRen.CommonReturnCode.SUCCESS)
                        AppletsAndKeyContainers[appletDetails] = containers;
                    else
                        rv = -40;

                    return rv;
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -50;
                }
            }
        }

        /// <summary>
        /// Method is used to retrieve the certificate associated with the
        /// key container specified on the Certificate List array.  Note that
        /// this method may prompt for the PIN code to complete the operation.
        /// </summary>
        /// <param name="appletDetails">Applet Deatils object</param>
        /// <param name="keyContainer">Key Container Name string</param>
        /// <param name="pinCode">PIN Code string</param>
        /// <param name="rawCertificate">Output: raw certificate bytes</param>
        /// <param name="rawCertificateSize">Output: raw certificate size</param>
        /// <param name="subject">Output: certificate subject</param>
        /// <returns></returns>
        protected override int OnGetCertificateByKeyContainer(AppletDetails appletDetails,
            string keyContainer, string pinCode, ref byte[] rawCertificate,
            ref uint rawCertificateSize, ref string subject)
        {
            lock (_dllGuard)
            {
                // First, validate the card handle and the reader
                if (SmartCardDLL == null || !IsValid)
                {
                    return -10;
                }

                if (AppletsAndKeyContainers == null)
                {
                    return -20;
                }

                // Check to see if applet exists on card
                if (!AppletsAndKeyContainers.ContainsKey(appletDetails))
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error(
                            $"Applet '{appletDetails.AppletName}' with applet ID of '{appletDetails.AppletID}' does not exist in on Smartcard.");

                    return -30;
                }


                // Issue call to the Oberthur SmartCard DLL to enumerate the applet's key container
                try
                {
                    // The output arguments are handed straight to the DLL, and on failure they are
                    // not reset here.
                    var rv = SmartCardDLL.GetCertificateByContainer(CardRdr.CardReaderName,
                        appletDetails, keyContainer, pinCode, ref rawCertificate,
                        ref rawCertificateSize, ref subject);
                    if (rv != (int) TaltaRen.CommonReturnCode.SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?.Error(
                                $"Failed to retrieve Certificate content for Key Container '{keyContainer}'.");
                        rv = -40;
                    }

                    return rv;
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -50;
                }
            }
        }

        /// <summary>
        /// Method is used to create the PKCS10 Key Pair and Certificate Signing Request that
        /// is to be submitted to the CA to request their signature.
        /// </summary>
        /// <param name="applet">Applet Details object</param>
        /// <param name="keyContainer">Key Container Name string</param>
        /// <param name="pinCode">PIN Code string</param>
        /// <param name="keySize">Key Size string</param>
        /// <param name="CDN">Common Distinguished Name string</param>
        /// <param name="certType">Certificate Type string</param>
        /// <param name="certRequest">Certificate Request Bytes</param>
        /// <param name="certRequestSize">Certificate Request Size string</param>
        /// <returns></returns>
        protected override int OnCreateKeyPair(AppletDetails applet,
            string keyContainer, string pinCode, string keySize,
            string CDN, string certType,
            ref byte[] certRequest, ref uint certRequestSize)
        {
            // The outputs are reset before any check, so every early return leaves them as null
            // and 0.
            certRequest = null;
            certRequestSize = 0;

            lock (_dllGuard)
            {
                // First, validate the card handle and the reader
                if (SmartCardDLL == null || !IsValid)
                {
                    return -10;
                }

                if (AppletsAndKeyContainers == null)
                {
                    return -20;
                }

                // Check to see if applet exists on card
                if (!AppletsAndKeyContainers.ContainsKey(applet))
                {
                    LogManager.GetCurrentClassLogger()?.Error(
                            $"Applet '{applet.AppletName}' with applet ID of '{applet.AppletID}' does not exist in on Smartcard.");

                    return -30;
                }


                // Issue call to the Oberthur SmartCard DLL to enumerate the applet's key container
                try
                {
                    // certRequest and certRequestSize are filled by the DLL. On failure only the
                    // return code is mapped to -40.
                    var rv = SmartCardDLL.CreateKeyPair(CardRdr.CardReaderName,
                        applet, keyContainer, pinCode, keySize, CDN, certType,
                        ref certRequest, ref certRequestSize);
                    if (rv == (int) TaltaRen.CommonReturnCode.SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?.Info(
                                $"Successfully generated Key Pair and CSR for Container {keyContainer} from applet {applet.AppletName}");
                    }
                    else
                    {
                        LogManager.GetCurrentClassLogger()?.Error(
                                $"Failed generated Key Pair and CSR for Container {keyContainer} from applet {applet.AppletName}");
                        rv = -40;
                    }

                    return rv;
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -50;
                }
            }
        }

        /// <summary>
        /// Method is used to import an X.509 Certificate received from the CA
        /// into the Smartcard (key container).
        /// </summary>
        /// <param name="applet">Applet Details object</param>
        /// <param name="keyContainer">Key Container Name string</param>
        /// <param name="pinCode">PIN Code string</param>
        /// <param name="certificateName">Certificate Name string</param>
        /// <param name="certificateData">Certificate Content/Data bytes</param>
        /// <param name="certificateDataSize">Certificate Content/Data buffer length</param>
        /// <param name="certType">Certificate Type string</param>
        /// <returns></returns>
        protected override int OnImportCertificate(AppletDetails applet,
            string keyContainer, string pinCode, string certificateName,
            byte[] certificateData, uint certificateDataSize, string certType)
        {
            lock (_dllGuard)
            {
                // First, validate the card handle and the reader
                if (SmartCardDLL == null || !IsValid)
                {
                    return -10;
                }

                if (AppletsAndKeyContainers == null)
                {
                    return -20;
                }

                // Check to see if applet exists on card
                if (!AppletsAndKeyContainers.ContainsKey(applet))
                {
                    LogManager.GetCurrentClassLogger()?.Error(
                            $"Applet '{applet.AppletName}' with applet ID of '{applet.AppletID}' does not exist in on Smartcard.");

                    return -30;
                }


                // Issue call to the Oberthur SmartCard DLL to enumerate the applet's key container
                try
                {
                    // certificateDataSize is passed as given and is not compared with
                    // certificateData.Length here.
                    var rv = SmartCardDLL.ImportCertificate(CardRdr.CardReaderName, applet,
                        keyContainer,
                        pinCode, certificateName, certificateData, certificateDataSize,
                        certType);
                    if (rv == (int) TaltaRen.CommonReturnCode.SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?.Info(
                                $"Successfully generated Key Pair and CSR for Container {keyContainer} from applet {applet.AppletName}");
                    }
                    else
                    {
                        LogManager.GetCurrentClassLogger()?.Error(
                                $"Failed generated Key Pair and CSR for Container {keyContainer} from applet {applet.AppletName}");
                        rv = -40;
                    }

                    return rv;
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger()
                        ?.Error($"Exception occurred - {e.Message}");
                    return -50;
                }
            }
        }

        #endregion Public Methods
    }

    #region Supported Applet Details

    /// <summary>
    /// Enumeration that describes that applet that is supported by
    /// this authenticator/smartcard combination.
    /// </summary>
    public class SupportedAppletType : AppletType
    {
        #region Public Members

        /// <summary>
        /// These numbers equal AtrMode.GEMALTO and AtrMode.OBERTHUR.
        /// </summary>
        public static readonly int GEMALTO = 1;
        public static readonly int OBERTHUR = 2;

        #endregion Public Members

        #region Constructor

        public SupportedAppletType(int type) : base(type)
        {
        }

        #endregion Constructor
    }

    #endregion Supported Applet Details

    #region SmartCard XML Serializer

    // This namespace provides the structure for the Smart Card Config
    // XML file CONFIG.XML.  The structure mirrors the XSD schema SCUtility.xsd
    // file the define the structure.
    namespace Serializer
    {
        /// <summary>
        /// XmlSerializer maps the file onto these classes. Element names come from the attributes,
        /// not the property names.
        /// </summary>
        [Serializable]
        [System.Xml.Serialization.XmlRoot("SmartCardUtility")]
        public class SmartCardUtility
        {
            [System.Xml.Serialization.XmlElement("Logging")]
            public Logging Logging { get; set; }

            [System.Xml.Serialization.XmlElement("Debug")]
            public Debug Debug { get; set; }

            /// <summary>
            /// With IsNullable false, a null value means the element is left out instead of being
            /// written as xsi:nil.
            /// </summary>
            [System.Xml.Serialization.XmlElement("Images", IsNullable = false)]
            public Images Images { get; set; }

            /// <summary>
            /// With IsNullable true, a null value is written as an empty element marked
            /// xsi:nil="true".
            /// </summary>
            [System.Xml.Serialization.XmlElement("SmartCardDetails", IsNullable = true)]
            public SmartCardDetails SmartCardDetails { get; set; }

            [System.Xml.Serialization.XmlElement("Advanced")]
            public Advanced Advanced { get; set; }
        }

        [Serializable]
        public class Advanced
        {
            /// <summary>
            /// XmlSerializer accepts only true, false, 1 or 0 here; any other text makes
            /// deserialization fail.
            /// </summary>
            [System.Xml.Serialization.XmlElement("AdministrativeMode")]
            public bool AdministrativeMode { get; set; }

            /// <summary>
            /// This is kept as plain text in the file.
            /// </summary>
            [System.Xml.Serialization.XmlElement("AccessCode")]
            public string AccessCode { get; set; }
        }

        [Serializable]
        public class SmartCardDetails
        {
            /// <summary>
            /// XmlElement on an array maps repeated SmartCard elements directly under
            /// SmartCardDetails, with no wrapper element around them.
            /// </summary>
            [System.Xml.Serialization.XmlElement("SmartCard")]
            public SmartCard[] SmartCard { get; set; }
        }

        [Serializable]
        public class SmartCard
        {
            /// <summary>
            /// A non-integer or empty ID makes deserialization fail. A missing element leaves 0.
            /// </summary>
            [System.Xml.Serialization.XmlElement("ID")]
            public int Id { get; set; }

            [System.Xml.Serialization.XmlElement("ATR")]
            public string Atr { get; set; }

            [System.Xml.Serialization.XmlElement("Manufacturer")]
            public string Manufacturer { get; set; }

            [System.Xml.Serialization.XmlElement("CardType")]
            public string CardType { get; set; }

            /// <summary>
            /// The same integer rule as ID applies; a missing element leaves 0.
            /// </summary>
            [System.Xml.Serialization.XmlElement("CardSeries")]
            public int CardSeries { get; set; }

            [System.Xml.Serialization.XmlElement("CardSeriesDescription")]
            public string CardSeriesDescription { get; set; }

            /// <summary>
            /// The nested AssociatedCardDllID values are the keys used to look up a DLL in the
            /// container.
            /// </summary>
            [System.Xml.Serialization.XmlElement("Associations")]
            public Associations Associations { get; set; }

            [System.Xml.Serialization.XmlElement("CardFeatures")]
            public CardFeatures CardFeatures { get; set; }
        }

        [Serializable]
        public class CardFeatures
        {
            [System.Xml.Serialization.XmlElement("MaxCertificates")]
            public int MaxCertificates { get; set; }

            [System.Xml.Serialization.XmlElement("KeySizes")]
            public string KeySizes { get; set; }
        }

        [Serializable]
        public class Associations
        {
            /// <summary>
            /// Repeated Association elements map straight into the array; if none are present the
            /// property stays null.
            /// </summary>
            [System.Xml.Serialization.XmlElement("Association")]
            public Association[] Association { get; set; }
        }

        [Serializable]
        public class Association
        {
            [System.Xml.Serialization.XmlElement("AssociatedCardDllID")]
            public AssociatedCardDllId AssociatedCardDllId { get; set; }
        }

        [Serializable]
        public class AssociatedCardDllId
        {
            /// <summary>
            /// The element's text is the DLL identifier.
            /// </summary>
            [System.Xml.Serialization.XmlText]
            public string Value { get; set; }

            /// <summary>
            /// ATRMode is read as a raw string, not as the AtrMode enum, so it must be converted
            /// before it is compared with a detected mode.
            /// </summary>
            [System.Xml.Serialization.XmlAttribute("ATRMode")]
            public string AtrMode { get; set; }
        }


        [Serializable]
        public class Images
        {
            [System.Xml.Serialization.XmlElement("CardReaders")]
            public string CardReaders { get; set; }

            [System.Xml.Serialization.XmlElement("SmartCards")]
            public string SmartCards { get; set; }
        }

        [Serializable]
        public class Logging
        {
            [System.Xml.Serialization.XmlElement("LogFilePath")]
            public string LogFilePath { get; set; }

            [System.Xml.Serialization.XmlElement("LogOptions")]
            public string LogOptions { get; set; }

            [System.Xml.Serialization.XmlElement("SaveLast")]
            public string SaveLast { get; set; }

            /// <summary>
            /// The XML element names end in OTDLL and GEMDLL, while these property names use
            /// different casing.
            /// </summary>
            [System.Xml.Serialization.XmlElement("LogFilePathOTDLL")]
            public string LogFilePathOtDll { get; set; }

            [System.Xml.Serialization.XmlElement("LogFilePathGEMDLL")]
            public string LogFilePathGemDll { get; set; }
        }

        [Serializable]
        public class Debug
        {
            /// <summary>
            /// The debug console settings are kept as strings; any numeric parsing happens
            /// elsewhere.
            /// </summary>
            [System.Xml.Serialization.XmlElement("DebugConsole")]
            public string DebugConsole { get; set; }

            [System.Xml.Serialization.XmlElement("DebugConsoleWidth")]
            public string DebugConsoleWidth { get; set; }

            [System.Xml.Serialization.XmlElement("DebugConsoleHeight")]
            public string DebugConsoleHeight { get; set; }
        }
    }

    #endregion SmartCard XML Serializer
}
