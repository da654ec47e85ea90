/*
 * Holds a raw byte buffer of WinSCardConstants.ADPUBUFF_MAX_SZ bytes, its size as a byte, parsed
 * TLV entries and a type byte.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public class HSDECFCITYPE {
        public byte[] rawBuf = new byte[(int) WinSCardConstants.ADPUBUFF_MAX_SZ];
        public byte rawBufSz = (byte) WinSCardConstants.ADPUBUFF_MAX_SZ;
        public List<HSTLVENTRY> TLVEntries;
        public byte type;
    }
}
