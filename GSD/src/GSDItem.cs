using System.Collections.Generic;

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
		public List<GSDItemHeader> Headers { get; set; }
	}
}
