using System.Collections.Generic;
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
		/// The private setter means XmlSerializer cannot assign this list, and nothing shown
		/// creates it, so it stays null after construction and loading.
		/// </summary>
		public List<GSDModuleDataTypeFormat> InputDataFormat { get; private set; }

		[XmlAttribute("OutputDataLengthFormat")]
		public GSDModuleDataLengthFormat OutputDataLengthFormat { get; set; }
		[XmlAttribute("OutputDataLength")]
		public byte OutputDataLength { get; set; }
		[XmlAttribute("OutputByteLength")]
		public byte OutputByteLength { get; set; }
		/// <summary>
		/// Same as InputDataFormat: not assigned by the serializer and left null.
		/// </summary>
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
				return null;
			}
		}
		[XmlIgnore]
		public string OutputDataLengthFormatString
		{
			get
			{
				return null;
			}
		}

		public GSDItemModuleDataPoint()
		{
		}

		/// <summary>
		/// Always sets size to zero and returns true; callers summing sizes get no contribution.
		/// </summary>
		public bool Decode(out int size, bool useManufacturerFormatting)
		{
			size = 0;
			return true;
		}

		private string GetLengthFormatText(GSDModuleDataLengthFormat lengthFormat)
		{
			return null;
		}
		public override string ToString()
		{
			return null;
		}
	}
}
