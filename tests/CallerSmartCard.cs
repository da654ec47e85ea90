using System;
using System.Collections.Generic;
using BravaRaAPI;
using SelleMex;

namespace Tests
{
    /// <summary>
    /// The small SmartCard subclass a caller's card factory (SmartCardReader.OnCreateDLLSmartCard)
    /// builds: SmartCard leaves only the worker thread's body to the caller.
    /// </summary>
    public class CallerSmartCard : SmartCard
    {
        public CallerSmartCard(IntPtr hCardContext, HSSCardReader cardRdr, SCardAttribs cardAttribs,
            List<AppletDetails> applets, SCardCppDll activeDLL)
            : base(hCardContext, cardRdr, cardAttribs, applets, activeDLL)
        {
        }

        protected override void OnStartWorkerThread()
        {
            while (WorkerRunning)
            {
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
