using System;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Drives the stand-ins' virtual device (stubs/LAYOUT.txt): one temporary SCARD_STUB_DIR for the
    /// test run, readers as directories, a card as an atr file beside its contents.
    /// </summary>
    public static class StubDevice
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "scard-stub-" + Guid.NewGuid().ToString("N"));

        static StubDevice()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("SCARD_STUB_DIR", Root);
        }

        public static string Reader(string reader)
        {
            return Path.Combine(Root, reader);
        }

        public static void AddReader(string reader)
        {
            Directory.CreateDirectory(Reader(reader));
        }

        public static void RemoveReader(string reader)
        {
            Directory.Delete(Reader(reader), true);
        }

        /// <summary>
        /// Writes a file of a reader (or of the root when reader is null) atomically.
        /// </summary>
        public static void Write(string reader, string name, string text)
        {
            string dir = (reader == null) ? Root : Reader(reader);
            string tmp = Path.Combine(dir, "." + name + ".tmp");
            File.WriteAllText(tmp, text);
            if (File.Exists(Path.Combine(dir, name)))
            {
                File.Replace(tmp, Path.Combine(dir, name), null);
            }
            else
            {
                File.Move(tmp, Path.Combine(dir, name));
            }
        }

        public static void Delete(string reader, string name)
        {
            File.Delete(Path.Combine((reader == null) ? Root : Reader(reader), name));
        }

        public static void InsertCard(string reader, string atr, string serial = "0011223344", string pin = "1234")
        {
            AddReader(reader);
            Write(reader, "serial", serial);
            Write(reader, "pin", pin);
            Write(reader, "atr", atr);
        }

        public static void RemoveCard(string reader)
        {
            Delete(reader, "atr");
        }

        /// <summary>
        /// Waits up to ten seconds for a condition that another thread makes true.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; (i < 200) && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
