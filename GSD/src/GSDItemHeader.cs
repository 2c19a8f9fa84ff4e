/*
 * Holds the identification data of a device description (file name, vendor, model, ident number,
 * revisions, protocol and feature flags) as XML attributes for XmlSerializer. Each stored value is
 * a plain property over a private field. The two [XmlIgnore] properties are computed on every read
 * from Filename and IdentNumber, and they are never written to XML.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

using Evneto.Utils;

namespace GSD
{
	public class GSDItemHeader
	{
		private String _fileName;
		[XmlAttribute("Filename")]
		public String Filename { get { return _fileName; } set { _fileName = value; } }

		/// <summary>
		/// Keeps only the letters, digits, whitespace, separators and punctuation of the file name,
		/// turns that character array into bytes with the ToByteArray helper and reads its first
		/// two bytes as a UInt16. A null Filename makes the LINQ Where throw, so set Filename
		/// before reading this.
		/// </summary>
		[XmlIgnore]
		public UInt16 FilenameID { get { return BitConverter.ToUInt16(((from c in _fileName where (Char.IsLetter(c) || Char.IsWhiteSpace(c) || Char.IsDigit(c) || Char.IsSeparator(c) || Char.IsPunctuation(c))select c).ToArray()).ToByteArray(), 0); } }

		//revision
		Byte _gsdRevision = 1;
		[XmlAttribute("GSDRevision")]
		public Byte GSDRevision { get { return _gsdRevision; } set { _gsdRevision = value; } }

		//vendor name
		String _vendorName;
		[XmlAttribute("VendorName")]
		public String VendorName { get { return _vendorName; } set { _vendorName = value; } }

		//model name
		String _modelName;
		[XmlAttribute("ModelName")]
		public String ModelName { get { return _modelName; } set { _modelName = value; } }

		//version name
		String _revisionVersion;
		[XmlAttribute("Revision")]
		public String Revision { get { return _revisionVersion; } set { _revisionVersion = value; } }

		//ident
		UInt16 _gsdIdent;
		[XmlAttribute("IdentNumber")]
		public UInt16 IdentNumber { get { return _gsdIdent; } set { _gsdIdent = value; } }

		/// <summary>
		/// Reads the bytes from ToBytes back as a UInt16 from index 0 and formats them as four
		/// uppercase hex digits with leading zeros, so a resulting value of 171 gives "00AB".
		/// </summary>
		[XmlIgnore]
		public String IdentString { get { return BitConverter.ToUInt16(IdentNumber.ToBytes(), 0).ToString("X4"); } }

		//supported protocol (should always be 1)
		UInt16 _protocolIdent = 1;
		[XmlAttribute("ProtocolIdent")]
		public UInt16 ProtocolIdent { get { return _protocolIdent; } set { _protocolIdent = value; } }

		//station type
		UInt16 _stationType = 0;
		[XmlAttribute("StationType")]
		public UInt16 StationType { get { return _stationType; } set { _stationType = value; } }

		//supported fms
		Boolean _fmsSupport = false;
		[XmlAttribute("FMSSupport")]
		public Boolean FMSSupport { get { return _fmsSupport; } set { _fmsSupport = value; } }

		//supported profibus pa
		Boolean _profibusPASupport = false;
		[XmlAttribute("ProfibusPASupport")]
		public Boolean ProfibusPASupport { get { return _profibusPASupport; } set { _profibusPASupport = value; } }

		//hardware version
		String _hardwareRelease = null;
		[XmlAttribute("HardwareRelease")]
		public String HardwareRelease { get { return _hardwareRelease; } set { _hardwareRelease = value; } }

		//software version
		String _softwareRelease = null;
		[XmlAttribute("SoftwareRelease")]
		public String SoftwareRelease { get { return _softwareRelease; } set { _softwareRelease = value; } }		
	}
}
