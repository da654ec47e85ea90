/*
 * Turns a parsed smart card answer-to-reset (ATR) and a set of reader attributes into readable
 * text reports. Each report goes to the console, to the NLog logger, or is appended to a caller's
 * DumpSCardInfoCont, as the DumpSCardInfoOptions flags choose. DumpSCardAtr is the main path. It
 * formats TS, T0 and the level-1 and level-2 interface bytes itself, then calls TAnDump, TBnDump,
 * TCnDump, TDnDump and DumpTlvObject with only the STRING flag and a scratch container, copying
 * each helper's text into its own builder. The dump methods return 0 on success, 1 for a null
 * input where they check for one, and 2 after logging a caught exception. SCardAtr is the plain
 * field holder these methods read, and KeyContainer carries only a name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Text;

using TaltaRen;

namespace BravaRaAPI
{
    /// <summary>
    /// Holds only static routines and keeps nothing between calls, so the only state shared across
    /// calls is the DumpSCardInfoCont a caller passes by reference.
    /// </summary>
    public static class DumpSCardInfo
    {
        /// <summary>
        /// Builds the whole report in a fixed order: TS, T0, level-1 and level-2 interface bytes,
        /// levels 3 to 5 through the helpers, the raw historical bytes and their decoded category,
        /// then TCK and any extra bytes. Output happens only after the text is complete, so an
        /// exception while formatting emits no partial report.
        /// </summary>
        public static int DumpSCardAtr(SCardAtr ATR, DumpSCardInfoOptions opts, ref DumpSCardInfoCont infoCont)
        {
            // ret stays 0 unless the catch below sets it to 2.
            int ret = 0;
            // A null ATR returns 1 before anything is written or logged.
            if (ATR == null)
            {
                return 1;
            }

            try
            {                          
                //***
                StringBuilder sbuild = new StringBuilder();
                List<HSINTFVAL> intfList = null;
                // Scratch container for the helpers. Each helper appends to its dumpString, that
                // text is copied into sbuild, and the field is reset to null. This keeps the
                // helpers' text in call order and means the caller's infoCont only ever receives
                // the finished report.
                DumpSCardInfoCont infoCont2 = new DumpSCardInfoCont();
                sbuild.AppendFormat("TS    = 0x{0:X02}", ATR.TS);
                // Only 0x3B and 0x3F get a convention label and a line break. Any other TS value
                // leaves the line open, so the T0 text follows on the same line.
                if (ATR.TS == 0x3B) { sbuild.AppendFormat(" - (Direct Convention)\n"); }
                else if (ATR.TS == 0x3F) { sbuild.AppendFormat(" - (Inverse Convention)\n"); }

                // Y1 is printed as four binary digits, and historicalByteSz is printed as K, the
                // count of historical bytes.
                sbuild.AppendFormat("T0    = 0x{0:X02} - Y(1): b{1} K: {2} (historical bytes)\n", ATR.T0, TaltaRen.ConversionUtilities.IntegerToBinaryString(ATR.Y1, 4), ATR.historicalByteSz);
                //***
                intfList = null;
                if (ATR.TAiVec != null)
                {
                    // Level-1 bytes are picked by their detailStr label, not by protocolNo as the
                    // helpers do. Every matching entry is printed, so two entries labelled TA1
                    // would give two lines.
                    intfList = ATR.TAiVec.FindAll(val => { if (val.detailStr == "TA1") { return true; }  return false; });
                    if (intfList != null)
                    {
                        foreach(HSINTFVAL val in intfList)
                        { 
                            // Fi, Di, cycles per ETU and both bit rates come precomputed on the
                            // entry. Math.Round by default rounds a .5 to the nearest even whole
                            // number, so a rate of 9600.5 prints as 9600.
                            sbuild.AppendFormat("TA(1) = 0x{0:X02} - Fi = {1}, Di = {2}\n             - {3} cycles/ETU\n             - {4} bits/s at 4.00 MHz\n             - {5} bits/s for fMax = {6} MHz\n", val.value, val.Fi, val.Di, val.cyclesETU, Math.Round(val.FourMHzBits), Math.Round(val.FMaxMHzBits), val.FMax);
                        }                        
                    }
                }
                //***
                intfList = null;
                if (ATR.TBiVec != null)
                {
                    intfList = ATR.TBiVec.FindAll(val => { if (val.detailStr == "TB1") { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TB(1) = 0x{0:X02}", val.value);
                            // A VPPVolts of exactly 0 is read as no VPP connection. Any other
                            // value prints both the voltage and the current.
                            if (val.VPPVolts == 0) { sbuild.Append(" - VPP is not electrically connected\n"); }
                            else { sbuild.AppendFormat(" - Programming Param P: {0} Volts, I: {1} milliamperes\n", val.VPPVolts, val.VPPMilamps); }
                        }
                    }
                }
                //***
                intfList = null;
                if (ATR.TCiVec != null)
                {
                    intfList = ATR.TCiVec.FindAll(val => { if (val.detailStr == "TC1") { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TC(1) = 0x{0:X02}", val.value);
                            // The guard time is shown as the raw byte value. 0xFF adds a marker
                            // but still prints the number 255.
                            sbuild.AppendFormat(" - Extra guard time: {0}", val.value);
                            if (val.value == 0xFF) { sbuild.AppendFormat(" (special values)"); }
                            sbuild.Append("\n");
                        }
                    }
                }
                //***
                DumpSCardInfo.TDnDump(ATR, 1, DumpSCardInfoOptions.STRING, ref infoCont2);
                // TD1 comes from TDnDump with index 1, which selects TD entries whose protocolNo
                // is 1.
                sbuild.Append(infoCont2.dumpString);
                // Reset so the next helper's += starts from nothing. In C#, null plus a string is
                // just that string. Without this reset, each later Append of dumpString would
                // repeat the TD1 lines.
                infoCont2.dumpString = null;

                //***
                intfList = null;
                if (ATR.TAiVec != null)
                {                 
                    // Level 2 again selects by the detailStr label, here TA2.
                    intfList = ATR.TAiVec.FindAll(val => { if (val.detailStr == "TA2") { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TA(2) = 0x{0:X02}", val.value);
                            // specProto is the protocol number printed for the specific mode. The
                            // two flag tests that follow each add one more phrase to the same
                            // line.
                            sbuild.AppendFormat(" - Protocol to be used in spec mode: T= {0}", val.specProto);
                            // The set or not-set table is chosen by the protoChange bit for the
                            // change capability, and by the protoDef bit for the parameters.
                            if ((val.protoChange & 0x08) == 0x08) { sbuild.AppendFormat(" - {0}", HSPROTOMODEString.TableSet[HSPROTOMODE.ProtocolChange]); }
                            else{ sbuild.AppendFormat(" - {0}", HSPROTOMODEString.TableNotSet[HSPROTOMODE.ProtocolChange]); }
                            //***
                            if ((val.protoDef & 0x01) == 0x01) { sbuild.AppendFormat(" - {0}", HSPROTOMODEString.TableSet[HSPROTOMODE.ImplicitlyDefine]); }
                            else { sbuild.AppendFormat(" - {0}", HSPROTOMODEString.TableNotSet[HSPROTOMODE.ImplicitlyDefine]); }

                            sbuild.Append("\n");
                        }
                    }
                }
                if (ATR.TBiVec != null)
                {
                    intfList = null;                    
                    // Same label-based selection as the other level-2 groups, here for TB2.
                    intfList = ATR.TBiVec.FindAll(val => { if (val.detailStr == "TB2") { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TB(2) = 0x{0:X02}", val.value);

                            // PI2 is printed in decimal, after the hex form above.
                            sbuild.Append(" - Programming param PI2 (PI1 should be ignored): ");                        
                            sbuild.AppendFormat("{0}", val.value);
                            // Only values 0x32 through 0xFA get the dV unit. For example, 0x31 and
                            // 0xFB both print as RFU.
                            if (val.value > 0x31 && val.value < 0xFB)
                            {
                                sbuild.Append(" (dV)");
                            }
                            else { sbuild.Append(" is RFU"); }
                            sbuild.Append("\n");
                        }
                    }
                }
                //***
                intfList = null;
                if (ATR.TCiVec != null)
                {               
                    // TC2 entries are likewise selected by label.
                    intfList = ATR.TCiVec.FindAll(val => { if (val.detailStr == "TC2") { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TC(2) = 0x{0:X02}", val.value);
                            // The waiting time is printed as a formula with the TC2 value filled
                            // in. Nothing is computed here.
                            sbuild.AppendFormat(" - Work waiting time: 960 x {0} x (Fi/F)\n", val.value);
                        }
                    }
                }
                //***
                DumpSCardInfo.TDnDump(ATR, 2, DumpSCardInfoOptions.STRING, ref infoCont2);
                // TD2 output is pulled in after the TA2, TB2 and TC2 lines, so level 2 ends with
                // its TD line just as level 1 does.
                sbuild.Append(infoCont2.dumpString);
                infoCont2.dumpString = null;

                //***
                for (int idx = 3; idx <= 5; idx++)
                {
                    // For each level from 3 to 5, the helpers run in TA, TB, TC, TD order, so the
                    // report groups the bytes by level. Entries whose protocolNo is above 5 do not
                    // appear in this report.
                    DumpSCardInfo.TAnDump(ATR, idx, DumpSCardInfoOptions.STRING, ref infoCont2);
                    sbuild.Append(infoCont2.dumpString);
                    infoCont2.dumpString = null;
                    
                    // Each helper's dumpString is cleared right after it is copied, so the next
                    // helper's += does not carry the previous text along.
                    DumpSCardInfo.TBnDump(ATR, idx, DumpSCardInfoOptions.STRING, ref infoCont2);
                    sbuild.Append(infoCont2.dumpString);
                    infoCont2.dumpString = null;

                    DumpSCardInfo.TCnDump(ATR, idx, DumpSCardInfoOptions.STRING, ref infoCont2);
                    sbuild.Append(infoCont2.dumpString);
                    infoCont2.dumpString = null;

                    DumpSCardInfo.TDnDump(ATR, idx, DumpSCardInfoOptions.STRING, ref infoCont2);
                    sbuild.Append(infoCont2.dumpString);
                    infoCont2.dumpString = null;
                }       
                // Prints the raw historical bytes, eight per indented line. With 10 bytes, index 0
                // writes the header and the first line break, index 8 starts the second line, and
                // index 9, the last, ends with a newline. With a size of 0, nothing is printed,
                // not even the header.
                for (int idx = 0; idx < ATR.historicalByteSz; idx++)
                {
                    if (idx == 0) { sbuild.AppendFormat("Historical Bytes({0}):", ATR.historicalByteSz); }
                    if ((idx % 8) == 0) { sbuild.Append("\n       "); }

                    // historicalBytes is indexed up to historicalByteSz - 1, so the size field
                    // must not exceed the array length.
                    sbuild.AppendFormat(" 0x{0:X02}", ATR.historicalBytes[idx]);
                    if ((idx + 1) >= ATR.historicalByteSz) { sbuild.Append("\n"); }
                }
                // The decoded category is shown only when historicalBytesContent is set. Otherwise
                // only the raw bytes above appear.
                if (ATR.historicalBytesContent != null)
                {
                    sbuild.AppendFormat("Category indicator byte:\n        0x{0:X02} - ", ATR.historicalBytesContent.category);
                    // 0x80 is tested before the 0x81 to 0x8F RFU range, so 0x80 itself is never
                    // reported as RFU. Any other value, such as 0x05, prints as proprietary with
                    // its proprietaryFormat text.
                    if (ATR.historicalBytesContent.category == 0x00)
                    {
                        sbuild.Append("(compact TLV data object)\n");
                        // A null TLVEntries counts as zero entries here. The 0x80 branch reaches
                        // the same result with an explicit null check.
                        for (int idx = 0; idx < (ATR.historicalBytesContent.TLVEntries?.Count ?? 0); idx++)
                        {
                            // Each TLV entry is formatted by DumpTlvObject into the scratch
                            // container and copied in entry order.
                            DumpSCardInfo.DumpTlvObject(ATR.historicalBytesContent.TLVEntries[idx], DumpSCardInfoOptions.STRING, ref infoCont2);
                            sbuild.Append(infoCont2.dumpString);
                            infoCont2.dumpString = null;
                        }
                    }
                    else if (ATR.historicalBytesContent.category == 0x80)
                    {
                        sbuild.Append("(compact TLV data object)\n");
                        // With a null entry list, only the category line is printed for 0x80.
                        if (ATR.historicalBytesContent.TLVEntries != null)
                        {
                            for (int idx = 0; idx < ATR.historicalBytesContent.TLVEntries.Count; idx++)
                            {
                                DumpSCardInfo.DumpTlvObject(ATR.historicalBytesContent.TLVEntries[idx], DumpSCardInfoOptions.STRING, ref infoCont2);
                                sbuild.Append(infoCont2.dumpString);
                                infoCont2.dumpString = null;
                            }
                        }
                    }
                    else if (ATR.historicalBytesContent.category == 0x10)
                    {
                        // Category 0x10 prints dataRef instead of walking TLV entries.
                        sbuild.Append("(next byte is the DIR data reference)\n");
                        sbuild.AppendFormat("         DIR data reference: {0}\n", ATR.historicalBytesContent.dataRef);
                    }
                    else if (ATR.historicalBytesContent.category >= 0x81 && ATR.historicalBytesContent.category <= 0x8F) { sbuild.Append("(Reserved for future use)\n"); }
                    else { sbuild.AppendFormat("(proprietary format) {0}\n", ATR.historicalBytesContent.proprietaryFormat); }
                }
                //***
                if((ATR.mask & SCardAtrMask.TCK) == SCardAtrMask.TCK)
                {
                    // TCK is printed only when the mask flag says the ATR carried one. It is
                    // checked against calculatedChecksum, which this method reads but does not
                    // compute.
                    sbuild.AppendFormat("TCK   = 0x{0:X02} - ", ATR.TCK);
                    // On a mismatch, the line shows the expected value from calculatedChecksum
                    // next to the received TCK.
                    if (ATR.TCK == ATR.calculatedChecksum)
                    {
                        sbuild.Append("correct checksum\n");
                    }
                    else { sbuild.AppendFormat("WRONG CHECKSUM expected 0x{0:X02}\n", ATR.calculatedChecksum); }
                }

                //***
                if ((ATR.mask & SCardAtrMask.EXTRA) == SCardAtrMask.EXTRA)
                {
                    // The extra bytes are printed only when the EXTRA flag is set. The
                    // char-to-byte cast keeps the low 8 bits of each char, and extraSz bytes of
                    // the converted copy are dumped with a fixed indent.
                    sbuild.Append("Extra Bytes -\n");
                    // Each extra char holds one ATR byte and is dumped as that byte.
                    sbuild.Append(TaltaRen.Utilities.DumpHexWithAscii(Array.ConvertAll(ATR.extra, c => (byte)c), ATR.extraSz, "              "));
                }

                //***
                if ((opts & DumpSCardInfoOptions.CONSOLE) == DumpSCardInfoOptions.CONSOLE)
                {
                    // The three output flags are tested separately and can be combined. CONSOLE
                    // writes the whole report in one WriteLine.
                    System.Console.WriteLine(sbuild);
                }
                if ((opts & DumpSCardInfoOptions.LOGFILE) == DumpSCardInfoOptions.LOGFILE)
                {
                    NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                    // The report is logged at Info level here, while the other dump methods log
                    // their reports at Error level.
                    logger?.Info("\n" + sbuild);
                }
                // STRING output needs both the flag and a non-null infoCont. A null container just
                // skips this output.
                if ((opts & DumpSCardInfoOptions.STRING) == DumpSCardInfoOptions.STRING && infoCont != null)
                {
                    // += appends, so calling several dump methods with one container builds one
                    // combined text.
                    infoCont.dumpString += sbuild.ToString();
                }
            }
            catch (Exception e)
            {
                // Any exception from formatting or output is logged by its message only and turned
                // into return code 2.
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred - " + e.Message);
                ret = 2;
            }
            return ret;
        }
        /// <summary>
        /// Formats the reader attributes in a fixed order: vendor data, channel, status, card
        /// presence and type, mechanism, protocols, rates and times, then the raw ATR. There is no
        /// null check, so a null attribs throws inside the try and returns 2 after the message is
        /// logged.
        /// </summary>
        public static int DumpSCardAttribs(SCardAttribs attribs, DumpSCardInfoOptions opts, ref DumpSCardInfoCont infoCont)
        {
            int ret = 0;
            try
            {
                StringBuilder sbuild = new StringBuilder();
                sbuild.AppendFormat("Vendor Name:          {0}\n", attribs.VendorName);
                sbuild.AppendFormat("Vendor IFD type:      {0}\n", attribs.VendorIFDType);
                sbuild.AppendFormat("Vendor IFD Serial No: {0}\n", attribs.VendorIFDSerialNo);
                sbuild.AppendFormat("Vendor Version:       {0}\n", attribs.VendorIFDVersionString);
                sbuild.AppendFormat("Vendor Instance ID:   {0}\n", attribs.DeviceUnitIndex);

                // A ChannelID of 0 prints Unknown. Otherwise DataChannel is matched against single
                // values. For example, 0x20 prints USB with ChannelNumber, and any value from 0xF0
                // to 0xFF prints as vendor defined.
                if (attribs.ChannelID > 0)
                {
                    sbuild.Append("Channel ID:");
                    if (attribs.DataChannel == 0x00000001) { sbuild.AppendFormat("           Serial I/O - Port No: {0}\n", attribs.ChannelNumber); }
                    else if (attribs.DataChannel == 0x00000002) { sbuild.AppendFormat("           Parallel - Port No: {0}\n", attribs.ChannelNumber); }
                    else if (attribs.DataChannel == 0x00000004) { sbuild.AppendFormat("           PS/2 - Port No: {0}\n", attribs.ChannelNumber); }
                    else if (attribs.DataChannel == 0x00000008) { sbuild.AppendFormat("           SCSI - Port No: {0}\n", attribs.ChannelNumber); }
                    else if (attribs.DataChannel == 0x00000010) { sbuild.AppendFormat("           IDE - Port No: {0}\n", attribs.ChannelNumber); }
                    else if (attribs.DataChannel == 0x00000020) { sbuild.AppendFormat("           USB - Port No: {0}\n", attribs.ChannelNumber); }
                    else if (attribs.DataChannel >= 0x000000F0 && attribs.DataChannel <= 0x000000FF) { sbuild.AppendFormat("           Vendor Defined Interface - Port No: {0}\n", attribs.ChannelNumber); }
                }
                else { sbuild.Append("Channel ID:           Unknown\n"); }

                // Any value above zero counts as active, and 0 prints Inactive. Power management
                // on the later line follows the same rule.
                sbuild.AppendFormat("Interface Status:     {0}\n", attribs.InterfaceStatus > 0 ? "Active" : "Inactive");
                sbuild.AppendFormat("Card Presence:        ({0}) - ", attribs.CardPresence);
                try
                {
                    // The raw value is cast to HSSCardPresence for the table lookup. If the lookup
                    // throws, the inner catch writes Unknown so the rest of the attributes still
                    // print.
                    sbuild.AppendFormat("{0}\n", HSSCardPresenceString.table[(HSSCardPresence)attribs.CardPresence]);
                }
                catch (Exception) { sbuild.Append("Unknown\n"); }
                sbuild.AppendFormat("Card Type:            ({0}) - ", attribs.CardType);
                try
                {
                    // Same guarded lookup for the card type. A failure ends that line with
                    // Unknown.
                    sbuild.AppendFormat("{0}\n", HSSCardTypeString.table[(HSSCardType)attribs.CardType]);
                }
                catch (Exception) { sbuild.Append("Unknown\n"); }
                try
                {
                    if (attribs.MechCharacteristics >= 0)
                    {
                        uint attrVal = attribs.MechCharacteristics;
                        sbuild.AppendFormat("Mechanical:           \n");
                        // A value of 0 prints the no-special-characteristics entry. Otherwise bits
                        // 0x04, 0x02 and 0x01 each add their own line in that order, so 0x05
                        // prints capture and then swallow. Bits outside these three add nothing.
                        if (attrVal == 0x00000000) { sbuild.AppendFormat("                      {0}\n", HSSCardMechanismString.table[HSSCardMechanism.SCARD_M_NOSPECCHAR]); }
                        if ((attrVal & 0x00000004) == 0x00000004) { sbuild.AppendFormat("                      {0}\n", HSSCardMechanismString.table[HSSCardMechanism.SCARD_M_CARDCAPTURE]); }
                        if ((attrVal & 0x00000002) == 0x00000002) { sbuild.AppendFormat("                      {0}\n", HSSCardMechanismString.table[HSSCardMechanism.SCARD_M_CARDEJECT]); }
                        if ((attrVal & 0x00000001) == 0x00000001) { sbuild.AppendFormat("                      {0}\n", HSSCardMechanismString.table[HSSCardMechanism.SCARD_M_CARDSWALLOW]); }
                    }
                    else { sbuild.AppendFormat("Mechanical:           Unknown\n"); }                    
                }
                catch (Exception)   { sbuild.AppendFormat("Mechanical:           Unknown\n"); }

                // Supported and current protocol support are each shown as an RFU value plus True
                // or False for T0 and T1.
                sbuild.Append("Supported Protocol Type:\n");
                sbuild.AppendFormat("                      RFU: {0}\n", attribs.SupportedRFU);
                sbuild.AppendFormat("                      T0 : {0}\n", attribs.SupportedProtocolTypeT0 ? "True" : "False");
                sbuild.AppendFormat("                      T1 : {0}\n", attribs.SupportedProtocolTypeT1 ? "True" : "False");
                sbuild.AppendFormat("Power Management Support: {0}\n", attribs.PowerMngmntSupport > 0 ? "True" : "False");
                sbuild.AppendFormat("Max Clock Rate: {0} khz\n", attribs.MaxClockRate);
                sbuild.AppendFormat("Max Data Rate: {0} bps\n", attribs.MaxDataRate);
                sbuild.AppendFormat("Max Device Info File Size: {0}\n", attribs.MaxByteSzInfoDeviceSz);
                sbuild.AppendFormat("Current Block Waiting Time: {0}\n", attribs.BlockWaitingTime);
                sbuild.AppendFormat("Current clock rate: {0} kHz\n", attribs.CurClockRate);
                sbuild.AppendFormat("Current char waiting time: {0}\n", attribs.CurCharWaitTime);
                sbuild.AppendFormat("Current Bit Rate Conversion Factor: {0}\n", attribs.CurBitRateConvFactor);
                try
                {
                    // The EBC encoding uses the same guarded cast-and-lookup, falling back to
                    // Unknown.
                    sbuild.AppendFormat("Current EBC Encoding: {0}\n", HSSCardEBCString.table[(HSSCardEBC)attribs.CurEBCEnc]);
                }
                catch (Exception) { sbuild.Append("Current EBC Encoding: Unknown\n"); }
                sbuild.AppendFormat("Current Clock Conversion: {0}\n", attribs.CurClockConvFactor);
                sbuild.AppendFormat("Current Card Info Field Size: {0}\n", attribs.CurByteSzInfoCardSz);
                sbuild.AppendFormat("Current Device Info Field Size: {0}\n", attribs.CurByteSzInfoDeviceSz);
                sbuild.AppendFormat("Current Guard Time: {0}\n", attribs.CurGuardTime);
                sbuild.Append("Current Protocol Type:\n");
                sbuild.AppendFormat("                      RFU: {0}\n", attribs.CurrentRFU);
                sbuild.AppendFormat("                      T0 : {0}\n", attribs.CurrentProtocolTypeT0 ? "True" : "False");
                sbuild.AppendFormat("                      T1 : {0}\n", attribs.CurrentProtocolTypeT1 ? "True" : "False");
                sbuild.AppendFormat("Current Work Wait Time: {0}\n", attribs.CurWorkWaitTime);
                sbuild.AppendFormat("Default Clock rate: {0} khz\n", attribs.DefaultClockRate);
                sbuild.AppendFormat("Default Data rate: {0} bps\n", attribs.DefaultDataRate);
                // The raw ATR is hex-dumped only when its size is positive. The size is cast to
                // int for DumpHex.
                if (attribs.RawCardATRSz > 0)
                {
                    string tempString = null;
                    sbuild.AppendFormat("RAW ATR (Size {0}): ", attribs.RawCardATRSz);
                    tempString = TaltaRen.Utilities.DumpHex(attribs.RawCardATR, (int)attribs.RawCardATRSz, "                      ");
                    sbuild.AppendFormat("{0}\n", tempString);
                }
                else { sbuild.Append("RAW ATR (Size 0): Currently Unavailable"); }

                if ((opts & DumpSCardInfoOptions.CONSOLE) == DumpSCardInfoOptions.CONSOLE)
                {
                    System.Console.WriteLine(sbuild);
                }
                if ((opts & DumpSCardInfoOptions.LOGFILE) == DumpSCardInfoOptions.LOGFILE)
                {
                    NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                    // These attribute reports are logged at Error level.
                    logger?.Error("\n" + sbuild);
                }
                if ((opts & DumpSCardInfoOptions.STRING) == DumpSCardInfoOptions.STRING && infoCont != null)
                {
                    infoCont.dumpString += sbuild.ToString();
                }
            }
            catch (Exception e)
            {
                // As in the other dump methods, the exception becomes return code 2 after its
                // message is logged.
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred - " + e.Message);
                ret = 2;
            }
            return ret;
        }
        /// <summary>
        /// Appends one line per TA entry whose protocolNo equals index, using the entry's prebuilt
        /// TAi text. Output only happens when TAiVec is non-null. With a null list, nothing is
        /// written and 0 is returned.
        /// </summary>
        public static int TAnDump(SCardAtr ATR, int index, DumpSCardInfoOptions opts, ref DumpSCardInfoCont infoCont)
        {
            int ret = 0;
            if (ATR == null) { return 1; }
            try
            {
                List<HSINTFVAL> intfList = null;
                StringBuilder sbuild = new StringBuilder();
                if (ATR.TAiVec != null)
                {
                    // Selection compares protocolNo with index, so the caller's index picks the
                    // level. DumpSCardAtr passes 3 to 5 here.
                    intfList = ATR.TAiVec.FindAll(val => { if(val.protocolNo == index) { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TA({0}) = 0x{1:X02} - {2}\n", index, val.value, val.TAi);
                        }
                    }
                    // Each call emits its own text through the flags. DumpSCardAtr passes only
                    // STRING, so these calls do not print separately from its report.
                    if ((opts & DumpSCardInfoOptions.CONSOLE) == DumpSCardInfoOptions.CONSOLE)
                    {
                        System.Console.WriteLine(sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.LOGFILE) == DumpSCardInfoOptions.LOGFILE)
                    {
                        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                        logger?.Error("\n" + sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.STRING) == DumpSCardInfoOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += sbuild.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred - " + e.Message);
                ret = 2;
            }
            return ret;
        }
        /// <summary>
        /// Same selection and output as TAnDump, applied to TBiVec. The decoded meaning depends on
        /// the entry's protocol T and on the index.
        /// </summary>
        public static int TBnDump(SCardAtr ATR, int index, DumpSCardInfoOptions opts, ref DumpSCardInfoCont infoCont)
        {
            int ret = 0;
            if (ATR == null) { return 1; }
            try
            {
                List<HSINTFVAL> intfList = null;
                StringBuilder sbuild = new StringBuilder();
                if (ATR.TBiVec != null)
                {
                    intfList = ATR.TBiVec.FindAll(val => { if(val.protocolNo == index) { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TB({0}) = 0x{1:X02}", index, val.value);
                            // For T=1, TB shows the BWI and CWI. For T=15, and only at index 3 or
                            // above, the whole byte is looked up against a fixed set of values,
                            // and any other value prints as RFU. For other T values, only the raw
                            // byte is shown, on a line of its own.
                            if (val.T == 1)
                            {
                                // BWI and CWI come precomputed on the entry and are printed on two
                                // lines.
                                sbuild.AppendFormat(" - Block Waiting Integer: {0}\n             - Character Waiting Integer: {1}\n", val.BWI, val.CWI);                               
                            }
                            else if (index > 2 && val.T == 0x0F)
                            {
                                // The checks compare the whole byte, so a value such as 0x89,
                                // which matches none of the listed values, prints RFU.
                                if (val.value == 0x00)
                                {
                                    sbuild.AppendFormat(" - {0}", HSTXNVALTIDefsString.table[HSTXNVALTIDefs.NOADDGBL]);
                                }
                                else if (val.value == 0x88)
                                {
                                    sbuild.AppendFormat(" - {0}", HSTXNVALTIDefsString.table[HSTXNVALTIDefs.SECCHAN]);
                                }
                                else if (val.value == 0x8C)
                                {
                                    sbuild.AppendFormat(" - {0}", HSTXNVALTIDefsString.table[HSTXNVALTIDefs.SECAPDU]);
                                }
                                else if (val.value == 0x90)
                                {
                                    sbuild.AppendFormat(" - {0}", HSTXNVALTIDefsString.table[HSTXNVALTIDefs.LOWIMP]);
                                }
                                else if (val.value == 0xA0)
                                {
                                    sbuild.AppendFormat(" - {0}", HSTXNVALTIDefsString.table[HSTXNVALTIDefs.UICCCLF]);
                                }
                                else if (val.value == 0xC0)
                                {
                                    sbuild.AppendFormat(" - {0}", HSTXNVALTIDefsString.table[HSTXNVALTIDefs.INTCHIP]);
                                }
                                else
                                {
                                    sbuild.Append(" - RFU");
                                }
                                sbuild.Append("\n");
                            }
                            else { sbuild.Append("\n"); }
                        }
                    }
                    if ((opts & DumpSCardInfoOptions.CONSOLE) == DumpSCardInfoOptions.CONSOLE)
                    {
                        System.Console.WriteLine(sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.LOGFILE) == DumpSCardInfoOptions.LOGFILE)
                    {
                        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                        logger?.Error("\n" + sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.STRING) == DumpSCardInfoOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += sbuild.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred - " + e.Message);
                ret = 2;
            }
            return ret;
        }
        /// <summary>
        /// Same selection and output as TAnDump, applied to TCiVec. Only entries with T equal to 1
        /// get a decoded meaning; the others show just the raw byte.
        /// </summary>
        public static int TCnDump(SCardAtr ATR, int index, DumpSCardInfoOptions opts, ref DumpSCardInfoCont infoCont)
        {
            int ret = 0;
            if (ATR == null) { return 1; }
            try
            {
                List<HSINTFVAL> intfList = null;
                StringBuilder sbuild = new StringBuilder();
                if (ATR.TCiVec != null)
                {
                    intfList = ATR.TCiVec.FindAll(val => { if (val.protocolNo == index) { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            sbuild.AppendFormat("TC({0}) = 0x{1:X02}", index, val.value);
                            if (val.T == 1)
                            {
                                sbuild.Append(" - Error detection code: ");
                                // 0x01 means CRC and 0x00 means LRC. Every other value, such as
                                // 0x02, prints RFU.
                                if (val.value == 0x01) { sbuild.Append("CRC"); }
                                else { sbuild.Append(val.value == 0x00 ? "LRC" : "RFU"); }
                                sbuild.Append("\n");                                
                            }
                            else { sbuild.Append("\n"); }
                        }
                    }
                    if ((opts & DumpSCardInfoOptions.CONSOLE) == DumpSCardInfoOptions.CONSOLE)
                    {
                        System.Console.WriteLine(sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.LOGFILE) == DumpSCardInfoOptions.LOGFILE)
                    {
                        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                        logger?.Error("\n" + sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.STRING) == DumpSCardInfoOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += sbuild.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred - " + e.Message);
                ret = 2;
            }
            return ret;
        }
        /// <summary>
        /// Describes the TD entries for one level. Each line shows the raw byte, its Y value in
        /// binary and the protocol T taken from the entry. DumpSCardAtr calls it for every level
        /// from 1 to 5.
        /// </summary>
        public static int TDnDump(SCardAtr ATR, int index, DumpSCardInfoOptions opts, ref DumpSCardInfoCont infoCont)
        {
            int ret = 0;
            if (ATR == null) { return 1; }
            try
            {
                StringBuilder sbuild = new StringBuilder();
                List<HSINTFVAL> intfList = null;
                if (ATR.TDiVec != null)
                {
                    intfList = ATR.TDiVec.FindAll(val => { if (val.protocolNo == index) { return true; } return false; });
                    if (intfList != null)
                    {
                        foreach (HSINTFVAL val in intfList)
                        {
                            // Y is cast to int and formatted as four binary digits.
                            sbuild.AppendFormat("TD({0}) = 0x{1:X02} - Y(i+1)=b{2},Protocol T={3}\n", index, val.value, TaltaRen.ConversionUtilities.IntegerToBinaryString((int)val.Y, 4), val.T);

                        }
                    }
                    if ((opts & DumpSCardInfoOptions.CONSOLE) == DumpSCardInfoOptions.CONSOLE)
                    {
                        System.Console.WriteLine(sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.LOGFILE) == DumpSCardInfoOptions.LOGFILE)
                    {
                        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                        logger?.Error("\n" + sbuild);
                    }
                    if ((opts & DumpSCardInfoOptions.STRING) == DumpSCardInfoOptions.STRING && infoCont != null)
                    {
                        infoCont.dumpString += sbuild.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred - " + e.Message);
                ret = 2;
            }
            return ret;
        }
        /// <summary>
        /// Formats one compact-TLV entry from the historical bytes: the tag and length, then a
        /// decoded body for the three tags handled below. Any other tag gets only the header and a
        /// newline. A null entry returns 1.
        /// </summary>
        public static int DumpTlvObject(HSTLVENTRY ent, DumpSCardInfoOptions opts, ref DumpSCardInfoCont infoCont)
        {
            int ret = 0;
            if (ent == null) { return 1; }
            try
            {
                StringBuilder sbuild = new StringBuilder();
                sbuild.AppendFormat("    Tag: {0}, Len: {1}", ent.tag, ent.len);
                if (ent.tag == HSTLVTAG.CCODE)
                {
                    sbuild.AppendFormat(" ({0})", HSTLVTAGString.Table[ent.tag]);
                    sbuild.Append("        Country Code: ");
                    // ent.len sets how many bytes of value are dumped as hex with ASCII.
                    sbuild.Append(TaltaRen.Utilities.DumpHexWithAscii(ent.value, ent.len));

                }
                else if (ent.tag == HSTLVTAG.IINO)
                {
                    sbuild.AppendFormat(" ({0})", HSTLVTAGString.Table[ent.tag]);
                    sbuild.Append("        Issuer identification number: ");
                    // The issuer number is dumped the same way as the country code.
                    sbuild.Append(TaltaRen.Utilities.DumpHexWithAscii(ent.value, ent.len));
                }
                else if (ent.tag == HSTLVTAG.CSDBYTE)
                {
                    sbuild.AppendFormat(" ({0})", HSTLVTAGString.Table[ent.tag]);
                    // The card service data comes from the first value byte. Bits 0x80 down to
                    // 0x10 each add a line, and the access services (extra1) end the entry; the
                    // values that are not listed print as RFU.
                    sbuild.AppendFormat("        Card service data byte: {0}\n", ent.value[0]);
                    // Each bit is tested on its own, so a byte of 0xC0 lists both full and partial
                    // DF name selection.
                    if ((ent.value[0] & 0x80) == 0x80) { sbuild.AppendFormat("            - Application selection by {0}\n", HSCardServiceValueString.table[HSCardServiceValue.FULLDFNAME]); }
                    if ((ent.value[0] & 0x40) == 0x40) { sbuild.AppendFormat("            - Application selection by {0}\n", HSCardServiceValueString.table[HSCardServiceValue.PARTDFNAME]); }
                    if ((ent.value[0] & 0x20) == 0x20) { sbuild.AppendFormat("            - {0}\n", HSCardServiceValueString.table[HSCardServiceValue.BERTLVEFDIR]); }
                    if ((ent.value[0] & 0x10) == 0x10) { sbuild.AppendFormat("            - {0}\n", HSCardServiceValueString.table[HSCardServiceValue.BERTLVEFATR]); }
                    // extra1 is accepted only when it is even and at most 4. For example, 0, 2 and
                    // 4 are looked up by casting to HSCardServiceValue, while 3 or 6 print RFU.
                    sbuild.AppendFormat("            - EF.DIR and EF.ATR access services : {0}\n", (ent.extra1 % 2 == 0 && ent.extra1 <= 4) ? HSCardServiceValueString.table[(HSCardServiceValue)ent.extra1] : "RFU");
                }
                else { sbuild.Append("\n"); }

                if ((opts & DumpSCardInfoOptions.CONSOLE) == DumpSCardInfoOptions.CONSOLE)
                {
                    System.Console.WriteLine(sbuild);
                }
                if ((opts & DumpSCardInfoOptions.LOGFILE) == DumpSCardInfoOptions.LOGFILE)
                {
                    NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error("\n" + sbuild);
                }
                if ((opts & DumpSCardInfoOptions.STRING) == DumpSCardInfoOptions.STRING && infoCont != null)
                {
                    infoCont.dumpString += sbuild.ToString();
                }
            }
            catch (Exception e)
            {
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred - " + e.Message);
                ret = 2;
            }
            return ret;
        }
    }
    /// <summary>
    /// Wraps a key container name for IKeyContainer. The name is set once in the constructor and
    /// has no setter.
    /// </summary>
    public class KeyContainer : IKeyContainer
    {
        public KeyContainer(string keyContainerName) { this.ContainerName = keyContainerName; }
        public string ContainerName { get; }
    }
    /// <summary>
    /// Public fields of a parsed ATR, read directly by the dump methods. The class itself only sets
    /// defaults.
    /// </summary>
    public class SCardAtr
    {
        /// <summary>
        /// Flags for optional ATR parts. DumpSCardAtr checks the TCK and EXTRA flags before
        /// printing those parts.
        /// </summary>
        public SCardAtrMask mask;
        public byte TS;
        public byte T0;
        public byte TDi;
        public byte TAi;
        public byte protocolNo;
        public byte TCK;
        public byte[] historicalBytes;
        public int historicalByteSz;
        public char[] extra;
        public int extraSz;
        /// <summary>
        /// Each list can hold entries for several levels, told apart by detailStr or protocolNo. A
        /// null list makes every dump method skip that group.
        /// </summary>
        public List<HSINTFVAL> TAiVec;
        public List<HSINTFVAL> TCiVec;
        public List<HSINTFVAL> TBiVec;
        public List<HSINTFVAL> TDiVec;
        /// <summary>
        /// Decoded historical bytes. When this is null, DumpSCardAtr prints only the raw bytes.
        /// </summary>
        public HSDECHISTBYTES historicalBytesContent;
        public SCardInfo cardInfo;
        /// <summary>
        /// Compared with TCK when the TCK mask flag is set.
        /// </summary>
        public byte calculatedChecksum;
        public int Y1;

        public SCardAtr()
        {
            this.mask = 0;
            this.TS = 0;
            this.T0 = 0;
            this.TDi = 0;
            this.TAi = 0;
            // protocolNo starts at 0xFF, unlike the other byte fields, which start at 0.
            this.protocolNo = 0xFF;
            this.TCK = 0;
            // Both buffers are 32 long, and their size fields also start at 32. A freshly
            // constructed object therefore dumps 32 zero historical bytes until historicalByteSz
            // is changed.
            this.historicalBytes = new byte[32];
            this.historicalByteSz = 32;
            Array.Clear(this.historicalBytes, 0, this.historicalByteSz);
            // extraSz also starts at 32. These zeroed chars are only printed if the EXTRA mask
            // flag is set.
            this.extra = new char[32];
            this.extraSz = 32;
            Array.Clear(this.extra, 0, this.extraSz);
            this.cardInfo = null;
            this.calculatedChecksum = 0;
        }
    }
}
