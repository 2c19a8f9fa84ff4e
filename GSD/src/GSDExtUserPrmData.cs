using System;
using System.Xml.Serialization;

namespace GSD
{
	/// <summary>
	/// An ExtUserPrmData block: a parameter's type, where its bits lie, its default and range.
	/// </summary>
	public class GSDExtUserPrmData
	{
		[XmlAttribute("Reference")]
		public ushort Reference { get; set; }

		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("DataType")]
		public GSDExtUserPrmDataType DataType { get; set; }

		/// <summary>
		/// For Bit and BitArea, the first and last bit of the byte that the parameter takes.
		/// </summary>
		[XmlAttribute("FirstBit")]
		public byte FirstBit { get; set; }

		[XmlAttribute("LastBit")]
		public byte LastBit { get; set; }

		[XmlAttribute("DefaultValue")]
		public int DefaultValue { get; set; }

		[XmlAttribute("MinValue")]
		public int MinValue { get; set; }

		[XmlAttribute("MaxValue")]
		public int MaxValue { get; set; }

		/// <summary>
		/// The PrmText whose texts name the values; 0 when there is none.
		/// </summary>
		[XmlAttribute("PrmTextRef")]
		public ushort PrmTextRef { get; set; }
	}

	/// <summary>
	/// Ext_User_Prm_Data_Ref(Offset) = Reference: the parameter placed at that byte offset.
	/// </summary>
	public class GSDExtUserPrmDataRef
	{
		[XmlAttribute("Offset")]
		public ushort Offset { get; set; }

		[XmlAttribute("Reference")]
		public ushort Reference { get; set; }
	}

	/// <summary>
	/// Ext_User_Prm_Data_Const(Offset) = bytes: fixed bytes placed at that byte offset.
	/// </summary>
	public class GSDExtUserPrmDataConst
	{
		[XmlAttribute("Offset")]
		public ushort Offset { get; set; }

		[XmlIgnore]
		public byte[] Data { get; set; }

		[XmlAttribute("DataString")]
		public string DataString { get { return (Data != null) ? Convert.ToBase64String(Data) : null; } set { Data = String.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value); } }
	}
}
