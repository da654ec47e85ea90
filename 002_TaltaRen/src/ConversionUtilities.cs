/*
 * Converts values between .NET types and raw byte, hex, Base64, UTF-8, ASCII and unmanaged-memory
 * forms through independent static methods that share no state. The padded, trimmed and pointer
 * variants are built on the simpler overloads: the fixed-width encoders call the one-argument
 * encoders, the trimming decoders call the plain decoders, and IntPtrToString reads bytes with
 * IntPtrToByteArray before decoding them as ASCII. Most methods catch their own exceptions, print
 * the message to the console and return null, String.Empty or IntPtr.Zero. Only byteArrayToBool,
 * byteArrayToInt32 and byteArrayToUInt32 print and then rethrow, so callers must be ready for
 * exceptions from those three.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TaltaRen
{
    public static class ConversionUtilities
    {

        /// <summary>
        /// BitConverter gives one byte for a bool, 1 for true and 0 for false. The length check
        /// holds the result to that single byte, and any failure is printed and returned as null
        /// instead of being thrown.
        /// </summary>
        public static byte[] boolToByteArray(bool value)
        {
            byte[] convBytes = null;
            int oputLengthInBytes = 1;

            try
            {
                convBytes = BitConverter.GetBytes(value);

                if (convBytes == null)
                {
                    throw new Exception("failed to convert boolean value to byte array");
                }

                if (oputLengthInBytes != convBytes.Length)
                {
                    throw new Exception(
                        String.Format("Expected size of returned byte representation of bool ({0}) does not match the length of the converted byte array ({1})"
                         , oputLengthInBytes
                         , convBytes.Length
                     ));
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
                convBytes = null;
            }

            return convBytes;
        }

        /// <summary>
        /// Accepts exactly one byte, and any nonzero byte reads as true. A null or wrong-length
        /// array is printed and then rethrown to the caller instead of being turned into false.
        /// </summary>
        public static bool byteArrayToBool(byte[] value)
        {
            bool retVal = false;

            try
            {
                if (value == null)
                {
                    throw new Exception("byte array is invalid");
                }

                if (value.Length != 1)
                {
                    throw new Exception("byte array length is not equal to 1");
                }

                retVal = BitConverter.ToBoolean(value, 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", ex.Message));
                throw ex;
            }

            return retVal;
        }

        /// <summary>
        /// Returns four bytes in the machine's byte order, so on little-endian hardware 258 becomes
        /// 02 01 00 00, and returns null on failure.
        /// </summary>
        public static byte[] Int32ToByteArray(int value)
        {
            byte[] convBytes = null;

            try
            {
                convBytes = BitConverter.GetBytes(value);

                if (convBytes == null)
                {
                    throw new Exception("failed to convert Int32 value to byte array");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
                convBytes = null;
            }

            return convBytes;
        }

        /// <summary>
        /// Reads an Int32 in the machine's byte order from the start of the array; a null array is
        /// printed and rethrown.
        /// </summary>
        public static int byteArrayToInt32(byte[] content)
        {
            int iReturn = 0;

            try
            {
                if (content == null)
                {
                    throw new Exception("byte array is invalid");
                }

                // Longer arrays are read from their first four bytes only, and any bytes after
                // those are ignored.
                if (content.Length >= 4)
                {
                    iReturn = BitConverter.ToInt32(content, 0);
                }
                else
                {
                    // Shorter input is copied into the low-index bytes of a zeroed four-byte
                    // buffer. On little-endian hardware 01 02 becomes 01 02 00 00 and reads as
                    // 513, and an empty array reads as 0.
                    byte[] padded = new byte[4];
                    Array.Copy(content, padded, content.Length);
                    iReturn = BitConverter.ToInt32(padded, 0);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
                throw e;
            }

            return iReturn;
        }

        /// <summary>
        /// Unsigned counterpart of Int32ToByteArray: four bytes in machine order, null on failure.
        /// </summary>
        public static byte[] UInt32ToByteArray(UInt32 value)
        {
            byte[] convBytes = null;

            try
            {
                convBytes = BitConverter.GetBytes(value);

                if (convBytes == null)
                {
                    throw new Exception("failed to convert Int32 value to byte array");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
                convBytes = null;
            }

            return convBytes;
        }

        /// <summary>
        /// Pads and rethrows exactly as byteArrayToInt32 does, but reads the value unsigned, so FF
        /// FF FF FF gives 4294967295 rather than -1.
        /// </summary>
        public static uint byteArrayToUInt32(byte[] content)
        {
            uint uiReturn = 0;

            try
            {
                if (content == null)
                {
                    throw new Exception("byte array is invalid");
                }

                if (content.Length >= 4)
                {
                    uiReturn = BitConverter.ToUInt32(content, 0);
                }
                else
                {
                    byte[] padded = new byte[4];
                    Array.Copy(content, padded, content.Length);
                    uiReturn = BitConverter.ToUInt32(padded, 0);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));

                throw e;
            }

            return uiReturn;
        }
        
        /// <summary>
        /// A null string returns null rather than throwing; an empty string gives an empty array.
        /// </summary>
        public static byte[] UTF8StringToByteArray(string value)
        {
            byte[] retBytes = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("input string is invalid.");
                }

                retBytes = Encoding.UTF8.GetBytes(value);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));

                retBytes = null;
            }

            return retBytes;
        }

        /// <summary>
        /// Builds a fixed-width field: the whole buffer is first filled with paddingByte, then the
        /// UTF-8 bytes are copied over its start. For example "abc" with length 5 and padding 0x20
        /// gives 61 62 63 20 20, and "abcdef" with length 4 gives 61 62 63 64. Truncation counts
        /// bytes, not characters.
        /// </summary>
        public static byte[] UTF8StringToByteArray(string value, int outputLength, byte paddingByte)
        {
            byte[] outputData = null;
            byte[] utf8Output = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("string value is null.");
                }

                if (outputLength <= 0)
                {
                    throw new Exception("output byte array length should be greater than zero.");
                }

                outputData = new byte[outputLength];

                //set the padding
                for (int i = 0; i < outputLength; i++)
                {
                    outputData[i] = paddingByte;
                }

                // The one-argument overload returns null only for a null string, and value was
                // checked above, so the Length access below has a non-null array.
                utf8Output = UTF8StringToByteArray(value);

                if (utf8Output.Length > outputLength)
                {
                    Array.Copy(utf8Output, 0, outputData, 0, outputLength);
                }
                else
                {
                    Array.Copy(utf8Output, 0, outputData, 0, utf8Output.Length);
                }
            }
            catch (Exception e)
            {
                // A null string or a length of zero or less returns null, not a padded buffer.
                outputData = null;
                utf8Output = null;

                Console.WriteLine(e.Message);
            }

            return outputData;
        }

        public static string ByteArrayToUTF8String(byte[] value)
        {
            string retVal = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("value array is invalid");
                }

                // The whole array is decoded; invalid UTF-8 sequences become U+FFFD replacement
                // characters.
                retVal = Encoding.UTF8.GetString(value, 0, value.Length);
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Wraps the one-argument decoder and returns null whenever it does.
        /// </summary>
        public static string ByteArrayToUTF8String(byte[] value, bool trimEnd)
        {
            string retString = null;

            try
            {
                retString = ByteArrayToUTF8String(value);

                if (retString == null)
                {
                    throw new Exception("failed to convert byte array to string.");
                }

                if (trimEnd == true)
                {
                    // TrimEnd(null) removes trailing whitespace only, so zero bytes left by a
                    // padded field survive as '\0' characters.
                    retString = retString.TrimEnd(null);
                }
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                retString = null;
            }

            return retString;
        }

        /// <summary>
        /// Decodes count bytes starting at index. The checks below require index to lie inside the
        /// array and index plus count to stay within it: for a 10-byte array, index 4 with count 6
        /// passes and count 7 returns null. An empty array rejects every index.
        /// </summary>
        public static string ByteArrayToUTF8String(byte[] value, int index, int count)
        {
            string retVal = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("input array is NULL.");
                }

                if (index > (value.Length - 1))
                {
                    throw new Exception("starting index is greater than array size.");
                }

                if (count > value.Length)
                {
                    throw new Exception("count of bytes to decode is greater than array size.");
                }

                if (count > (value.Length - index))
                {
                    throw new Exception("count of bytes to copy is greater than remaining bytes from supplied offset");
                }

                retVal = Encoding.UTF8.GetString(value, index, count);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                retVal = null;
            }

            return retVal;
        }
        
        /// <summary>
        /// ASCII encoding writes each character outside 0–127 as '?' (0x3F) instead of failing.
        /// </summary>
        public static byte[] UTF8StringToASCIIByteArray(string value)
        {
            byte[] retBytes = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("string value is null");
                }
                
                retBytes = ASCIIEncoding.ASCII.GetBytes(value);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                retBytes = null;
            }

            return retBytes;
        }

        /// <summary>
        /// Same fill-then-copy fixed-width field as the UTF-8 overload, with ASCII bytes: "hi" with
        /// length 4 and padding 0x00 gives 68 69 00 00.
        /// </summary>
        public static byte[] UTF8StringToASCIIByteArray(string value, int outputLength, byte paddingByte)
        {
            byte[] outputData = null;
            byte[] utf8Output = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("string value is null.");
                }

                if (outputLength <= 0)
                {
                    throw new Exception("output byte array length should be greater than zero.");
                }

                

                outputData = new byte[outputLength];

                //set the padding
                for (int i = 0; i < outputLength; i++)
                {
                    outputData[i] = paddingByte;
                }

                utf8Output = UTF8StringToASCIIByteArray(value);

                if (utf8Output.Length > outputLength)
                {
                    Array.Copy(utf8Output, 0, outputData, 0, outputLength);
                }
                else
                {
                    Array.Copy(utf8Output, 0, outputData, 0, utf8Output.Length);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0}: Exception Occurred - {1}.",
                       Utilities.__FUNCTION__, e.Message));

                // A null string or non-positive length returns null.
                outputData = null;
                utf8Output = null;
            }

            return outputData;
        }

        /// <summary>
        /// Decodes the whole array as ASCII; bytes above 0x7F become '?'. A null array returns
        /// null.
        /// </summary>
        public static string ASCIIByteArrayToUTF8String(byte[] value)
        {
            string retVal = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("value array is invalid");
                }

                retVal = ASCIIEncoding.ASCII.GetString(value, 0, value.Length);
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                retVal = null;
            }

            return retVal;
        }

        public static string ASCIIByteArrayToUTF8String(byte[] value, bool trimEnd)
        {
            string retString = null;

            try
            {
                retString = ASCIIByteArrayToUTF8String(value);

                if (retString == null)
                {
                    throw new Exception("failed to convert byte array to string.");
                }

                if (trimEnd == true)
                {
                    // Only trailing whitespace is trimmed, so trailing '\0' characters are kept,
                    // as in the UTF-8 counterpart.
                    retString = retString.TrimEnd(null);
                }
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                retString = null;
            }

            return retString;
        }

        /// <summary>
        /// Applies the same bounds checks as the UTF-8 range overload, then decodes as ASCII.
        /// </summary>
        public static string ASCIIByteArrayToUTF8String(byte[] value, int index, int count)
        {
            string retVal = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("input array is NULL.");
                }

                if (index > (value.Length - 1))
                {
                    throw new Exception("starting index is greater than array size.");
                }

                if (count > value.Length)
                {
                    throw new Exception("count of bytes to decode is greater than array size.");
                }

                if (count > (value.Length - index))
                {
                    throw new Exception("count of bytes to copy is greater than remaining bytes from supplied offset");
                }

                retVal = ASCIIEncoding.ASCII.GetString(value, index, count);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Splits a block of UTF-16 little-endian strings, each ended by a 00 00 code unit, with
        /// the list ended by an empty string. For example, bytes 41 00 42 00 00 00 43 00 00 00 00
        /// 00 give "AB" and "C". A null or empty array returns null.
        /// </summary>
        public static List<string> ASCIIByteArrayToArrayOfUnicodeStrings(byte[] value)
        {
            int currentIndex = 0;
            int currentEndIndex = 0;
            string tempString = null;

            List<string> retList = null;

            try
            {
                if (value == null)
                {
                    throw new Exception("byte array argument is null");
                }

                if (value.Length == 0)
                {
                    throw new Exception("byte array length is invalid");
                }

                while (currentIndex < value.Length)
                {
                    currentEndIndex = currentIndex;

                    // Fewer than two bytes left means no whole code unit remains, so parsing ends.
                    if ((currentEndIndex + 1) >= value.Length)
                    {
                        break;
                    }

                    // A 00 00 pair at the start of a string is the empty string that ends the
                    // list.
                    if ((value[currentEndIndex] == 0) 
                        && (value[currentEndIndex+1] == 0))
                    {
                        break;
                    }

                    // Steps through whole two-byte code units from the string's start, testing
                    // only pairs at even offsets from it. A zero high byte of one character
                    // followed by a zero low byte of the next is never read as a terminator.
                    while (((currentEndIndex + 1) < value.Length)
                        && ((value[currentEndIndex] != 0) 
                        || (value[currentEndIndex + 1] != 0)))
                    {
                        currentEndIndex = currentEndIndex + 2;
                    }

                    // A string that runs to the end of the data with no terminator is not added.
                    if ((currentEndIndex + 1) >= value.Length)
                    {
                        break;
                    }

                    // The byte count excludes the terminator, and the next string starts just past
                    // the two zero bytes.
                    tempString = Encoding.Unicode.GetString(value, currentIndex, currentEndIndex - currentIndex);
                    currentIndex = currentEndIndex + 2;

                    // The list is created only when the first string is found, so input whose
                    // first pair is 00 00, or whose only string is unterminated, returns null.
                    if (retList == null)
                    {
                        retList = new List<string>();
                    }

                    retList.Add(tempString);          
                }
            }
            catch (Exception e)
            {
                // After an exception the list is emptied but still returned, so the caller gets an
                // empty list if one was created, otherwise null.
                if (retList != null)
                {
                    retList.Clear();
                }

                Console.WriteLine(string.Format("Exception Occurred - {0}", e.Message));
            }
            
            return retList;
        }


        /// <summary>
        /// Parses a 16-digit timestamp into a UTC DateTime: characters 0–3 are the year, then two
        /// digits each for month, day, hour, minute, second and the final field. Null, empty or any
        /// other length returns null silently.
        /// </summary>
        public static DateTime? UtcTimeStringToDateTime(string utcTime)
        {
            DateTime? currentUtcDate;

            currentUtcDate = null;

            try
            {
                if (!string.IsNullOrEmpty(utcTime))
                {
                    if (utcTime.Length == 16)
                    {
                        Int32 calYear = Int32.Parse(utcTime.Substring(0, 4));
                        Int32 calMonth = Int32.Parse(utcTime.Substring(4, 2));
                        Int32 calDay = Int32.Parse(utcTime.Substring(6, 2));

                        Int32 calHour = Int32.Parse(utcTime.Substring(8, 2));
                        Int32 calMinute = Int32.Parse(utcTime.Substring(10, 2));
                        Int32 calSecond = Int32.Parse(utcTime.Substring(12, 2));
                        // The final two digits go straight in as milliseconds, so "07" gives 7 ms
                        // and "70" gives 70 ms; they can never exceed 99.
                        Int32 calMillisecond = Int32.Parse(utcTime.Substring(14, 2));

                        // Values DateTime rejects, such as month 13, and non-numeric digits throw;
                        // the catch below prints the message and the method returns null.
                        currentUtcDate = new DateTime(calYear, calMonth, calDay, calHour, calMinute, calSecond, calMillisecond, DateTimeKind.Utc);
                    }                        
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return currentUtcDate;
        }

        /// <summary>
        /// Returns the low bitSize bits of value as '0' and '1' characters, most significant first,
        /// by recursing on value shifted right one place. A bitSize of 1 or less still yields one
        /// character.
        /// </summary>
        public static string IntegerToBinaryString(Int32 value, Int32 bitSize)
        {
            try
            {
                // For value 5 and bitSize 4, the recursion bottoms out at value 0 with bitSize 1,
                // giving "0", and then appends 1, 0 and 1 on the way back to give "0101". The null
                // branch joins with a char as an empty string.
                return (bitSize > 1 ? IntegerToBinaryString(value >> 1, bitSize - 1) : null) + "01"[value & 1];
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return string.Empty;

        }        

        /// <summary>
        /// BitConverter writes uppercase pairs joined by dashes, such as "12-FF-15", and the dashes
        /// are replaced by seperator, so the default gives "12FF15". A null array returns
        /// String.Empty, not null.
        /// </summary>
        public static string ByteArrayToHexString(byte[] value, string seperator = "")
        {
            try
            {
                if (value == null)
                {
                    throw new Exception("Hex string argument is invalid");
                }

                return BitConverter.ToString(value)?.Replace("-", seperator);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return String.Empty;
        }

        /// <summary>
        /// Parses two hex digits per byte in either case, so "12 ff 15" becomes 12 FF 15. Null
        /// input or a string that is empty after stripping returns null.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            try
            {
                if (hex == null)
                {
                    throw new Exception("Hex string argument is invalid");
                }

                //add for parsing "12 ff 15" and 12 ff 15 into 12ff15
                hex = hex.Replace(" ", "");
                hex = hex.Replace("\t", "");

                int NumberChars = hex.Length;

                if (NumberChars > 0)
                {
                    // With an odd digit count the last Substring call runs past the end and
                    // throws, so the method prints the error and returns null.
                    byte[] bytesArray = new byte[NumberChars / 2];

                    for (int i = 0; i < NumberChars; i += 2)
                    {
                        bytesArray[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                    }

                    return bytesArray;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return null;
        }


        /// <summary>
        /// Null returns null; an empty array gives an empty string.
        /// </summary>
        public static string ByteArrayToBase64String(byte[] value)
        {
            try
            {
                if (value == null)
                {
                    throw new Exception("byte array argument is invalid");
                }

                return Convert.ToBase64String(value);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return null;
        }

        /// <summary>
        /// Null or empty returns null, and malformed Base64 throws FormatException, which is caught
        /// so the method also returns null.
        /// </summary>
        public static byte[] Base64StringToBytes(string value)
        {
            try
            {
                if (value == null || value == string.Empty)
                {
                    throw new Exception("string argument is invalid");
                }

                return Convert.FromBase64String(value);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return null;
        }

        
        /// <summary>
        /// Copies size bytes from unmanaged memory into a new array. A zero pointer or negative
        /// size returns null, and a size of 0 gives an empty array.
        /// </summary>
        public static byte[] IntPtrToByteArray(IntPtr ptr, int size)
        {
            byte[] convByteArray = null;

            try
            {
                if (ptr == IntPtr.Zero)
                {
                    throw new Exception("IntPtr is invalid");
                }

                if (size < 0)
                {
                    throw new Exception("size is less than or equal to zero");
                }

                convByteArray = new byte[size];
                Marshal.Copy(ptr, convByteArray, 0, size);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return convByteArray;
        }

        
        /// <summary>
        /// Reads size bytes from the pointer and decodes them as ASCII, so bytes above 0x7F become
        /// '?' and zero bytes remain as '\0'. Every failure returns String.Empty rather than null.
        /// </summary>
        public static String IntPtrToString(IntPtr ptr, int size)
        {
            string returnString = String.Empty;
            byte[] convByteArray = null;

            try
            {
                if (ptr == IntPtr.Zero)
                {
                    throw new Exception("IntPtr is invalid");
                }

                if (size < 0)
                {
                    throw new Exception("size is less than or equal to zero");
                }

                convByteArray = IntPtrToByteArray(ptr, size);

                if (convByteArray != null)
                {
                    returnString = ASCIIByteArrayToUTF8String(convByteArray);
                }
                else
                {
                    returnString = String.Empty;
                }
            }
            catch (Exception e)
            {
                returnString = String.Empty;
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return returnString;
        }

        
        /// <summary>
        /// Same as the two-argument overload, with trailing whitespace removed when trimEnd is
        /// true; trailing '\0' characters are not removed.
        /// </summary>
        public static String IntPtrToString(IntPtr ptr, int size, bool trimEnd)
        {
            string returnString = String.Empty;

            byte[] convByteArray = null;

            try
            {
                if (ptr == IntPtr.Zero)
                {
                    throw new Exception("IntPtr is invalid");
                }

                if (size < 0)
                {
                    throw new Exception("size is less than or equal to zero");
                }

                convByteArray = IntPtrToByteArray(ptr, size);

                if (convByteArray != null)
                {
                    returnString = ASCIIByteArrayToUTF8String(convByteArray, trimEnd);
                }
                else
                {
                    returnString = String.Empty;
                }
            }
            catch (Exception e)
            {
                returnString = String.Empty;
                Console.WriteLine(string.Format("Exception Occurred - {0}.", e.Message));
            }

            return returnString;
        }

        /// <summary>
        /// Copies the string from the enumeration's ToStringValue call into unmanaged memory as
        /// ANSI text and returns the pointer, or IntPtr.Zero on failure.
        /// </summary>
        public static IntPtr EnumStringValueToIntPtr(Enum enumeration)
        {
            IntPtr ptrReturn = IntPtr.Zero;

            try
            {
                // StringToHGlobalAnsi allocates with AllocHGlobal, so the caller owns the memory
                // and must release it with Marshal.FreeHGlobal.
                ptrReturn = Marshal.StringToHGlobalAnsi(enumeration.ToStringValue());
            }
            catch (Exception e)
            {
                ptrReturn = IntPtr.Zero;
                Console.WriteLine(string.Format("{0}: Exception occurred - {1}.",
                             Utilities.__FUNCTION__, e.Message));
            }

            return ptrReturn;
        }
    }
}
