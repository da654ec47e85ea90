/*
 * Decodes ATR byte strings against the built-in SupportedCardInfo catalogue and checks the text
 * DumpSCardInfo writes, requiring given lines in order. This covers string, console and log file
 * output, plus the result 1 for null or one-byte input. Decode writes the static
 * WinSCard.ATREntries each time, and one test redirects Console.Out and starts the logging service
 * around a single dump.
 */
using System;
using System.IO;
using BravaRaAPI;
using SelleMex;
using TaltaRen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so the global WinSCard.ATREntries,
    /// Console.Out and logging service are not shared between concurrent tests.
    /// </summary>
    [Collection("Global")]
    public class AtrDumpTests
    {
        static SCardAtr Decode(string atrHex)
        {
            // Reset on every decode, since the catalogue is static and other code may replace it.
            WinSCard.ATREntries = SupportedCardInfo.cardInfos;
            byte[] atr = ConversionUtilities.HexStringToByteArray(atrHex);
            SCardAtr decoded;
            // DecodeATR returns 0 on success; any other result fails the test here.
            Assert.Equal(0, WinSCard.DecodeATR(atr, (uint)atr.Length, out decoded));
            return decoded;
        }

        static string Dump(SCardAtr decoded, DumpSCardInfoOptions opts = DumpSCardInfoOptions.STRING)
        {
            DumpSCardInfoCont cont = new DumpSCardInfoCont();
            Assert.Equal(0, DumpSCardInfo.DumpSCardAtr(decoded, opts, ref cont));
            // With STRING set, the dump is collected in dumpString.
            return cont.dumpString;
        }

        /// <summary>Each expected line is a whole line of text, in this order.</summary>
        static void HasLines(string text, params string[] expected)
        {
            // Dropping carriage returns lets both \r\n and \n separate lines.
            string[] lines = text.Replace("\r", "").Split('\n');
            int at = 0;
            foreach (string line in expected)
            {
                // Searching from the last match enforces the order; lines between matches are
                // ignored.
                at = Array.IndexOf(lines, line, at);
                Assert.True(at >= 0, $"missing line \"{line}\" in:\n{text}");
            }
        }

        [Fact]
        public void DecodeAndDumpCatalogueCards()
        {
            SCardAtr card5 = Decode("3B F9 18 00 00 81 31 FE 45 4A 43 4F 50 34 31 56 32 32 AF");
            // Matched to the fifth catalogue entry, compared by reference.
            Assert.Same(SupportedCardInfo.cardInfos[4], card5.cardInfo);
            // Only the listed lines are required; other dump lines may sit between them.
            HasLines(Dump(card5),
                "TS    = 0x3B - (Direct Convention)",
                "T0    = 0xF9 - Y(1): b1111 K: 9 (historical bytes)",
                "TA(1) = 0x18 - Fi = 372, Di = 12",
                "TB(1) = 0x00 - VPP is not electrically connected",
                "TC(1) = 0x00 - Extra guard time: 0",
                "TD(1) = 0x81 - Y(i+1)=b1000,Protocol T=1",
                "TD(2) = 0x31 - Y(i+1)=b0011,Protocol T=1",
                "TA(3) = 0xFE - IFSC: 254",
                "TB(3) = 0x45 - Block Waiting Integer: 4",
                "             - Character Waiting Integer: 5",
                "        0x4A - (proprietary format) \"JCOP41V22\"",
                "TCK   = 0xAF - correct checksum");

            SCardAtr card1 = Decode("3B 7D 94 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00");
            // This ATR matches the first entry, and its dump also walks the compact TLV objects.
            Assert.Same(SupportedCardInfo.cardInfos[0], card1.cardInfo);
            HasLines(Dump(card1),
                "        0x80 - (compact TLV data object)",
                "    Tag: CSDBYTE, Len: 1 (card service data byte)        Card service data byte: 128",
                "            - Application selection by full DF name",
                "            - EF.DIR and EF.ATR access services : GET RECORD(s) command",
                "    Tag: PREISS, Len: 5",
                "    Tag: STAIND, Len: 3");
        }

        [Fact]
        public void DumpToStringConsoleAndLog()
        {
            // TA2/TB2/TC3, Fi = 744 (fMax 8 MHz), CSD bit 0x10, a TCK and one byte after it.
            SCardAtr atr = Decode("3B DA 32 02 B1 81 50 41 01 00 31 98 73 BE 21 47 05 90 00 5D 00");
            // A fresh temporary file receives the log entries.
            string log = Path.GetTempFileName();
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            string text;
            Assert.Equal(0, LogFile.InitializeLogging(log, "AtrDumpTests", "1", false, LogOptions.DEFAULT_OPTIONS));
            try
            {
                // Console output is captured so the CONSOLE copy can be compared.
                Console.SetOut(captured);
                text = Dump(atr, DumpSCardInfoOptions.STRING | DumpSCardInfoOptions.CONSOLE | DumpSCardInfoOptions.LOGFILE);
            }
            finally
            {
                // Restored in finally, so a failing dump cannot leave Console.Out redirected or
                // logging running.
                Console.SetOut(console);
                LogFile.UninitializeLogging();
            }
            string[] expected = {
                "TA(1) = 0x32 - Fi = 744, Di = 2",
                "             - 21505 bits/s for fMax = 8 MHz",
                "TC(1) = 0x02 - Extra guard time: 2",
                "TA(2) = 0x81 - Protocol to be used in spec mode: T= 1 - Unable to change - defined by interface bytes",
                "TB(2) = 0x50 - Programming param PI2 (PI1 should be ignored): 80 (dV)",
                "TD(2) = 0x41 - Y(i+1)=b0100,Protocol T=1",
                "TC(3) = 0x01 - Error detection code: CRC",
                "            - BER-TLV data objects available in EF.ATR",
                "            - EF.DIR and EF.ATR access services : READ BINARY command",
                "    Tag: CRDCAP, Len: 3",
                "TCK   = 0x5D - correct checksum",
                "Extra Bytes -",
                "              " + "00".PadRight(48) + "." };
            HasLines(text, expected);
            // The console copy is the whole dump followed by exactly one line end.
            Assert.Equal(text + Environment.NewLine, captured.ToString());
            string logText = File.ReadAllText(log);
            // The file is read before it is deleted, and the log must show the same lines as the
            // string.
            File.Delete(log);
            HasLines(logText, expected);
        }

        [Fact]
        public void DumpRulesAndErrorReturns()
        {
            SCardAtr decoded;
            // A null ATR gives 1 and leaves decoded null.
            Assert.Equal(1, WinSCard.DecodeATR(null, 0, out decoded));
            Assert.Null(decoded);
            // A one-byte ATR also gives 1.
            Assert.Equal(1, WinSCard.DecodeATR(new byte[] { 0x3B }, 1, out decoded));
            DumpSCardInfoCont cont = new DumpSCardInfoCont();
            // Dumping with no decoded ATR gives 1.
            Assert.Equal(1, DumpSCardInfo.DumpSCardAtr(null, DumpSCardInfoOptions.STRING, ref cont));

            // Category 0x00 with no TLV entries.
            HasLines(Dump(Decode("3B 04 00 00 90 00")), "        0x00 - (compact TLV data object)");
            // Category 0x00: the TLV walk stops before the status indicator (01 90 00).
            Assert.DoesNotContain("Tag: 0,", Dump(Decode("3B DB 96 00 80 B1 FE 45 1F 83 00 31 C0 64 C7 FC 10 00 01 90 00 74")));
            // Extra bytes of 0x80 and above are dumped as they are.
            HasLines(Dump(Decode("3F 96 18 80 01 80 51 00 61 10 30 9F 00 61 10 30 9E")),
                "              " + "00 61 10 30 9E".PadRight(48) + ".a.0.");
            // TA2 with bits 0x80 clear and 0x10 set; TB3/TC3 for T=0 each on their own line;
            // access services 001 are RFU.
            HasLines(Dump(Decode("3B 83 90 11 60 00 00 80 31 02")),
                "TA(2) = 0x11 - Protocol to be used in spec mode: T= 1 - Capable of change - Implicitly defined",
                "TB(3) = 0x00",
                "TC(3) = 0x00",
                "        0x80 - (compact TLV data object)",
                "            - EF.DIR and EF.ATR access services : RFU");
        }
    }
}
