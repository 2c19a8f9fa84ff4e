/*
 * Tests the GSD item types and GSDManager: items encode and format their fields, configs and
 * modules round-trip through XMLParser files, and the manager scans a folder into a header
 * catalog, caches it as XML and parses single files into a header and a config whose modules
 * decode identifier bytes into data points.
 */
using System;
using System.IO;
using System.Linq;
using GSD;
using Utilities;
using Xunit;

namespace Tests
{
	public class GSDModelTests
	{
		[Fact]
		public void JokerBlockEncodesTypeFiveSpecially()
		{
			GSDItemJokerBlock joker = new GSDItemJokerBlock { JokerType = 5, JokerSlot = 2, JokerLocation = 7 };
			joker.Encode();
			// With JokerType 5 the second byte is 3 and with type 2 it is 2; the third byte
			// matches the slot and the fourth is 0xF0 in both.
			Assert.Equal(new byte[] { 5, 3, 2, 0xF0 }, joker.RawData);

			joker.JokerType = 2;
			joker.Encode();
			Assert.Equal(new byte[] { 2, 2, 2, 0xF0 }, joker.RawData);
		}

		[Fact]
		public void HeaderShowsIdentAsWrittenAndFilenameID()
		{
			GSDItemHeader header = new GSDItemHeader { IdentNumber = 0x0A1B, Filename = "AB\u0001C.gsd" };
			Assert.Equal("0A1B", header.IdentString);
			// FilenameID puts the first character in the low byte: 'A' 0x41 and 'B' 0x42 give
			// 0x4241.
			Assert.Equal(0x4241, header.FilenameID);
		}

		[Fact]
		public void ConfigRoundTripsThroughXmlWithUserPrmData()
		{
			string path = Path.GetTempFileName();
			GSDItemConfig config = new GSDItemConfig { UserPrmData = new byte[] { 0, 0x10, 0xFF }, MaxModule = 4, FailSafe = false };
			Assert.True(XMLParser<GSDItemConfig>.SerializeFromClass(config, path));

			GSDItemConfig read = XMLParser<GSDItemConfig>.DeserializeToClass(path);
			Assert.Equal(new byte[] { 0, 0x10, 0xFF }, read.UserPrmData);
			// UserPrmDataLen was never set; it reads back as 3, the array's length, and DPV1Slave
			// reads back true though unset.
			Assert.Equal(3, read.UserPrmDataLen);
			Assert.Equal(4, read.MaxModule);
			Assert.False(read.FailSafe);
			Assert.True(read.DPV1Slave);
			File.Delete(path);
		}
	}

	/// <summary>
	/// A folder holding a modular station's GSD file and a second one whose module is cut short.
	/// </summary>
	public class GSDManagerTests : IDisposable
	{
		/// <summary>
		/// Holds comments after semicolons, a value continued by a backslash, a module name with
		/// trailing blanks, a special identifier module, prm texts, ext user prm data and a slot
		/// definition.
		/// </summary>
		const string Station = @"; a modular station
GSD_Revision = 3
Vendor_Name = ""Demo Works""
Model_Name = ""IO Station 8""   ; the model
Revision = ""V1.2""
Ident_Number = 0x0A1B
Protocol_Ident = 0
Hardware_Release = ""HW 2""
Sync_Mode_supp = 0
Min_Slave_Intervall = 6
Modular_Station = 1
Max_Module = 4
Max_Input_Len = 32
Fail_Safe = 0
User_Prm_Data = 0x00,0x10,\
                0x20
Unit_Diag_Bit(0) = ""Power fail""
Unit_Diag_Bit(10) = ""Over temperature""
PrmText = 1
Text(0) = ""Off""
Text(1) = ""On""
EndPrmText
ExtUserPrmData = 2 ""Filter""
Bit(3) 1 0-1
Prm_Text_Ref = 1
EndExtUserPrmData
ExtUserPrmData = 3 ""Range""
BitArea(4-6) 2 0-7
EndExtUserPrmData
Ext_User_Prm_Data_Ref(0) = 2
Ext_User_Prm_Data_Const(1) = 0x05,0x06
Module = ""8 DI  "" 0x10
1
Info_Text = ""Eight inputs""
EndModule
Module = ""Analog special"" 0xC2,0x41,0x03,0x06,0x03
2
Ext_Module_Prm_Data_Len = 2
Ext_User_Prm_Data_Ref(0) = 3
Ext_User_Prm_Data_Const(1) = 0x07
EndModule
SlotDefinition
Slot(1) = ""Slot one"" 1 1-2
EndSlotDefinition
";
		/// <summary>
		/// A GUID-named temporary folder per test instance, removed again in Dispose.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		readonly GSDManager manager;

		public GSDManagerTests()
		{
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "station.gsd"), Station);
			// The Cut module's bytes stop inside the special identifier that 0xC2 begins.
			File.WriteAllText(Path.Combine(folder, "broken.GSE"), "Model_Name = \"Broken\"\nModule = \"Cut\" 0x10,0xC2,0x41\n1\nEndModule\n");
			manager = new GSDManager { GSDDirectory = folder, GSDCacheFilePath = Path.Combine(folder, "cache.xml") };
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void CatalogOfFolderGoesToCacheAndBack()
		{
			Assert.True(manager.BuildGSDCatalog(true));
			// The upper-case .GSE file is cataloged too, listed before station.gsd, and building
			// leaves a station.gsd.xml beside its source.
			Assert.Equal(new[] { "broken.GSE", "station.gsd" }, manager.GSDCatalog.Headers.Select(h => h.Filename));
			Assert.Equal("Demo Works", XMLParser<GSDItem>.DeserializeToClass(Path.Combine(folder, "station.gsd.xml")).Header.VendorName);
			Assert.True(manager.SaveGSDCatalogCache());

			GSDManager cached = new GSDManager { GSDDirectory = folder, GSDCacheFilePath = manager.GSDCacheFilePath };
			Assert.True(cached.LoadGSDCatalogCache());
			// Index 1 is the station file since broken.GSE comes first.
			Assert.Equal("0A1B", cached.GSDCatalog.Headers[1].IdentString);
			Assert.Equal("IO Station 8", cached.LoadGSDFile(cached.GSDCatalog.Headers[1]).Header.ModelName);
		}

		[Fact]
		public void EmptyFolderAndMissingCacheAreRefused()
		{
			manager.GSDDirectory = Path.Combine(folder, "empty");
			Directory.CreateDirectory(manager.GSDDirectory);
			Assert.False(manager.BuildGSDCatalog(false));
			// This test never saved a cache, so none exists to load.
			Assert.False(manager.LoadGSDCatalogCache());
			Assert.Null(manager.GSDCatalog.Headers.FirstOrDefault());
		}

		[Fact]
		public void LoadGSDFileFillsHeaderAndConfig()
		{
			GSDItem item = manager.LoadGSDFile("station.gsd");
			// The model name keeps only the quoted text, dropping the ; comment after it.
			Assert.Equal(new object[] { "station.gsd", (byte)3, "Demo Works", "IO Station 8", "V1.2", (ushort)0x0A1B, (ushort)0, "HW 2" },
				new object[] { item.Header.Filename, item.Header.GSDRevision, item.Header.VendorName, item.Header.ModelName, item.Header.Revision, item.Header.IdentNumber, item.Header.ProtocolIdent, item.Header.HardwareRelease });

			GSDItemConfig config = item.Config;
			Assert.False(config.SyncModeSupport);
			Assert.False(config.FailSafe);
			// FreezeModeSupport is true although the file never sets it.
			Assert.True(config.FreezeModeSupport);
			Assert.Equal(new[] { 6, 1, 4, 32 }, new[] { config.MinSlaveIntervall, config.ModularStation, config.MaxModule, config.MaxInputlen }.Select(n => (int)n));
			// The backslash continuation joins both lines into one three-byte value.
			Assert.Equal(new byte[] { 0, 0x10, 0x20 }, config.UserPrmData);
			Assert.Equal(new ushort[] { 0, 10 }, config.DiagBits.Select(d => d.Bit));
			Assert.Equal("On", config.PrmTexts.Single().GetTextFromValue(1));

			GSDExtUserPrmData filter = config.ExtUserPrmData[0], range = config.ExtUserPrmData[1];
			// Bit(3) 1 0-1 gives first and last bit 3, default 1 and range 0 to 1, and
			// Prm_Text_Ref 1 links it to PrmText 1.
			Assert.Equal(new object[] { (ushort)2, "Filter", GSDExtUserPrmDataType.Bit, (byte)3, (byte)3, 1, 0, 1, (ushort)1 },
				new object[] { filter.Reference, filter.Name, filter.DataType, filter.FirstBit, filter.LastBit, filter.DefaultValue, filter.MinValue, filter.MaxValue, filter.PrmTextRef });
			// BitArea(4-6) 2 0-7 spans bits 4 to 6 with default 2 and maximum 7.
			Assert.Equal(new object[] { GSDExtUserPrmDataType.BitArea, (byte)4, (byte)6, 2, 7 }, new object[] { range.DataType, range.FirstBit, range.LastBit, range.DefaultValue, range.MaxValue });
			Assert.Equal((ushort)2, config.ExtUserPrmDataRefSet.Single().Reference);
			Assert.Equal(new byte[] { 5, 6 }, config.ExtUserPrmDataConstSet.Single().Data);

			// The name 8 DI is stored without its trailing blanks.
			Assert.Equal(new[] { "8 DI", "Analog special" }, config.Modules.Select(m => m.ModuleName));
			GSDItemModule special = config.Modules[1];
			Assert.Equal("Eight inputs", config.Modules[0].InfoText);
			// ModuleID 2 comes from the number line after the Module line, and
			// Ext_User_Prm_Data_Const(1) keeps 1 as its offset.
			Assert.Equal(new object[] { (ushort)2, (byte)2, (ushort)3, (ushort)1 }, new object[] { special.ModuleID, special.ExtModulePrmDataLen, special.ExtUserPrmDataRefSet.Single().Reference, special.ExtUserPrmDataConstSet.Single().Offset });
			GSDItemSlot slot = config.Slots.Single();
			Assert.Equal(new object[] { (ushort)1, "Slot one", (byte)1 }, new object[] { slot.SlotID, slot.Description, slot.DefaultModule });
			// The range 1-2 in the slot line expands to options 1 and 2.
			Assert.Equal(new byte[] { 1, 2 }, slot.ModuleOptions);

			Assert.Equal(Station, manager.LoadGSDFileText("station.gsd"));
			string rtf = manager.LoadGSDFileRTFText("station.gsd");
			Assert.StartsWith(@"{\rtf1", rtf);
			// The continuation backslash is escaped as two backslashes and the line ends with
			// \par.
			Assert.Contains(@"0x00,0x10,\\\par", rtf);
			Assert.Null(manager.LoadGSDFile("missing.gsd"));
		}

		[Fact]
		public void ModuleBytesDecodeIntoDataPoints()
		{
			GSDItemModule simple = manager.LoadGSDFile("station.gsd").Config.Modules[0];
			Assert.True(simple.Decode(false));
			// 0x10 marks input with length field 0, meaning one byte.
			Assert.Equal("Simple, input 1 byte(s) (1 bytes)", simple.DataPoints.Single().ToString());

			string path = Path.Combine(folder, "module.xml");
			XMLParser<GSDItemModule>.SerializeFromClass(manager.LoadGSDFile("station.gsd").Config.Modules[1], path);
			GSDItemModule special = XMLParser<GSDItemModule>.DeserializeToClass(path);
			// The XML copy carries no Data bytes, yet Decode still succeeds on it.
			Assert.Null(special.Data);
			Assert.True(special.Decode(false));
			GSDItemModuleDataPoint point = special.DataPoints.Single();
			// 0xC2 starts a special identifier for input and output; 0x41 has the word flag and
			// length 1+1, so 2 words or 4 bytes out, and 0x03 gives 3+1 = 4 bytes in.
			Assert.Equal(new object[] { GSDModuleDataPointFormatType.Special, GSDModuleDataPointTransferType.InputOutput, GSDModuleDataLengthFormat.Word16, (byte)2, (byte)4, GSDModuleDataLengthFormat.Byte8, (byte)4, (byte)4 },
				new object[] { point.FormatType, point.TransferType, point.OutputDataLengthFormat, point.OutputDataLength, point.OutputByteLength, point.InputDataLengthFormat, point.InputDataLength, point.InputByteLength });
			Assert.Equal("2 word(s) (4 bytes)", point.OutputDataLengthFormatString);
			Assert.Null(point.InputDataFormat);

			// Decoding with true turns the point into ExtendedSpecial and fills the data formats
			// left null by the plain decode.
			Assert.True(special.Decode(true));
			point = special.DataPoints.Single();
			Assert.Equal("ExtendedSpecial, output 2 word(s) (4 bytes) [UInt16 Int16], input 4 byte(s) (4 bytes) [UInt16 Int16]", point.ToString());
			Assert.True(XMLParser<GSDItemModule>.SerializeFromClass(special, path));
			GSDItemModule readBack = XMLParser<GSDItemModule>.DeserializeToClass(path);
			Assert.NotNull(readBack);
			GSDItemModuleDataPoint read = readBack.DataPoints.Single();
			// Lengths survive the XML round trip, InputDataFormat does not.
			Assert.Equal(new object[] { GSDModuleDataPointFormatType.ExtendedSpecial, (byte)4, (byte)4, null }, new object[] { read.FormatType, read.OutputByteLength, read.InputDataLength, read.InputDataFormat });
			Assert.True(manager.TestDecode("station.gsd"));
		}

		[Fact]
		public void BytesEndingInsideSpecialIdentifierFail()
		{
			GSDItemModule cut = manager.LoadGSDFile("broken.GSE").Config.Modules.Single();
			Assert.False(cut.Decode(false));
			// The leading 0x10 decodes cleanly; the error sits on the cut special identifier.
			Assert.Null(cut.DataPoints[0].DecodeError);
			Assert.NotNull(cut.DataPoints[1].DecodeError);
			Assert.False(manager.TestDecode("broken.GSE"));
		}

		[Fact]
		public void TextsOfValuesAndUnitDiagBits()
		{
			GSDItemConfig config = manager.LoadGSDFile("station.gsd").Config;
			GSDPrmText texts = config.PrmTexts.Single();
			Assert.Equal(1, texts.GetValueFromText("On"));
			Assert.Equal(0, texts.GetValueFromText("Off"));
			// Unknown text gives -1, while unknown values and diag bits give null.
			Assert.Equal(-1, texts.GetValueFromText("Maybe"));
			Assert.Null(texts.GetTextFromValue(7));

			Assert.Equal("Over temperature", config.GetUnitDiagBitDescription(10));
			Assert.Equal("Power fail", config.GetUnitDiagBitDescription(0));
			Assert.Null(config.GetUnitDiagBitDescription(3));
			Assert.True(config.DiagBits[0].DescriptionValid);
			// A description of only white space is not valid.
			Assert.False(new GSDItemUnitDiagBit { Bit = 4, Description = " " }.DescriptionValid);
		}
	}
}
