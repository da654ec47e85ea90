/*
 * Exercises the Oberthur vendor library, SupportedDlls, MiddlewareMngr, and the reader monitor's
 * choice of library for a series 8 card. A static constructor points Mono's registry at a fresh
 * temp folder, loads CONFIG.XML, and initialises one SupportedDlls that every test shares.
 * Settings such as ot_version, atr_mode and enrollment_mode are files in StubDevice's root folder.
 * Setting reads one of them, Set writes or deletes it, and Restoring wraps a test body so the
 * settings it names are put back afterwards, even when an assert fails. Each test uses its own
 * reader names, so readers from different tests do not mix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BravaRaAPI;
using Microsoft.Win32;
using SelleMex;
using TaltaRen;
using Xunit;

namespace Tests
{
    // Reaches the protected unload and load of the Oberthur library.
    class ReloadingOberthur : OberthurSmartCardDLLAccess
    {
        public ReloadingOberthur() : base(null) { }
        /// <summary>
        /// Returns the unload code plus the load code, and the test expects the sum to be 0.
        /// </summary>
        public int Reload() => unloadOberthurDLL() + loadOberthurDLL();
    }

    [Collection("Global")]
    public class OberthurTests
    {
        // Catalogue card 5: series 8, associated with both vendor libraries.
        const string Series8Atr = "3B F9 18 00 00 81 31 FE 45 4A 43 4F 50 34 31 56 32 32 AF";
        /// <summary>
        /// Built once in the static constructor and shared by every test in this class.
        /// </summary>
        static readonly SupportedDlls Dlls;

        static OberthurTests()
        {
            // Before anything in the process opens Mono's registry.
            string reg = Path.Combine(Path.GetTempPath(), "mono-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(reg);
            // MONO_REGISTRY_PATH must be set before the process first touches the registry, so it
            // is set here in the static constructor. The GUID-named folder gives each run its own
            // empty registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", reg);
            var cfg = new SmartCardConfigXml();
            Assert.Equal(0, cfg.LoadConfigFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CONFIG.XML"), "/SmartCardUtility"));
            Dlls = new SupportedDlls(cfg);
            // If Initialize does not return SUCCESS, the static constructor throws, and every test
            // in the class then fails with a type initialisation error.
            Assert.Equal(CommonReturnCode.SUCCESS, Dlls.Initialize());
        }

        /// <summary>
        /// The cast requires the OBERTHUR entry to derive from OberthurSCardDll, and the first test
        /// checks its exact type.
        /// </summary>
        static OberthurSCardDll OT => (OberthurSCardDll)Dlls.GetSmartCardDll("OBERTHUR");

        static string Setting(string name)
        {
            string file = Path.Combine(StubDevice.Root, name);
            // A missing file reads as null, which Set turns back into a delete, so Restoring can
            // also restore a setting that was absent.
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>
        /// Writes a root setting of the virtual device; null removes it.
        /// </summary>
        static void Set(string name, string value)
        {
            if (value == null)
            {
                StubDevice.Delete(null, name);
            }
            else
            {
                StubDevice.Write(null, name, value);
            }
        }

        /// <summary>
        /// Runs body, then puts back the named root settings as they were.
        /// </summary>
        static void Restoring(Action body, params string[] names)
        {
            // Values are captured before body runs, with Setting used as the value selector for
            // each name.
            var saved = names.ToDictionary(n => n, Setting);
            try
            {
                body();
            }
            finally
            {
                // Each saved setting is written back, or deleted if it was absent, whether body
                // returned normally or threw.
                foreach (var kv in saved)
                {
                    Set(kv.Key, kv.Value);
                }
            }
        }

        [Fact]
        public void SupportedDllsLoadBothLibrariesWithTheirApplets()
        {
            var ot = Dlls.GetSmartCardDll("OBERTHUR");
            var gem = Dlls.GetSmartCardDll("GEMALTO");
            Assert.IsType<OberthurSmartCardDLLAccess>(ot);
            Assert.IsType<GemaltoSmartCardDLLAccess>(gem);
            // Applet names come back in registration order: the Oberthur library offers two and
            // the Gemalto library one.
            Assert.Equal(new[] { "Compatibility", "Agile" }, ot.SupportedApplets.Select(a => a.AppletName));
            Assert.Equal(new[] { "Gemalto" }, gem.SupportedApplets.Select(a => a.AppletName));
            // An unknown library name gives null instead of throwing.
            Assert.Null(Dlls.GetSmartCardDll("NONE"));
            // The library is mapped again after an unload.
            Assert.Equal(0, new ReloadingOberthur().Reload());
        }

        [Fact]
        public void GemaltoMiddlewareFoundThroughTheRegistryOrNot()
        {
            // A new manager is built so its installed flags start out clear.
            var mngr = new MiddlewareMngr(Dlls);
            var seen = new List<MiddlewareStatus>();
            mngr.OnGemaltoMiddlewareStatus += seen.Add;
            // On Mono this key is written into the temp registry folder chosen in the static
            // constructor.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Gemplus\Cryptography\Pkcs11"))
            {
                key.SetValue("BinPath", "/opt/gemalto");
            }
            // Bit 0 of the return value is the Gemalto result: 0 when the key is found and 1 when
            // it is not.
            Assert.Equal(0, mngr.DetectMiddleware() & 1);
            Assert.True(mngr.GemaltoMiddlewareDetected);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Gemplus");
            // The flags are cleared so the second detection runs again and can raise
            // NOT_INSTALLED.
            mngr.ClearInstalledFlags();
            Assert.Equal(1, mngr.DetectMiddleware() & 1);
            Assert.False(mngr.GemaltoMiddlewareDetected);
            // Each detection raises one status event, INSTALLED first and then NOT_INSTALLED once
            // the key is gone.
            Assert.Equal("INSTALLED NOT_INSTALLED", string.Join(" ", seen));
        }

        [Fact]
        public void OberthurMiddlewareSupportedUnsupportedOrMissing()
        {
            Restoring(() =>
            {
                // Version 5.2.250 counts as supported, and 5.2.237 further down counts as
                // unsupported.
                Set("ot_version", "5.2.250");
                Set("atr_mode", "GEMSAFE");
                Set("enrollment_mode", "AGILE");
                var mngr = new MiddlewareMngr(Dlls);
                var status = new List<MiddlewareStatus>();
                var modes = new List<string>();
                mngr.OnOberthurMiddlewareStatus += s => status.Add(s);
                mngr.OnATRStatus += m => modes.Add(m.ToString());
                mngr.OnEnrollmentModeStatus += m => modes.Add(m.ToString());

                // Bit 1 of the return value is the Oberthur result: 0 while ot_version exists and
                // 2 once it is deleted.
                Assert.Equal(0, mngr.DetectMiddleware() & 2);
                Assert.Equal(OTInstalledMiddleware.SUPPORTED, mngr.OberthurMiddlewareSupported);
                Assert.Equal((5, 2, 250), (mngr.OTMiddlewareVersionMajor, mngr.OTMiddlewareVersionMinor, mngr.OTMiddlewareBuildNo));
                // The first detection and this call each add one ATR-mode and one enrollment-mode
                // event. With GEMSAFE in the file, the ATR mode is reported as GEMALTO.
                mngr.DetectOTRegistrySettings();
                Assert.Equal("GEMALTO AGILE GEMALTO AGILE", string.Join(" ", modes));

                // Not detected again until the flags are cleared.
                Set("ot_version", "5.2.237");
                // The flags are still set from the first detection, so this call raises no status
                // even though the version has changed.
                mngr.DetectMiddleware();
                Assert.Single(status);
                mngr.ClearInstalledFlags();
                Assert.Equal(0, mngr.DetectMiddleware() & 2);
                // After clearing, the new build number 237 is read and judged unsupported.
                Assert.Equal((OTInstalledMiddleware.UNSUPPORTED, 237), (mngr.OberthurMiddlewareSupported, mngr.OTMiddlewareBuildNo));
                mngr.DetectOTRegistrySettings();
                // With an unsupported version, neither detection call raises further mode events,
                // so the count stays at four.
                Assert.Equal(4, modes.Count);

                Set("ot_version", null);
                mngr.ClearInstalledFlags();
                Assert.Equal(2, mngr.DetectMiddleware() & 2);
                // When ot_version is gone, the version fields fall back to -1 and the middleware
                // reads as not detected.
                Assert.Equal((false, -1), (mngr.OberthurMiddlewareDetected, mngr.OTMiddlewareVersionMajor));
                Assert.Equal("INSTALLED UNSUPPORTED NOT_INSTALLED", string.Join(" ", status));
            }, "ot_version", "atr_mode", "enrollment_mode");
        }

        [Fact]
        public void Series8CardGetsTheLibraryOfTheAtrMode()
        {
            string gemReader = "OT Choice Gemsafe", otReader = "OT Choice Minidriver";
            var received = new Dictionary<string, SCardCppDll>();
            // The factory runs on the monitor's thread, so every read and write of received takes
            // the same lock.
            Func<string, bool> got = r => { lock (received) return received.ContainsKey(r); };
            WinSCard.ATREntries = SupportedCardInfo.cardInfos;
            var monitor = new SmartCardReaderMonitor(Dlls);
            // Every reader the monitor adds gets a factory that records which library the monitor
            // picked for it before building the card.
            monitor.OnAddedCardReader = rdr =>
            {
                ((SmartCardReader)rdr).OnCreateDLLSmartCard = (h, r, attribs, applets, dll) =>
                {
                    lock (received)
                    {
                        received[r.CardReaderName] = dll;
                    }
                    return new CallerSmartCard(h, r, attribs, applets, dll);
                };
            };
            Restoring(() =>
            {
                // atr_mode is set before each insertion, and the two readers end up with different
                // libraries.
                Set("atr_mode", "GEMSAFE");
                StubDevice.AddReader(otReader);
                // gemReader gets no AddReader call, only a card insertion, before the monitor
                // starts.
                StubDevice.InsertCard(gemReader, Series8Atr);
                Assert.Equal(0, monitor.StartCardReaderMonitor());
                try
                {
                    // The test waits until the first card has been built before it changes the
                    // mode, so that card's library choice is made while GEMSAFE is still set.
                    Assert.True(StubDevice.WaitFor(() => got(gemReader)));
                    Set("atr_mode", "PIVMINIDRIVER");
                    StubDevice.InsertCard(otReader, Series8Atr);
                    Assert.True(StubDevice.WaitFor(() => got(otReader)));
                }
                finally
                {
                    // The monitor is stopped and waited for before the readers are removed, in
                    // both the success and failure paths.
                    monitor.StopCardReaderMonitor();
                    monitor.WaitForStop();
                    StubDevice.RemoveReader(gemReader);
                    StubDevice.RemoveReader(otReader);
                }
            }, "atr_mode");
            // GEMSAFE maps to the same object that SupportedDlls holds for GEMALTO, and
            // PIVMINIDRIVER maps to the object for OBERTHUR.
            Assert.Same(Dlls.GetSmartCardDll("GEMALTO"), received[gemReader]);
            Assert.Same(Dlls.GetSmartCardDll("OBERTHUR"), received[otReader]);
        }

        [Fact]
        public void OberthurCardOperationsSwitchTheEnrollmentModeForTheApplet()
        {
            const string reader = "OT Card Ops", pin = "1234";
            // The applet ID for the Agile applet, used on every card call below.
            const int agile = 2;
            StubDevice.InsertCard(reader, Series8Atr, "OT-0042", pin);
            var attribs = new SCardAttribs { CardReaderName = reader };
            var dll = Dlls.GetSmartCardDll("OBERTHUR");
            // No connection is made through WinSCard here, unlike the Gemalto tests, and the
            // handle is a plain (IntPtr)1.
            var card = new CallerSmartCard((IntPtr)1, new SmartCardReader(Dlls, attribs), attribs, dll.SupportedApplets, dll);
            // Returns the enumeration code followed by the sorted container names, for example
            // "0:c1,c2", so one assert checks both.
            Func<string> containers = () =>
                card.EnumerateKeyContainers(agile) + ":" + string.Join(",", card.GetAppletKeyContainers(agile).Select(c => c.ContainerName).OrderBy(n => n));
            Assert.Equal(0, card.InitCard());
            Restoring(() =>
            {
                // The setting says COMPATIBILITY while every call below targets the Agile applet.
                Set("enrollment_mode", "COMPATIBILITY");
                string serial = null, subject = null;
                int tries = 0;
                byte[] req = null, raw = null;
                uint reqSz = 0, rawSz = 0;
                Assert.Equal((0, "OT-0042"), (card.GetSerialNumber(ref serial), serial));
                Assert.Equal((0, 3), (card.GetPINRetryCount(ref tries), tries));
                // A wrong PIN returns 1 and leaves two tries, and the right PIN brings the count
                // back to 3.
                Assert.Equal((1, 2), (card.ValidateSCardPIN("9999", ref tries), tries));
                Assert.Equal((0, 3), (card.ValidateSCardPIN(pin, ref tries), tries));

                Assert.Equal(0, card.CreateKeyPair(agile, "c1", pin, "1024", "CN=Card Holder", "CRYPT_USER", ref req, ref reqSz));
                // 0x30 is the DER tag of an ASN.1 SEQUENCE, so the decoded request at least starts
                // like a DER structure.
                Assert.Equal(0x30, Convert.FromBase64String(Encoding.ASCII.GetString(req, 0, (int)reqSz))[0]);
                Assert.Equal(0, card.CreateKeyPair(agile, "c2", pin, "1024", "CN=Other", "CRYPT_USER", ref req, ref reqSz));
                // Made in the Agile applet's folder; the mode is switched back after each call.
                Assert.True(Directory.Exists(Path.Combine(StubDevice.Reader(reader), "containers.agile", "c1")));
                Assert.Equal("0:c1,c2", containers());

                byte[] der = TaltaRenTests.Cert;
                byte[] text = Encoding.ASCII.GetBytes(Convert.ToBase64String(der));
                Assert.Equal(0, card.ImportCertificate(agile, "c1", pin, "holder", text, (uint)text.Length, "CRYPT_USER"));
                Assert.Equal(0, card.GetCertificateByKeyContainer(agile, "c1", pin, ref raw, ref rawSz, ref subject));
                // Only the first rawSz bytes of the returned buffer are compared with the imported
                // DER.
                Assert.Equal(der, raw.Take((int)rawSz));
                Assert.Equal("CN=Test Leaf", subject);

                Assert.Equal(0, card.DeleteKeyContainer(agile, "c1", pin));
                Assert.Equal("0:c2", containers());
                Assert.Equal(0, card.DeleteAllContainersOnApplet(agile, pin));
                Assert.Equal("0:", containers());
                // This check also holds after the deletes, not only after the key creation.
                Assert.Equal("COMPATIBILITY", Setting("enrollment_mode"));

                // A failing applet's code stays when a later applet's delete succeeds.
                File.WriteAllText(Path.Combine(StubDevice.Reader(reader), "containers"), "");
                // An empty file named containers now sits in the reader folder beside
                // containers.agile, and the delete across ALL_FOR_CARDTYPE returns 1.
                Assert.Equal(1, card.DeleteAllContainersOnApplet(AppletType.ALL_FOR_CARDTYPE, pin));
            }, "enrollment_mode");
            StubDevice.RemoveReader(reader);
        }

        [Fact]
        public void OberthurModesMiddlewareOptionCardChecksAndAtr()
        {
            const string reader = "OT Settings";
            StubDevice.InsertCard(reader, Series8Atr, "OT-7", "4321");
            var atr = AtrMode.UNKNOWN;
            var mode = OTEnrollmentMode.UNKNOWN;
            string atrText = null;
            Restoring(() =>
            {
                Set("ot_version", "5.2.250");
                // Each setter's result is ANDed with its getter's, so one assert fails if either
                // returns false, and the getter must read back the value just set.
                Assert.True(OT.SetSeries8MiddlewareDetection(AtrMode.GEMALTO) && OT.GetSeries8ATRMiddlewareDetection(ref atr));
                Assert.Equal(AtrMode.GEMALTO, atr);
                Assert.True(OT.SetSeries8MiddlewareDetection(AtrMode.OBERTHUR) && OT.GetSeries8ATRMiddlewareDetection(ref atr));
                Assert.Equal(AtrMode.OBERTHUR, atr);
                Assert.True(OT.SwitchEnrollmentMode(OTEnrollmentMode.AGILE) && OT.GetEnrollmentMode(ref mode));
                Assert.Equal(OTEnrollmentMode.AGILE, mode);
                Assert.True(OT.SwitchEnrollmentMode(OTEnrollmentMode.COMPATIBILITY) && OT.GetEnrollmentMode(ref mode));
                Assert.Equal(OTEnrollmentMode.COMPATIBILITY, mode);

                // With ot_version at 5.2.250, OT64_520SR5 returns 0 and UNKNOWN returns a negative
                // code.
                Assert.Equal(0, OT.OTMiddlewareDetection(OTMiddlewareDetection.OT64_520SR5));
                Assert.Equal(-99, OT.OTMiddlewareDetection(OTMiddlewareDetection.UNKNOWN));
                Assert.Equal(0, OT.CheckCardContentValidity(reader));
                // The PIN given at insertion, 4321, passes, while 0000 returns 1.
                Assert.Equal(0, OT.CheckCardContentAndCacheClear(reader, "4321"));
                Assert.Equal(1, OT.CheckCardContentAndCacheClear(reader, "0000"));
                Assert.Equal((0, Series8Atr), (OT.GetSCardATR(reader, ref atrText), atrText));
            }, "ot_version", "atr_mode", "enrollment_mode");
            StubDevice.RemoveReader(reader);
        }

        [Fact]
        public void ThirtyTwoAndSixtyFourBitBindingsReachTheStandIn()
        {
            const string reader = "OT Bindings";
            StubDevice.InsertCard(reader, Series8Atr, "OT-3264", "1111");
            // Both bindings run against the same card and must agree.
            foreach (var dll in new OberthurSCardDll[] { new OberthurSCard64Dll(null), new OberthurSCard32Dll(null) })
            {
                string serial = null;
                int tries = 0;
                var mode = OTEnrollmentMode.UNKNOWN;
                Assert.Equal((0, "OT-3264"), (dll.GetSCardSerialNumber(reader, ref serial), serial));
                Assert.Equal((0, 3), (dll.ValidateSCardPIN(reader, "1111", ref tries), tries));
                Assert.True(dll.GetEnrollmentMode(ref mode));
                // Only the presence of a quoted Detected key in the JSON is checked, not its
                // value.
                Assert.Contains("\"Detected\"", dll.OTJSONMiddlewareDetection());
            }
            StubDevice.RemoveReader(reader);
        }
    }
}
