/*
 * Declares the kernel32 and setupapi entry points, structures and constants for three jobs:
 * loading libraries and resolving exports, checking the Windows version, and reading device
 * properties. Structures are laid out sequentially to match their native counterparts. Callers set
 * each size field before a call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TaltaRen.Native
{
    /// <summary>
    /// P/Invoke declarations of the Windows API that TaltaRen calls.
    /// </summary>
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern IntPtr LoadLibrary(string lpLibFileName);

        /// <summary>
        /// GetProcAddress exists only in an ANSI form, hence ExactSpelling with CharSet.Ansi. With
        /// BestFitMapping off, unmappable characters are not silently replaced.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, BestFitMapping = false)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Mirrors OSVERSIONINFOEXW: szCSDVersion is 128 inline UTF-16 characters, and
        /// dwOSVersionInfoSize must be set to Marshal.SizeOf of this struct before
        /// VerifyVersionInfoW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Type-mask bits naming which fields VerifyVersionInfoW compares; they are ORed together.
        /// </summary>
        public const uint VER_MINORVERSION = 0x0000001;
        public const uint VER_MAJORVERSION = 0x0000002;
        public const uint VER_SERVICEPACKMAJOR = 0x0000020;
        public const uint VER_PRODUCT_TYPE = 0x0000080;
        /// <summary>
        /// Comparison operators that VerSetConditionMask records for each field.
        /// </summary>
        public const byte VER_GREATER_EQUAL = 3;
        public const byte VER_EQUAL = 1;
        public const byte VER_NT_WORKSTATION = 1;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool VerifyVersionInfoW(ref OSVERSIONINFOEX lpVersionInformation, uint dwTypeMask, ulong dwlConditionMask);

        [DllImport("kernel32.dll")]
        public static extern ulong VerSetConditionMask(ulong dwlConditionMask, uint dwTypeBitMask, byte dwConditionMask);

        public const int DIGCF_PRESENT = 0x02;
        public const int DIGCF_ALLCLASSES = 0x04;
        /// <summary>
        /// The last error SetupDiEnumDeviceInfo sets once the index passes the last device.
        /// </summary>
        public const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// cbSize must hold Marshal.SizeOf of this struct; the IntPtr member makes that 28 bytes in
        /// a 32-bit process and 32 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1) on failure, not IntPtr.Zero; the handle is released
        /// with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SetupDiGetClassDevsW(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, int Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// RequiredSize receives the byte length of the value.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
            int Property, out int PropertyRegDataType, byte[] PropertyBuffer, int PropertyBufferSize, out int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
    }
}
