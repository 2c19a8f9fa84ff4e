using System.Xml.Serialization;

namespace GSD
{
	/// <summary>
	/// Description is persisted; DescriptionValid is computed, not stored.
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
				// Always true for now, whatever Description holds.
				return true;
			}
		}

		public GSDItemUnitDiagBit()
		{
		}
	}
}
