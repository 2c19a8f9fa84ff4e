using System.Collections.Generic;
using System.Xml.Serialization;
using Utilities;

namespace GSD
{
	/// <summary>
	/// Maps numeric parameter values to display texts through TextList.
	/// </summary>
	public class GSDPrmText
	{
		/// <summary>
		/// PRM-Text reference
		/// </summary>
		[XmlAttribute("Reference")]
		public ushort Reference { get; set; }

		/// <summary>
		/// Gets or sets the text enum pair list.
		/// </summary>
		/// <value>A gsd enum-text pair list.</value>
		public List<GSDEnumPair> TextList { get; set; }

		/// <summary>
		/// GSDPrmText class constructor.
		/// </summary>
		public GSDPrmText()
		{
		}

		/// <summary>
		/// Always returns null, even for values present in TextList.
		/// </summary>
		public string GetTextFromValue(int enumValue)
		{
			return null;
		}
		/// <summary>
		/// Always returns 0, so an unknown text cannot be told from a real 0.
		/// </summary>
		public int GetValueFromText(string enumText)
		{
			return 0;
		}
	}
}
