using System;
using System.Linq;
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

		/// <summary>
		/// The name the GSD file gives the module, without the blanks that pad it.
		/// </summary>
		[XmlIgnore]
		public string ModuleName
		{
			get
			{
				return Description == null ? null : Description.Trim();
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
		/// Fills DataPoints from the module's bytes (from DataString when the bytes were not kept, as
		/// after reading the module back from XML). False when any identifier fails to decode; that
		/// data point keeps its DecodeError.
		/// </summary>
		public bool Decode(bool useManufacturerFormatting)
		{
			if (Data == null && DataString != null)
				Data = Convert.FromBase64String(DataString);

			DataPoints = new List<GSDItemModuleDataPoint>();
			for (int index = 0; Data != null && index < Data.Length; )
			{
				GSDItemModuleDataPoint dataPoint = new GSDItemModuleDataPoint { RawData = Data.Skip(index).ToArray() };
				int size;
				bool decoded = dataPoint.Decode(out size, useManufacturerFormatting);
				DataPoints.Add(dataPoint);
				if (!decoded)
					return false;
				index += size;
			}
			return true;
		}
	}
}
