/*
 * Caches the attributes of one smart card reader and the card in it, and refreshes them through
 * three update methods that query the reader and store the results in private fields.
 * UpdateDeviceInfo needs a reader context and a CardReaderName already set, and fills the reader
 * type ID and device instance ID. UpdateAtrInfo and UpdateAttribs need a card handle and fill the
 * ATR and the remaining timing, protocol and vendor values. Each update holds _guard for its whole
 * run, and every property takes the same lock, so a property read waits until a running update
 * finishes. Each update stops at the first failing query and returns its code; any exception
 * becomes SCARD_F_UNKNOWN_ERROR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TaltaRen;
using Microsoft.Win32.SafeHandles;
using NLog;

namespace BravaRaAPI
{
	public class SCardAttribs : WinSCard
	{
		#region Private Member Variables
		/// <summary>
		/// The single lock shared by all accessors and update methods. An update that fails part
		/// way still releases it, leaving the fields read before the failure with new values and
		/// the rest with their previous ones.
		/// </summary>
		object _guard = new object();
		private string _ATRString;
		private uint _blockWaitingTime;
		private byte _cardPresence;
		private string _cardReaderName;
		private byte _cardType;
		private uint _channelID;
		private uint _channelNumber;
		private string _crdRdrFriendlyName;
		private uint _crdRdrTypeID;
		private uint _curBitRateConvFactor;
		private uint _curByteSzInfoCardSz;
		private uint _curByteSzInfoDeviceSz;
		private uint _curCharWaitTime;
		private uint _curClockConvFactor;
		private uint _curClockRate;
		private uint _curEBCEnc;
		private uint _curGuardTime;
		private uint _curProtocolType;
		private bool _currentProtocolTypeT0;
		private bool _currentProtocolTypeT1;
		private uint _currentRFU;
		private uint _curWorkWaitTime;
		private uint _dataChannel;
		private SCardAtr _decodedCardATR;
		private uint _defaultClockRate;
		private uint _defaultDataRate;
		private uint _deviceUnitIndex;
		private byte[] _devInstID;
		private uint _devInstIDSz;
		private byte _interfaceStatus;
		private uint _maxByteSzInfoDeviceSz;
		private uint _maxClockRate;
		private uint _maxDataRate;
		private uint _mechCharacteristics;
		private uint _powerMngmntSupport;
		private SCARD_IO_REQUEST _proto;
		private byte[] _rawCardATR;
		private uint _rawCardATRSz;
		private string _strDevInstID;
		private uint _supportedProtocolTypes;
		private bool _supportedProtocolTypeT0;
		private bool _supportedProtocolTypeT1;
		private uint _supportedRFU;
		private string _vendorIFDSerialNo;
		private string _vendorIFDType;
		private uint _vendorIFDVersion;
		private string _vendorIFDVersionString;
		private string _vendorName;
		/// <summary>
		/// No method here fills this dictionary; it changes only through the HardwareProperties
		/// setter.
		/// </summary>
		private Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> _hwProperties;
		#endregion

		#region Public Member Variables
		/// <summary>
		/// UpdateDeviceInfo passes this name to both device queries, so it must be set first; a
		/// null or stale name makes those queries fail or describe another reader.
		/// </summary>
		public string CardReaderName { get { lock (_guard) { return _cardReaderName; } } set { lock (_guard) { _cardReaderName = value; } } }
		public uint CrdRdrTypeID { get { lock (_guard) { return _crdRdrTypeID; } } }
		/// <summary>
		/// The getter returns the cached array itself, and UpdateDeviceInfo replaces that array on
		/// every call rather than refilling it.
		/// </summary>
		public byte[] DevInstID { get { lock (_guard) { return _devInstID; } } }
		public uint DevInstIDSz { get { lock (_guard) { return _devInstIDSz; } } }
		public string StrDevInstID { get { lock (_guard) { return _strDevInstID; } } set { lock (_guard) { _strDevInstID = value; } } }
		public SCARD_IO_REQUEST Proto { get { lock (_guard) { return _proto; } } }
		public uint ChannelID { get { lock (_guard) { return _channelID; } } }
		public uint DataChannel { get { lock (_guard) { return _dataChannel; } } }
		public uint ChannelNumber { get { lock (_guard) { return _channelNumber; } } }
		public uint MechCharacteristics { get { lock (_guard) { return _mechCharacteristics; } } }
		public uint BlockWaitingTime { get { lock (_guard) { return _blockWaitingTime; } } }
		public uint CurClockRate { get { lock (_guard) { return _curClockRate; } } }
		public uint CurCharWaitTime { get { lock (_guard) { return _curCharWaitTime; } } }
		public uint CurBitRateConvFactor { get { lock (_guard) { return _curBitRateConvFactor; } } }
		public uint CurEBCEnc { get { lock (_guard) { return _curEBCEnc; } } }
		public uint CurClockConvFactor { get { lock (_guard) { return _curClockConvFactor; } } }
		public uint CurByteSzInfoCardSz { get { lock (_guard) { return _curByteSzInfoCardSz; } } }
		public uint CurByteSzInfoDeviceSz { get { lock (_guard) { return _curByteSzInfoDeviceSz; } } }
		public uint CurGuardTime { get { lock (_guard) { return _curGuardTime; } } }
		public uint CurProtocolType { get { lock (_guard) { return _curProtocolType; } } }
		public uint CurWorkWaitTime { get { lock (_guard) { return _curWorkWaitTime; } } }
		public uint DefaultClockRate { get { lock (_guard) { return _defaultClockRate; } } }
		public uint DefaultDataRate { get { lock (_guard) { return _defaultDataRate; } } }
		public string CrdRdrFriendlyName { get { lock (_guard) { return _crdRdrFriendlyName; } } }
		public uint DeviceUnitIndex { get { lock (_guard) { return _deviceUnitIndex; } } }
		public byte InterfaceStatus { get { lock (_guard) { return _interfaceStatus; } } }
		public byte CardPresence { get { lock (_guard) { return _cardPresence; } } }
		public byte CardType { get { lock (_guard) { return _cardType; } } }
		public uint MaxClockRate { get { lock (_guard) { return _maxClockRate; } } }
		public uint MaxDataRate { get { lock (_guard) { return _maxDataRate; } } }
		public uint MaxByteSzInfoDeviceSz { get { lock (_guard) { return _maxByteSzInfoDeviceSz; } } }
		public uint PowerMngmntSupport { get { lock (_guard) { return _powerMngmntSupport; } } }
		public uint SupportedProtocolTypes { get { lock (_guard) { return _supportedProtocolTypes; } } }
		public string VendorIFDSerialNo { get { lock (_guard) { return _vendorIFDSerialNo; } } }
		public string VendorIFDType { get { lock (_guard) { return _vendorIFDType; } } }
		public uint VendorIFDVersion { get { lock (_guard) { return _vendorIFDVersion; } } }
		public string VendorIFDVersionString { get { lock (_guard) { return _vendorIFDVersionString; } } }
		public string VendorName { get { lock (_guard) { return _vendorName; } } }
		public byte[] RawCardATR { get { lock (_guard) { return _rawCardATR; } } }
		public uint RawCardATRSz { get { lock (_guard) { return _rawCardATRSz; } } }
		public string ATRString { get { lock (_guard) { return _ATRString; } } }
		public SCardAtr DecodedCardATR { get { lock (_guard) { return _decodedCardATR; } } }
		public uint SupportedRFU { get { lock (_guard) { return _supportedRFU; } } }
		public bool SupportedProtocolTypeT0 { get { lock (_guard) { return _supportedProtocolTypeT0; } } }
		public bool SupportedProtocolTypeT1 { get { lock (_guard) { return _supportedProtocolTypeT1; } } }
		public uint CurrentRFU { get { lock (_guard) { return _currentRFU; } } }
		public bool CurrentProtocolTypeT0 { get { lock (_guard) { return _currentProtocolTypeT0; } } }
		public bool CurrentProtocolTypeT1 { get { lock (_guard) { return _currentProtocolTypeT1; } } }
		public Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> HardwareProperties { get { lock (_guard) { return _hwProperties; } } set { lock (_guard) { _hwProperties = value; } } }
		#endregion

		#region Public Methods
		/// <summary>
		/// Reads the reader type ID, then the device instance ID, and converts the instance ID to
		/// text; a failure in the first query skips the second.
		/// </summary>
		public SCardFunctionReturnCodes UpdateDeviceInfo(IntPtr hReaderContext)
		{
			lock (_guard)
			{
				SCardFunctionReturnCodes nRet = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
				try
				{
					// A fresh 512-byte buffer is allocated on each call. The size is reset to 512
					// before the query because the call reads it as the buffer capacity and writes
					// back the length it used.
					_devInstID = Enumerable.Repeat((byte)0, 512).ToArray();
					_devInstIDSz = 512;

					nRet = SCardGetDeviceTypeId(hReaderContext, _cardReaderName, out _crdRdrTypeID);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
					{
						LogFile.LogWarnEntry(Utilities.__FUNCTION__, $"Failed during SCardGetDeviceTypeId - 0x{nRet:X} - {WinScardErrorString(nRet)}");
						// On failure the type ID is forced to 0, so a caller never sees a value
						// left over from an earlier reader.
						_crdRdrTypeID = 0;
						return nRet;
					}

					nRet = SCardGetReaderDeviceInstanceId(hReaderContext, _cardReaderName, _devInstID, ref _devInstIDSz);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
					{
						LogManager.GetCurrentClassLogger().Warn($"Failed during SCardGetDeviceTypeId - 0x{nRet:X} - {WinScardErrorString(nRet)}");
						// Returning here leaves _devInstID zero-filled and StrDevInstID still
						// holding the text from the previous successful call.
						return nRet;
					}

					// The last byte counted in the returned size is dropped before decoding; for
					// example, a returned size of 10 decodes bytes 0 to 8 as 9 ASCII characters. A
					// returned size of 0 wraps to uint.MaxValue, casts to -1, and GetString
					// throws, which the catch reports as SCARD_F_UNKNOWN_ERROR.
					_strDevInstID = Encoding.ASCII.GetString(_devInstID, 0, (int)(_devInstIDSz - 1));
				}
				catch (Exception e)
				{
					LogManager.GetCurrentClassLogger().Error($"Exception occurred - {e.Message}");
					nRet = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
				}

				return nRet;
			}
		}

		/// <summary>
		/// Clears the cached ATR, reads the raw bytes, then builds the hex text and decoded form.
		/// On failure RawCardATR, DecodedCardATR and ATRString stay null.
		/// </summary>
		public SCardFunctionReturnCodes UpdateAtrInfo(IntPtr hCardContext)
		{
			SCardFunctionReturnCodes nRet = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
			lock (_guard)
			{
				try
				{
					LogManager.GetCurrentClassLogger().Info($"Updating card ATR Info.");
					_rawCardATR = null;
					_rawCardATRSz = 0;
					_decodedCardATR = null;
					_ATRString = null;

					// The array and its length come back through out parameters straight into the
					// cached fields, so the values cleared above are overwritten even when the
					// call reports an error.
					nRet = GetAttribArray(hCardContext, SCardAtrributes.SCARD_ATTR_ATR_STRING, out _rawCardATR, out _rawCardATRSz);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
					{
						LogManager.GetCurrentClassLogger().Error($"GetAttribArray failed. Error Code - {WinScardErrorString(nRet)}");
						return nRet;
					}
					// Reading RawCardATR here re-enters _guard on the same thread, which a C# lock
					// allows, so this does not deadlock. The hex text puts a space between bytes.
					_ATRString = ConversionUtilities.ByteArrayToHexString(RawCardATR, " ");

					// RawCardATRSz is passed alongside the array, so decoding uses the length
					// GetAttribArray reported.
					DecodeATR(RawCardATR, RawCardATRSz, out _decodedCardATR);
					LogManager.GetCurrentClassLogger().Info($"Updated card ATR Info.");
				}
				catch (Exception e)
				{
					LogManager.GetCurrentClassLogger().Error($"Exception occurred - {e.Message}");
					nRet = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
				}

				return nRet;
			}
		}

		/// <summary>
		/// Queries the reader attributes in a fixed order. A failing query returns its code without
		/// logging, so later attributes keep their earlier values, and derived fields such as the
		/// protocol flags change only if their source query succeeded.
		/// </summary>
		public SCardFunctionReturnCodes UpdateAttribs(IntPtr hCardContext)
		{
			lock (_guard)
			{
				SCardFunctionReturnCodes nRet = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
				try
				{
					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CHANNEL_ID, out _channelID);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					// Splits the channel ID into its two 16-bit halves: for 0x00200001 the high
					// half gives DataChannel 0x20 (32) and the low half gives ChannelNumber 1.
					_dataChannel = (_channelID & 0xFFFF0000) >> 16;
					_channelNumber = (_channelID & 0x0000FFFF);

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CHARACTERISTICS, out _mechCharacteristics);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_BWT, out _blockWaitingTime);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_CLK, out _curClockRate);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_CWT, out _curCharWaitTime);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_D, out _curBitRateConvFactor);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_EBC_ENCODING, out _curEBCEnc);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_F, out _curClockConvFactor);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_IFSC, out _curByteSzInfoCardSz);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_IFSD, out _curByteSzInfoDeviceSz);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_N, out _curGuardTime);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_PROTOCOL_TYPE, out _curProtocolType);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					// The top 12 bits are kept unchanged as the RFU part, and only the low 20 bits
					// are tested for the T0 and T1 flags. Both flags can be true together; for
					// example, a value with RFU bits 0x00100000 and the T1 flag set gives
					// CurrentRFU 0x00100000, CurrentProtocolTypeT1 true and CurrentProtocolTypeT0
					// false.
					_currentRFU = _curProtocolType & 0xFFF00000;
					_currentProtocolTypeT0 = (((_curProtocolType & 0xFFFFF) & ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T0)) == ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T0));
					_currentProtocolTypeT1 = (((_curProtocolType & 0xFFFFF) & ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T1)) == ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T1));

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_W, out _curWorkWaitTime);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEFAULT_CLK, out _defaultClockRate);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEFAULT_DATA_RATE, out _defaultDataRate);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_DEVICE_FRIENDLY_NAME_A, out _crdRdrFriendlyName);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					// Trim removes NUL characters from both ends of the text returned for the
					// attribute, so the cached name has no terminator padding.
					_crdRdrFriendlyName = _crdRdrFriendlyName.Trim('\0');

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEVICE_UNIT, out _deviceUnitIndex);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					// These three attributes are single bytes, so they use the byte query instead
					// of the DWORD query.
					nRet = GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_INTERFACE_STATUS, out _interfaceStatus);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_PRESENCE, out _cardPresence);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_TYPE_PER_ATR, out _cardType);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_CLK, out _maxClockRate);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_DATA_RATE, out _maxDataRate);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_IFSD, out _maxByteSzInfoDeviceSz);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_POWER_MGMT_SUPPORT, out _powerMngmntSupport);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_PROTOCOL_TYPES, out _supportedProtocolTypes);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					// Same split as for the current protocol: the top 12 bits are kept as
					// SupportedRFU and the low 20 bits are tested for each supported protocol
					// flag.
					_supportedRFU = _supportedProtocolTypes & 0xFFF00000;
					_supportedProtocolTypeT0 = (((_supportedProtocolTypes & 0xFFFFF) & ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T0)) == ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T0));
					_supportedProtocolTypeT1 = (((_supportedProtocolTypes & 0xFFFFF) & ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T1)) == ((uint)SCardPrefferedProtocols.SCARD_PROTOCOL_T1));

					nRet = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_SERIAL_NO, out _vendorIFDSerialNo);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					// Trim is called on the returned string, so a successful query that yields
					// null throws, and the catch reports it as SCARD_F_UNKNOWN_ERROR.
					_vendorIFDSerialNo = _vendorIFDSerialNo.Trim('\0');

					nRet = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_TYPE, out _vendorIFDType);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					_vendorIFDType = _vendorIFDType.Trim('\0');

					nRet = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_VERSION, out _vendorIFDVersion);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					// The version is formatted as top byte, next byte, then the low 16 bits, all
					// in decimal: 0x01020003 becomes "1.2.3", and 0x0A0B0100 becomes "10.11.256".
					_vendorIFDVersionString = $"{((_vendorIFDVersion & 0xFF000000) >> 24)}.{((_vendorIFDVersion & 0x00FF0000) >> 16)}.{(_vendorIFDVersion & 0x0000FFFF)}";

					nRet = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_NAME, out _vendorName);
					if (nRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
						return nRet;
					_vendorName = _vendorName.Trim('\0');
				}
				catch (Exception e)
				{
					// Only the exception message is logged; the fields read before the exception
					// keep their new values.
					LogManager.GetCurrentClassLogger().Error($"Exception occurred - {e.Message}");
					nRet = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
				}

				return nRet;
			}
		}
		#endregion
	}
}
