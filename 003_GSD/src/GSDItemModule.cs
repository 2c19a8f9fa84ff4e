using System.Xml.Serialization;
using System.Collections.Generic;
using Utilities;

namespace GSD
{
	/// <summary>
	/// Catalogue entry for one module; XmlIgnore keeps the raw bytes out of the stored XML, so
	/// DataString is what persists.
	/// </summary>
	public class GSDItemModule
	{
		[XmlAttribute("ModuleID")]
		public ushort ModuleID { get; set; }

		[XmlAttribute("Description")]
		public string Description { get; set; }

		[XmlIgnore]
		public byte[] Data { get; set; }

		[XmlIgnore]
		public string ModuleName
		{
			get
			{
				return null;
			}
		}

		[XmlAttribute("DataString")]
		public string DataString { get; set; }

		/// <summary>
		/// Serialized as child elements, since these lists carry no XmlAttribute.
		/// </summary>
		public List<GSDItemModuleDataPoint> DataPoints { get; set; }
		public List<GSDExtUserPrmDataRef> ExtUserPrmDataRefSet { get; set; }
		public List<GSDExtUserPrmDataConst> ExtUserPrmDataConstSet { get; set; }

		[XmlAttribute("ExtModulePrmDataLen")]
		public byte ExtModulePrmDataLen { get; set; }

		[XmlAttribute("InfoText")]
		public string InfoText { get; set; }

		public GSDItemModule()
		{
		}

		/// <summary>
		/// Currently always reports success without changing any field.
		/// </summary>
		public bool Decode(bool useManufacturerFormatting)
		{
			return true;
		}
	}
}
