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
            get { return _dll ?? (_dll = new GemaltoSmartCardDLLAccess(null)); }
        }

        // A card in a new reader, built the way SmartCardReader's factory builds it.
        static SmartCard Card(string reader)
        {
            StubDevice.InsertCard(reader, Atr, "GEM-" + reader);
            IntPtr ctx, card, proto;
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out ctx));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardConnect(ctx, reader, SCardShareMode.SCARD_SHARE_SHARED, 7, out card, out proto));
            var attribs = new SCardAttribs { CardReaderName = reader };
            var sc = new CallerSmartCard(card, new SmartCardReader(null, attribs), attribs, Dll.SupportedApplets, Dll);
            Assert.Equal(0, sc.InitCard());
            return sc;
        }

        // DER TLV (lengths below 64 KB).
        static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            byte[] len = (body.Length < 128) ? new[] { (byte)body.Length } : (body.Length < 256) ? new byte[] { 0x81, (byte)body.Length }
                : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
            return new[] { tag }.Concat(len).Concat(body).ToArray();
        }

        // A self-signed X.509 certificate for CN=<cn> (Mono has no CertificateRequest).
        static byte[] SelfSigned(string cn)
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                RSAParameters k = rsa.ExportParameters(false);
                byte[] sha256Rsa = Der(0x30, new byte[] { 6, 9, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 1, 1, 11, 5, 0 });
                byte[] name = Der(0x30, Der(0x31, Der(0x30, new byte[] { 6, 3, 0x55, 4, 3 }, Der(0x0C, Encoding.UTF8.GetBytes(cn)))));
                byte[] time = Der(0x17, Encoding.ASCII.GetBytes("250101000000Z"));
                byte[] key = Der(0x30, Der(0x30, new byte[] { 6, 9, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 1, 1, 1, 5, 0 }),
                    Der(0x03, new byte[] { 0 }, Der(0x30, Der(0x02, new byte[] { 0 }, k.Modulus), Der(0x02, k.Exponent))));
                byte[] tbs = Der(0x30, new byte[] { 0xA0, 3, 2, 1, 2, 2, 1, 1 }, sha256Rsa, name, Der(0x30, time, time), name, key);
                return Der(0x30, tbs, sha256Rsa, Der(0x03, new byte[] { 0 }, rsa.SignData(tbs, "SHA256")));
            }
        }

        [Fact]
        public void LibraryLoadsAndRegistersItsApplet()
        {
            AppletDetails applet = Assert.Single(Dll.SupportedApplets);
            Assert.Equal(Gem, applet.AppletID);
            Assert.True(Dll.ContainsApplet(applet));
            StubDevice.InsertCard("GemLoad", Atr);
            string atr = null;
            Assert.Equal(0, Dll.GetSCardATR("GemLoad", ref atr));
            Assert.Equal(Atr, atr);
        }

        [Fact]
        public void PinRetriesFallOnAWrongPinAndResetOnTheRightOne()
        {
            SmartCard sc = Card("GemPin");
            string serial = null;
            int tries = 0;
            Assert.Equal(0, sc.GetSerialNumber(ref serial));
            Assert.Equal("GEM-GemPin", sc.SerialNumber);
            Assert.Equal(0, sc.GetPINRetryCount(ref tries));
            Assert.Equal(3, tries);
            Assert.True(sc.ValidateSCardPIN("9999", ref tries) > 0);
            Assert.Equal(2, tries);
            Assert.Equal(0, sc.GetPINRetryCount(ref tries));
            Assert.Equal(2, tries);
            Assert.Equal(0, sc.ValidateSCardPIN("1234", ref tries));
            Assert.Equal(3, tries);
        }

        [Fact]
        public void ContainerLifeCycle()
        {
            SmartCard sc = Card("GemLife");
            byte[] req = null;
            uint reqSz = 0;
            Assert.Equal(0, sc.CreateKeyPair(Gem, "c1", "1234", "1024", "CN=Card Holder", "X509", ref req, ref reqSz));
            byte[] der = Convert.FromBase64String(Encoding.ASCII.GetString(req, 0, (int)reqSz));
            string dump = null;
            Assert.Equal(0, ASN1Decoder.convertASN1ToStringDump(der, (uint)der.Length, ref dump));
            Assert.Contains("Card Holder", dump);
            Assert.Equal(0, sc.CreateKeyPair(Gem, "c2", "1234", "1024", "CN=Other", "X509", ref req, ref reqSz));

            Assert.Equal(0, sc.EnumerateKeyContainers(Gem));
            Assert.Equal(new[] { "c1", "c2" }, sc.GetAppletKeyContainers(Gem).ConvertAll(k => k.ContainerName).ToArray());
            Assert.Equal(2, sc.TotalNumberOfContainers);

            byte[] cert = SelfSigned("Card Holder");
            byte[] b64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(cert));
            Assert.Equal(0, sc.ImportCertificate(Gem, "c1", "1234", "cert", b64, (uint)b64.Length, "X509"));
            byte[] raw = null;
            uint rawSz = 0;
            string subject = null;
            Assert.Equal(0, sc.GetCertificateByKeyContainer(Gem, "c1", "1234", ref raw, ref rawSz, ref subject));
            Assert.Equal(cert, raw.Take((int)rawSz).ToArray());
            Assert.Equal("CN=Card Holder", subject);

            Assert.Equal(0, sc.DeleteKeyContainer(Gem, "c1", "1234"));
            Assert.Equal(1, sc.GetAppletKeyContainerCount(Gem));
            Assert.Equal(0, sc.DeleteAllContainersOnApplet(Gem, "1234"));
            Assert.Equal(0, sc.GetAppletKeyContainerCount(Gem));
            Assert.Equal(0, sc.EnumerateKeyContainers(Gem));
            Assert.Empty(sc.GetAppletKeyContainers(Gem));
        }

        [Fact]
        public void DllImportClassesReachTheSameLibrary()
        {
            StubDevice.InsertCard("GemImport", Atr, "GEM-IMPORT");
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
            Assert.Equal(-40, sc.EnumerateKeyContainers(SupportedAppletType.OBERTHUR));
            Assert.Equal(-30, sc.DeleteKeyContainer(Gem, "none", "1234"));
        }
    }
}
