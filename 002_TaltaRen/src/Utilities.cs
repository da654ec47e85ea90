using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using TaltaRen.Native;

namespace TaltaRen
{
    /// <summary>
    /// General helpers: the calling function's name, console entries, Win32 errors, hex dumps and
    /// loading of native libraries.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Name of the method that reads this property.
        /// </summary>
        public static string __FUNCTION__
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return new StackFrame(1, false).GetMethod()?.Name ?? "";
            }
        }

        /// <summary>
        /// Writes one line to the console, time-stamped when asked.
        /// @return int - always zero.
        /// </summary>
        public static int DebugConsoleEntry(string entry, bool timeStamp)
        {
            if (timeStamp == true)
            {
                entry = DateTime.Now.ToString(@"dd\/MM\/yyyy h\:mm\:ss tt") + " : " + entry;
            }

            Console.WriteLine(entry);

            return 0;
        }

        /// <summary>
        /// Writes one line for the given function to the console, time-stamped when asked.
        /// @return int - always zero.
        /// </summary>
        public static int DebugConsoleEntry(string function, string entry, bool timeStamp)
        {
            return DebugConsoleEntry(function + " : " + entry, timeStamp);
        }

        /// <summary>
        /// The last Win32 error of a P/Invoke call made with SetLastError.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// The system's text for an error code; never null.
        /// </summary>
        public static string GetLastErrorMessage(int errorCode)
        {
            try
            {
                return new Win32Exception(errorCode).Message ?? string.Format("Error 0x{0:X8}", errorCode);
            }
            catch (Exception)
            {
                return string.Format("Error 0x{0:X8}", errorCode);
            }
        }

        /// <summary>
        /// Hex bytes in rows of 16; every row after the first starts with indent. No line end
        /// follows the last row.
        /// </summary>
        public static string DumpHex(byte[] value, int length, string indent)
        {
            StringBuilder sbuild = new StringBuilder();

            length = Math.Min(length, (value == null) ? 0 : value.Length);
            for (int row = 0; row < length; row += 16)
            {
                sbuild.Append((row == 0) ? "" : "\n" + indent);
                sbuild.Append(BitConverter.ToString(value, row, Math.Min(16, length - row)).Replace("-", " "));
            }

            return sbuild.ToString();
        }

        /// <summary>
        /// Hex bytes in rows of 16, each followed by its printable ASCII text and a line end;
        /// every row starts with indent.
        /// </summary>
        public static string DumpHexWithAscii(byte[] value, int length, string indent = "")
        {
            StringBuilder sbuild = new StringBuilder();

            length = Math.Min(length, (value == null) ? 0 : value.Length);
            for (int row = 0; row < length; row += 16)
            {
                int count = Math.Min(16, length - row);

                sbuild.Append(indent);
                sbuild.Append(BitConverter.ToString(value, row, count).Replace("-", " ").PadRight(48));
                for (int index = row; index < row + count; index++)
                {
                    sbuild.Append(((value[index] >= 0x20) && (value[index] < 0x7F)) ? (char)value[index] : '.');
                }
                sbuild.Append("\n");
            }

            return sbuild.ToString();
        }

        /// <summary>
        /// Loads a native library by name.
        /// @return IntPtr - the module handle, IntPtr.Zero on failure.
        /// </summary>
        public static IntPtr loadLibrary(string libraryName)
        {
            try
            {
                return NativeMethods.LoadLibrary(libraryName);
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: Exception occurred - {1}.", Utilities.__FUNCTION__, e.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Frees a library loaded by loadLibrary.
        /// </summary>
        public static CommonReturnCode freeLibrary(IntPtr hModule)
        {
            try
            {
                return NativeMethods.FreeLibrary(hModule) ? CommonReturnCode.OK : CommonReturnCode.CALLFAIL;
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: Exception occurred - {1}.", Utilities.__FUNCTION__, e.Message);
                return CommonReturnCode.GENERAL_EXCEPTION;
            }
        }

        /// <summary>
        /// Maps a library export onto a delegate of type T.
        /// </summary>
        public static CommonReturnCode mapDLLFuncPtrToDelegate<T>(IntPtr hModule, string functionName, ref T functionDelegate) where T : class
        {
            try
            {
                IntPtr functionPtr = NativeMethods.GetProcAddress(hModule, functionName);
                if (functionPtr == IntPtr.Zero)
                {
                    return CommonReturnCode.CALLFAIL;
                }

                functionDelegate = Marshal.GetDelegateForFunctionPointer(functionPtr, typeof(T)) as T;
                return (functionDelegate != null) ? CommonReturnCode.OK : CommonReturnCode.FAIL;
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: Exception occurred - {1}.", Utilities.__FUNCTION__, e.Message);
                return CommonReturnCode.GENERAL_EXCEPTION;
            }
        }

        /// <summary>
        /// The value's [StringValue] text, null when it has none.
        /// </summary>
        public static string ToStringValue(this Enum value)
        {
            System.Reflection.FieldInfo field = value.GetType().GetField(value.ToString());
            StringValueAttribute[] attributes = (field == null) ? null :
                (StringValueAttribute[])field.GetCustomAttributes(typeof(StringValueAttribute), false);

            return ((attributes != null) && (attributes.Length > 0)) ? attributes[0].Value : null;
        }
    }
}
