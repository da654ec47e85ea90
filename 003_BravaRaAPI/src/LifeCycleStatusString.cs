/*
 * Maps each of seven LifeCycleStatus values to a readable state name. HSDECHISTBYTES.LCSStatus has
 * this type and can be looked up here, and the two operational values are told apart as
 * deactivated and activated.
 */
using System.Collections.Generic;

namespace BravaRaAPI {
    public static class LifeCycleStatusString {
        // pg 31 TS 102 221 Version Release 10.1.0 Jun 2011

        public static Dictionary<LifeCycleStatus, string> table = new Dictionary<LifeCycleStatus, string>() {
            { LifeCycleStatus.NOINFO, "No information given" },
            { LifeCycleStatus.CSTATE, "Creation state" },
            { LifeCycleStatus.ISTATE, "Initialisation state" },
            { LifeCycleStatus.OSTATE_D, "Operational state (deactivated)" },
            { LifeCycleStatus.OSTATE_A, "Operational state (activated)" },
            { LifeCycleStatus.TERM, "Termination state" },
            { LifeCycleStatus.PROPRY, "Proprietary" }
        };
    }
}
