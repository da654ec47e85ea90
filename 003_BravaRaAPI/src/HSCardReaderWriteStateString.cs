/*
 * Turns a CardReadWriteState flag value into a readable, comma-separated list of the names of the
 * flags set in it. A zero value returns "Unknown" alone. Otherwise each flag is tested in a fixed
 * order (NoCard, ActiveRead, ActiveWrite, Inactive, Invalid, Error) and its name is added. If none
 * of them matches, null is returned.
 */
using TaltaRen;

namespace BravaRaAPI {
    public static class HSCardReaderWriteStateString {
        private static readonly string _unknown = "Unknown";
        private static readonly string _noCard = "No Card";
        private static readonly string _activeRead = "Active Read";
        private static readonly string _activeWrite = "Active Write";
        private static readonly string _inactive = "Inactive";
        private static readonly string _invalid = "Invalid";
        private static readonly string _error = "Error";

        public static string GetStateString(CardReadWriteState state) {
            string strRet = null;

            // Zero is handled on its own and returns at once; strRet is still null here, so only
            // the first branch can run.
            if ((int)state == 0) {
                if (strRet == null) {
                    strRet = _unknown;
                }
                else if (strRet.Length > 0) {
                    strRet += ", " + _unknown;
                }

                return strRet;
            }
            // Each test needs every bit of the flag to be set. For example, with NoCard and Error
            // both set the result is "No Card, Error". A later name is appended after ", " only
            // once strRet is non-null and non-empty.
            if ((state & CardReadWriteState.NoCard) == CardReadWriteState.NoCard) {
                if (strRet == null) {
                    strRet = _noCard;
                }
                else if (strRet.Length > 0) {
                    strRet += ", " + _noCard;
                }
            }

            if ((state & CardReadWriteState.ActiveRead) == CardReadWriteState.ActiveRead) {
                if (strRet == null) {
                    strRet = _activeRead;
                }
                else if (strRet.Length > 0) {
                    strRet += ", " + _activeRead;
                }
            }

            if ((state & CardReadWriteState.ActiveWrite) == CardReadWriteState.ActiveWrite) {
                if (strRet == null) {
                    strRet = _activeWrite;
                }
                else if (strRet.Length > 0) {
                    strRet += ", " + _activeWrite;
                }
            }

            if ((state & CardReadWriteState.Inactive) == CardReadWriteState.Inactive) {
                if (strRet == null) {
                    strRet = _inactive;
                }
                else if (strRet.Length > 0) {
                    strRet += ", " + _inactive;
                }
            }

            if ((state & CardReadWriteState.Invalid) == CardReadWriteState.Invalid) {
                if (strRet == null) {
                    strRet = _invalid;
                }
                else if (strRet.Length > 0) {
                    strRet += ", " + _invalid;
                }
            }

            if ((state & CardReadWriteState.Error) == CardReadWriteState.Error) {
                if (strRet == null) {
                    strRet = _error;
                }
                else if (strRet.Length > 0) {
                    strRet += ", " + _error;
                }
            }

            // Null when a nonzero state holds none of the six tested flags.
            return strRet;
        }
    }
}
