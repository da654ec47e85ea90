using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;

namespace TaltaRen
{
	/// <summary>
	/// Formats DER data as tab-indented text. Every decoder takes offset at the tag byte and leaves
	/// it just past that tag's content, and container loops rely on this to count how many bytes
	/// their children used.
	/// </summary>
	public static class ASN1Decoder
	{
		// REF: http://www.obj-sys.com/asn1tutorial/node10.html
		// REF: http://docs.oracle.com/javase/1.4.2/docs/guide/security/cert3.html
		//
		// Decodes the entire ASN.1 data (which is treated as a single tag) 
		// into a formatted string and returns the string to the caller.
		//
		// The function will recursively walk the tag hierarchy to decode the tags and
		// its sub tags, indenting the tags accordingly in the formatted string.
		//
		/// <summary>
		/// Convert the ASN1 Raw data to formatted string format
		/// </summary>
		/// <param name="rawData"></param>
		/// <param name="rawDataSz"></param>
		/// <param name="outString"></param>
		/// <returns></returns>
		public static int convertASN1ToStringDump(Byte[] rawData, uint rawDataSz, ref string outString)
		{
			// The outer tag's result is passed back, so a blob cut short (its outer length
			// running past rawDataSz) or a nested tag that fails gives an error.
			int retValue = 0;
			int offset = 0;
			string outDumpString = "";

			try
			{
				// Only the first byte of rawData is decoded as one tag. Any bytes after that tag's
				// content are ignored.
				if ((rawData == null) || (rawDataSz == 0))
				{
					return (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}

				//Decode the ASN.1 tag:
				retValue = ASN1ProcessTagToString(rawData, rawDataSz, ref offset, 0, ref outDumpString);
				// Assigned only after the walk returns, so outString is left unchanged if the
				// check above fails.
				outString = outDumpString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);

				outString = "";
				// An exception here reports invalid parameters and clears the output. Most decode
				// failures are caught deeper down and never reach this handler.
				return (int)Defines.ReturnCode.RETURN_CODE_ERROR_INVALID_PARAMETERS;
			}

			return retValue;
		}

		/// <summary>
		/// Keeps the low five tag-number bits. For example, 0x30 (SEQUENCE, constructed) &amp; 0x1F
		/// = 0x10. High tag numbers (0x1F plus following bytes) are not handled.
		/// </summary>
		static byte typeMask = 0x1F;   //0b0001 1111

		/// <summary>
		/// These values are the top two bits of the tag byte. The dispatch and dumpASN1Tag below
		/// rely on them.
		/// </summary>
		enum ASN1Class : int
		{
			Universal = 0,
			Application = 0x40,
			Context = 0x80,
			Private = 0xC0,
		}

		enum ASN1Encoding : int
		{
			Primitive = 0,
			/// <summary>
			/// This is the constructed bit. When it is set, the content holds nested tags.
			/// </summary>
			Encoded = 0x20,
		}

		enum ASN1Type : int
		{
			BOOLEAN = 0x01,
			INTEGER = 0x02,
			BIT_STRING = 0x03,
			OCTET_STRING = 0x04,
			NULL = 0x05,
			OBJECT_IDENTIFIER = 0x06,
			SEQUENCE = 0x10,
			SET = 0x11,
			UTF8String = 0x0C,
			BMPString = 0x1E,
			PrintableString = 0x13,
			T61String = 0x14,
			IA5String = 0x16,
			UTCTime = 0x17,
		};

		/// <summary>
		/// Returns 0 when offset is outside the array. No case in the dispatch matches 0, so that
		/// tag falls to the skip branch.
		/// </summary>
		private static byte peekASN1TagType(byte[] rawData, int offset)
		{
			byte retVal = 0;

			try
			{
				retVal = (byte)((byte)rawData[offset] & typeMask);
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				retVal = 0;
			}
			return retVal;
		}

		static int ASN1ProcessTagToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				int tagLength = 0;
				string indentSpaces = "";
				string strValue = "";

				//Get the ASN1 tag type:
				byte type = peekASN1TagType(rawData, offset);

				//If we found a Context-XXX tag, then we need to get the underlying tag type:
				if ((rawData[offset] & (byte)ASN1Class.Private) == (byte)ASN1Class.Context)
				{
					// A primitive Context tag holds a value, not tags.
					bool isPrimitive = ((rawData[offset] & (byte)ASN1Encoding.Encoded) == 0);
					int subTagLen = 0;
					int bytesRead = 0;
					int prevOffset = 0;
					// Equals ~0xE0 = 0x1F, which leaves only the tag number.
					byte removeMask = unchecked((byte)~((byte)ASN1Class.Application | (byte)ASN1Class.Context | (byte)ASN1Encoding.Encoded));

					//Indent with tabs
					for (int x = 0; x < depth; x++)
					{
						indentSpaces = indentSpaces + '\t';
					}
					strValue = strValue + indentSpaces + "[" + ((byte)((byte)rawData[offset] & removeMask)) + "] {\n";

					//Decode the sequence in case something is there:
					retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref subTagLen);
					if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
					{
						throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
					}
					// The value of a primitive tag is shown as hex bytes.
					if (isPrimitive == true)
					{
						strValue = strValue + indentSpaces + '\t' + BitConverter.ToString(rawData, offset, subTagLen).Replace("-", "") + "\n";
						offset = offset + subTagLen;
						bytesRead = subTagLen;
					}
					// The content must be fully made of whole child tags. If a child stops the
					// offset from moving, bytesRead never grows and the loop does not end.
					while (bytesRead < subTagLen)
					{
						prevOffset = offset;

						// A failed child makes this tag fail too; the walk still goes on by how
						// far it moved offset.
						if (ASN1ProcessTagToString(rawData, rawDataSz, ref offset, depth + 1, ref strValue) != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
						{
							retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
						}

						bytesRead = bytesRead + (offset - prevOffset);
					}

					//Done with Context sub-tag:
					strValue = strValue + indentSpaces + "}\n";
				}
				else
				{
					switch (type)
					{
						case (int)ASN1Type.BOOLEAN:
							retValue = ASN1DecodeBooleanToString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.SEQUENCE:
							retValue = ASN1DecodeSequenceToString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.INTEGER:
							retValue = ASN1DecodeIntegerToString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.BIT_STRING:
							retValue = ASN1DecodeBitString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.OCTET_STRING:
							retValue = ASN1DecodeOctetString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.NULL:
							retValue = ASN1DecodeNULLToString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.OBJECT_IDENTIFIER:
							retValue = ASN1DecodeOIDToString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.SET:
							retValue = ASN1DecodeSetToString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.UTF8String:
							retValue = ASN1DecodeUTF8String(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.BMPString:
							retValue = ASN1DecodeBMPString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.PrintableString:
							retValue = ASN1DecodePrintableString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.T61String:
							retValue = ASN1DecodeT61String(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.IA5String:
							retValue = ASN1DecodeIA5String(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						case (int)ASN1Type.UTCTime:
							retValue = ASN1DecodeUTCTimeToString(rawData, rawDataSz, ref offset, depth, ref strValue);
							break;
						default:
							// The tag byte is read only to trigger an out-of-range exception at
							// the end of the buffer.
							_ = rawData[offset];
							// Unknown tags are skipped over their content, whatever the form of
							// their length.
							retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
							if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
							{
								throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
							}

							//Skip the number of bytes:
							offset = offset + tagLength;
							break;
					}
				}

				//Append the string:
				outString = outString + strValue;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
			}

			return retValue;
		}

		//ASN Type: BOOLEAN
		static int ASN1DecodeBooleanToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string tempString = null;
				string indentSpaces = null;
				int tagLength = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;

				tempString = tempString + getTagTypeString(typeFlags) + " ";
				// Only the first content byte is tested. Any non-zero value prints TRUE.
				if ((byte)rawData[offset] > 0x00)
				{
					tempString = tempString + "TRUE\n";
				}
				else
				{
					tempString = tempString + "FALSE\n";
				}

				outString = outString + tempString;
				offset = offset + tagLength;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: SEQUENCE
		static int ASN1DecodeSequenceToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string indentSpaces = null;
				int tagLength = 0, bytesRead = 0, prevOffset = 0;
				byte typeFlags = 0;
				string tempString = null;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;

				tempString = tempString + getTagTypeString(typeFlags) + " {\n";
				//Decode the sequence in case something is there:
				bytesRead = 0;
				// Children must use up exactly tagLength bytes. If they run past it, the overshoot
				// is added and the loop ends without a check.
				while (bytesRead < tagLength)
				{
					prevOffset = offset;
					if (ASN1ProcessTagToString(rawData, rawDataSz, ref offset, (depth + 1), ref tempString) != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
					{
						retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
					}
					bytesRead = bytesRead + (offset - prevOffset);
				}
				tempString = tempString + indentSpaces + "}\n";

				outString = outString + tempString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: INTEGER
		static int ASN1DecodeIntegerToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string tempString = null;
				string indentSpaces = null;
				int tagLength = 0;
				// Holds at most 32 bits. Values are printed as unsigned, so negative DER integers
				// show as large positive numbers.
				uint bigIntValue = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;
				tempString = tempString + getTagTypeString(typeFlags);

				//Note: only 1, 2 and 4 bytes are shown as numbers, other sizes as hex bytes:
				if (tagLength == 1)
				{
					bigIntValue = (byte)rawData[offset];
				}
				else if (tagLength == 2)
				{
					// BitConverter reads little-endian, but DER is big-endian, so the bytes are
					// swapped. For example, bytes 01 00 read as 0x0001, swap to 0x0100 and print
					// as 256.
					bigIntValue = (UInt16)(BitConverter.ToUInt16(rawData, offset));
					Byte[] temp = BitConverter.GetBytes(bigIntValue);
					Array.Reverse(temp, 0, 2);
					bigIntValue = BitConverter.ToUInt16(temp, 0);
				}
				else if (tagLength == 4)
				{
					bigIntValue = BitConverter.ToUInt32(rawData, offset);
					Byte[] temp = BitConverter.GetBytes(bigIntValue);
					Array.Reverse(temp);
					bigIntValue = BitConverter.ToUInt32(temp, 0);
				}
				else
				{
					// Such as a 20-byte serial number or an RSA modulus.
					tempString = tempString + " 0x" + BitConverter.ToString(rawData, offset, tagLength).Replace("-", "");
				}
				if ((tagLength == 1) || (tagLength == 2) || (tagLength == 4))
				{
					tempString = tempString + String.Format(" 0x{0:X} ({0} decimal)", bigIntValue);
				}
				tempString = tempString + "\n";

				//Advance the buffer pointer past the value:
				offset = offset + tagLength;
				outString = outString + tempString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: BIT STRING
		static int ASN1DecodeBitString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				int tagLength = 0;
				int bytesRead = 0;
				string tempString = null;
				string indentSpaces = null;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;

				//Print the tag type
				tempString = tempString + getTagTypeString(typeFlags) + " {\n";

				//Skip the first content byte
				offset = offset + 1;

				StringBuilder valueStr = new StringBuilder((tagLength - 1) * 2); //To make a hex string since it uses 2 chars / octet
				valueStr.Append(indentSpaces + '\t');
				bytesRead = 0;
				// The byte count is tagLength - 1 because the unused-bits byte has already been
				// consumed.
				while (bytesRead < tagLength - 1)
				{
					//Insert a newline every 16 bytes:
					if (bytesRead != 0 && ((bytesRead % 16) == 0))
					{
						valueStr.Append("\n" + indentSpaces + '\t');
					}

					//Append the hex digits:
					valueStr.AppendFormat("{0:X2}", rawData[offset]);

					bytesRead++;
					offset = offset + 1;
				}

				tempString = tempString + valueStr.ToString() + "\n";
				tempString = tempString + indentSpaces + "}\n";

				outString = outString + tempString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: OCTET STRING
		static int ASN1DecodeOctetString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				int tagLength = 0;
				int bytesRead = 0;
				string tempString = null;
				string indentSpaces = null;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;

				//Print the tag type
				tempString = tempString + getTagTypeString(typeFlags) + " {\n";

				StringBuilder valueStr = new StringBuilder(tagLength * 2); //To make a hex string since it uses 2 chars / octet
				valueStr.Append(indentSpaces + '\t');
				bytesRead = 0;
				// A tagLength of 0 prints an empty indented line inside the braces.
				while (bytesRead < tagLength)
				{
					//Insert a newline every 16 bytes:
					if (bytesRead != 0 && ((bytesRead % 16) == 0))
					{
						valueStr.Append("\n" + indentSpaces + '\t');
					}

					//Append the hex digits:
					valueStr.AppendFormat("{0:X2}", rawData[offset]);

					bytesRead++;
					offset = offset + 1;
				}

				tempString = tempString + valueStr.ToString() + "\n";
				tempString = tempString + indentSpaces + "}\n";

				outString = outString + tempString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: NULL
		static int ASN1DecodeNULLToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string tempString = null;
				string indentSpaces = null;
				int tagLength = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;

				//Print
				tempString = tempString + getTagTypeString(typeFlags) + "\n";

				outString = outString + tempString;

				//NULL type doesn't have a value:
				offset = offset + tagLength;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		/// <summary>
		/// Keys must be in the exact dotted form that the decoder below builds. OIDs not listed are
		/// printed as numbers only.
		/// </summary>
		static readonly Dictionary<string, string> OIDsToName = new Dictionary<string, string>
		{
			{"2.5.4.3", "commonName"}, 
			{"2.5.4.6", "countryName"}, 
			{"2.5.4.8", "stateOrProvinceName"}, 
			{"2.5.4.10", "organizationName"}, 
			{"2.5.4.11", "organizationalUnitName"},
			{"2.5.29.14", "subjectKeyIdentifier"}, 
			{"2.5.29.15", "keyUsage"}, 
			{"2.5.29.19", "basicConstraints"}, 
			{"2.5.29.35", "authorityKeyIdentifier"}, 
			{"2.5.29.37", "extKeyUsage"},
			{"2.16.840.1.113730.1.1", "netscapeCertType"},
			{"2.16.840.1.113730.1.13", "netscapeComment" },
			{"1.2.840.113549.1.1.1", "rsaEncryption"},
			{"1.2.840.113549.1.9.1", "emailAddress"},
			{"1.2.840.113549.1.1.11", "sha256WithRSAEncryption"}
		};

		//ASN Type: OBJECT IDENTIFIER
		static int ASN1DecodeOIDToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;

			try
			{
				int octetValue = 0;
				int tagLength = 0;
				string indentSpaces = null;
				string oidString = null, oidName = null, asnString = null;

				int typeLen = 0, prevOffset = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				asnString = asnString + indentSpaces;
				asnString = asnString + getTagTypeString(typeFlags);

				//Get the first sub-identifier which is special (40 * X + Y, X at most 2, base-128 like the rest):
				prevOffset = offset;
				do
				{
					octetValue = (octetValue << 7) | (rawData[offset] & 0x7F);
				} while ((rawData[offset++] & 0x80) > 0);
				int value1 = Math.Min(octetValue / 40, 2);
				int value2 = octetValue - (value1 * 40);
				asnString = asnString + ' ';
				oidString = value1 + "." + value2;

				//Get the rest of the octets (represented with WORD values):
				typeLen = offset - prevOffset;
				prevOffset = offset;
				// The two loops are the only thing that move offset past the OID content. No step adds
				// tagLength afterwards.
				while (typeLen < tagLength)
				{
					octetValue = 0;

					//Bit7 (msb) is used as a flag whether or not 
					//there are more octets with this WORD value:
					prevOffset = offset;
					// Base-128 digits with bit 0x80 meaning more digits follow. For example, 86 48
					// gives (6<<7)|0x48 = 840. The int can overflow silently on very long arcs.
					do
					{
						octetValue = (octetValue << 7) | (rawData[offset] & 0x7F);
					} while ((rawData[offset++] & 0x80) > 0);

					//Update the byte size bytes read:
					typeLen = typeLen + (offset - prevOffset);

					oidString = oidString + '.' + octetValue;
				}
				// A missing key throws KeyNotFoundException. That is caught here and means the OID
				// has no name.
				try
				{
					oidName = OIDsToName[oidString];
				}
				catch (Exception)
				{
					oidName = null;
					//Do nothing, this just means we don't support this type right now.
				}
				if (oidName != null)
				{
					asnString = asnString + oidString + " (" + oidName + ')';
				}
				else
				{
					asnString = asnString + oidString;
				}
				asnString = asnString + "\n";

				outString = outString + asnString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: SET
		static int ASN1DecodeSetToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string indentSpaces = null;
				int tagLength = 0, bytesRead = 0, prevOffset = 0;
				byte typeFlags = 0;
				string tempString = null;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}
				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;

				tempString = tempString + getTagTypeString(typeFlags) + " {\n";
				//Decode the sequence in case something is there:
				bytesRead = 0;
				while (bytesRead < tagLength)
				{
					prevOffset = offset;
					if (ASN1ProcessTagToString(rawData, rawDataSz, ref offset, (depth + 1), ref tempString) != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
					{
						retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
					}
					bytesRead = bytesRead + (offset - prevOffset);
				}
				tempString = tempString + indentSpaces + "}\n";

				outString = outString + tempString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}
			return retValue;
		}

		//ASN Type: UTF8String
		static int ASN1DecodeUTF8String(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string indentSpaces = null;
				int tagLength = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}
				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				outString = outString + indentSpaces;

				outString = outString + getTagTypeString(typeFlags);
				// The string is read straight from the input. Any tab or newline it contains
				// breaks the indented layout.
				outString = outString + " '" + System.Text.Encoding.UTF8.GetString(rawData, offset, tagLength) + "'\n";

				offset = offset + tagLength;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: BMP STRING
		static int ASN1DecodeBMPString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;

			try
			{
				int tagLength = 0;
				byte typeFlags = 0;
				string tempString = null;
				string indentSpaces = null;
				byte[] bmpArray;
				UnicodeEncoding ue = new UnicodeEncoding();

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				// UnicodeEncoding defaults to little-endian, while BMPString is UTF-16 big-endian.
				// Reversing the whole byte array turns it into little-endian, and the decoded
				// characters are then reversed back into order. For example, 00 41 00 42 becomes
				// 42 00 41 00, which decodes as "BA" and is reversed to "AB".
				bmpArray = new byte[tagLength];
				Array.Copy(rawData, offset, bmpArray, 0, tagLength);
				Array.Reverse(bmpArray);

				//Decode the ASN.1 Tag
				tempString = tempString + indentSpaces;
				tempString = tempString + getTagTypeString(typeFlags) + " ";
				tempString = tempString + new string(ue.GetString(bmpArray, 0, tagLength).ToCharArray().Reverse().ToArray());
				tempString = tempString + "\n";

				//Advance the buffer:
				offset = offset + tagLength;

				outString = outString + tempString;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: PrintableString
		static int ASN1DecodePrintableString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string indentSpaces = null;
				int tagLength = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				outString = outString + indentSpaces;

				outString = outString + getTagTypeString(typeFlags);
				// Bytes above 0x7F decode as '?' with ASCII.
				outString = outString + " '" + System.Text.Encoding.ASCII.GetString(rawData, offset, tagLength) + "'\n";

				offset = offset + tagLength;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: T61String
		static int ASN1DecodeT61String(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string indentSpaces = null;
				int tagLength = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				outString = outString + indentSpaces;

				outString = outString + getTagTypeString(typeFlags);
				// T61 is decoded as ASCII, so characters outside ASCII become '?'.
				outString = outString + " '" + System.Text.Encoding.ASCII.GetString(rawData, offset, tagLength) + "'\n";

				offset = offset + tagLength;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: IA5String
		static int ASN1DecodeIA5String(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string indentSpaces = null;
				int tagLength = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				outString = outString + indentSpaces;

				outString = outString + getTagTypeString(typeFlags);
				outString = outString + " '" + System.Text.Encoding.ASCII.GetString(rawData, offset, tagLength) + "'\n";

				offset = offset + tagLength;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		//ASN Type: UTCTime
		static int ASN1DecodeUTCTimeToString(byte[] rawData, uint rawDataSz, ref int offset, int depth, ref string outString)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;
			try
			{
				string tempString = null;
				string indentSpaces = null;
				string strValue = null;
				int tagLength = 0;
				byte typeFlags = 0;

				//Get the ASN1 tag type:
				typeFlags = (byte)((byte)rawData[offset] & typeMask);

				//Read tag content length:
				retValue = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref tagLength);
				if (retValue != (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					throw new Exception("ASN1 Tag Length is invalid. Error Code - " + retValue);
				}

				//Indent the string:
				for (int x = 0; x < depth; x++)
				{
					indentSpaces = indentSpaces + '\t';
				}
				tempString = tempString + indentSpaces;

				tempString = tempString + getTagTypeString(typeFlags);
				strValue = System.Text.Encoding.ASCII.GetString(rawData, offset, tagLength);
				// Expects YYMMDDhhmmssZ. Each insertion shifts later positions by one, so
				// "230115120000Z" becomes "23-01-15 12:00:00 Z". Shorter content adds nothing to
				// the dump, but offset still moves past the content.
				if (strValue.Length >= 13)
				{
					strValue = strValue.Insert(2, "-");
					strValue = strValue.Insert(5, "-");
					strValue = strValue.Insert(8, " ");
					strValue = strValue.Insert(11, ":");
					strValue = strValue.Insert(14, ":");
					strValue = strValue.Insert(17, " ");

					tempString = tempString + " '" + strValue + "'\n";

					outString = outString + tempString;
				}
				else
				{
					Console.WriteLine("Time field content is too small.");
				}

				offset = offset + tagLength;
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		/// <summary>
		/// Decodes the length field associated with the current ASN1 tag.  Since data values can be encoded using 
		/// a variable number of bytes, ASN1 defines the length tag field to indicate the number of bytes the value
		/// uses so the data values can be decoded correctly.  Thus, the function will read the length and then 
		/// advance the offset pointer accordingly so that the next portion of raw data is read correctly.
		/// </summary>
		/// <param name="rawData">Raw data buffer to be decoded</param>
		/// <param name="rawDataSz">Size of the raw data buffer</param>
		/// <param name="offset">Offset of the current tag byte, this value will be updated to the offset of the next byte to read</param>
		/// <param name="length">A variable that will be updated with the length of the current ASN1 tag type</param>
		/// <returns></returns>
		static int ASN1DecodeLength(byte[] rawData, uint rawDataSz, ref int offset, ref int length)
		{
			int retValue = (int)Defines.ReturnCode.RETURN_CODE_SUCCESS;

			try
			{
				int byteCounter = 1;
				// Offset points at the tag byte on entry, so the length byte is the one after it.
				// Single-byte tags are assumed.
				byte currByte = (byte)rawData[++offset];
				offset = offset + 1;

				//Test the msb, if it is not set, then the remaining bits refer to the length:
				if ((currByte & 0x80) == 0)
				{
					length = currByte;
				}
				else
				{
					//The msb was set, then the remaining bits is a count of the number of octets
					//used to encode the length information.  That means the length is found in the
					//next byte (or bytes).
					byteCounter += (currByte & 0x7F);

					//A length byte of 0x80 uses End-Of-Contents (EOC) octets which is NOT supported here:
					if (byteCounter == 1)
					{
						retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
						throw new Exception("EOC Marker Support not implemented.");
					}

					//Note: only certain length sizes are supported but that should okay:
					if (byteCounter > 5)
					{
						retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR_INVALID_PARAMETERS;
						throw new Exception("Length field is too larger.");
					}

					//Decode the number of length bytes (which may require shifting if the number is large:
					for (int x = 0; x != (byteCounter - 1); x++)
					{
						length = ((length << 8) | (byte)rawData[offset]);
						offset = offset + 1;
					}
				}

				//The tag content must fit inside the remaining raw data:
				if ((length < 0) || ((long)offset + length > Math.Min((long)rawDataSz, rawData.LongLength)))
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR_INVALID_PARAMETERS;
					throw new Exception("Length field exceeds the available data.");
				}
			}
			catch (Exception ex)
			{
				string exceptionMsg = "Exception Occurred - " + ex.Message;
				NLog.Logger logRev = NLog.LogManager.GetCurrentClassLogger();
				logRev?.Error(exceptionMsg);
				Utilities.DebugConsoleEntry(exceptionMsg, true);
				if (retValue == (int)Defines.ReturnCode.RETURN_CODE_SUCCESS)
				{
					retValue = (int)Defines.ReturnCode.RETURN_CODE_ERROR;
				}
			}

			return retValue;
		}

		/// <summary>
		/// Utility function to map ANS tag to a type string.
		/// </summary>
		/// <param name="type">ASN.1 tag value</param>
		/// <returns>ASN.1 type string</returns>
		public static string getTagTypeString(byte type)
		{
			string result = "";

			switch (type)
			{
				case (int)ASN1Type.BOOLEAN:
					result = "BOOLEAN";
					break;
				case (int)ASN1Type.INTEGER:
					result = "INTEGER";
					break;
				case (int)ASN1Type.BIT_STRING:
					result = "BIT STRING";
					break;
				case (int)ASN1Type.OCTET_STRING:
					result = "OCTET STRING";
					break;
				case (int)ASN1Type.NULL:
					result = "NULL";
					break;
				case (int)ASN1Type.OBJECT_IDENTIFIER:
					result = "OBJECT IDENTIFIER";
					break;
				case (int)ASN1Type.SEQUENCE:
					result = "SEQUENCE";
					break;
				case (int)ASN1Type.SET:
					result = "SET";
					break;
				case (int)ASN1Type.UTF8String:
					result = "UTF8String";
					break;
				case (int)ASN1Type.BMPString:
					result = "BMPString";
					break;
				case (int)ASN1Type.PrintableString:
					result = "PrintableString";
					break;
				case (int)ASN1Type.T61String:
					result = "T61String";
					break;
				case (int)ASN1Type.IA5String:
					result = "IA5String";
					break;
				case (int)ASN1Type.UTCTime:
					result = "UTCTime";
					break;
				default:
					result = "Unknown";
					break;
			}
			return result;
		}

		/// <summary>
		/// Utility functions.
		/// </summary>
		/// <param name="tag"></param>
		public static void dumpASN1Tag(byte tag)
		{
			byte type = 0;
			//Byte value:
			Console.WriteLine("Tag Value: 0x{0:X}", tag);

			// Class...
			if ((tag & (byte)ASN1Class.Private) == (byte)ASN1Class.Private)
			{
				Console.WriteLine("Class    : PRIVATE");
			}
			else if ((tag & (byte)ASN1Class.Application) == (byte)ASN1Class.Application)
			{
				Console.WriteLine("Class    : APPLICATION");
			}
			else if ((tag & (byte)ASN1Class.Context) == (byte)ASN1Class.Context)
			{
				Console.WriteLine("Class    : CONTEXT");
			}
			else if ((tag & (byte)ASN1Class.Universal) == (byte)ASN1Class.Universal)
			{
				Console.WriteLine("Class    : UNIVERSAL");
			}

			// Encoding...
			if ((tag & (byte)ASN1Encoding.Encoded) == (byte)ASN1Encoding.Encoded)
			{
				Console.WriteLine("Encoding : Encoded");
			}
			else if ((tag & (byte)ASN1Encoding.Primitive) == (byte)ASN1Encoding.Primitive)
			{
				Console.WriteLine("Encoding : Primitive");
			}

			// Type...
			type = (byte)(tag & typeMask);
			switch (type)
			{
				case (byte)ASN1Type.BOOLEAN: Console.WriteLine("Type     : BOOLEAN"); break;
				case (byte)ASN1Type.INTEGER: Console.WriteLine("Type     : INTEGER"); break;
				case (byte)ASN1Type.BIT_STRING: Console.WriteLine("Type     : BIT_STRING"); break;
				case (byte)ASN1Type.OCTET_STRING: Console.WriteLine("Type     : OCTET_STRING"); break;
				case (byte)ASN1Type.NULL: Console.WriteLine("Type     : NULL"); break;
				case (byte)ASN1Type.OBJECT_IDENTIFIER: Console.WriteLine("Type     : OBJECT_IDENTIFIER"); break;
				case (byte)ASN1Type.SEQUENCE: Console.WriteLine("Type     : SEQUENCE"); break;
				case (byte)ASN1Type.SET: Console.WriteLine("Type     : SET"); break;
				case (byte)ASN1Type.UTF8String: Console.WriteLine("Type     : UTF8String"); break;
				case (byte)ASN1Type.BMPString: Console.WriteLine("Type     : BMPString"); break;
				case (byte)ASN1Type.PrintableString: Console.WriteLine("Type     : PrintableString"); break;
				case (byte)ASN1Type.T61String: Console.WriteLine("Type     : T61String"); break;
				case (byte)ASN1Type.IA5String: Console.WriteLine("Type     : IA5String"); break;
				case (byte)ASN1Type.UTCTime: Console.WriteLine("Type     : UTCTime"); break;
				default: break;
			}

			return;
		}

	}
}
