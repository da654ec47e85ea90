/*
 * Maps each of nine TLV tag values to a description of the data object it marks, such as country
 * code or application identifier. Values not in the table, HSTLVTAG.UNKNOWN among them, have no
 * entry.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSTLVTAGString {
        // pg 42 TS 102 221 Version Release 10.1.0 Jun 2011

        public static Dictionary<HSTLVTAG, string> Table = new Dictionary<HSTLVTAG, string>() {
            { HSTLVTAG.CCODE, "country code, ISO 3166-1" },
            { HSTLVTAG.IINO, "issuer identification number, ISO 7812 - 1" },
            { HSTLVTAG.CSDBYTE, "card service data byte" },
            { HSTLVTAG.IADATA, "initial access data" },
            { HSTLVTAG.CRDISR, "card issuer's data" },
            { HSTLVTAG.PREISS, "pre-issuing data" },
            { HSTLVTAG.CRDCAP, "card capabilities" },
            { HSTLVTAG.STAIND, "status indicator" },
            { HSTLVTAG.APPID, "application identfier" }
        };
    }
}
