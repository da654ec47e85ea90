/*
 * Maps the two error-check codes, LRC and CRC, to their spelled-out names for display.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSSCardEBCString {
        public static Dictionary<HSSCardEBC, string> table = new Dictionary<HSSCardEBC, string>() {
            { HSSCardEBC.SCARD_EBC_LRC, "Longitudinal Redundancy Check" },
            { HSSCardEBC.SCARD_EBC_CRC, "Cyclical Redundancy Check" }
        };
    }
}
