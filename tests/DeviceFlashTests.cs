/*
 * Checks that FlashFileFormat finds its marker inside image data and reads the version after it,
 * and that DeviceFlash sends images in chunks to simulated devices, each test at its own IP
 * address.
 */
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceFlash;
using ECIP;
using ECIP.IncendiaProtocol;
using Xunit;

namespace Tests
{
    public class FlashFileFormatTests
    {
        /// <summary>
        /// Puts leadingBytes of filler, i*7 wrapping at 256, before the ASCII text, so Decode has
        /// to find the marker past that filler.
        /// </summary>
        public static FlashFileFormat File(int leadingBytes, string text = "FsFla_Png.bmp1_2_031205_Widget")
        {
            return new FlashFileFormat { Data = Enumerable.Range(0, leadingBytes).Select(i => (byte)(i * 7)).Concat(Encoding.ASCII.GetBytes(text)).ToArray() };
        }

        [Fact]
        public void DecodeFindsMarkerAfterLeadingBytesAndReadsVersion()
        {
            FlashFileFormat file = File(1000);
            Assert.True(file.Decode());
            Assert.True(file.FileValid);
            // In 031205 the pairs give major 03, minor 12 and product code 05; the second case
            // shows the code pair read as hex, A4 giving 0xA4.
            Assert.Equal("031205", file.ProductName);
            Assert.Equal(3, file.MajorRev);
            Assert.Equal(12, file.MinorRev);
            Assert.Equal(5, file.ProductCode);

            file = File(0, "FsFla_Png.bmp1_2_0312A4_Widget");
            Assert.True(file.Decode());
            Assert.Equal(3, file.MajorRev);
            Assert.Equal(12, file.MinorRev);
            Assert.Equal(0xA4, file.ProductCode);
        }

        [Fact]
        public void DataWithoutWholeMarkerIsNotValid()
        {
            // The marker lacks its p, and .bmp appears only at the end.
            FlashFileFormat file = File(20, "FsFla_Png.bm 1_2_031205_Widget.bmp");
            Assert.False(file.Decode());
            Assert.False(file.FileValid);
        }

        [Fact]
        public void AddressWithoutDeviceEndsFailed()
        {
            FlashFileFormat file = File(300);
            DeviceFlash.DeviceFlash flash = new DeviceFlash.DeviceFlash(new Target("10.0.0.5"), file.Data, "test");
            Assert.False(flash.StartFlash());
            Assert.Equal("Failed", flash.Status);
            Assert.False(flash.Busy);
            // No simulated device answers at this address, and none may end up holding the image.
            Assert.DoesNotContain(SimulatedDevice.All(), device => device.Firmware.SequenceEqual(file.Data));
        }
    }

    public class DeviceFlashTests
    {
        [Fact]
        public void FlashWritesImageInChunksAndDeviceRunsIt()
        {
            // 768 + 70 filler bytes plus the 30-byte text make 868 bytes, expected as 4 chunks.
            FlashFileFormat file = FlashFileFormatTests.File(3 * 256 + 70);
            Assert.True(file.Decode());
            DeviceFlash.DeviceFlash flash = new DeviceFlash.DeviceFlash(new Target("127.0.0.11"), file.Data, "test");
            Assert.True(flash.StartFlash());
            Assert.Equal("Success", flash.Status);
            Assert.Equal(4, flash.TotalChunk);
            Assert.Equal(4, flash.CurrentChunk);
            Assert.Equal(file.Data, SimulatedDevice.At("127.0.0.11").Firmware);
            Assert.False(SimulatedDevice.At("127.0.0.11").InBootloader);
        }
    }

    public class DeviceFlashAbortTests
    {
        [Fact]
        public async Task AbortStopsAfterCurrentChunkAndEndsFailed()
        {
            FlashFileFormat file = FlashFileFormatTests.File(60000);
            DeviceFlash.DeviceFlash flash = new DeviceFlash.DeviceFlash(new Target("127.0.0.12"), file.Data, "test");
            Task<bool> result = Task.Run(() => flash.StartFlash());
            // Waits until the first chunk is counted, or stops if the flash task already ended, so
            // the abort lands mid-transfer without hanging.
            while (flash.CurrentChunk == 0 && !result.IsCompleted)
                Thread.Sleep(10);
            flash.AbortFlash();

            Assert.False(await result);
            Assert.Equal("Failed", flash.Status);
            // At least one chunk went out but not the last, and the device's firmware stays empty.
            Assert.InRange(flash.CurrentChunk, 1, flash.TotalChunk - 1);
            Assert.Empty(SimulatedDevice.At("127.0.0.12").Firmware);
        }
    }
}
