/*
 * Holds a joker block's type, slot and location for XML, and Encode builds the unserialized
 * four-byte RawData from them.
 */
using System;
using System.Xml.Serialization;

using Evneto.Utils;

namespace GSD
{
	public class GSDItemJokerBlock
	{
		byte[] _jokerData;
		byte _jokerType;
		byte _jokerSlot;
		byte _jokerLocation;
		
		[XmlIgnore]
		public byte[] RawData { get { return _jokerData; } set { _jokerData = value; } }

		[XmlAttribute("JokerType")]
		public byte JokerType { get { return _jokerType; } set { _jokerType = value; } }

		[XmlAttribute("JokerSlot")]
		public byte JokerSlot { get { return _jokerSlot; } set { _jokerSlot = value; } }

		[XmlAttribute("JokerLocation")]
		public byte JokerLocation { get { return _jokerLocation; } set { _jokerLocation = value; } }

		/// <summary>
		/// Type 5 is written as type code 3 with slot code 1, so type 5 and slot 2 give {5, 3, 2,
		/// 0xF0}, while type 2 and slot 4 give {6, 2, 4, 0xF0}.
		/// </summary>
		public void Encode()
		{
			Byte typeCode = (Byte)((_jokerType == 5) ? 3 : _jokerType);
			Byte slotCode = (Byte)((_jokerType == 5) ? 1 : _jokerSlot);
			_jokerData = new Byte[] { (byte)(_jokerType | slotCode), typeCode, _jokerSlot, 0xF0 };
		}
	}
}
