using System;
using System.Runtime.InteropServices;

namespace TaltaRen
{
    public static class ByteArrayxtension
    {
        public static string ToStringAuto(this byte[] bytes)
        {
            string res = string.Empty;
            IntPtr ptr = IntPtr.Zero;

            try
            {
                // The bytes are copied to unmanaged memory without a terminator added.
                // PtrToStringAuto reads until a null character, so the input should contain its
                // own terminator in the platform's default character width.
                ptr = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                res = Marshal.PtrToStringAuto(ptr);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }

            return res;
        }
    }
}
