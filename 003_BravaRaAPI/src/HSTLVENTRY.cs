using TaltaRen;

namespace BravaRaAPI {
    /// <summary>
    /// One TLV item. value holds len bytes when it is present.
    /// </summary>
    public class HSTLVENTRY {
        public byte extra1;
        public byte extra2;
        public byte extra3;
        public byte extra4;
        public int len;
        public TlvEntryDefs mask; // not all masks used, but as entry present at least T is defined
        public HSTLVTAG tag;
        public byte[] value;

        public HSTLVENTRY() {
            // The mask starts out UNKNOWN. Code that fills an entry sets the bits for each field
            // it sets.
            mask = TlvEntryDefs.UNKNOWN;
            tag = HSTLVTAG.UNKNOWN;
            len = 0;
            value = null;
            extra1 = 0;
            extra2 = 0;
            extra3 = 0;
            extra4 = 0;
        }
    }
}
