using System.Xml.Serialization;

namespace GSD
{
	/// <summary>
	/// One value of a PrmText with its text.
	/// </summary>
	public class GSDEnumPair
	{
		[XmlAttribute("Value")]
		public int Value { get; set; }

		[XmlAttribute("Text")]
		public string Text { get; set; }
	}
}
