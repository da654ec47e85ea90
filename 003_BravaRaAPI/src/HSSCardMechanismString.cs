/*
 * Maps each of the four card-handling mechanism values to a display name. A combined or unlisted
 * value has no entry, so a plain indexer lookup throws.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSSCardMechanismString {
        public static Dictionary<HSSCardMechanism, string> table = new Dictionary<HSSCardMechanism, string>() {
            { HSSCardMechanism.SCARD_M_NOSPECCHAR, "No Special Characteristics" },
            { HSSCardMechanism.SCARD_M_CARDSWALLOW, "Card Swallowing Mechanism" },
            { HSSCardMechanism.SCARD_M_CARDEJECT, "Card Ejection Mechanism" },
            { HSSCardMechanism.SCARD_M_CARDCAPTURE, "Card Capture Mechanism" }
        };
    }
}
