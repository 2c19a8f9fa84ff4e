/*
 * One slot from a GSD slot definition: its number, text, default module and allowed module
 * numbers, which are also kept as Base64 text for the XML.
 */
using System.Xml.Serialization;
using Utilities;

namespace GSD
{
	public class GSDItemSlot
	{
		[XmlAttribute("SlotID")]
		public ushort SlotID { get; set; }

		[XmlAttribute("Description")]
		public string Description { get; set; }

		[XmlAttribute("DefaultModule")]
		public byte DefaultModule { get; set; }

		[XmlIgnore]
		public byte[] ModuleOptions { get; set; }

		[XmlAttribute("ModuleOptionsString")]
		public string ModuleOptionsString { get; set; }

		public GSDItemSlot()
		{
		}
	}
}
