/*
 * Maps the three card type values, unknown and ISO 7816 asynchronous or synchronous, to display
 * names.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSSCardTypeString {
        public static Dictionary<HSSCardType, string> table = new Dictionary<HSSCardType, string>() {
            { HSSCardType.SCARD_TYPE_UNKNOWN, "Unknown" },            
            { HSSCardType.SCARD_TYPE_7816ASYNC, "ISO 7816 Async" },
            { HSSCardType.SCARD_TYPE_7816SYNC, "ISO 7816 Sync" }
        };
    }
}
