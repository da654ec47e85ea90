/*
 * Holds smart card DLL wrappers keyed by a string ID, for a derived class to fill in Initialize.
 * All reads and writes of the initialized flag and lookups share one lock. A lookup returns null
 * instead of throwing whenever the container is not ready or the ID is absent.
 */
using System;
using System.Collections.Generic;
using BravaRaAPI;
using TaltaRen;
using NLog;

namespace SelleMex
{
    public abstract class SCardDllContainer
    {
        protected bool _is64Bit;
        protected bool _isInitialized;
        protected Dictionary<string, SCardCppDll> _smartCardDLLs;
        protected object _guard = new object();

        public SCardDllContainer()
        {
            _smartCardDLLs = new Dictionary<string, SCardCppDll>();
            _is64Bit = Environment.Is64BitProcess;
            _isInitialized = false;
        }

        public bool isInitialized
        {
            get
            {
                lock (_guard)
                {
                    return _isInitialized;
                }
            }
            set
            {
                lock (_guard)
                {
                    _isInitialized = value;
                }
            }
        }

        /// <summary>
        /// Returns null in three cases: isInitialized is false, the map is empty, or the key is
        /// missing. The first and last cases are only logged, because the indexer's
        /// KeyNotFoundException and the explicit throw are both caught below.
        /// </summary>
        public SCardCppDll GetSmartCardDll(string uniqueID)
        {
            SCardCppDll dll = null;
            lock (_guard)
            {
                try
                {
                    if (!_isInitialized)
                    {
                        throw new Exception("DLL container is not initialized");
                    }

                    // An empty map returns null without logging anything.
                    if (_smartCardDLLs != null && _smartCardDLLs.Count > 0)
                    {
                        dll = _smartCardDLLs[uniqueID];
                    }
                }
                catch (Exception ex)
                {
                    dll = null;
                    LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception Occurred - {0}.", ex.Message));
                }

                return dll;
            }
        }

        public abstract CommonReturnCode Initialize();
    }
}
