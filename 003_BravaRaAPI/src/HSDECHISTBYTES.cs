/*
 * Holds fields decoded from historical bytes: category, data reference, life cycle status, status
 * words SW1 and SW2, and TLV entries.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public class HSDECHISTBYTES {
        public byte category;
        public byte dataRef;
        public byte LCS;
        public LifeCycleStatus LCSStatus;
        public HistroicBytesMask mask; // what we RECEIVED
        public string proprietaryFormat;
        public byte SW1;
        public byte SW2;
        public List<HSTLVENTRY> TLVEntries;

        public HSDECHISTBYTES() {
        }
    }
}
