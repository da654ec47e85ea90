namespace BravaRaAPI {
    // pg 34 ISO/IEC 7816-12 First edition 2005-07-15

    public class DumpSCardInfoCont {
        /// <summary>
        /// Null until something assigns it.
        /// </summary>
        public string dumpString;
    }
}
