using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Utilities;

namespace GSD
{
	/// <summary>
	/// XmlAttribute maps the enum format and transfer types to their member names in the stored
	/// XML.
	/// </summary>
	public class GSDItemModuleDataPoint
	{
		[XmlIgnore]
		public byte[] RawData { get; set; }

		[XmlAttribute("FormatType")]
		public GSDModuleDataPointFormatType FormatType { get; set; }

		[XmlAttribute("TransferType")]
		public GSDModuleDataPointTransferType TransferType { get; set; }

		[XmlAttribute("InputDataLengthFormat")]
		public GSDModuleDataLengthFormat InputDataLengthFormat { get; set; }
		[XmlAttribute("InputDataLength")]
		public byte InputDataLength { get; set; }
		[XmlAttribute("InputByteLength")]
		public byte InputByteLength { get; set; }
		/// <summary>
		/// XmlIgnore keeps this list out of the stored XML, so it stays null after construction and
		/// loading; only Decode with manufacturer formatting fills it.
		/// </summary>
		[XmlIgnore]
		public List<GSDModuleDataTypeFormat> InputDataFormat { get; private set; }

		[XmlAttribute("OutputDataLengthFormat")]
		public GSDModuleDataLengthFormat OutputDataLengthFormat { get; set; }
		[XmlAttribute("OutputDataLength")]
		public byte OutputDataLength { get; set; }
		[XmlAttribute("OutputByteLength")]
		public byte OutputByteLength { get; set; }
		/// <summary>
		/// Same as InputDataFormat: kept out of the XML, filled only by Decode.
		/// </summary>
		[XmlIgnore]
		public List<GSDModuleDataTypeFormat> OutputDataFormat { get; private set; }

		/// <summary>
		/// Stored as an attribute, so the text travels with the cached XML.
		/// </summary>
		[XmlAttribute("DecodeError")]
		public string DecodeError { get; set; }

		[XmlIgnore]
		public string InputDataLengthFormatString
		{
			get
			{
				return InputDataLength + " " + GetLengthFormatText(InputDataLengthFormat) + " (" + InputByteLength + " bytes)";
			}
		}
		[XmlIgnore]
		public string OutputDataLengthFormatString
		{
			get
			{
				return OutputDataLength + " " + GetLengthFormatText(OutputDataLengthFormat) + " (" + OutputByteLength + " bytes)";
			}
		}

		public GSDItemModuleDataPoint()
		{
		}

		/// <summary>
		/// Decodes the identifier that starts RawData; size gives the bytes it takes, and RawData is
		/// cut to them. Simple format: bits 5-4 direction, bit 6 words, bits 3-0 length - 1. Special
		/// format (bits 5-4 = 00): bits 7-6 say which length bytes follow (output first), bits 3-0
		/// how many manufacturer-specific bytes; with useManufacturerFormatting those are read as
		/// data type codes.
		/// </summary>
		public bool Decode(out int size, bool useManufacturerFormatting)
		{
			byte identifier = RawData[0];
			size = 1;
			DecodeError = null;

			if ((identifier & 0x30) != 0)
			{
				FormatType = GSDModuleDataPointFormatType.Simple;
				TransferType = (GSDModuleDataPointTransferType)((identifier >> 4) & 3);
				SetLength(identifier, 0x0F, (identifier & 0x10) != 0, (identifier & 0x20) != 0);
			}
			else
			{
				FormatType = GSDModuleDataPointFormatType.Special;
				TransferType = (GSDModuleDataPointTransferType)(identifier >> 6);
				int manufacturerBytes = identifier & 0x0F;
				int lengthBytes = (TransferType == GSDModuleDataPointTransferType.InputOutput) ? 2 : (TransferType == GSDModuleDataPointTransferType.Empty ? 0 : 1);
				size = 1 + lengthBytes + manufacturerBytes;
				if (RawData.Length < size)
				{
					DecodeError = string.Format("Identifier 0x{0:X2} needs {1} bytes, {2} are left", identifier, size, RawData.Length);
					size = RawData.Length;
					return false;
				}

				if ((identifier & 0x80) != 0)
					SetLength(RawData[1], 0x3F, false, true);
				if ((identifier & 0x40) != 0)
					SetLength(RawData[lengthBytes], 0x3F, true, false);

				if (useManufacturerFormatting && manufacturerBytes > 0)
				{
					FormatType = GSDModuleDataPointFormatType.ExtendedSpecial;
					List<GSDModuleDataTypeFormat> formats = RawData.Skip(1 + lengthBytes).Take(manufacturerBytes).Select(b => (GSDModuleDataTypeFormat)b).ToList();
					if ((identifier & 0x80) != 0)
						OutputDataFormat = formats;
					if ((identifier & 0x40) != 0)
						InputDataFormat = formats;
				}
			}

			RawData = RawData.Take(size).ToArray();
			return true;
		}

		/// <summary>
		/// Sets the input and/or output length from a byte whose bit 6 means words and whose bits
		/// under lengthMask hold the length - 1.
		/// </summary>
		void SetLength(byte lengthByte, int lengthMask, bool input, bool output)
		{
			GSDModuleDataLengthFormat format = (lengthByte & 0x40) != 0 ? GSDModuleDataLengthFormat.Word16 : GSDModuleDataLengthFormat.Byte8;
			byte length = (byte)((lengthByte & lengthMask) + 1);
			byte byteLength = (byte)(length * (format == GSDModuleDataLengthFormat.Word16 ? 2 : 1));

			if (input)
			{
				InputDataLengthFormat = format;
				InputDataLength = length;
				InputByteLength = byteLength;
			}
			if (output)
			{
				OutputDataLengthFormat = format;
				OutputDataLength = length;
				OutputByteLength = byteLength;
			}
		}

		private string GetLengthFormatText(GSDModuleDataLengthFormat lengthFormat)
		{
			return (lengthFormat == GSDModuleDataLengthFormat.Word16) ? "word(s)" : "byte(s)";
		}

		/// <summary>
		/// For example "Simple, input 8 byte(s) (8 bytes)" or, with data type codes,
		/// "ExtendedSpecial, output 2 word(s) (4 bytes) [UInt16 Int16]".
		/// </summary>
		public override string ToString()
		{
			if (DecodeError != null)
				return DecodeError;

			string text = FormatType.ToString();
			if (TransferType == GSDModuleDataPointTransferType.Empty)
				text += ", empty";
			if (TransferType == GSDModuleDataPointTransferType.Output || TransferType == GSDModuleDataPointTransferType.InputOutput)
				text += ", output " + OutputDataLengthFormatString + (OutputDataFormat == null ? "" : " [" + string.Join(" ", OutputDataFormat) + "]");
			if (TransferType == GSDModuleDataPointTransferType.Input || TransferType == GSDModuleDataPointTransferType.InputOutput)
				text += ", input " + InputDataLengthFormatString + (InputDataFormat == null ? "" : " [" + string.Join(" ", InputDataFormat) + "]");
			return text;
		}
	}
}
