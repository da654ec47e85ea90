/*
 * Loads the XML configuration, publishes its card catalogue to WinSCard and initializes the vendor
 * DLLs. It then reports middleware status through events and monitors readers until the user stops
 * it. Each added reader gets a factory that builds ExampleCard objects and a handler that prints
 * the card's ATR dump, serial number, PIN retries and key containers. The monitor runs on its own
 * after StartCardReaderMonitor, while Main only blocks on the console before stopping it.
 */
using System;
using System.Collections.Generic;
using BravaRaAPI;
using SelleMex;

namespace Example
{
    /// <summary>
    /// The caller's card: SmartCard leaves only the worker thread's body to it.
    /// </summary>
    class ExampleCard : SmartCard
    {
        public ExampleCard(IntPtr hCardContext, HSSCardReader cardRdr, SCardAttribs cardAttribs,
            List<AppletDetails> applets, SCardCppDll activeDLL)
            : base(hCardContext, cardRdr, cardAttribs, applets, activeDLL)
        {
        }

        /// <summary>
        /// Left empty: this card has no work of its own for the worker thread.
        /// </summary>
        protected override void OnStartWorkerThread()
        {
        }
    }

    /// <summary>
    /// Wires the library as a caller does: configuration, card catalogue, vendor DLLs, middleware
    /// detection and the reader monitor. Usage: Example.exe CONFIG.XML; Enter or end of input stops.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            SmartCardConfigXml config = new SmartCardConfigXml();
            // The length test comes first, so args[0] is never read when no argument is given; a
            // nonzero load result also ends with exit code 1.
            if ((args.Length < 1) || (config.LoadConfigFile(args[0], "/SmartCardUtility") != 0))
            {
                Console.WriteLine("Usage: Example.exe CONFIG.XML (a readable configuration file)");
                return 1;
            }
            // Set before any reader starts, so ATRs read from cards can be matched against the
            // configured entries.
            WinSCard.ATREntries = config.SmartCardInfoList;

            SupportedDlls dlls = new SupportedDlls(config);
            Console.WriteLine("Vendor DLLs: {0}", dlls.Initialize());

            MiddlewareMngr middleware = new MiddlewareMngr(dlls);
            // Handlers are attached before DetectMiddleware so the statuses it reports reach the
            // console.
            middleware.OnGemaltoMiddlewareStatus += (status) => Console.WriteLine("Gemalto middleware: {0}", status);
            middleware.OnOberthurMiddlewareStatus += (status) => Console.WriteLine("Oberthur middleware: {0}", status);
            middleware.OnATRStatus += (mode) => Console.WriteLine("Series 8 ATR mode: {0}", mode);
            middleware.OnEnrollmentModeStatus += (mode) => Console.WriteLine("Enrollment mode: {0}", mode);
            middleware.DetectMiddleware();

            SmartCardReaderMonitor monitor = new SmartCardReaderMonitor(dlls);
            // The cast assumes the monitor hands out SmartCardReader objects; the factory makes
            // every card on this reader an ExampleCard.
            monitor.OnAddedCardReader = (reader) =>
            {
                Console.WriteLine("Reader added: {0}", reader.CardReaderName);
                ((SmartCardReader)reader).OnCreateDLLSmartCard = (hCard, cardRdr, attribs, applets, dll) =>
                    new ExampleCard(hCard, cardRdr, attribs, applets, dll);
                reader.OnCardDetected += ShowCard;
                reader.OnCardRemoved += (card, status) => Console.WriteLine("Card removed from {0}: {1}", reader.CardReaderName, status);
            };
            monitor.OnRemovedCardReader = (name) => Console.WriteLine("Reader removed: {0}", name);
            monitor.StartCardReaderMonitor();

            Console.WriteLine("Monitoring readers; press Enter to stop.");
            // ReadLine also returns when input ends, so piped input stops the monitor too.
            Console.ReadLine();

            monitor.StopCardReaderMonitor();
            monitor.WaitForStop();
            return 0;
        }

        static void ShowCard(SCard card)
        {
            DumpSCardInfoCont dump = new DumpSCardInfoCont();
            string serial = null;
            int retries = 0;

            Console.WriteLine("Card detected: {0}", card.ATRString);
            DumpSCardInfo.DumpSCardAtr(card.DecodedATR, DumpSCardInfoOptions.CONSOLE, ref dump);
            int result = card.GetSerialNumber(ref serial);
            Console.WriteLine("Serial number: {0} (result {1})", serial, result);
            result = card.GetPINRetryCount(ref retries);
            Console.WriteLine("PIN retry count: {0} (result {1})", retries, result);
            // Walks a copy of the applet keys rather than the live dictionary that the card's
            // calls work on.
            foreach (AppletDetails applet in new List<AppletDetails>(card.AllkeyContainers.Keys))
            {
                result = card.EnumerateKeyContainers(applet.AppletID);
                // A null result prints as an empty list.
                List<KeyContainer> containers = card.GetAppletKeyContainers(applet.AppletID) ?? new List<KeyContainer>();
                Console.WriteLine("Key containers of {0}: {1} (result {2})", applet.AppletName,
                    string.Join(", ", containers.ConvertAll((c) => c.ContainerName)), result);
            }
        }
    }
}
