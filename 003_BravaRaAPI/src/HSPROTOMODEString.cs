/*
 * Gives a description for each HSPROTOMODE value in two tables, TableSet and TableNotSet. The
 * caller picks the table by the state of the mode's bit and then looks the mode up in it.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class HSPROTOMODEString {
        // pg 46 TS 102 221 Version Release 10.1.0 Jun 2011 - two states for PROTOMODE - bit 5 = 1 or 0

        public static Dictionary<HSPROTOMODE, string> TableSet = new Dictionary<HSPROTOMODE, string>() {
            { HSPROTOMODE.ProtocolChange, "Unable to change" }, { HSPROTOMODE.ImplicitlyDefine, "Implicitly defined" }
        };

        public static Dictionary<HSPROTOMODE, string> TableNotSet = new Dictionary<HSPROTOMODE, string>() {
            { HSPROTOMODE.ProtocolChange, "Capable of change" }, {
                HSPROTOMODE.ImplicitlyDefine, "defined by interface bytes"
            }
        };
    }
}
