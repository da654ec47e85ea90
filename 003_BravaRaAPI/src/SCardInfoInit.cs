/*
 * Holds plain data for describing a card: SCardFeatures stores a key size and a certificate limit,
 * and SCardInfoInit is a mutable set of public fields that the SCardInfo constructor copies one by
 * one.
 */
using System.Collections.Generic;

namespace BravaRaAPI
{
	public class SCardFeatures
	{
		protected KeySizes _keySizes;
		protected int _maxCertificates;

		public SCardFeatures()
		{
			// A new instance starts as KeySizes.Unknown with 0 certificates until a caller sets
			// the properties.
			_keySizes = KeySizes.Unknown;
			_maxCertificates = 0;
		}

		public KeySizes KeySizes { get => _keySizes; set => _keySizes = value; }
		public int MaxCertificates { get => _maxCertificates; set => _maxCertificates = value; }
	}

	public class SCardInfoInit
	{
		public List<DllAssociation> Associations;
		/// <summary>
		/// This must be hex text that converts to bytes; otherwise the SCardInfo constructor
		/// throws.
		/// </summary>
		public string ATRString;
		public SCardFeatures CardFeatures;
		public string CardSeriesDesc;
		public string CardSeriesString;
		public string CardType;
		public bool HasSerial;
		public string Manfacturer;
		public uint SerialEnd;
		public uint SerialStart;
		public string UniqueId;
	}
}
