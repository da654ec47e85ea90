/*
 * Tests reader discovery and card detection through SCardReaderMonitor and SmartCardReaderMonitor,
 * and the WinSCard helpers that read reader attributes and ATRs, all against readers created and
 * removed in StubDevice. The monitor tests attach handlers, start the monitor, change the virtual
 * device, and poll with StubDevice.WaitFor until a handler has run, because events arrive on the
 * monitor's own thread. Each test uses its own reader name and filters events by it, since readers
 * from other tests in the Global collection may still exist. Stop requires both the stop and the
 * wait for it to return 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BravaRaAPI;
using SelleMex;
using Xunit;
using static BravaRaAPI.SCardFunctionReturnCodes;
using static BravaRaAPI.WinSCard;

namespace Tests
{
    // A caller's own reader and card types (HSSCardReader and SmartCard are abstract).
    class PlainReader : HSSCardReader
    {
        /// <summary>
        /// Adds nothing, so SCardReaderMonitor's factory has a concrete reader type to build.
        /// </summary>
        public PlainReader(SCardAttribs a) : base(a) { }
    }

    [Collection("Global")]
    public class ReaderTests
    {
        // T=1 only, unknown to the catalogue.
        const string Atr = "3B 80 01 81";

        static void Stop(SCardReaderMonitor mon)
        {
            Assert.Equal(0, mon.StopCardReaderMonitor());
            Assert.Equal(0, mon.WaitForStop());
        }

        [Fact]
        public void MonitorsReportReadersAddedAndRemoved()
        {
            // The plain monitor gets its reader type through OnCreateCardReader. The
            // SmartCardReaderMonitor is given a SupportedDlls built over an empty config.
            foreach (var mon in new[] { new SCardReaderMonitor { OnCreateCardReader = a => new PlainReader(a) },
                new SmartCardReaderMonitor(new SupportedDlls(new SmartCardConfigXml())) })
            {
                // The name includes the monitor's type, so the two loop passes use different
                // readers.
                string name = "Mon " + mon.GetType().Name, removed = null;
                HSSCardReader added = null;
                int adds = 0;
                // Events for other readers are ignored, so adds counts only this reader.
                mon.OnAddedCardReader = r => { if (r.CardReaderName == name) { added = r; adds++; } };
                mon.OnRemovedCardReader = n => { if (n == name) removed = n; };
                Assert.Equal(0, mon.StartCardReaderMonitor());
                // Started again at once after a stop, one monitor runs.
                Assert.Equal(0, mon.StopCardReaderMonitor());
                Assert.Equal(0, mon.StartCardReaderMonitor());
                StubDevice.AddReader(name);
                Assert.True(StubDevice.WaitFor(() => added != null));
                // The pause gives any duplicate add event time to arrive before the count is
                // checked.
                Thread.Sleep(300);
                Assert.Equal(1, adds);
                // The virtual reader reports its type as USB.
                Assert.Equal(SCardReaderType.SCARD_READER_TYPE_USB, added.CardReaderType);
                StubDevice.RemoveReader(name);
                Assert.True(StubDevice.WaitFor(() => removed != null));
                Stop(mon);
            }
        }

        [Fact]
        public void CardDetectedUpdatedAndRemovedThroughCreateSmartCard()
        {
            const string name = "Card Reader";
            // The catalogue is static and shared, so it is set before the monitor starts.
            ATREntries = SupportedCardInfo.cardInfos;
            var mon = new SmartCardReaderMonitor(new SupportedDlls(new SmartCardConfigXml()));
            var log = new List<string>();
            SCard detected = null;
            mon.OnAddedCardReader = r =>
            {
                if (r.CardReaderName != name) return;
                ((SmartCardReader)r).OnCreateDLLSmartCard = (h, rdr, a, applets, dll) =>
                {
                    // The ATR matches no catalogue card and the config is empty, so the factory
                    // receives null for both applets and dll, and the log shows "create True".
                    lock (log) log.Add("create " + (applets == null && dll == null));
                    var card = new CallerSmartCard(h, rdr, a, applets, dll);
                    // The handler is attached before the card is returned, so the attribute update
                    // after creation is logged as the second entry.
                    card.OnUpdatedAttributes += () => { lock (log) log.Add("attribs " + card.CardAttributes.VendorName); };
                    return card;
                };
                // The worker thread is started here, and CallerSmartCard's loop runs until
                // WorkerRunning turns false.
                r.OnCardDetected += c => { detected = c; c.StartWorkerThread(); };
                // s prints as REMOVED, and c must be the same card object that was detected.
                r.OnCardRemoved += (c, s) => { lock (log) log.Add("removed " + s + " " + (c == detected)); };
            };
            Assert.Equal(0, mon.StartCardReaderMonitor());
            StubDevice.AddReader(name);
            StubDevice.InsertCard(name, Atr);
            // Waits for both the create and attribs entries, not only for detection.
            Assert.True(StubDevice.WaitFor(() => detected != null && log.Count == 2));
            Assert.Equal(Atr, detected.CardAttributes.ATRString);
            StubDevice.RemoveCard(name);
            Assert.True(StubDevice.WaitFor(() => log.Count == 3));
            Stop(mon);
            StubDevice.RemoveReader(name);
            // The log order is creation, then the attribute update, then removal.
            Assert.Equal(new[] { "create True", "attribs Virtual Smart Card Devices", "removed REMOVED True" }, log);
        }

        [Fact]
        public void ReaderAttributesReadAndDumped()
        {
            const string name = "Attr Reader";
            StubDevice.InsertCard(name, Atr);
            IntPtr ctx, card, proto;
            var attribs = new SCardAttribs { CardReaderName = name };
            // A user-scope context, unlike the system scope used in the Gemalto tests.
            Assert.Equal(SCARD_S_SUCCESS, SCardEstablishContext(SCardScope.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx));
            Assert.Equal(SCARD_S_SUCCESS, SCardConnect(ctx, name, SCardShareMode.SCARD_SHARE_SHARED, 7, out card, out proto));
            // UpdateAtrInfo and UpdateAttribs take the card handle, while UpdateDeviceInfo takes
            // the context.
            Assert.Equal(SCARD_S_SUCCESS, attribs.UpdateAtrInfo(card));
            Assert.Equal(SCARD_S_SUCCESS, attribs.UpdateAttribs(card));
            Assert.Equal(SCARD_S_SUCCESS, attribs.UpdateDeviceInfo(ctx));
            // The handles are released and the reader removed before the checks, which only read
            // the filled-in attribs object.
            SCardDisconnect(card, SCardDisposition.SCARD_LEAVE_CARD);
            SCardReleaseContext(ctx);
            StubDevice.RemoveReader(name);

            Assert.Equal(Atr, attribs.ATRString);
            Assert.True(attribs.CurrentProtocolTypeT1 && !attribs.CurrentProtocolTypeT0);
            Assert.Equal("Virtual USB Smart Card Reader", attribs.VendorIFDType);
            Assert.Equal((uint)SCardReaderType.SCARD_READER_TYPE_USB, attribs.CrdRdrTypeID);
            Assert.StartsWith(@"USB\VID_1209&PID_5CA7\VSC", attribs.StrDevInstID);

            var cont = new DumpSCardInfoCont();
            Assert.Equal(0, DumpSCardInfo.DumpSCardAttribs(attribs, DumpSCardInfoOptions.STRING, ref cont));
            // The dump is split on newlines, and lines[0] and lines[3] fix the vendor name and
            // version to set positions.
            var lines = cont.dumpString.Split('\n');
            Assert.Equal("Vendor Name:          Virtual Smart Card Devices", lines[0]);
            Assert.Equal("Vendor Version:       1.0.1", lines[3]);
            Assert.Contains("Channel ID:           USB - Port No: 0", lines);
            // The protocol block spans several lines, so it is checked against the whole string.
            Assert.Contains("Current Protocol Type:\n                      RFU: 0\n                      T0 : False\n                      T1 : True", cont.dumpString);
            Assert.Contains("RAW ATR (Size 4): ", cont.dumpString);
        }

        [Fact]
        public void WinSCardHelpersListReadAtrAndWaitForInsertion()
        {
            const string name = "Helper Reader";
            StubDevice.AddReader(name);
            var names = new List<string>();
            Assert.Equal(SCARD_S_SUCCESS, getListOfSmartCardReaders(ref names));
            Assert.Contains(name, names);
            // The timer inserts the card 300 ms after it is created, so the wait below has to
            // block until then, and the using block disposes the timer after the wait.
            using (new Timer(_ => StubDevice.InsertCard(name, Atr), null, 300, Timeout.Infinite))
            {
                Assert.Equal(SCARD_S_SUCCESS, WaitForCardReaderStateChange(name, SCardState.PRESENT, 10000));
            }
            byte[] atr;
            uint size;
            string text;
            Assert.Equal(SCARD_S_SUCCESS, GetSmartCardATR(name, out atr, out size));
            // GetSmartCardATR returns the raw bytes, and GetSmartCardATRString returns text equal
            // to the Atr constant for the same card.
            Assert.Equal(new byte[] { 0x3B, 0x80, 0x01, 0x81 }, atr);
            Assert.Equal(SCARD_S_SUCCESS, GetSmartCardATRString(name, out text));
            Assert.Equal(Atr, text);
            StubDevice.RemoveReader(name);
        }

        [Fact]
        public void NoAtrFromAnEmptyReaderOrWithoutAName()
        {
            const string name = "Empty Reader";
            StubDevice.AddReader(name);
            byte[] atr;
            uint size;
            string text;
            // On an empty reader the call returns SCARD_W_REMOVED_CARD and leaves atr null and
            // size 0.
            Assert.Equal(SCARD_W_REMOVED_CARD, GetSmartCardATR(name, out atr, out size));
            Assert.True(atr == null && size == 0);
            // An empty reader name is refused with SCARD_E_INVALID_PARAMETER.
            Assert.Equal(SCARD_E_INVALID_PARAMETER, GetSmartCardATRString("", out text));
            StubDevice.RemoveReader(name);
        }
    }
}
