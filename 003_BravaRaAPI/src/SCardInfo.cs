using System;
using System.Collections.Generic;
using TaltaRen;
using NLog;

namespace BravaRaAPI
{
	/// <summary>
	/// Immutable description of a card type, built once from an SCardInfoInit. Lists and
	/// CardFeatures are shared with the init object, not copied.
	/// </summary>
	public class SCardInfo : ISCardInfo
	{
		public SCardInfo(SCardInfoInit info)
		{
			ATRString = info.ATRString;
			try
			{
				// An ATR that cannot be converted aborts construction: a card type without a
				// binary ATR is rejected outright. The new exception keeps only the inner message.
				// HexStringToByteArray returns null rather than throwing, so null throws here.
				ATRArray = ConversionUtilities.HexStringToByteArray(ATRString) ?? throw new Exception("Hex string is invalid");
			}
			catch (Exception e)
			{
				throw new Exception($"Failed to convert ATR to Binary Array - {e.Message}");
			}

			UniqueId = info.UniqueId;
			Associations = info.Associations;
			Manufacturer = info.Manfacturer;
			CardType = info.CardType;
			CardSeriesString = info.CardSeriesString;
			CardSeriesDescription = info.CardSeriesDesc;
			CardFeatures = info.CardFeatures;
			SerialStart = info.SerialStart;
			SerialEnd = info.SerialEnd;
			HasSerialRange = info.HasSerial;

			try
			{
				// Unlike the ATR, a bad series number does not stop construction. It is logged and
				// treated as 0, so 0 also stands for "unparseable". Convert.ToUInt32 turns a null
				// string into 0 without an exception.
				CardSeries = Convert.ToUInt32(info.CardSeriesString);
			}
			catch (Exception)
			{
				LogManager.GetCurrentClassLogger()?.Warn($"Failed to convert to a valid integer the contents of the <CardSeries> Child Node of the <SmartCard> Node with unique ID of '{info.UniqueId}'.");
				CardSeries = 0;
			}
		}

		public string UniqueId { get; }
		public List<DllAssociation> Associations { get; }
		/// <summary>
		/// SerialStart and SerialEnd are copied whatever this flag holds; callers should check it
		/// first.
		/// </summary>
		public bool   HasSerialRange { get; }
		public uint   SerialStart { get; }
		public uint   SerialEnd { get; }
		public string ATRString { get; }
		public byte[] ATRArray { get; }
		public string Manufacturer { get; }
		public string CardType { get; }
		public string CardSeriesString { get; }
		public uint   CardSeries { get; }
		public string CardSeriesDescription { get; }
		public SCardFeatures CardFeatures { get; }
	}
}
