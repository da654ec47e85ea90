/*
 * Exercises the TaltaRen library through xUnit facts: an ASN.1 text dumper fed a fixed certificate
 * and hand-built DER, conversion helpers between hex, base64, integers, UTF-8 and native memory,
 * an XML serializer with a validator and a string-value attribute, and a file logger. Dump is the
 * shared entry to the dumper; it checks the return code and hands back the text, and the
 * global-collection tests reuse it together with Cert. The logger test depends on call order:
 * logging before initialization fails, a second initialization is refused, and initializing again
 * after uninitializing moves the previous log to a ".last" file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using TaltaRen;
using Xunit;

namespace Tests
{
    public class TaltaRenTests
    {
        // CA "Test CA" issued "Test Leaf": 20-byte serial 01..14, RSA-512 key, SAN dNSName example.com.
        internal static readonly byte[] Cert = Convert.FromBase64String(
            "MIIBYzCCAQ2gAwIBAgIUAQIDBAUGBwgJCgsMDQ4PEBESExQwDQYJKoZIhvcNAQELBQAwEjEQMA4GA1UEAwwHVGVzdCBDQTAeFw0yNjEy" +
            "MTMxMzM2MjNaFw0zNjEyMTAxMzM2MjNaMBQxEjAQBgNVBAMMCVRlc3QgTGVhZjBcMA0GCSqGSIb3DQEBAQUAA0sAMEgCQQCf/CEXwrIp" +
            "YTZZ08AyUQkXPDDEBesrd22uLJvth0q1VG61gMOa8aKW9Vfizdg1fMRX09Bshm8t08CitkFLU7bZAgMBAAGjOTA3MBYGA1UdEQQPMA2C" +
            "C2V4YW1wbGUuY29tMB0GA1UdDgQWBBQT1YCXO/V0LK/Achi2WfOGME/3+jANBgkqhkiG9w0BAQsFAANBAA3d0P0pER6i4XqqgjehwZba" +
            "7+3blbqo92ejW0XiaBSIxfuzzbpowl/EhIhmhmXWda1iRLzLKwxgtJoRGZFSa0I=");

        internal static string Dump(byte[] der, int expected = 0)
        {
            // Seeding "unset" shows whether the dumper overwrote the output; the truncated-input
            // case at the end of the first test expects it cleared to "".
            string text = "unset";
            Assert.Equal(expected, ASN1Decoder.convertASN1ToStringDump(der, (uint)der.Length, ref text));
            return text;
        }

        [Fact]
        public void DumpsCertificateAndSubjectName()
        {
            string text = Dump(Cert);
            // The fragments must appear in this order. The BIT STRING entry is built from 16 bytes
            // at offset 144 of the DER as uppercase hex with the dashes removed, which is how the
            // dump prints that content.
            string[] expected = { "INTEGER 0x0102030405060708090A0B0C0D0E0F1011121314", "1.2.840.113549.1.1.11 (sha256WithRSAEncryption)",
                "2.5.4.3 (commonName)\n\t\t\t\t\tUTF8String 'Test CA'", "UTCTime '26-12-13 13:36:23 Z'", "UTCTime '36-12-10 13:36:23 Z'",
                "UTF8String 'Test Leaf'", "1.2.840.113549.1.1.1 (rsaEncryption)",
                "BIT STRING {\n\t\t\t\t" + BitConverter.ToString(Cert, 144, 16).Replace("-", ""), "\n\t\t[3] {", "2.5.29.17" };
            int at = 0;
            foreach (string part in expected)
            {
                // Each search starts where the previous fragment was found, so a fragment placed
                // earlier than the one before it fails the check.
                at = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(at >= 0, part + " missing or out of order in:\n" + text);
            }

            string subject = Dump(new X509Certificate2(Cert).SubjectName.RawData);
            // The exact form: one tab per nesting level, the OID followed by its name in
            // parentheses, a closing brace per constructed value, and a trailing newline.
            Assert.Equal("SEQUENCE {\n\tSET {\n\t\tSEQUENCE {\n\t\t\tOBJECT IDENTIFIER 2.5.4.3 (commonName)\n\t\t\tUTF8String 'Test Leaf'\n\t\t}\n\t}\n}\n", subject);

            // Cutting the DER to 200 bytes leaves the outer length pointing past the end, so the
            // call must fail with the invalid-parameters code and an empty text.
            Assert.Equal("", Dump(Cert.Take(200).ToArray(), (int)Defines.ReturnCode.RETURN_CODE_ERROR_INVALID_PARAMETERS));
        }

        [Fact]
        public void ConvertsHexBinaryBase64NumbersAndStrings()
        {
            // Whitespace between hex pairs is skipped, and either letter case is accepted.
            byte[] bytes = ConversionUtilities.HexStringToByteArray("0a 1B\tff");
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, bytes);
            Assert.Equal("0A:1B:FF", ConversionUtilities.ByteArrayToHexString(bytes, ":"));
            // An odd digit count gives null rather than a partial array.
            Assert.Null(ConversionUtilities.HexStringToByteArray("0a1"));
            // 5 is written in binary and padded to the 4 digits requested, giving "0101".
            Assert.Equal("0101", ConversionUtilities.IntegerToBinaryString(5, 4));
            Assert.Equal("ChX/", ConversionUtilities.ByteArrayToBase64String(new byte[] { 0x0A, 0x15, 0xFF }));
            Assert.Equal(new byte[] { 0x0A, 0x15, 0xFF }, ConversionUtilities.Base64StringToBytes("ChX/"));
            Assert.Null(ConversionUtilities.Base64StringToBytes("not base64!"));

            // The bytes are read low byte first: 0x01 + 0x02 × 256 = 513.
            Assert.Equal(513, ConversionUtilities.byteArrayToInt32(new byte[] { 0x01, 0x02 }));
            Assert.Equal(0xFFFFFFFFu, ConversionUtilities.byteArrayToUInt32(ConversionUtilities.UInt32ToByteArray(0xFFFFFFFF)));
            Assert.True(ConversionUtilities.byteArrayToBool(ConversionUtilities.boolToByteArray(true)));

            // "é" takes the two UTF-8 bytes C3 A9, so three bytes are used and one 0x20 pad fills
            // the fixed length of 4.
            Assert.Equal(new byte[] { 0x61, 0xC3, 0xA9, 0x20 }, ConversionUtilities.UTF8StringToByteArray("a\u00e9", 4, 0x20));
            // With the flag set, the trailing 0x20 pad is removed from the decoded text.
            Assert.Equal("a\u00e9", ConversionUtilities.ByteArrayToUTF8String(new byte[] { 0x61, 0xC3, 0xA9, 0x20 }, true));
            Assert.Null(ConversionUtilities.ByteArrayToUTF8String(new byte[] { 0x61, 0x62 }, 1, 2));
            // A character outside ASCII becomes '?' (0x3F) instead of being dropped.
            Assert.Equal(new byte[] { 0x41, 0x3F }, ConversionUtilities.UTF8StringToASCIIByteArray("A\u00e9"));
            Assert.Equal("ABC", new byte[] { 0x41, 0x42, 0x43 }.ToStringAuto());
            // The bytes are read as 16-bit little-endian characters. A single zero character ends
            // a string, and the two zero characters at the end close the list.
            Assert.Equal(new[] { "A", "BC" }, ConversionUtilities.ASCIIByteArrayToArrayOfUnicodeStrings(
                new byte[] { 0x41, 0, 0, 0, 0x42, 0, 0x43, 0, 0, 0, 0, 0 }));

            // The enum's StringValue "GEMALTO" is copied into unmanaged memory; the caller owns it
            // and frees it in the finally block.
            IntPtr native = ConversionUtilities.EnumStringValueToIntPtr(Vendor.Gemalto);
            try
            {
                // Only the requested 3 characters are read back, so "GEM" is expected.
                Assert.Equal("GEM", ConversionUtilities.IntPtrToString(native, 3));
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        /// <summary>
        /// Gemalto carries a StringValue and Other has none, which covers both outcomes of
        /// ToStringValue.
        /// </summary>
        public enum Vendor
        {
            [StringValue("GEMALTO")] Gemalto,
            Other
        }

        /// <summary>
        /// Name carries both an XML element name and a StringValue, so the serializer and
        /// StringValueAttribute.Get read different attributes from the same property.
        /// </summary>
        public class Card
        {
            [XmlElement("Name")]
            [StringValue("card-name")]
            public string Name { get; set; }

            [XmlElement("Level")]
            public int Level { get; set; }
        }

        [XmlRoot("Config")]
        public class Config
        {
            [XmlElement("Card")]
            public Card Card { get; set; }

            [XmlElement("Dll")]
            public string Dll { get; set; }
        }

        [Fact]
        public void DeserializesValidatesAndReadsStringValues()
        {
            Config config = GenericSerializer.DeSerialize<Config>("<Config><Card><Name>JCOP</Name><Level>3</Level></Card><Dll>a.dll</Dll></Config>");
            Assert.Equal("JCOP", config.Card.Name);
            Assert.Equal(3, config.Card.Level);
            Assert.True(GenericSerializer.ValidateDeserialize(config));

            // Dll is missing from this document, and the validator's exception message names that
            // property.
            Config partial = GenericSerializer.DeSerialize<Config>("<Config><Card><Name>JCOP</Name></Card></Config>");
            Assert.Equal("Dll is not in the xml config file", Assert.ThrowsAny<Exception>(() => GenericSerializer.ValidateDeserialize(partial)).Message);
            // An empty string still gives a non-null object.
            Assert.NotNull(GenericSerializer.DeSerialize<Config>(""));
            // A document with a DOCTYPE must make deserialization throw.
            Assert.ThrowsAny<Exception>(() => GenericSerializer.DeSerialize<Config>("<!DOCTYPE Config><Config/>"));

            Assert.Equal("card-name", StringValueAttribute.Get(() => config.Card.Name));
            Assert.Equal("GEMALTO", Vendor.Gemalto.ToStringValue());
            Assert.Null(Vendor.Other.ToStringValue());
        }
    }

    /// <summary>
    /// xUnit never runs tests of one collection in parallel. These tests swap Console.Out and use
    /// the logger's static state, so they must not overlap.
    /// </summary>
    [Collection("Global")]
    public class TaltaRenGlobalTests
    {
        [Fact]
        public void LogFileLevelsConsoleAndSaveLast()
        {
            string dir = Path.Combine(Path.GetTempPath(), "taltaren-log-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "app.log");
            Directory.CreateDirectory(dir);
            TextWriter oldOut = Console.Out;
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            try
            {
                // Logging before initialization returns 4 and writes nothing.
                Assert.Equal(4, LogFile.LogInfoEntry("F", "early"));
                Assert.Equal(0, LogFile.InitializeLogging(path, "App", "1.0", true, LogOptions.INFO | LogOptions.ERROR | LogOptions.DEBUG));
                // A second initialization returns 3 and keeps the first options, which is why the
                // INFO, ERROR and DEBUG entries below are still written.
                Assert.Equal(3, LogFile.InitializeLogging(path, "App", "1.0", true, LogOptions.NONE));
                LogFile.LogInfoEntry("F", "info-one");
                LogFile.LogWarnEntry("F", "warn-one");
                LogFile.LogErrorEntry("F", "error-one");
                LogFile.LogDebugEntry("F", "debug-one");
                Assert.Equal(0, LogFile.UninitializeLogging());
                string first = File.ReadAllText(path);
                foreach (string part in new[] { "App 1.0", "[INFO] ", "info-one", "[ERROR] ", "error-one", "[DEBUG] ", "debug-one" })
                {
                    Assert.Contains(part, first);
                }
                // WARN was not among the first options, so that entry is filtered out. Without the
                // CONSOLE flag, nothing reaches the console.
                Assert.DoesNotContain("warn-one", first);
                Assert.DoesNotContain("-one", console.ToString());

                // Initializing again after uninitializing renames the previous log to path +
                // ".last" and starts a new file. The new file no longer contains "App 1.0".
                Assert.Equal(0, LogFile.InitializeLogging(path, "App", "2.0", true, LogOptions.NONVERBOSE_OPTIONS | LogOptions.CONSOLE));
                LogFile.LogWarnEntry("F", "warn-two");
                LogFile.LogDebugEntry("F", "debug-two");
                LogFile.LogConsoleEntry("F", "console-two");
                Assert.Equal(0, LogFile.UninitializeLogging());
                // The renamed file must be byte-for-byte the first run's log.
                Assert.Equal(first, File.ReadAllText(path + ".last"));
                string second = File.ReadAllText(path);
                Assert.Contains("warn-two", second);
                Assert.DoesNotContain("App 1.0", second);
                // NONVERBOSE_OPTIONS lets WARN through but not DEBUG. LogConsoleEntry reaches only
                // the console, never the file.
                Assert.DoesNotContain("debug-two", second);
                Assert.DoesNotContain("console-two", second);
                // The "[WARN]" tag is followed by two spaces before the separator in the console
                // line.
                Assert.Contains(" : [WARN]  : F : warn-two", console.ToString());
                Assert.Contains("F : console-two", console.ToString());
                Assert.DoesNotContain("debug-two", console.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                // Uninitializing again here closes the log if an assertion failed midway, so the
                // directory can be deleted.
                LogFile.UninitializeLogging();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Asn1TagRules()
        {
            // OID 2.999 has a two-byte first sub-identifier.
            Assert.Equal("OBJECT IDENTIFIER 2.999\n", TaltaRenTests.Dump(new byte[] { 0x06, 0x02, 0x88, 0x37 }));

            // An unknown tag (VisibleString) with a long-form length is skipped whole.
            byte[] seq = new byte[] { 0x30, 0x81, 0x88, 0x1A, 0x81, 0x82 }.Concat(Enumerable.Repeat((byte)0x01, 130)).Concat(new byte[] { 0x02, 0x01, 0x05 }).ToArray();
            // The outer length 0x81 0x88 is one length byte, 136. That covers 3 header bytes for
            // the skipped element (1A 81 82), its 130 content bytes, and the 3 bytes of the
            // INTEGER.
            Assert.Equal("SEQUENCE {\n\tINTEGER 0x5 (5 decimal)\n}\n", TaltaRenTests.Dump(seq));

            // The SAN extension value holds a primitive context tag, [2] dNSName, and RSA's 3-byte exponent.
            byte[] san = new X509Certificate2(TaltaRenTests.Cert).Extensions["2.5.29.17"].RawData;
            // The content of the primitive [2] tag is printed as raw hex, not as text.
            Assert.Equal("SEQUENCE {\n\t[2] {\n\t\t6578616D706C652E636F6D\n\t}\n}\n", TaltaRenTests.Dump(san));
            // The three-byte value keeps its leading 0x01 byte and gets no decimal suffix, unlike
            // the one-byte INTEGER above.
            Assert.Equal("INTEGER 0x010001\n", TaltaRenTests.Dump(new byte[] { 0x02, 0x03, 0x01, 0x00, 0x01 }));

            TextWriter oldOut = Console.Out;
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            try
            {
                // 0xA3 has the top bits 10, the context-specific class. 0x61 has the top bits 01,
                // the application class.
                ASN1Decoder.dumpASN1Tag(0xA3);
                ASN1Decoder.dumpASN1Tag(0x61);
            }
            finally
            {
                Console.SetOut(oldOut);
            }
            // Removing "\r" makes the check independent of the platform's Console line ending.
            Assert.Contains("Tag Value: 0xA3\nClass    : CONTEXT\n", console.ToString().Replace("\r", ""));
            Assert.Contains("Tag Value: 0x61\nClass    : APPLICATION\n", console.ToString().Replace("\r", ""));
        }
    }
}
