/*
 * Declares the shared types for a smart card layer over WinSCard: constants, two named collection
 * types, value and bit-flag enumerations, callback delegates, two structs laid out for interop,
 * and internal interfaces for a reader monitor, a reader, a card, card info, key containers and
 * applets. No logic runs here. The interfaces describe the chain: a reader monitor builds reader
 * objects through OnCreateCardReader and reports readers added or removed. Each reader builds card
 * objects through OnCreateSmartCard and raises detected and removed events. Each card keeps its
 * key containers grouped by applet, and each of the three running parts pairs a start call with a
 * stop and a separate wait.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using BravaRaAPI;

using NLog;

namespace BravaRaAPI
{
    public static class WinSCardConstants
    {
        // WinSCard Constants
        public static uint ADPUBUFF_MAX_SZ = 0xff;
        public static uint SC_OK = 0X0000;
        public static uint SC_BAD = 0X0000BEDA;

    }

    /// <summary>
    /// Adds no members; it is a List&lt;KeyContainer&gt; under its own name.
    /// </summary>
    public class HSKeyContainerList : List<KeyContainer>
    {
    }

    /// <summary>
    /// Keys are matched by AppletDetails' Equals and GetHashCode, so two AppletDetails instances
    /// land in one entry only if those methods treat them as equal.
    /// </summary>
    public class HSAppletKeyDictionary : Dictionary<AppletDetails, HSKeyContainerList>
    {
    }

    #region Enumerations
    /// <summary>
    /// The nonzero values are distinct bits, so targets can be combined: CONSOLE | LOGFILE is 5,
    /// and each target is found by masking.
    /// </summary>
    public enum DumpSCardInfoOptions
    {
        NONE = 0,
        CONSOLE = 1,
        STRING = 2,
        LOGFILE = 4
    }

    /// <summary>
    /// Each member is one bit, so several ATR parts can be marked at once; for example TAIV |
    /// HBYTES is 0x11.
    /// </summary>
    [Flags]
    public enum SCardAtrMask : int
    {
        TAIV = 0X0001,
        TBIV = 0X0002,
        TCIV = 0X0004,
        TDIV = 0X0008,
        HBYTES = 0X0010,
        EXTRA = 0X0020,
        TCK = 0X0040
    }

    #region Transmit Protocol Related Enums

    /// <summary>
    /// Only the first value is given, so the members are numbered 0, 1 and 2 in declared order.
    /// </summary>
    public enum HSSCardType : int
    {
        SCARD_TYPE_UNKNOWN = 0,
        SCARD_TYPE_7816ASYNC,
        SCARD_TYPE_7816SYNC
    }

    public enum HSSCardMechanism : int
    {
        SCARD_M_NOSPECCHAR = 0,
        SCARD_M_CARDSWALLOW = 1,
        SCARD_M_CARDEJECT = 2,
        SCARD_M_CARDCAPTURE = 4,
    }

    public enum HSSCardPresence : int
    {
        SCARD_P_NOTPRESENT = 0,
        SCARD_P_NOTSWALLOWED = 1,
        SCARD_P_PRESENT = 2,
        SCARD_P_CONFISCATED = 4
    }

    public enum HSSCardEBC : int
    {
        SCARD_EBC_LRC = 0,
        SCARD_EBC_CRC = 1
    }


    /// <summary>
    /// Twenty-four single-bit flags, from Y at bit 0 to TRMINTVAL at bit 23, so any mix of them
    /// fits in an int without overlap.
    /// </summary>
    [Flags]
    public enum TxnValDefs : int
    {
        UNKNOWN = 0X00000000,
        Y = 0X00000001,
        T = 0X00000002,
        PROTONO = 0x00000004,
        VALUE = 0x00000008,
        DETAILSTR = 0x00000010,
        FI = 0x00000020,
        DI = 0x00000040,
        FMAX = 0x00000080,
        CYCETU = 0x00000100,
        FOURMHZBITS = 0x00000200,
        FMXMHZBITS = 0x00000400,
        SPECPROTO = 0x00000800,
        PROTODEF = 0x00001000,
        PROTOCHNG = 0x00002000,
        VPPVOLTS = 0x00004000,
        VPPMILAMPS = 0x00008000,
        VOLTAGE = 0x00010000,
        CLCKSTOP = 0x00020000,
        BWI = 0X00040000,
        CWI = 0X00080000,
        TAISTR = 0x00100000,
        TAIVOLTS = 0x00200000,
        TAICLOCK = 0x00400000,
        TRMINTVAL = 0x00800000
    }

    [Flags]
    public enum TlvEntryDefs : int
    {
        UNKNOWN = 0X00000000,
        EXTRA1 = 0X00000001,
        EXTRA2 = 0X00000002,
        EXTRA3 = 0X00000003,
        EXTRA4 = 0X00000004
    }
    #endregion Transmit Protocol Related Enums

    /// <summary>
    /// The members are not in numeric order; only the assigned values (exclusive 1, shared 2,
    /// direct 3) count when a value is passed to WinSCard.
    /// </summary>
    public enum SCardShareMode : int
    {
        SCARD_SHARE_SHARED = 0x00000002, // Share smartcard/reader
        SCARD_SHARE_EXCLUSIVE = 0x00000001, // Exclusive control of Card Reader
        SCARD_SHARE_DIRECT = 0x00000003
    }

    /// <summary>
    /// UNDEFINED, OPTIMAL and DEFAULT all equal 0, so they are aliases and ToString on 0 may return
    /// any of them. Tx is 3, the bits of T0 | T1 together.
    /// </summary>
    public enum SCardPrefferedProtocols : int
    {
        SCARD_PROTOCOL_UNDEFINED = 0,
        SCARD_PROTOCOL_OPTIMAL = 0,
        SCARD_PROTOCOL_DEFAULT = 0,
        SCARD_PROTOCOL_T0 = 0x0001,
        SCARD_PROTOCOL_T1 = 0x0002,
        SCARD_PROTOCOL_RAW = 0x00010000,
        SCARD_PROTOCOL_Tx = 0x0003
    }

    public enum SCardScope : int
    {
        SCARD_SCOPE_USER = 0,  // The context is a user context, and any database operations are performed within the domain of the user.
        SCARD_SCOPE_TERMINAL = 1, // The context is that of the current terminal, and any database operations are performed within the domain of that terminal. 
        SCARD_SCOPE_SYSTEM = 2  // The context is the system context, and any database operations are performed within the domain of the system.
    }

    /// <summary>
    /// UNAWARE is 0 and every other member is one bit, so a state word holds several at once; a
    /// present card in use reads PRESENT | INUSE = 0x120.
    /// </summary>
    public enum SCardState : int
    {
        UNAWARE = 0x00,
        IGNORE = 0x00001,
        CHANGED = 0x00002,
        UNKNOWN = 0x00004,
        UNAVAILABLE = 0x00008,
        EMPTY = 0x00010,
        PRESENT = 0x00020,
        ATRMATCH = 0x00040,
        EXCLUSIVE = 0x00080,
        INUSE = 0x00100,
        MUTE = 0x00200,
        UNPOWERED = 0x00400
    }

    public enum SCardReaderType : int
    {
        SCARD_READER_TYPE_UNKNOWN = 0x00000000,
        SCARD_READER_TYPE_SERIAL = 0x00000001,
        SCARD_READER_TYPE_PARALELL = 0x00000002,
        SCARD_READER_TYPE_KEYBOARD = 0x00000004,
        SCARD_READER_TYPE_SCSI = 0x00000008,
        SCARD_READER_TYPE_IDE = 0x00000010,
        SCARD_READER_TYPE_USB = 0x00000020,
        SCARD_READER_TYPE_PCMCIA = 0x00000040,
        SCARD_READER_TYPE_TPM = 0x00000080,
        /// <summary>
        /// VENDOR is 0xF0, the bits of IDE | USB | PCMCIA | TPM together, so it has to be compared
        /// by equality, not by a bit test.
        /// </summary>
        SCARD_READER_TYPE_VENDOR = 0x000000F0,
        SCARD_READER_TYPE_NFC = 0x00000100,
        SCARD_READER_TYPE_UICC = 0x00000200
    }

    /// <summary>
    /// Supported is 0 and each reason is its own bit, so a reader failing on both name and hardware
    /// ID gives 0x9.
    /// </summary>
    public enum HSUnsupportedReader : int
    {
        Supported = 0x00000000,
        ReaderName = 0x00000001,
        DeviceInstanceID = 0x00000002,
        DeviceDescription = 0x00000004,
        HardwareID = 0x00000008
    }

    /// <summary>
    /// These are the disposition codes WinSCard takes when a card handle is disconnected or a
    /// transaction ends.
    /// </summary>
    public enum SCardDisposition : int
    {
        SCARD_LEAVE_CARD = 0,
        SCARD_RESET_CARD = 1,
        SCARD_UNPOWER_CARD = 2,
        SCARD_EJECT_CARD = 3
    }

    /// <summary>
    /// Bit values, so one state can carry several conditions, such as ActiveRead | Error = 0x22.
    /// Both read-write status delegates take this type.
    /// </summary>
    [Flags]
    public enum CardReadWriteState : int
    {
        Unknown = 0X00000000,
        NoCard = 0X00000001,
        ActiveRead = 0X00000002,
        ActiveWrite = 0X00000004,
        Inactive = 0X00000008,
        Invalid = 0X00000010,
        Error = 0X00000020
    }

    public enum HSTLVTAG : int
    {
        /// <summary>
        /// -1 lies outside the range of the positive tags below, so it cannot collide with any tag
        /// read from the card.
        /// </summary>
        UNKNOWN = -1,
        CCODE = 0x01,
        IINO = 0x02,
        CSDBYTE = 0x03,
        IADATA = 0x04,
        CRDISR = 0x05,
        PREISS = 0x06,
        CRDCAP = 0x07,
        STAIND = 0x08,
        /// <summary>
        /// 0xf is 15.
        /// </summary>
        APPID = 0xf
    }

    public enum LifeCycleStatus : int
    {
        NOINFO = 0x00,
        CSTATE = 0x01,
        ISTATE = 0x02,
        OSTATE_D = 0x03,
        OSTATE_A = 0x04,
        TERM = 0x05,
        PROPRY = 0x06
    }

    /// <summary>
    /// ERR_INVALSZ sits at bit 16, well above the content bits 0x01 to 0x40, so an error can be
    /// OR'd onto decoded content without overlap; TLVOBJ | ERR_INVALSZ is 0x10001.
    /// </summary>
    [Flags]
    public enum HistroicBytesMask : int
    {
        TLVOBJ = 0X00000001,
        LCSTATUS = 0X00000002,
        SW1 = 0X00000004,
        SW2 = 0X00000008,
        DATAREF = 0X00000010,
        RFU = 0X00000020,
        PROPFORMAT = 0X00000040,
        ERR_INVALSZ = 0X00010000
    }

    public enum HSCardServiceValue : int
    {
        /// <summary>
        /// GETRECORD is 0, so a value with none of the other bits set reads as GETRECORD, and a
        /// mask test against it is true for every value.
        /// </summary>
        GETRECORD = 0X00000000,
        CARDNOMF = 0X00000001,
        GETDATA = 0X00000002,
        READBINARY = 0X00000004,
        BERTLVEFATR = 0X00000010,
        BERTLVEFDIR = 0X00000020,
        PARTDFNAME = 0X00000040,
        FULLDFNAME = 0X00000080,
    }

    public enum HSTXNVALTIDefs : int
    {
        NOADDGBL = 0x00,
        /// <summary>
        /// Every nonzero member carries 0x80 plus further bits: SECCHAN 0x88, SECAPDU 0x8C, LOWIMP
        /// 0x90, UICCCLF 0xA0, INTCHIP 0xC0. SECAPDU contains all of SECCHAN's bits, so match these
        /// by equality.
        /// </summary>
        SECCHAN = 0x80 | 0x08,
        SECAPDU = 0x80 | 0x0C,
        LOWIMP = 0x80 | 0x10,
        UICCCLF = 0x80 | 0x20,
        INTCHIP = 0x80 | 0x40
    }

    public enum SCardPower : int
    {
        SCARD_POWER_DOWN = 0x0000, // power down the card - set pcbState == NULL
        SCARD_COLD_RESET = 0x0001, // perform a cold reset and set pcbState != NULL
        SCARD_WARM_RESET = 0x0002  // perform a warm reset and set pcbState != NULL
    }

    /// <summary>
    /// The members are the bit lengths themselves: 1024, 2048, 3072 and 4096.
    /// </summary>
    [Flags]
    public enum KeySizes : int
    {
        Unknown = 0X00000000,
        KeySize1024 = 1024,
        KeySize2048 = 2048,
        /// <summary>
        /// 3072 equals 1024 | 2048, so despite [Flags] members must be compared by equality;
        /// HasFlag(KeySize1024) is true for 3072.
        /// </summary>
        KeySize3072 = 3072,
        KeySize4096 = 4096
    }

    public enum HSCardStatus : int
    {
        /// <summary>
        /// Numbering starts at 1, giving 1 to 4, so default(HSCardStatus), which is 0, is not a
        /// named member.
        /// </summary>
        DETECTED = 1,
        INVALID,
        FAILURE,
        REMOVED
    }

    public enum HSPROTOMODE : int
    {
        ImplicitlyDefine = 0x00000001,
        ProtocolChange = 0x00000008
    }

    #endregion Enumerations

    #region Delegates

    /// <summary>
    /// Factory delegates that return the reader or card object to use, given the attributes, plus a
    /// context handle and the owning reader for cards.
    /// </summary>
    public delegate HSSCardReader OnCreateCardReaderDelegate(SCardAttribs attribs);
    public delegate SCard OnCreateSmartCardDelegate(IntPtr hCardContext, HSSCardReader cardRdr, SCardAttribs cardAttribs);
    /// <summary>
    /// This delegate and the next have the same signature but are distinct types, so a handler of
    /// one cannot be assigned to the other without wrapping it.
    /// </summary>
    public delegate void OnCardReadWriteStatusInfoDelegate(CardReadWriteState crdRdrState, string infoString);
    public delegate void OnCardReadWriteStatusChangedDelegate(CardReadWriteState crdRdrState, string infoString);
    public delegate void OnAddedCardReaderDelegate(HSSCardReader crdRdrDetails);
    public delegate void OnRemovedCardReaderDelegate(string readerName);
    public delegate void OnUpdatedAttributesDelegate();
    public delegate void OnCardDectectedDelegate(SCard smartCard);
    public delegate void OnCardRemovedDelegate(SCard smartCard, HSCardStatus status);

    #endregion Delegates

    #region Structures

    /// <summary>
    /// Without a StructLayout attribute, C# keeps struct fields in sequential order, giving two
    /// 32-bit fields in the order the native header expects.
    /// </summary>
    public struct SCARD_IO_REQUEST
    {
        public uint dwProtocol;
        public uint cbPciLength;
    }

    /// <summary>
    /// dwCurrentState and dwEventState hold SCardState bits. rgbAtr is marshalled inline as exactly
    /// 32 bytes, and cbAtr says how many of those bytes hold the ATR.
    /// </summary>
    public struct SCARD_READERSTATE
    {
        public string szReader;
        public IntPtr pvUserData;
        public uint dwCurrentState;
        public uint dwEventState;
        public uint cbAtr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] rgbAtr;
    }

    #endregion Structures

    #region Internal Interfaces

    #region WinSCard.dll Specific classes
    /// <summary>
    /// Stopping and waiting are separate calls, so a caller can signal StopCardReaderMonitor and
    /// block in WaitForStop later. OnCreateCardReader supplies the reader objects that are passed
    /// on through OnAddedCardReader.
    /// </summary>
    internal interface IHSSCardReaderMonitor
    {
        OnAddedCardReaderDelegate OnAddedCardReader { get; set; }
        OnCreateCardReaderDelegate OnCreateCardReader { get; set; }
        OnRemovedCardReaderDelegate OnRemovedCardReader { get; set; }

        int StartCardReaderMonitor();
        int StopCardReaderMonitor();
        int WaitForStop();
    }

    internal interface ISCardReader
    {
        string CardReaderName { get; set; }
        SCardReaderType CardReaderType { get; set; }
        string CardReaderTypeName { get; }
        string DeviceInstanceId { get; }

        /// <summary>
        /// Values are typed as object, so callers must cast each one to the type that property
        /// holds.
        /// </summary>
        Dictionary<TaltaRen.HSSetupDiGetDeviceRegistryPropertyEnum, object> HardwareProperties { get; }

        OnCreateSmartCardDelegate OnCreateSmartCard { get; set; }
        event OnCardDectectedDelegate OnCardDetected;
        event OnCardRemovedDelegate OnCardRemoved;

        int StartSmartCardMonitor();
        int StopSmartCardMonitor();
        int WaitForStop();
    }

    internal interface ISCard
    {
        /// <summary>
        /// Key containers are grouped by the applet that holds them. Most members below take either
        /// an int applet ID or an AppletDetails to choose the group.
        /// </summary>
        Dictionary<AppletDetails, List<KeyContainer>> AllkeyContainers { get; }
        string ATRString { get; }
        SCardAttribs CardAttributes { get; }
        SCardAtr DecodedATR { get; }
        bool IsValid { get; }
        string PinCode { get; set; }
        string SerialNumber { get; }
        SCardInfo SmartCardInfo { get; }
        int TotalNumberOfContainers { get; }

        event OnCardReadWriteStatusInfoDelegate OnCardReadWriteStatusInfoDelegate;
        event OnCardReadWriteStatusChangedDelegate OnCardReadWriteStatusChangedDelegate;
        event OnUpdatedAttributesDelegate OnUpdatedAttributesDelegate;

        int AddAppletDetails(AppletDetails applet);
        int ClearAllKeyContainers();
        int ClearAppletKeyContainers(AppletDetails applet);
        int ClearAppletKeyContainers(int appletID);

        int DeleteAllContainersOnApplet(int appletID, string pinCode);
        int DeleteKeyContainer(int appletID, string keyContainer, string pinCode);

        int EnumerateKeyContainers(int appletID);

        /// <summary>
        /// The certificate bytes come with a separate length, certificateDataSz, which gives the
        /// count of bytes to use.
        /// </summary>
        int ImportCertificate(int appletID, string keyContainer, string pinCode, string certificateName, byte[] certificateData, uint certificateDataSz, string certType);
        /// <summary>
        /// Results come back through the ref parameters: the certificate request bytes and their
        /// size. The int return carries only the status.
        /// </summary>
        int CreateKeyPair(int appletID, string keyContainer, string pinCode, string keySize, string CDN, string certType, ref byte[] certRequest, ref uint certRequestSize);
        /// <summary>
        /// The certificate bytes, their size and the subject string are written to the ref
        /// parameters.
        /// </summary>
        int GetCertificateByKeyContainer(int appletID, string keyContainer, string pinCode, ref byte[] rawCertificate, ref uint rawCertificateSize, ref string subject);

        AppletDetails GetAppletDetails(int appletID);
        int GetAppletKeyContainerCount(AppletDetails applet);
        int GetAppletKeyContainerCount(int appletID);
        List<KeyContainer> GetAppletKeyContainers(int appletID);
        int GetPINRetryCount(ref int retryCount);

        int InitCard();
        int OnInitCard();

        void RaiseOnReadWriteInfoEvent(CardReadWriteState rwEvent, string infoString);
        void RaiseOnUpdateAttributesEvent();

        int RemoveKeyContainerReference(AppletDetails applet, string keyContainer);
        int RemoveKeyContainerReference(int appletID, string keyContainer);

        int StartAttributeUpdate(IntPtr hContext);
        int StartWorkerThread();
        int StopWorkerThread();

        /// <summary>
        /// retryCount is passed by ref so that the remaining PIN tries are returned next to the
        /// status code.
        /// </summary>
        int ValidateSCardPIN(string pinNumber, ref int retryCount);

        int WaitForWorkerStop();
    }

    internal interface ISCardInfo
    {
        List<DllAssociation> Associations { get; }
        byte[] ATRArray { get; }
        string ATRString { get; }
        SCardFeatures CardFeatures { get; }
        uint CardSeries { get; }
        string CardSeriesDescription { get; }
        string CardSeriesString { get; }
        string CardType { get; }
        /// <summary>
        /// SerialStart and SerialEnd describe a serial range, and HasSerialRange tells whether such
        /// a range applies.
        /// </summary>
        bool HasSerialRange { get; }
        string Manufacturer { get; }
        uint SerialEnd { get; }
        uint SerialStart { get; }
        string UniqueId { get; }
    }
    #endregion WinSCard.dll Specific classes

    internal interface IKeyContainer
    {
        string ContainerName { get; }
    }

    internal interface IAppletDetails
    {
        /// <summary>
        /// AppletID can only be read here, while AppletMask and AppletType can also be set.
        /// </summary>
        int AppletID { get; }
        int AppletMask { get; set; }
        string AppletName { get; }
        AppletType AppletType { get; set; }
    }

    internal interface IAppletType
    {
        int AppletID { get; set; }
    }

    #endregion Internal Interfaces
}
