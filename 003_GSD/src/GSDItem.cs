using System.Collections.Generic;
using System.Xml.Serialization;

namespace GSD
{
	/// <summary>
	/// One GSD file: its header and its configuration.
	/// </summary>
	public class GSDItem
	{
		public GSDItemHeader Header { get; set; }
		public GSDItemConfig Config { get; set; }
	}

	/// <summary>
	/// The headers of the GSD files of one folder.
	/// </summary>
	public class GSDCatalog
	{
		[XmlAttribute("Directory")]
		public string Directory { get; set; }

		public List<GSDItemHeader> Headers { get; set; }
	}
}
