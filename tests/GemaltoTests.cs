/*
 * Drives the Gemalto vendor library both directly through GemaltoSmartCardDLLAccess and through a
 * SmartCard, using cards inserted into StubDevice. Card inserts a card, connects to it through
 * WinSCard, wraps the handle in CallerSmartCard with the library's applets, and runs InitCard, so
 * each test starts from an initialised card in its own reader. The library object is cached in a
 * static field and shared by every test in the class. The class also shares WinSCard and device
 * state with the other classes in the Global collection, which xUnit runs one at a time.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BravaRaAPI;
using SelleMex;
using TaltaRen;
using Xunit;

namespace Tests
{
    [Collection("Global")]
    public class GemaltoTests
    {
        const string Atr = "3B 7D 94 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00";
        static readonly int Gem = SupportedAppletType.GEMALTO;
        static GemaltoSmartCardDLLAccess _dll;

        // The library as SupportedDlls.Initialize makes it for "GEMALTO" (loaded once per process).
        static GemaltoSmartCardDLLAccess Dll
        {
            // Built on first access and reused by every later test in the class.
            get { return _dll ?? (_dll = new GemaltoSmartCardDLLAccess(null)); }
        }

        // A card in a new reader, built the way SmartCardReader's factory builds it.
        static SmartCard Card(string reader)
        {
            // The third argument is the serial number the card reports, and GetSerialNumber later
            // expects it back.
            StubDevice.InsertCard(reader, Atr, "GEM-" + reader);
            IntPtr ctx, card, proto;
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out ctx));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardConnect(ctx, reader, SCardShareMode.SCARD_SHARE_SHARED, 7, out card, out proto));
            var attribs = new SCardAttribs { CardReaderName = reader };
            // CallerSmartCard receives the card handle, not the context, and the reader is built
            // with null in place of a library list.
            var sc = new CallerSmartCard(card, new SmartCardReader(null, attribs), attribs, Dll.SupportedApplets, Dll);
            // Every card call below depends on InitCard having returned 0.
            Assert.Equal(0, sc.InitCard());
            return sc;
        }

        [Fact]
        public void LibraryLoadsAndRegistersItsApplet()
        {
            // Assert.Single fails unless the library registers exactly one applet.
            AppletDetails applet = Assert.Single(Dll.SupportedApplets);
            Assert.Equal(Gem, applet.AppletID);
            Assert.True(Dll.ContainsApplet(applet));
            StubDevice.InsertCard("GemLoad", Atr);
            string atr = null;
            // The library reads the ATR straight from the named reader, with no SmartCard
            // involved, and returns text equal to the constant.
            Assert.Equal(0, Dll.GetSCardATR("GemLoad", ref atr));
            Assert.Equal(Atr, atr);
        }

        [Fact]
        public void PinRetriesFallOnAWrongPinAndResetOnTheRightOne()
        {
            SmartCard sc = Card("GemPin");
            string serial = null;
            int tries = 0;
            var states = new System.Collections.Generic.List<CardReadWriteState>();
            // The handler is attached before the first call, so every state change gets recorded.
            sc.OnCardReadWriteStatusChangedDelegate += (state, info) => states.Add(state);
            Assert.Equal(0, sc.GetSerialNumber(ref serial));
            Assert.Equal("GEM-GemPin", sc.SerialNumber);
            Assert.Equal(0, sc.GetPINRetryCount(ref tries));
            Assert.Equal(3, tries);
            // A wrong PIN returns a positive code and lowers the tries from 3 to 2.
            // GetPINRetryCount then reads back the same 2, and the right PIN restores the count to
            // 3.
            Assert.True(sc.ValidateSCardPIN("9999", ref tries) > 0);
            Assert.Equal(2, tries);
            Assert.Equal(0, sc.GetPINRetryCount(ref tries));
            Assert.Equal(2, tries);
            Assert.Equal(0, sc.ValidateSCardPIN("1234", ref tries));
            Assert.Equal(3, tries);
            // Each DLL call is one read: active, then idle again.
            Assert.Equal(10, states.Count);
            // The five calls above (serial, retry count, wrong PIN, retry count, right PIN)
            // produce ten states, two per call, and the first pair is ActiveRead followed by
            // Inactive.
            Assert.Equal(new[] { CardReadWriteState.ActiveRead, CardReadWriteState.Inactive }, states.Take(2).ToArray());
        }

        [Fact]
        public void ContainerLifeCycle()
        {
            SmartCard sc = Card("GemLife");
            byte[] req = null;
            uint reqSz = 0;
            // The request comes back as reqSz bytes of base64 ASCII text. Decoding that text gives
            // DER, and its ASN.1 dump must contain the subject name.
            Assert.Equal(0, sc.CreateKeyPair(Gem, "c1", "1234", "1024", "CN=Card Holder", "X509", ref req, ref reqSz));
            byte[] der = Convert.FromBase64String(Encoding.ASCII.GetString(req, 0, (int)reqSz));
            string dump = null;
            Assert.Equal(0, ASN1Decoder.convertASN1ToStringDump(der, (uint)der.Length, ref dump));
            Assert.Contains("Card Holder", dump);
            // The second call overwrites req and reqSz, so only the first request is inspected.
            Assert.Equal(0, sc.CreateKeyPair(Gem, "c2", "1234", "1024", "CN=Other", "X509", ref req, ref reqSz));

            Assert.Equal(0, sc.EnumerateKeyContainers(Gem));
            // EnumerateKeyContainers runs first, and GetAppletKeyContainers then lists the
            // containers in the order they were created.
            Assert.Equal(new[] { "c1", "c2" }, sc.GetAppletKeyContainers(Gem).ConvertAll(k => k.ContainerName).ToArray());
            Assert.Equal(2, sc.TotalNumberOfContainers);

            byte[] cert = TaltaRenTests.Cert;
            byte[] b64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(cert));
            // The certificate goes in as base64 ASCII bytes but comes back as raw DER, which is
            // compared only up to rawSz.
            Assert.Equal(0, sc.ImportCertificate(Gem, "c1", "1234", "cert", b64, (uint)b64.Length, "X509"));
            byte[] raw = null;
            uint rawSz = 0;
            string subject = null;
            Assert.Equal(0, sc.GetCertificateByKeyContainer(Gem, "c1", "1234", ref raw, ref rawSz, ref subject));
            Assert.Equal(cert, raw.Take((int)rawSz).ToArray());
            Assert.Equal("CN=Test Leaf", subject);

            Assert.Equal(0, sc.DeleteKeyContainer(Gem, "c1", "1234"));
            // The count drops to one without a new enumeration.
            Assert.Equal(1, sc.GetAppletKeyContainerCount(Gem));
            Assert.Equal(0, sc.DeleteAllContainersOnApplet(Gem, "1234"));
            Assert.Equal(0, sc.GetAppletKeyContainerCount(Gem));
            // After the bulk delete, a fresh enumeration finds nothing.
            Assert.Equal(0, sc.EnumerateKeyContainers(Gem));
            Assert.Empty(sc.GetAppletKeyContainers(Gem));
        }

        [Fact]
        public void DllImportClassesReachTheSameLibrary()
        {
            StubDevice.InsertCard("GemImport", Atr, "GEM-IMPORT");
            // The 64-bit and 32-bit import classes both run against the same inserted card and
            // must give identical results.
            foreach (GemaltoSCardDll dll in new GemaltoSCardDll[] { new GemaltoSCard64Dll(null), new GemaltoSCard32Dll(null) })
            {
                string serial = null;
                int tries = 0;
                Assert.Equal(0, dll.GetSCardSerialNumber("GemImport", ref serial));
                Assert.Equal("GEM-IMPORT", serial);
                Assert.Equal(0, dll.ValidateSCardPIN("GemImport", "1234", ref tries));
                Assert.Equal(3, tries);
            }
        }

        [Fact]
        public void MistakesAreRefused()
        {
            SmartCard sc = Card("GemMistake");
            // Enumerating an applet the Gemalto library does not hold, and deleting a container
            // that was never created, each return their own negative code instead of succeeding.
            Assert.Equal(-40, sc.EnumerateKeyContainers(SupportedAppletType.OBERTHUR));
            Assert.Equal(-30, sc.DeleteKeyContainer(Gem, "none", "1234"));
        }
    }
}
