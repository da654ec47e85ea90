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
                // PtrToStringAuto reads until a null character, so three zero bytes follow the
                // copy: the string then ends inside the buffer in either character width, even
                // when the input has no terminator of its own or an odd byte count.
                Array.Resize(ref bytes, bytes.Length + 3);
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
