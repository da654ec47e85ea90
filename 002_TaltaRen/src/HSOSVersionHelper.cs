/*
 * Both checks ask Windows to compare the running system against a filled-in OSVERSIONINFOEX
 * through VerifyVersionInfoW. The condition mask comes from chained VerSetConditionMask calls.
 * Each method first returns false on any platform other than Win32NT, so the kernel32 imports are
 * never reached there.
 */
using System;
using TaltaRen.Native;

namespace TaltaRen
{
    /// <summary>
    /// Windows' version helpers (VersionHelpers.h). Off Windows both answer false without calling
    /// Windows.
    /// </summary>
    public static class HSOSVersionHelper
    {
        /// <summary>
        /// True on Windows 8 (6.2) or later.
        /// </summary>
        public static bool IsWindows8OrGreater()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }

            // Only major 6 and minor 2 are set; the service pack major is left at zero, so that
            // third test passes on any pack.
            NativeMethods.OSVERSIONINFOEX info = new NativeMethods.OSVERSIONINFOEX() { dwMajorVersion = 6, dwMinorVersion = 2 };
            info.dwOSVersionInfoSize = System.Runtime.InteropServices.Marshal.SizeOf(info);

            // Each call adds one field's operator to the mask and returns the new mask, so the
            // three results must be chained.
            ulong mask = NativeMethods.VerSetConditionMask(0, NativeMethods.VER_MAJORVERSION, NativeMethods.VER_GREATER_EQUAL);
            mask = NativeMethods.VerSetConditionMask(mask, NativeMethods.VER_MINORVERSION, NativeMethods.VER_GREATER_EQUAL);
            mask = NativeMethods.VerSetConditionMask(mask, NativeMethods.VER_SERVICEPACKMAJOR, NativeMethods.VER_GREATER_EQUAL);

            return NativeMethods.VerifyVersionInfoW(ref info,
                NativeMethods.VER_MAJORVERSION | NativeMethods.VER_MINORVERSION | NativeMethods.VER_SERVICEPACKMAJOR, mask);
        }

        /// <summary>
        /// True on a server edition of Windows (product type other than workstation).
        /// </summary>
        public static bool IsWindowsServer()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }

            NativeMethods.OSVERSIONINFOEX info = new NativeMethods.OSVERSIONINFOEX() { wProductType = NativeMethods.VER_NT_WORKSTATION };
            info.dwOSVersionInfoSize = System.Runtime.InteropServices.Marshal.SizeOf(info);

            ulong mask = NativeMethods.VerSetConditionMask(0, NativeMethods.VER_PRODUCT_TYPE, NativeMethods.VER_EQUAL);

            // Asks whether the product type equals workstation and negates the answer, so any
            // other product type gives true.
            return !NativeMethods.VerifyVersionInfoW(ref info, NativeMethods.VER_PRODUCT_TYPE, mask);
        }
    }
}
