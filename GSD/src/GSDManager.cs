/*
 * Turns GSD text files into GSDItem objects and keeps a catalogue of their headers.
 * LoadGSDFileText reads a file as Latin-1. Parse strips comments, joins continued lines and walks
 * the lines once, holding the open block (module, PrmText, ExtUserPrmData or slot list) in a
 * local, so that the lines inside it attach to it until a line whose key starts with "end".
 * Top-level keyword lines go through _keywordProperties and reflection onto the header or the
 * config. BuildGSDCatalog does this for each *.gs? file and collects the headers, which the two
 * cache methods move to and from an XML file at GSDCacheFilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Utilities;

namespace GSD
{
	/// <summary>
	/// Holds the catalogue of the GSD files in GSDDirectory and the cache file it is kept in, and
	/// reads single GSD files into GSDItems.
	/// </summary>
	public class GSDManager
	{
		/// <summary>
		/// BuildGSDCatalog replaces this whenever the directory exists, even if no file parses;
		/// LoadGSDCatalogCache replaces it only when the read gives a catalogue.
		/// </summary>
		public GSDCatalog GSDCatalog { get; set; }
		/// <summary>
		/// LoadGSDFileText treats a null directory as empty, so the filename is then used as given;
		/// a full path passed as filename also wins in Path.Combine.
		/// </summary>
		public string GSDDirectory { get; set; }
		public string GSDCacheFilePath { get; set; }

		/// <summary>
		/// The GSD keywords that set a header or config property, with the property's name.
		/// </summary>
		static readonly Dictionary<string, string> _keywordProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "GSD_Revision", "GSDRevision" }, { "Vendor_Name", "VendorName" }, { "Model_Name", "ModelName" },
			{ "Revision", "Revision" }, { "Ident_Number", "IdentNumber" }, { "Protocol_Ident", "ProtocolIdent" },
			{ "Station_Type", "StationType" }, { "FMS_supp", "FMSSupport" }, { "Hardware_Release", "HardwareRelease" },
			{ "Software_Release", "SoftwareRelease" }, { "Freeze_Mode_supp", "FreezeModeSupport" },
			{ "Sync_Mode_supp", "SyncModeSupport" }, { "Auto_Baud_supp", "AutoBaudSupport" },
			{ "Set_Slave_Add_supp", "SetSlaveAddSupport" }, { "Min_Slave_Intervall", "MinSlaveIntervall" },
			{ "Modular_Station", "ModularStation" }, { "Max_Module", "MaxModule" }, { "Max_Input_Len", "MaxInputlen" },
			{ "Max_Output_Len", "MaxOutputlen" }, { "Max_Data_Len", "MaxDatalen" }, { "Max_Diag_Data_Len", "MaxDiagDataLen" },
			{ "Fail_Safe", "FailSafe" }, { "Slave_Family", "SlaveFamily" }, { "User_Prm_Data", "UserPrmData" },
			{ "Max_User_Prm_Data_Len", "MaxUserPrmDataLen" }, { "WD_Base_1ms_supp", "WDBase1ms" },
			{ "Check_Cfg_Mode", "CheckCfgMode" }, { "DPV1_Slave", "DPV1Slave" }, { "Diagnostic_Alarm_supp", "DiagnosticAlarmSupp" },
			{ "Process_Alarm_supp", "ProcessAlarmSupp" }, { "Pull_Plug_Alarm_supp", "PullPlugAlarmSupp" },
			{ "Status_Alarm_supp", "StatusAlarmSupp" }, { "Update_Alarm_supp", "UpdateAlarmSupp" },
			{ "Manufacturer_Specific_Alarm_supp", "ManufacturerSpecificAlarmSupp" }, { "Bitmap_Device", "Bitmap_Device" },
			{ "Bitmap_Diag", "Bitmap_Diag" }, { "Bitmap_SF", "Bitmap_SF" }
		};

		public GSDManager()
		{
		}

		#region Read GSD Catalog cache
		public bool LoadGSDCatalogCache()
		{
			GSDCatalog catalog = XMLParser<GSDCatalog>.DeserializeToClass(GSDCacheFilePath);
			// When deserializing gives null, the catalogue already held stays in place.
			if (catalog == null)
				return false;

			GSDCatalog = catalog;
			return true;
		}
		public bool SaveGSDCatalogCache()
		{
			// Nothing is written while no catalogue is held.
			return GSDCatalog != null && XMLParser<GSDCatalog>.SerializeFromClass(GSDCatalog, GSDCacheFilePath);
		}
		#endregion

		/// <summary>
		/// Loads the file and decodes every module; false when the file can't be read or any module
		/// fails to decode.
		/// </summary>
		public bool TestDecode(string filename)
		{
			GSDItem item = LoadGSDFile(filename);
			if (item == null)
				return false;

			bool decoded = true;
			// A file without Module lines leaves Modules null, hence the empty list. The &= still
			// calls Decode on every module after a failure.
			foreach (GSDItemModule module in item.Config.Modules ?? new List<GSDItemModule>())
				decoded &= module.Decode(true);
			return decoded;
		}

		/// <summary>
		/// Reads every GSD file (*.gs?) of GSDDirectory into GSDCatalog; false when there is none.
		/// With createDebugXMLs each parsed item is also written as XML beside its file.
		/// </summary>
		public bool BuildGSDCatalog(bool createDebugXMLs)
		{
			if (!Directory.Exists(GSDDirectory))
				return false;

			GSDCatalog = new GSDCatalog { Headers = new List<GSDItemHeader>() };
			// The pattern takes any extension of three letters starting with "gs", such as .gsd or
			// .gse; sorting by path keeps the header order stable between builds.
			foreach (string path in Directory.GetFiles(GSDDirectory).Where(f => Regex.IsMatch(f, @"\.gs.$", RegexOptions.IgnoreCase)).OrderBy(f => f))
			{
				GSDItem item = LoadGSDFile(path);
				// Files that can't be read are skipped rather than ending the build.
				if (item == null)
					continue;

				GSDCatalog.Headers.Add(item.Header);
				if (createDebugXMLs)
					XMLParser<GSDItem>.SerializeFromClass(item, path + ".xml");
			}
			return GSDCatalog.Headers.Count > 0;
		}

		public string LoadGSDFileText(string filename)
		{
			string path = Path.Combine(GSDDirectory ?? "", filename);
			// Code page 28591 is ISO-8859-1, so each byte of the file becomes one char with the
			// same value.
			return File.Exists(path) ? File.ReadAllText(path, Encoding.GetEncoding(28591)) : null;
		}

		/// <summary>
		/// The file's text as an RTF document in a fixed-width font.
		/// </summary>
		public string LoadGSDFileRTFText(string filename)
		{
			string text = LoadGSDFileText(filename);
			if (text == null)
				return null;

			// \fs18 is in half points, giving a 9 pt font.
			StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fmodern Courier New;}}\f0\fs18 ");
			// CRLF is folded to LF first, so each line break yields exactly one \par.
			foreach (char c in text.Replace("\r\n", "\n"))
			{
				// Backslash and braces are RTF control characters and must be escaped to show as
				// text.
				if (c == '\\' || c == '{' || c == '}')
					rtf.Append('\\').Append(c);
				else if (c == '\n')
					rtf.Append("\\par\n");
				else if (c > 127)
					rtf.Append("\\u" + (int)c + "?");
				else
					rtf.Append(c);
			}
			return rtf.Append('}').ToString();
		}

		/// <summary>
		/// Reads the file, found in GSDDirectory or by its full path; null when it can't be read.
		/// </summary>
		public GSDItem LoadGSDFile(string filename)
		{
			string text = LoadGSDFileText(filename);
			// The header keeps only the file name, even when a full path was passed.
			return text == null ? null : Parse(text, Path.GetFileName(filename));
		}

		public GSDItem LoadGSDFile(GSDItemHeader header)
		{
			return LoadGSDFile(header.Filename);
		}

		#region GSD file parser
		GSDItem Parse(string text, string filename)
		{
			GSDItem item = new GSDItem { Header = new GSDItemHeader { Filename = filename }, Config = new GSDItemConfig() };
			GSDItemConfig config = item.Config;
			// The open block: a GSDItemModule, GSDPrmText, GSDExtUserPrmData, the slot list
			// itself, or null at top level, where keyword properties are accepted.
			object block = null;

			// Comments go first, then lines ending in '\' are joined to the next.
			text = Regex.Replace(text, "(\"[^\"]*\")|;[^\r\n]*", m => m.Groups[1].Success ? m.Value : "");
			// Because comments are already gone, a '\' followed by a comment still continues the
			// line. Splitting on '\n' leaves a '\r' at the end, which Trim removes.
			foreach (string rawLine in Regex.Replace(text, @"\\[ \t]*\r?\n", " ").Split('\n'))
			{
				string line = rawLine.Trim();
				if (line.Length == 0)
					continue;

				// Key, optional (index), optional = value; "Text(1) = \"On\"" gives key "text",
				// index "1" and value "\"On\"". A bare number line such as "12" also matches, with
				// "12" as key.
				Match match = Regex.Match(line, @"^(\w+)\s*(?:\(([^)]*)\))?\s*(?:=\s*(.*))?$");
				// Lowercasing makes every key test below case-insensitive.
				string key = match.Groups[1].Value.ToLowerInvariant();
				string index = match.Groups[2].Value;
				// Empty when the line has no '='; Groups[3].Success tells that case apart.
				string value = match.Groups[3].Value.Trim();
				GSDItemModule module = block as GSDItemModule;
				GSDExtUserPrmData prmData = block as GSDExtUserPrmData;

				// Any key beginning with "end" closes whatever block is open, so an End line need
				// not match its opener.
				if (key.StartsWith("end"))
					block = null;
				else if (!match.Groups[3].Success)
				{
					// A line without '=': the reference number of a module, the type line of an
					// ExtUserPrmData, or the start of a slot definition.
					if (module != null)
						module.ModuleID = (ushort)Number(line);
					else if (prmData != null)
						ParseDataType(prmData, line);
					else if (key == "slotdefinition")
						block = config.Slots = config.Slots ?? new List<GSDItemSlot>();
				}
				else if (key == "module")
				{
					// The bytes follow the last quote, so a quote inside the name can't split
					// them: Module = "2 Byte In" 0x11 gives Data {0x11}.
					byte[] data = Bytes(value.Substring(value.LastIndexOf('"') + 1));
					// DataString carries the bytes through the XML, since Data is not serialized,
					// and Decode restores Data from it.
					block = module = new GSDItemModule { Description = Unquote(value), Data = data, DataString = Convert.ToBase64String(data) };
					(config.Modules = config.Modules ?? new List<GSDItemModule>()).Add(module);
				}
				else if (key == "prmtext")
				{
					// Text(n) lines that follow are added to this list while the block is open.
					block = new GSDPrmText { Reference = (ushort)Number(value), TextList = new List<GSDEnumPair>() };
					(config.PrmTexts = config.PrmTexts ?? new List<GSDPrmText>()).Add((GSDPrmText)block);
				}
				else if (key == "text" && block is GSDPrmText)
					((GSDPrmText)block).TextList.Add(new GSDEnumPair { Value = Number(index), Text = Unquote(value) });
				else if (key == "extuserprmdata")
				{
					// The reference is the first space-separated token, as in 1 "Name"; the name
					// is the quoted part.
					block = new GSDExtUserPrmData { Reference = (ushort)Number(value.Split(' ')[0]), Name = Unquote(value) };
					(config.ExtUserPrmData = config.ExtUserPrmData ?? new List<GSDExtUserPrmData>()).Add((GSDExtUserPrmData)block);
				}
				else if (key == "prm_text_ref" && prmData != null)
					prmData.PrmTextRef = (ushort)Number(value);
				else if (key == "ext_user_prm_data_ref")
				{
					// Inside a module the reference belongs to that module, otherwise to the
					// station config; the index is the offset.
					GSDExtUserPrmDataRef prmRef = new GSDExtUserPrmDataRef { Offset = (ushort)Number(index), Reference = (ushort)Number(value) };
					if (module != null)
						(module.ExtUserPrmDataRefSet = module.ExtUserPrmDataRefSet ?? new List<GSDExtUserPrmDataRef>()).Add(prmRef);
					else
						(config.ExtUserPrmDataRefSet = config.ExtUserPrmDataRefSet ?? new List<GSDExtUserPrmDataRef>()).Add(prmRef);
				}
				else if (key == "ext_user_prm_data_const")
				{
					// Placed the same way as Ext_User_Prm_Data_Ref: on the open module if there is
					// one, else on the config.
					GSDExtUserPrmDataConst prmConst = new GSDExtUserPrmDataConst { Offset = (ushort)Number(index), Data = Bytes(value) };
					if (module != null)
						(module.ExtUserPrmDataConstSet = module.ExtUserPrmDataConstSet ?? new List<GSDExtUserPrmDataConst>()).Add(prmConst);
					else
						(config.ExtUserPrmDataConstSet = config.ExtUserPrmDataConstSet ?? new List<GSDExtUserPrmDataConst>()).Add(prmConst);
				}
				else if (key == "ext_module_prm_data_len" && module != null)
					module.ExtModulePrmDataLen = (byte)Number(value);
				else if (key == "info_text" && module != null)
					module.InfoText = Unquote(value);
				else if (key == "slot" && block == config.Slots)
					config.Slots.Add(ParseSlot(Number(index), value));
				else if (key == "unit_diag_bit")
					(config.DiagBits = config.DiagBits ?? new List<GSDItemUnitDiagBit>()).Add(new GSDItemUnitDiagBit { Bit = (ushort)Number(index), Description = Unquote(value) });
				else if (block == null && _keywordProperties.ContainsKey(key))
					SetProperty(item, _keywordProperties[key], value);
			}
			return item;
		}

		static void SetProperty(GSDItem item, string name, string value)
		{
			// The header is chosen when it declares the property, otherwise the config.
			object target = typeof(GSDItemHeader).GetProperty(name) != null ? (object)item.Header : item.Config;
			PropertyInfo property = target.GetType().GetProperty(name);
			Type type = property.PropertyType;

			// Conversion follows the property's type: strings are unquoted, bools are true for any
			// nonzero number, byte arrays use Bytes, other types take Number through
			// Convert.ChangeType, so "0x0C" becomes 12.
			if (type == typeof(string))
				property.SetValue(target, Unquote(value), null);
			else if (type == typeof(bool))
				property.SetValue(target, Number(value) != 0, null);
			else if (type == typeof(byte[]))
				property.SetValue(target, Bytes(value), null);
			else
				property.SetValue(target, Convert.ChangeType(Number(value), type), null);
		}

		/// <summary>
		/// A type line such as "Unsigned8 0 0-255", "Bit(3) 0 0-1" or "BitArea(4-6) 0 0-7".
		/// </summary>
		static void ParseDataType(GSDExtUserPrmData prmData, string line)
		{
			// Groups: 1 type, 2 first bit, 3 optional last bit, 4 default, 5 min, 6 max.
			// "BitArea(4-6) 0 0-7" gives bits 4 to 6, default 0, range 0 to 7.
			Match match = Regex.Match(line, @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:-\s*(\w+))?\s*\))?\s+(-?\w+)\s+(-?\w+)\s*-\s*(-?\w+)");
			// A type line that doesn't match is ignored, leaving the data type unset.
			if (!match.Success)
				return;

			prmData.DataType = (GSDExtUserPrmDataType)Enum.Parse(typeof(GSDExtUserPrmDataType), match.Groups[1].Value, true);
			if (match.Groups[2].Success)
				prmData.FirstBit = prmData.LastBit = (byte)Number(match.Groups[2].Value);
			if (match.Groups[3].Success)
				prmData.LastBit = (byte)Number(match.Groups[3].Value);
			prmData.DefaultValue = Number(match.Groups[4].Value);
			prmData.MinValue = Number(match.Groups[5].Value);
			prmData.MaxValue = Number(match.Groups[6].Value);
		}

		/// <summary>
		/// A slot's value: "text" default allowed, the allowed modules as a-b or a list.
		/// </summary>
		static GSDItemSlot ParseSlot(int slot, string value)
		{
			// Everything after the last quote is split into at most two parts: the default module
			// and the allowed set, e.g. "Slot 1" 1 1-4 gives "1" and "1-4".
			string[] numbers = value.Substring(value.LastIndexOf('"') + 1).Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
			Match range = Regex.Match(numbers[1], @"^(\w+)\s*-\s*(\w+)$");
			// A range a-b yields b - a + 1 numbers, so 1-4 gives {1, 2, 3, 4}; otherwise the text
			// is read as a list of numbers.
			byte[] options = range.Success
				? Enumerable.Range(Number(range.Groups[1].Value), Number(range.Groups[2].Value) - Number(range.Groups[1].Value) + 1).Select(n => (byte)n).ToArray()
				: Bytes(numbers[1]);
			// ModuleOptionsString keeps the options in the XML, since ModuleOptions is not
			// serialized.
			return new GSDItemSlot { SlotID = (ushort)slot, Description = Unquote(value), DefaultModule = (byte)Number(numbers[0]), ModuleOptions = options, ModuleOptionsString = Convert.ToBase64String(options) };
		}

		/// <summary>
		/// A decimal or 0x hex number.
		/// </summary>
		static int Number(string text)
		{
			text = text.Trim();
			// The sign is removed before the hex test so "-0x10" reads as 16 and is returned as
			// -16.
			bool negative = text.StartsWith("-");
			text = text.TrimStart('-');
			int value = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(text.Substring(2), 16) : int.Parse(text);
			return negative ? -value : value;
		}

		static byte[] Bytes(string text)
		{
			// Items may be separated by commas, spaces or tabs, and each is read by Number, so
			// decimal and hex can be mixed.
			return text.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(b => (byte)Number(b)).ToArray();
		}

		/// <summary>
		/// The text between the first two quotes, or the whole value when it has none.
		/// </summary>
		static string Unquote(string value)
		{
			Match match = Regex.Match(value, "\"([^\"]*)\"");
			// Quotes mark the text only when both are present; otherwise the trimmed value is
			// returned as is.
			return match.Success ? match.Groups[1].Value : value.Trim();
		}
		#endregion
	}
}
