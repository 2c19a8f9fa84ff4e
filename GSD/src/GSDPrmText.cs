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
		/// The text of a value; null for a value that TextList does not hold.
		/// </summary>
		public string GetTextFromValue(int enumValue)
		{
			GSDEnumPair pair = TextList == null ? null : TextList.Find(p => p.Value == enumValue);
			return pair == null ? null : pair.Text;
		}
		/// <summary>
		/// The value of a text; -1 for a text that TextList does not hold.
		/// </summary>
		public int GetValueFromText(string enumText)
		{
			GSDEnumPair pair = TextList == null ? null : TextList.Find(p => p.Text == enumText);
			return pair == null ? -1 : pair.Value;
		}
	}
}
