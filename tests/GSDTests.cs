using System.IO;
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
			Assert.Equal(3, read.UserPrmDataLen);
			Assert.Equal(4, read.MaxModule);
			Assert.False(read.FailSafe);
			Assert.True(read.DPV1Slave);
			File.Delete(path);
		}
	}
}
