using System.Xml.Serialization;
using Utilities;

namespace GSD
{
	/// <summary>
	/// Holds the catalogue plus the folder and cache file paths it uses; no method shown reads
	/// these yet.
	/// </summary>
	public class GSDManager
	{
		public GSDCatalog GSDCatalog { get; set; }
		public string GSDDirectory { get; set; }
		public string GSDCacheFilePath { get; set; }

		public GSDManager()
		{
		}

		#region Read GSD Catalog cache
		/// <summary>
		/// Both cache methods always return true without touching GSDCatalog or the file.
		/// </summary>
		public bool LoadGSDCatalogCache()
		{
			return true;
		}
		public bool SaveGSDCatalogCache()
		{
			return true;
		}
		#endregion

		public bool TestDecode(string filename)
		{
			return true;
		}

		public bool BuildGSDCatalog(bool createDebugXMLs)
		{
			return true;
		}

		public string LoadGSDFileText(string filename)
		{
			return null;
		}
		public string LoadGSDFileRTFText(string filename)
		{
			return null;
		}

		/// <summary>
		/// Both overloads currently return null, so callers must handle a missing item.
		/// </summary>
		public GSDItem LoadGSDFile(string filename)
		{
			return null;
		}

		public GSDItem LoadGSDFile(GSDItemHeader header)
		{
			return null;
		}
	}
}
