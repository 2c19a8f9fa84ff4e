using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Evneto.Utils;

namespace GSD
{
	/// <summary>
	/// Settings and device description lists, stored as XML attributes. Unlike the capability
	/// flags, which default to true, the numeric limits default to 0 and the lists and strings to
	/// null.
	/// </summary>
	public class GSDItemConfig
	{
		#region Capabilities
		private Boolean _isFreezeMode = true;//freeze request supported
		[XmlAttribute("FreezeModeSupport")]
		public Boolean FreezeModeSupport { get { return _isFreezeMode; } set { _isFreezeMode = value; } }

		private Boolean _isSyncMode = true;//sync request supported
		[XmlAttribute("SyncModeSupport")]
		public Boolean SyncModeSupport { get { return _isSyncMode; } set { _isSyncMode = value; } }

		private Boolean _isAutoBaud = true;//automatic baudrate control 
		[XmlAttribute("AutoBaudSupport")]
		public Boolean AutoBaudSupport { get { return _isAutoBaud; } set { _isAutoBaud = value; } }

		private Boolean _isSetSlaveAddress = true;// set slave address (other than boot up)
		[XmlAttribute("SetSlaveAddSupport")]
		public Boolean SetSlaveAddSupport { get { return _isSetSlaveAddress; } set { _isSetSlaveAddress = value; } }

		/// <summary>
		/// Stored in units of 100us, so a value of 5 means 500us.
		/// </summary>
		private UInt16 _minSlaveIntervall = 0;//the min slave interval times 100us
		[XmlAttribute("MinSlaveIntervall")]
		public UInt16 MinSlaveIntervall { get { return _minSlaveIntervall; } set { _minSlaveIntervall = value; } }

		private UInt16 _modularStationType = 0; // modular or compact station
		[XmlAttribute("ModularStation")]
		public UInt16 ModularStation { get { return _modularStationType; } set { _modularStationType = value; } }

		private bool _isFailSafe = true;
		[XmlAttribute("FailSafe")]
		public bool FailSafe { get { return _isFailSafe; } set {  _isFailSafe = value; } }

		private UInt16 _maxDiagDataLen = 0;//the max size of diag data
		[XmlAttribute("MaxDiagDataLen")]
		public UInt16 MaxDiagDataLen { get { return _maxDiagDataLen; } set { _maxDiagDataLen = value; } }

		private UInt16 _moduleOffsetStart = 0;//module number start offset
		[XmlAttribute("ModuleOffset")]
		public UInt16 ModuleOffset { get { return _moduleOffsetStart; } set { _moduleOffsetStart = value; } }

		private string _slaveFamilyName = null;//slave family such as DP-V2
		[XmlAttribute("SlaveFamily")]
		public string SlaveFamily { get { return _slaveFamilyName; } set { _slaveFamilyName = value; } }

		private UInt16 _maxModuleAmount = 0;//max module count
		[XmlAttribute("MaxModule")]
		public UInt16 MaxModule { get { return _maxModuleAmount; } set { _maxModuleAmount = value; } }

		private UInt16 _maxInputDataLen = 0;//max input data length
		[XmlAttribute("MaxInputlen")]
		public UInt16 MaxInputlen { get { return _maxInputDataLen; } set { _maxInputDataLen = value; } }

		private UInt16 _maxOutputDataLen = 0;//max output data length
		[XmlAttribute("MaxOutputlen")]
		public UInt16 MaxOutputlen { get { return _maxOutputDataLen; } set { _maxOutputDataLen = value; } }

		private UInt16 _maxDataLen = 0;//max data length
		[XmlAttribute("MaxDatalen")]
		public UInt16 MaxDatalen { get { return _maxDataLen; } set { _maxDataLen = value; } }

		private byte[] _userPrmData = null;//user parameter data
		[XmlIgnore]
		public byte[] UserPrmData { get { return _userPrmData; } set { _userPrmData = value; } }
		/// <summary>
		/// Derived from UserPrmData, so it always reports the current array length and is 0 when
		/// the array is null. The empty setter only lets XmlSerializer emit the attribute; a value
		/// read back from XML is discarded.
		/// </summary>
		[XmlAttribute("UserPrmDataLen")]
		public UInt16 UserPrmDataLen { get { return (UInt16)((_userPrmData != null) ? (_userPrmData.Length) : 0); } set { } /*xml serialize needs the set method*/ }

		/// <summary>
		/// This attribute carries the parameter bytes because UserPrmData itself is ignored by XML.
		/// Null or empty text gives a null array, and a non-Base64 string makes FromBase64String
		/// throw while the XML is read.
		/// </summary>
		[XmlAttribute("UserPrmDataString")]
		public string UserPrmDataString { get { return (_userPrmData != null) ? Convert.ToBase64String(_userPrmData) : null; } set { _userPrmData = String.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value); } }

		private UInt16 _maxUserPrmData = 0;//max user prm data length for setting prm
		[XmlAttribute("MaxUserPrmDataLen")]
		public UInt16 MaxUserPrmDataLen { get { return _maxUserPrmData; } set { _maxUserPrmData = value; } }

		/// <summary>
		/// True selects a 1ms time base and false a 10ms base.
		/// </summary>
		private Boolean _isBaseOn1ms = true;//the ds3000 response time resolution 1ms or 10ms
		[XmlAttribute("WDBase1ms")]
		public Boolean WDBase1ms { get { return _isBaseOn1ms; } set { _isBaseOn1ms = value; } }

		private Boolean _isCheckCfg = true;//check config mode supported or note
		[XmlAttribute("CheckCfgMode")]
		public Boolean CheckCfgMode { get { return _isCheckCfg; } set { _isCheckCfg = value; } }

		private Boolean _isDPV1 = true;//can support DPV1
		[XmlAttribute("DPV1Slave")]
		public Boolean DPV1Slave { get { return _isDPV1; } set { _isDPV1 = value; } }

		private bool _isDiagnostic = true;
		[XmlAttribute("DiagnosticAlarmSupp")]
		public Boolean DiagnosticAlarmSupp { get { return _isDiagnostic; } set { _isDiagnostic = value; } }

		private bool _isProcess = true;
		[XmlAttribute("ProcessAlarmSupp")]
		public Boolean ProcessAlarmSupp { get { return _isProcess; } set { _isProcess = value; } }

		private bool _isPull = true;
		[XmlAttribute("PullPlugAlarmSupp")]
		public Boolean PullPlugAlarmSupp { get { return _isPull; } set { _isPull = value; } }

		private bool _isStatus = true;
		[XmlAttribute("StatusAlarmSupp")]
		public Boolean StatusAlarmSupp { get { return _isStatus; } set { _isStatus = value; } }

		private bool _isUpdata = true;
		[XmlAttribute("UpdateAlarmSupp")]
		public Boolean UpdateAlarmSupp { get { return _isUpdata; } set { _isUpdata = value; } }

		private bool _isManSpc = true;
		[XmlAttribute("ManufacturerSpecificAlarmSupp")]
		public Boolean ManufacturerSpecificAlarmSupp { get { return _isManSpc; } set { _isManSpc = value; } }

		private bool _isJoker = true;
		[XmlAttribute("JokerblockSupp")]
		public Boolean JokerblockSupp { get { return _isJoker; } set { _isJoker = value; } }

		#endregion

		#region Bitmaps
		//bitmaps
		private String _bitmapNodeDevice = null;
		[XmlAttribute("Bitmap_Device")]
		public String Bitmap_Device { get { return _bitmapNodeDevice; } set { _bitmapNodeDevice = value; } }
		private String _bitmapNodeDiag = null;
		[XmlAttribute("Bitmap_Diag")]
		public String Bitmap_Diag { get { return _bitmapNodeDiag; } set { _bitmapNodeDiag = value; } }
		private String _bitmapNodeSf = null;
		[XmlAttribute("Bitmap_SF")]
		public String Bitmap_SF { get { return _bitmapNodeSf; } set { _bitmapNodeSf = value; } }
		#endregion

		#region Param Sets
		//prm list
		private List<GSDPrmText> _prmTextList = null;
		/// <summary>
		/// The lists have no XML attribute and stay null until assigned, so callers must check for
		/// null before iterating.
		/// </summary>
		public List<GSDPrmText> PrmTexts { get { return _prmTextList; } set { _prmTextList = value; } }

		private List<GSDExtUserPrmData> _extPrmDataList = null;
		public List<GSDExtUserPrmData> ExtUserPrmData { get { return _extPrmDataList; } set { _extPrmDataList = value; } }

		private List<GSDExtUserPrmDataRef> _extPrmDataRefList = null;
		public List<GSDExtUserPrmDataRef> ExtUserPrmDataRefSet { get { return _extPrmDataRefList; } set { _extPrmDataRefList = value; } }

		private List<GSDExtUserPrmDataConst> _extPrmDataConstList = null;
		public List<GSDExtUserPrmDataConst> ExtUserPrmDataConstSet { get { return _extPrmDataConstList; } set { _extPrmDataConstList = value; } }
		#endregion

		#region Slot & Module
		//modules
		private List<GSDItemModule> _modules = null;
		public List<GSDItemModule> Modules { get { return _modules; } set { _modules = value; } }

		//slots
		private List<GSDItemSlot> _slots = null;
		public List<GSDItemSlot> Slots { get { return _slots; } set { _slots = value; } }
		#endregion

		#region Unit Diag bits
		/// <summary>
		/// Shown code never assigns this field, so it stays 0 and the bit shift in
		/// GetUnitDiagBitDescription is skipped.
		/// </summary>
		private ushort _datenVersatz;
		/// <summary>
		/// This function translates the unit diagnostics bit number in config files to
		/// a corresponding bit number in cpu diagnostics, the eventual reserved words (occupied by the slaves)
		/// are also considered in this function.
		/// </summary>
		/// <param name="bit">the bit number in the gsd file</param>
		/// <returns>the descriptions</returns>
		public string GetUnitDiagBitDescription(int bit)
		{
			// Calculate the Offset in Input Space 
			int offset = bit / 8;

			// A shift only applies when the field is nonzero.
			if (_datenVersatz > 0)
			{
				// Bits whose byte offset is at most the field value are moved up by 16 bits. For
				// example, with the field at 2 and bit 10 (offset 1), 2 > 0 holds and the bit
				// becomes 26.
				if (_datenVersatz > (offset -1))
				{
					bit += 16;
				}
			}

			// With no list, or with no entry matching, the method returns null rather than an
			// empty text.
			if (_unitDiagBitList != null)
			{
				foreach (var diag in _unitDiagBitList)
				{
					// Get Offset and Bit
					int DiagOffset = diag.Bit / 8;
					// Each entry is reduced to one absolute bit number, offset times 8 plus bit.
					// Offset 3 with bit 2 gives 26, and the first entry with a matching number
					// wins, so duplicates after it are never returned.
					int DiagBit = diag.Bit % 8;

					// Calculate the Value
					int value = DiagOffset * 8 + DiagBit;

					// Compare with the given Value
					if (value == bit) return diag.Description;
				}
			}

			return null;
		}

		private List<GSDItemUnitDiagBit> _unitDiagBitList;
		public List<GSDItemUnitDiagBit> DiagBits { get { return _unitDiagBitList; } set { _unitDiagBitList = value; } }
		#endregion

		#region Joker blocks
		/// <summary>
		/// This list has no XML attribute and is null until assigned.
		/// </summary>
		List<GSDItemJokerBlock> _jokerBlocks = null;
		public List<GSDItemJokerBlock> JokerBlocks { get { return _jokerBlocks; } set { _jokerBlocks = value; } }
		#endregion
	}
}
