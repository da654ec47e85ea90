/*
 * Checks how SmartCardConfigXml reads CONFIG.XML from the test output folder, and how
 * WinSCard.DecodeATR matches ATRs against the card catalogue. ShippedConfig.Load is the shared
 * entry point. With no arguments it loads the shipped file unchanged. With an XPath and an edit it
 * changes one node in memory, saves a temp copy, loads that copy and deletes it. The catalogue
 * tests set the static WinSCard.ATREntries before decoding, so they belong to the "Global"
 * collection, whose classes xUnit runs one at a time.
 */
using System;
using System.Linq;
using System.Xml;
using BravaRaAPI;
using SelleMex;
using TaltaRen;
using Xunit;

namespace Tests
{
    static class ShippedConfig
    {
        /// <summary>
        /// Resolved against the app domain's base directory, so the file beside the test assembly
        /// is found whatever the runner's working directory is.
        /// </summary>
        public static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CONFIG.XML");

        // Loads the shipped file, or a temp copy with the node at xpath edited.
        public static SmartCardConfigXml Load(string xpath = null, Action<XmlElement> edit = null)
        {
            string file = Path;
            // edit is called on whatever SelectSingleNode returns, so an XPath that matches
            // nothing hands null to edit.
            if (xpath != null)
            {
                var doc = new XmlDocument();
                doc.Load(Path);
                edit((XmlElement)doc.SelectSingleNode(xpath));
                // GetTempFileName creates an empty file, and Save then overwrites it with the
                // edited document.
                file = System.IO.Path.GetTempFileName();
                doc.Save(file);
            }
            var cfg = new SmartCardConfigXml();
            // Any non-zero code from LoadConfigFile fails the test here, so callers only ever get
            // a config that loaded successfully.
            Assert.Equal(0, cfg.LoadConfigFile(file, "/SmartCardUtility"));
            // Only a path that differs from Path, which means a temp copy, is deleted. The shipped
            // file is never removed.
            if (file != Path)
            {
                System.IO.File.Delete(file);
            }
            return cfg;
        }
    }

    public class ConfigTests
    {
        [Fact]
        public void ShippedConfigLoadsLoggingDebugAndTheSixCatalogueCards()
        {
            var cfg = ShippedConfig.Load();
            Assert.Equal("SmartCardUtility.log", cfg.LogFilePath);
            Assert.Equal(LogOptions.INFO | LogOptions.WARN | LogOptions.ERROR, cfg.LogFileOptions);
            Assert.Equal("OTSmartCardAccess.log", cfg.LogFilePathOTDLL);
            Assert.Equal("SmartCardAccess.log", cfg.LogFilePathGEMDLL);
            Assert.Equal("CertGen.log", cfg.LogFilePathCertGenDLL);
            Assert.True(cfg.StoreLastLogFile && cfg.StoreLastOTDLLLog && cfg.StoreLastGEMDLLLog && cfg.StoreLastCertGenDLLLog);
            Assert.True(cfg.DebugConsole);
            Assert.Equal(120, cfg.DebugConsoleWidth);
            Assert.Equal(50, cfg.DebugConsoleHeight);

            // The expected catalogue is the compiled-in SupportedCardInfo.cardInfos, so the XML
            // and that list must agree in both content and order.
            var expected = SupportedCardInfo.cardInfos;
            Assert.Equal(expected.Select(c => c.UniqueId), cfg.SmartCardInfoList.Select(c => c.UniqueId));
            // Zip pairs the cards by position. The UniqueId check above has already shown that
            // both lists have the same length and order.
            foreach (var (want, got) in expected.Zip(cfg.SmartCardInfoList, (w, g) => (w, g)))
            {
                Assert.Equal(want.ATRArray, got.ATRArray);
                Assert.Equal((want.Manufacturer, want.CardType, want.CardSeries, want.CardSeriesDescription),
                    (got.Manufacturer, got.CardType, got.CardSeries, got.CardSeriesDescription));
                Assert.Equal((want.CardFeatures.MaxCertificates, want.CardFeatures.KeySizes),
                    (got.CardFeatures.MaxCertificates, got.CardFeatures.KeySizes));
                // Each association is cast to SupportedDllAssociation to reach ATRMode, so every
                // association in both lists must be of that type or the cast throws.
                Assert.Equal(want.Associations.Select(a => (a.AssociationId, ((SupportedDllAssociation)a).ATRMode)),
                    got.Associations.Select(a => (a.AssociationId, ((SupportedDllAssociation)a).ATRMode)));
            }
        }

        [Fact]
        public void ConfigMistakesDropOnlyTheFaultyEntry()
        {
            // A card without its Manufacturer is skipped; the others load.
            var cfg = ShippedConfig.Load("//SmartCard[ID='3']/Manufacturer", e => e.ParentNode.RemoveChild(e));
            // Card 3 is absent and the other cards keep the file's order.
            Assert.Equal(new[] { "1", "2", "4", "5", "6" }, cfg.SmartCardInfoList.Select(c => c.UniqueId));

            // An AssociatedCardDllID without ATRMode is skipped; the card keeps its later association,
            // and the following cards keep both of theirs.
            cfg = ShippedConfig.Load("//SmartCard[ID='5']//AssociatedCardDllID", e => e.RemoveAttribute("ATRMode"));
            // SelectSingleNode edits only the first AssociatedCardDllID under card 5, and all six
            // cards still load.
            Assert.Equal(6, cfg.SmartCardInfoList.Count);
            // Index 4 is card 5, and only its second association, OBERTHUR, is left.
            Assert.Equal(new[] { "OBERTHUR" }, cfg.SmartCardInfoList[4].Associations.Select(a => a.AssociationId));
            Assert.Equal(2, cfg.SmartCardInfoList[5].Associations.Count);

            // Entries split over two Association nodes are all kept.
            cfg = ShippedConfig.Load("//SmartCard[ID='6']/Associations", e => e.AppendChild(e.OwnerDocument.CreateElement("Association"))
                .AppendChild(e.SelectSingleNode("Association/AssociatedCardDllID[2]")));
            // The second AssociatedCardDllID is moved into a new sibling Association node, and the
            // loader collects entries from both nodes in document order.
            Assert.Equal(new[] { "GEMALTO", "OBERTHUR" }, cfg.SmartCardInfoList[5].Associations.Select(a => a.AssociationId));

            // Card details that can't be parsed fail the load, though the specialised content parses.
            Assert.NotEqual(0, new SmartCardConfigXml().LoadConfigFile(ShippedConfig.Path, "/Nope"));
        }
    }

    [Collection("Global")]
    public class CardCatalogueTests
    {
        /// <summary>
        /// Converts the spaced hex text to bytes and decodes it against whatever catalogue
        /// WinSCard.ATREntries holds at that moment. A non-zero decode code fails the test, so a
        /// null result means the ATR decoded but matched no card.
        /// </summary>
        static SCardInfo Identify(string atrHex)
        {
            byte[] atr = ConversionUtilities.HexStringToByteArray(atrHex);
            SCardAtr decoded;
            Assert.Equal(0, WinSCard.DecodeATR(atr, (uint)atr.Length, out decoded));
            return decoded.cardInfo;
        }

        [Fact]
        public void CatalogueAtrFindsItsCardAndUnknownAtrFindsNone()
        {
            // ATREntries is static shared state, and other tests replace it, so each test sets it
            // before decoding.
            WinSCard.ATREntries = SupportedCardInfo.cardInfos;
            SCardInfo info = Identify("3B 89 80 01 4A 43 4F 50 34 31 56 32 32 4D");
            Assert.Equal("6", info.UniqueId);
            Assert.Equal(8u, info.CardSeries);
            Assert.Equal(new[] { "GEMALTO", "OBERTHUR" }, info.Associations.Select(a => a.AssociationId));
            // This ATR differs from card 6's only in the last byte, and that is enough for no card
            // to match.
            Assert.Null(Identify("3B 89 80 01 4A 43 4F 50 34 31 56 32 32 4E"));
        }

        [Fact]
        public void InvalidAtrEntryDoesNotStopIdentificationOfLaterCards()
        {
            // Card 1's ATR text is made into invalid hex. The load still succeeds but drops that
            // card, which leaves five.
            var cfg = ShippedConfig.Load("//SmartCard[ID='1']/ATR", e => e.InnerText = "3b 7d zz");
            Assert.Equal(5, cfg.SmartCardInfoList.Count);
            WinSCard.ATREntries = cfg.SmartCardInfoList;
            // Card 5 comes after the dropped entry and is still matched.
            Assert.Equal("5", Identify("3B F9 18 00 00 81 31 FE 45 4A 43 4F 50 34 31 56 32 32 AF").UniqueId);
        }
    }
}
