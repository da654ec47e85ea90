using TaltaRen;

namespace BravaRaAPI {
    /// <summary>
    /// Decoded value of one interface byte. The mask records which fields hold real data.
    /// </summary>
    public class HSINTFVAL {
        public byte BWI;
        public byte clockStop;
        public byte CWI;
        public uint cyclesETU;
        public string detailStr;
        public byte Di;
        public uint Fi;
        public double FMax;
        public double FMaxMHzBits;
        public double FourMHzBits;
        public TxnValDefs mask;
        public byte protoChange;
        public byte protocolNo;
        public byte protoDef;
        public byte specProto;
        public byte T;
        public string TAi;
        public byte TAiClockStop;
        public byte TAiVolts;
        public byte value;
        public byte voltage;
        public byte VPPMilamps;
        public byte VPPVolts;
        public byte Y;

        public HSINTFVAL(byte t, byte p, byte v, string s) {
            T = t;
            protocolNo = p;
            value = v;
            detailStr = s;
            // following are for TA2 and may or may not have been set
            Fi = 0;
            Di = 0;
            FMax = 0;
            cyclesETU = 0;
            FourMHzBits = 0;
            FMaxMHzBits = 0;
            specProto = 0;
            protoDef = 0;
            protoChange = 0;

            // following are for TA3 and may or may not have been set
            VPPVolts = 0;
            VPPMilamps = 0;

            // following are for TA4 and may or may not have been set
            voltage = 0;
            clockStop = 0;

            // following are for TB3
            BWI = 0;
            CWI = 0;

            // following are for TC4
            TAiVolts = 0;
            TAiClockStop = 0;
            TAi = null;

            // Only T, the protocol number, the value and the detail string are flagged as valid at
            // first. Any TA/TB/TC field that gets filled in later needs its mask bit set too.
            mask = TxnValDefs.T | TxnValDefs.PROTONO | TxnValDefs.VALUE | TxnValDefs.DETAILSTR;
        }
        /// <summary>
        /// Lets subclasses skip initialization. Fields left like this keep their default values and
        /// the mask is zero.
        /// </summary>
        protected HSINTFVAL() {            
        }
    }
}
