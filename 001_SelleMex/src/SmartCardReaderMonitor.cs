using SelleMex;
using BravaRaAPI;
using System;

namespace SelleMex
{
    public class SmartCardReaderMonitor : SCardReaderMonitor
    {
        protected SCardDllContainer DllContainer;

        /// <summary>
        /// The monitor needs a container for its whole lifetime, so a null one is rejected at
        /// construction.
        /// </summary>
        public SmartCardReaderMonitor(SCardDllContainer dllContainer)
        {
            if (dllContainer == null)
            {
                throw new Exception("Supplied Dll Container object is null.");
            }

            DllContainer = dllContainer;

            // Each accepted reader gets a SmartCardReader over this container; the caller hooks
            // its card factory (SmartCardReader.OnCreateDLLSmartCard) when the reader is added.
            OnCreateCardReader = (attribs) => new SmartCardReader(DllContainer, attribs);
        }
    }
}
