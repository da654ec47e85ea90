/*
 * Maps each card service value to a description of that service, such as the READ BINARY or GET
 * DATA command. Looking up a value with no entry through the indexer throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSCardServiceValueString {
        // pg 58 TS 102 221 Version Release 10.1.0 Jun 2011
        public static Dictionary<HSCardServiceValue, string> table = new Dictionary<HSCardServiceValue, string>() {
            { HSCardServiceValue.GETRECORD, "GET RECORD(s) command" },
            { HSCardServiceValue.CARDNOMF, "Card without MF" },
            { HSCardServiceValue.GETDATA, "GET DATA command" },
            { HSCardServiceValue.READBINARY, "READ BINARY command" },
            { HSCardServiceValue.BERTLVEFATR, "BER-TLV data objects available in EF.ATR" },
            { HSCardServiceValue.BERTLVEFDIR, "BER-TLV data objects available in EF.DIR" },
            { HSCardServiceValue.PARTDFNAME, "partial DF name" },
            { HSCardServiceValue.FULLDFNAME, "full DF name" }
        };
    }
}
