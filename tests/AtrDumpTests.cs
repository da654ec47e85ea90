using System;
using System.Linq;
using BravaRaAPI;
using SelleMex;
using TaltaRen;
using Xunit;

namespace Tests
{
    public class AtrDumpTests
    {
        static string Dump(string atrHex)
        {
            byte[] atr = ConversionUtilities.HexStringToByteArray(atrHex);
            SCardAtr decoded;
            WinSCard.DecodeATR(atr, (uint)atr.Length, out decoded);
            DumpSCardInfoCont cont = new DumpSCardInfoCont();
            Assert.Equal(0, DumpSCardInfo.DumpSCardAtr(decoded, DumpSCardInfoOptions.STRING, ref cont));
            return cont.dumpString;
        }

        [Fact]
        public void DecodeAndDumpCatalogueCard5()
        {
            WinSCard.ATREntries = SupportedCardInfo.cardInfos;
            string text = Dump("3B F9 18 00 00 81 31 FE 45 4A 43 4F 50 34 31 56 32 32 AF");
            Assert.Contains("JCOP41V22", text);
        }
    }
}
