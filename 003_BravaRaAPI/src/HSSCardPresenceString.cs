/*
 * Maps each of the four card presence values to a display name. The names tell apart not present,
 * present but not swallowed, present and swallowed, and confiscated.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSSCardPresenceString {
        public static Dictionary<HSSCardPresence, string> table = new Dictionary<HSSCardPresence, string>() {
            { HSSCardPresence.SCARD_P_NOTPRESENT, "Not Present" },
            { HSSCardPresence.SCARD_P_NOTSWALLOWED, "Card Present Not Swallowed" },
            { HSSCardPresence.SCARD_P_PRESENT, "Card Present And Swallowed" },
            { HSSCardPresence.SCARD_P_CONFISCATED, "Card Confiscated" }
        };
    }
}
