/*
 * Looks up one present device by its instance ID through a Setup API device information set. It
 * reads each HSSetupDiGetDeviceRegistryPropertyEnum property into a dictionary, decoding hardware
 * IDs as a list and the description as one string. The set is destroyed in the finally block on
 * every path that created it.
 */
using System;
using System.Collections.Generic;
using TaltaRen.Native;

namespace TaltaRen
{
    /// <summary>
    /// Device registry properties read through SetupDiGetDeviceRegistryProperty (SPDRP_* values).
    /// </summary>
    public enum HSSetupDiGetDeviceRegistryPropertyEnum : int
    {
        DriverDesc = 0x00000000,
        HardwareID = 0x00000001
    }

    /// <summary>
    /// Windows' Setup API: the Plug and Play properties of a device.
    /// </summary>
    public static class HSSetupAPI
    {
        /// <summary>
        /// Reads the driver description (string) and the hardware IDs (List&lt;string&gt;) of the
        /// device with the given instance ID.
        /// @return SUCCESS when the device is found.
        /// </summary>
        public static CommonReturnCode GetPnPDevicePropertiesByDeviceID(string deviceId,
            ref Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> properties)
        {
            CommonReturnCode retVal = CommonReturnCode.FAIL;
            // -1 is INVALID_HANDLE_VALUE, the failure result of SetupDiGetClassDevsW, and here it
            // also marks that there is no set to destroy.
            IntPtr devInfoSet = new IntPtr(-1);

            // The caller's dictionary is replaced first, so on any failure it comes back empty
            // rather than null.
            properties = new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>();

            try
            {
                devInfoSet = NativeMethods.SetupDiGetClassDevsW(IntPtr.Zero, deviceId, IntPtr.Zero,
                    NativeMethods.DIGCF_ALLCLASSES | NativeMethods.DIGCF_PRESENT);
                if (devInfoSet == new IntPtr(-1))
                {
                    return CommonReturnCode.CALLFAIL;
                }

                NativeMethods.SP_DEVINFO_DATA devInfo = new NativeMethods.SP_DEVINFO_DATA();
                devInfo.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(devInfo);

                // Only the first member (index 0) is read; when no device matches, retVal stays
                // FAIL.
                if (NativeMethods.SetupDiEnumDeviceInfo(devInfoSet, 0, ref devInfo) == true)
                {
                    foreach (HSSetupDiGetDeviceRegistryPropertyEnum property in Enum.GetValues(typeof(HSSetupDiGetDeviceRegistryPropertyEnum)))
                    {
                        // A property longer than 4096 bytes makes the call fail and is left out,
                        // while the method still returns SUCCESS.
                        byte[] buffer = new byte[4096];
                        int regType = 0;
                        int required = 0;

                        if (NativeMethods.SetupDiGetDeviceRegistryPropertyW(devInfoSet, ref devInfo, (int)property,
                                out regType, buffer, buffer.Length, out required) == true)
                        {
                            // Cuts the buffer to the bytes actually written, so decoding sees no
                            // leftover zeros beyond the value.
                            Array.Resize(ref buffer, required);
                            // DriverDesc is decoded as UTF-16 text with its terminating NULs
                            // trimmed.
                            properties[property] = (property == HSSetupDiGetDeviceRegistryPropertyEnum.HardwareID) ?
                                (object)ConversionUtilities.ASCIIByteArrayToArrayOfUnicodeStrings(buffer) :
                                System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
                        }
                    }

                    retVal = CommonReturnCode.SUCCESS;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: Exception occurred - {1}.", Utilities.__FUNCTION__, e.Message);
                retVal = CommonReturnCode.GENERAL_EXCEPTION;
            }
            finally
            {
                if (devInfoSet != new IntPtr(-1))
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(devInfoSet);
                }
            }

            return retVal;
        }
    }
}
