/*
 * Holds a fixed table of six smart card descriptions, each tying an ATR byte string to a
 * manufacturer, card type, series label, feature limits and one or more DLL associations. The
 * table is built once by the static field initializer of SupportedCardInfo, before code first
 * reads cardInfos, and is handed out as one shared public list rather than a copy. Each
 * association in the table is a SupportedDllAssociation, which passes its string ID to the
 * DllAssociation base and adds the AtrMode it was created with, so a consumer can read both the ID
 * and the mode from one object.
 */
using BravaRaAPI;
using System.Collections.Generic;

namespace SelleMex
{
    /// <summary>
    /// A static class with no methods whose only member is the card table, so it cannot be
    /// instantiated and serves only as a home for that list.
    /// </summary>
    public static class SupportedCardInfo
    {
        /// <summary>
        /// Each entry is set up through an SCardInfoInit object passed to the SCardInfo
        /// constructor. UniqueId runs from "1" to "6" with no repeats, and pairs of entries share a
        /// CardType while differing in ATRString. The first four entries list only the GEMALTO
        /// association, while the two Oberthur entries list both GEMALTO and OBERTHUR. All six have
        /// HasSerial false, SerialStart and SerialEnd at zero and MaxCertificates of 4. Key size is
        /// 1024 for entries 1 to 4 and 3072 for entries 5 and 6. Because the field is a public,
        /// non-readonly List, any code can add, remove or replace entries, and every reader sees
        /// the change.
        /// </summary>
        public static List<SCardInfo> cardInfos = new List<SCardInfo>()
            {
                new SCardInfo(
                    new SCardInfoInit()
                    {
                        UniqueId = "1",
                        Associations = new List<DllAssociation>()
                        {
                            new SupportedDllAssociation(AtrMode.GEMALTO,"GEMALTO"),    
                        },
                        ATRString = "3b 7d 94 00 00 80 31 80 65 b0 83 01 01 90 83 00 90 00",
                        Manfacturer = "Gemalto",
                        CardType = "GemSafeXpresso 16k R3.2",
                        CardSeriesString = "4",
                        CardSeriesDesc = "Series 4 Card",
                        CardFeatures = new SCardFeatures()
                        {
                            MaxCertificates = 4,
                            KeySizes = KeySizes.KeySize1024,
                        },
                        HasSerial = false,
                        SerialStart = 0x0,
                        SerialEnd = 0x0
                    }),
                new SCardInfo(
                    new SCardInfoInit()
                    {
                        UniqueId = "2",
                        Associations = new List<DllAssociation>()
                        {
                            new SupportedDllAssociation(AtrMode.GEMALTO,"GEMALTO"),    
                        },
                        ATRString = "3B 6D 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00",
                        Manfacturer = "Gemalto",
                        CardType = "GemSafeXpresso 16k R3.2",
                        CardSeriesString = "4",
                        CardSeriesDesc = "Series 4 Card",
                        CardFeatures = new SCardFeatures()
                        {
                            MaxCertificates = 4,
                            KeySizes = KeySizes.KeySize1024,
                        },
                        HasSerial = false,
                        SerialStart = 0x0,
                        SerialEnd = 0x0
                    }),
                new SCardInfo(
                    new SCardInfoInit()
                    {
                        UniqueId = "3",
                        Associations = new List<DllAssociation>()
                        {
                            new SupportedDllAssociation(AtrMode.GEMALTO,"GEMALTO"),    
                        },
                        ATRString = "3b 6a 00 ff 4a 43 4f 50 34 31 56 32 32 31",
                        Manfacturer = "Gemalto",
                        CardType = "Gemalto NXP JCOP 41 v2.2.1 72k",
                        CardSeriesString = "6",
                        CardSeriesDesc = "Series 5 or Series 6 Card",
                        CardFeatures = new SCardFeatures()
                        {
                            MaxCertificates = 4,
                            KeySizes = KeySizes.KeySize1024,
                        },
                        HasSerial = false,
                        SerialStart = 0x0,
                        SerialEnd = 0x0
                    }),
                new SCardInfo(
                    new SCardInfoInit()
                    {
                        UniqueId = "4",
                        Associations = new List<DllAssociation>()
                        {
                            new SupportedDllAssociation(AtrMode.GEMALTO,"GEMALTO"),    
                        },
                        ATRString = "3b 8a 80 01 4a 43 4f 50 34 31 56 32 32 31 7f",
                        Manfacturer = "Gemalto",
                        CardType = "Gemalto NXP JCOP 41 v2.2.1 72k",
                        CardSeriesString = "6",
                        CardSeriesDesc = "Gemalto NXP JCOP 41 v2.2.1 72k RFID I/F",
                        CardFeatures = new SCardFeatures()
                        {
                            MaxCertificates = 4,
                            KeySizes = KeySizes.KeySize1024,
                        },
                        HasSerial = false,
                        SerialStart = 0x0,
                        SerialEnd = 0x0
                    }),
                new SCardInfo(
                    new SCardInfoInit()
                    {
                        UniqueId = "5",
                        Associations = new List<DllAssociation>()
                        {
                            new SupportedDllAssociation(AtrMode.GEMALTO,"GEMALTO"),
                            new SupportedDllAssociation(AtrMode.OBERTHUR,"OBERTHUR"),    
                        },
                        ATRString = "3b f9 18 00 00 81 31 fe 45 4a 43 4f 50 34 31 56 32 32 af",
                        Manfacturer = "Oberthur",
                        CardType = "Oberthur JCOP 41 v2.2.1",
                        CardSeriesString = "8",
                        CardSeriesDesc = "Series 8 Card",
                        CardFeatures = new SCardFeatures()
                        {
                            MaxCertificates = 4,
                            KeySizes = KeySizes.KeySize3072,
                        },
                        HasSerial = false,
                        SerialStart = 0x0,
                        SerialEnd = 0x0
                    }),
                new SCardInfo(
                    new SCardInfoInit()
                    {
                        UniqueId = "6",
                        Associations = new List<DllAssociation>()
                        {
                            new SupportedDllAssociation(AtrMode.GEMALTO,"GEMALTO"),
                            new SupportedDllAssociation(AtrMode.OBERTHUR,"OBERTHUR"),    
                        },
                        ATRString = "3b 89 80 01 4a 43 4f 50 34 31 56 32 32 4d",
                        Manfacturer = "Oberthur",
                        CardType = "Oberthur JCOP 41 v2.2.1 RFID I/F",
                        CardSeriesString = "8",
                        CardSeriesDesc = "Series 8 Card",
                        CardFeatures = new SCardFeatures()
                        {
                            MaxCertificates = 4,
                            KeySizes = KeySizes.KeySize3072,
                        },
                        HasSerial = false,
                        SerialStart = 0x0,
                        SerialEnd = 0x0
                    })
            };

    }
    /// <summary>
    /// Extends DllAssociation with the AtrMode that goes with each association ID. In the table
    /// above, the ID string always matches the mode's name, for example AtrMode.GEMALTO with
    /// "GEMALTO".
    /// </summary>
    public class SupportedDllAssociation : DllAssociation
    {
        /// <summary>
        /// Hands the ID to the base constructor first, so the base part is built before ATRMode is
        /// set. inATRMode is stored unchanged.
        /// </summary>
        public SupportedDllAssociation(AtrMode inATRMode, string inAssociationID) : base(inAssociationID)
        {
            this.ATRMode = inATRMode;
        }
        /// <summary>
        /// A read-write auto-property with no validation. It accepts any AtrMode value, including
        /// one that does not match the ID passed to the base, and the public setter lets later code
        /// change the mode after construction.
        /// </summary>
        public AtrMode ATRMode { get; set; }
    }
}
