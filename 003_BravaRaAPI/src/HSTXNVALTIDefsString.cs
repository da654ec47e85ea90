/*
 * Maps each of six global interface parameter values to a description of the capability it
 * signals, such as secure channel or low impedance drivers. A value that is not among the six keys
 * has no entry, so an indexer lookup on it throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSTXNVALTIDefsString {
        // pg 48 TS 102 221 Version Release 10.1.0 Jun 2011

        public static Dictionary<HSTXNVALTIDefs, string> table = new Dictionary<HSTXNVALTIDefs, string>() {
            { HSTXNVALTIDefs.NOADDGBL, "No additional global interface parameters supported" },
            { HSTXNVALTIDefs.SECCHAN, "Secure Channel supported as defined in TS 102 484" },
            { HSTXNVALTIDefs.SECAPDU, "Secured APDU - Platform to Platform required as defined in TS 102 484" },
            { HSTXNVALTIDefs.LOWIMP, "Low Impedance drivers and protocol available on the I/O line available (see clause 7.2.1)" },
            { HSTXNVALTIDefs.UICCCLF, "UICC-CLF interface supported as defined in TS 102 613" },
            { HSTXNVALTIDefs.INTCHIP, "Inter-Chip USB UICC-Terminal interface supported as defined in TS 102 600" }
        };
    }
}
