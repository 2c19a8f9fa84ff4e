using System.Xml.Serialization;

namespace GSD
{
	/// <summary>
	/// Description is persisted; DescriptionValid is computed, not stored. Bit counts from the first
	/// bit of the unit diagnosis: byte Bit / 8, bit Bit % 8.
	/// </summary>
	public class GSDItemUnitDiagBit
	{
		[XmlAttribute("Bit")]
		public ushort Bit { get; set; }

		[XmlAttribute("Description")]
		public string Description { get; set; }

		[XmlIgnore]
		public bool DescriptionValid
		{
			get
			{
				return !string.IsNullOrWhiteSpace(Description);
			}
		}

		public GSDItemUnitDiagBit()
		{
		}
	}
}
