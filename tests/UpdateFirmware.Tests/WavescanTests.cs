/*
 * Drives the firmware updater end to end against a test instrument on COM3. Embedded images are
 * loaded, update.param picks the enabled parts, and Update runs Wavescan.Startupdate to completion
 * before the instrument's uploads, RAM and command log are inspected. FirmwareModule keeps its
 * images and EnabledFirmwareTypes in static state. The constructor therefore reloads and clears
 * them for each test, and Dispose deletes the parameter file and clears the list again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Driver;
using UpdateWavescan;
using UpdateWavescan.Firmware;
using Xunit;

namespace UpdateFirmware.Tests
{
    public class WavescanTests : System.IDisposable
    {
        /// <summary>
        /// The parameter file sits beside the assembly holding FirmwareModule; with no file,
        /// LoadConfigFile applies its defaults.
        /// </summary>
        private readonly string paramFile = Path.Combine(Path.GetDirectoryName(typeof(FirmwareModule).Assembly.Location), "update.param");
        private readonly List<string> messages = new List<string>();
        private readonly List<int> progress = new List<int>();
        private Instrument.Instrument instrument;
        /// <summary>
        /// Set once the progress handler has disposed the instrument, so the finally block does not
        /// dispose it twice; it stays set until a test resets it.
        /// </summary>
        private bool instrumentGone;

        public WavescanTests()
        {
            Assert.Null(FirmwareModule.LoadFirmwares());
            FirmwareModule.EnabledFirmwareTypes.Clear();
        }

        public void Dispose()
        {
            File.Delete(paramFile);
            FirmwareModule.EnabledFirmwareTypes.Clear();
        }

        /// <summary>
        /// Reverses the bit order of a byte: 12 (00001100) becomes 48 (00110000), and 1 becomes
        /// 128.
        /// </summary>
        private static byte Swapped(byte b)
        {
            return (byte)Enumerable.Range(0, 8).Sum(bit => ((b >> bit) & 1) << (7 - bit));
        }

        /// <summary>
        /// Lists a wave-scan dual stand-in with this catalogue number and updates it as the window
        /// does; the stand-in has ended when it returns. With goneMidUpload it ends after the
        /// first block.
        /// </summary>
        private Wavescan Update(string catNr, bool goneMidUpload = false)
        {
            instrument = new Instrument.Instrument("COM3", "LORVENEX I", INSTRTYPE.wavescandual, 0, 2, 1, 4, "wave-scan dual", "7654321", catNr, 300);
            try
            {
                List<DeviceInfo> devices;
                Assert.Null(Communication.ListDevices(out devices));
                Wavescan wavescan = new Wavescan(Assert.Single(devices));
                bool ended = false;
                wavescan.InfoChanged += messages.Add;
                wavescan.ProgressChanged += (kind, value) =>
                {
                    progress.Add(kind);
                    // With goneMidUpload, the first kind 0 report above zero disposes the
                    // instrument while the update is still running.
                    if (goneMidUpload && kind == 0 && value > 0 && !instrumentGone)
                    {
                        instrument.Dispose();
                        instrumentGone = true;
                    }
                };
                wavescan.UpdateEnded += () => ended = true;
                wavescan.Startupdate();
                Assert.True(ended);
                return wavescan;
            }
            finally
            {
                // Runs even when an assertion fails, so the port is closed before the next test
                // builds its own instrument on COM3.
                Communication.CloseAll();
                if (!instrumentGone)
                    instrument.Dispose();
            }
        }

        /// <summary>
        /// Checks one recorded upload: block, start address, size equal to the image length, and a
        /// good CRC.
        /// </summary>
        internal static void AssertUpload(Instrument.Upload upload, int block, uint address, byte[] image)
        {
            Assert.Equal(block, upload.Block);
            Assert.Equal(address, upload.Address);
            Assert.Equal(image.Length, upload.Size);
            Assert.True(upload.CrcGood);
        }

        [Fact]
        public void LoadFirmwaresLoadsTheSixEmbeddedFiles()
        {
            Assert.Equal("2.15", FirmwareModule.FirmwareMicroCont.GetVersion());
            byte[] controller = FirmwareModule.GetFirmwareBytesByType(FirmwareType.ftUC_WS_DUAL);
            // The flasher at 0, the image at 8192, ended by two zero bytes.
            Assert.Equal(8192 + 1024 + 2, controller.Length);
            Assert.Equal(32, controller[1]);
            // The image byte at offset 0x106 follows (offset * 13 + 7) & 0xFF: 262 * 13 + 7 =
            // 3413, and 3413 & 0xFF = 85.
            Assert.Equal((0x106 * 13 + 7) & 0xFF, controller[8192 + 0x106]);
            Assert.Equal(new byte[] { 0, 0 }, controller.Skip(8192 + 1024).ToArray());

            byte[] dual = FirmwareModule.GetFirmwareBytesByType(FirmwareType.ftFPGA_WS_DUAL);
            // An FPGA image keeps an 11-byte header whose first three bytes match the hex digits
            // of its file name, FPGA_60052C.bit here; the body is bit-reversed, so body byte 1
            // equals Swapped(12), 48.
            Assert.Equal(new byte[] { 0x60, 0x05, 0x2C }, dual.Take(3).ToArray());
            Assert.Equal(11 + 600, dual.Length);
            Assert.Equal(Swapped(12), dual[11 + 1]);
            byte[] t2 = FirmwareModule.GetFirmwareBytesByType(FirmwareType.ftFPGA_WS_T_II);
            Assert.Equal(new byte[] { 0x62, 0x05, 0x03 }, t2.Take(3).ToArray());
            Assert.Equal(11 + 700, t2.Length);
            byte[] fft = FirmwareModule.GetFirmwareBytesByType(FirmwareType.ftFPGA_WS_FFT);
            // The embedded FFT image has no header: 500 bytes, the first being Swapped(1), 128.
            Assert.Equal(500, fft.Length);
            Assert.Equal(Swapped(1), fft[0]);

            // A record below the first one's address is appended.
            Microcontroller lowerRecord = new Microcontroller();
            string records = "S2060001000102F5\nS2060000000304F4\n";
            Assert.Null(lowerRecord.LoadMicroFirmware(new MemoryStream(Encoding.ASCII.GetBytes(records)), new MemoryStream()));
            Assert.Null(lowerRecord.LoadFlasherFirmware(new MemoryStream(Encoding.ASCII.GetBytes(records))));
            // Past the 8192-byte flasher area the image reads 1, 2, 3, 4 and then two closing zero
            // bytes.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0 }, lowerRecord.FirmwareBytes.Skip(8192).ToArray());
            // An image that cannot be read fails its load.
            MemoryStream closed = new MemoryStream();
            closed.Close();
            Assert.Throws<System.ArgumentException>(() => new FPGA(closed));
        }

        [Fact]
        public void LoadConfigFileSwitchesPartsAndTakesAnExternalFftFile()
        {
            // With no update.param, the controller, dual FPGA and FPGA T II parts are enabled, in
            // that order.
            Assert.Null(FirmwareModule.LoadConfigFile());
            Assert.Equal(new[] { FirmwareType.ftUC_WS_DUAL, FirmwareType.ftFPGA_WS_DUAL, FirmwareType.ftFPGA_WS_T_II }, FirmwareModule.EnabledFirmwareTypes.ToArray());

            FirmwareModule.EnabledFirmwareTypes.Clear();
            File.WriteAllLines(paramFile, new[] { "MicroController=0", "FPGA_T=0", "FPGA=1", "FPGA_FFT=1" });
            Assert.Null(FirmwareModule.LoadConfigFile());
            Assert.Equal(new[] { FirmwareType.ftFPGA_WS_DUAL, FirmwareType.ftFPGA_WS_FFT }, FirmwareModule.EnabledFirmwareTypes.ToArray());

            string fftPath = Path.Combine(Path.GetTempPath(), "Ext_FFT.bit");
            File.WriteAllBytes(fftPath, new byte[] { 1, 2, 3 });
            FirmwareModule.EnabledFirmwareTypes.Clear();
            // fft_file_path, with spaces around the equals sign and the path in quotes, replaces
            // the embedded FFT image with the file's bytes.
            File.WriteAllLines(paramFile, new[] { "FPGA_FFT=1", "fft_file_path = \"" + fftPath + "\"" });
            Assert.Null(FirmwareModule.LoadConfigFile());
            File.Delete(fftPath);
            Assert.Equal("Ext_FFT.bit", FirmwareModule.FirmwareFpgaFft.AssemblyName);
            // A file from disk carries the header with the placeholder version bytes 0xAB.
            byte[] fft = FirmwareModule.GetFirmwareBytesByType(FirmwareType.ftFPGA_WS_FFT);
            Assert.Equal(new byte[] { 0xAB, 0xAB, 0xAB }, fft.Take(3).ToArray());
            // The file's bytes 1, 2, 3 follow the 11-byte header bit-reversed, as 0x80, 0x40,
            // 0xC0.
            Assert.Equal(new byte[] { 0x80, 0x40, 0xC0 }, fft.Skip(11).ToArray());
            Assert.Equal(new[] { "wave_scan_dual.mot 2.15", "FPGA_60052C.bit", "FPGA_T_II_620503.bit", "Ext_FFT.bit" }, FirmwareModule.GetUsedFilesList());
        }

        [Fact]
        public void StartupdateUpdatesADualInstrument()
        {
            Assert.Null(FirmwareModule.LoadConfigFile());
            // With catalogue number 4840 and the default parts, the controller goes to block 0 and
            // the dual FPGA image to block 1; the T II image is not sent.
            Wavescan wavescan = Update("4840");

            Assert.False(wavescan.HasError, string.Join("\n", messages));
            Assert.Equal(2, instrument.Uploads.Count);
            AssertUpload(instrument.Uploads[0], 0, 0x4DFFC, FirmwareModule.FirmwareMicroCont.FirmwareBytes);
            AssertUpload(instrument.Uploads[1], 1, 0x40020, FirmwareModule.FirmwareFpga.FirmwareBytes);
            // The controller image lands four bytes past its upload address. 8192 + 1026 covers
            // the flasher area, the 1024-byte image and its two closing zero bytes.
            Assert.Equal(FirmwareModule.FirmwareMicroCont.FirmwareBytes, instrument.ReadRam(0, 0x4DFFC + 4, 8192 + 1026));
            // Data mode ends once per upload, hence two.
            Assert.Equal(2, instrument.Log.Count(line => line == "E0 71 00: RS232 data mode ended"));
            Assert.Contains("E0 04: flash check answered OK", instrument.Log);
            Assert.Contains(instrument.Log, line => line.Contains(": display text \"Upload Data\""));
            Assert.Equal("75 01 02: power off", instrument.Log.Last());
            // Progress opens with kind -1 and closes with kind -2, with kind 0 reports between.
            Assert.Equal(-1, progress.First());
            Assert.Contains(0, progress);
            Assert.Equal(-2, progress.Last());
        }

        [Fact]
        public void TheCatalogueNumberChoosesTheImageAndTheDisplayAndFftFollows()
        {
            File.WriteAllLines(paramFile, new[] { "MicroController=0", "FPGA_FFT=1" });
            Assert.Null(FirmwareModule.LoadConfigFile());
            // With the controller off, catalogue number 4858 gets the T II image instead of the
            // dual one, then the FFT image, both on block 1.
            Wavescan wavescan = Update("4858");

            Assert.False(wavescan.HasError, string.Join("\n", messages));
            Assert.Equal(2, instrument.Uploads.Count);
            AssertUpload(instrument.Uploads[0], 1, 0x40020, FirmwareModule.FirmwareFpgaT2.FirmwareBytes);
            AssertUpload(instrument.Uploads[1], 1, 0x40020, FirmwareModule.FirmwareFpgaFft.FirmwareBytes);
            Assert.Equal(FirmwareModule.FirmwareFpgaFft.FirmwareBytes, instrument.ReadRam(1, 0x40020 + 4, 500));
            // The FFT upload is followed by a save command, and this instrument gets no display
            // text.
            Assert.Contains("E0 22: save FFT", instrument.Log);
            Assert.DoesNotContain(instrument.Log, line => line.Contains("display"));
        }

        [Fact]
        public void AnInstrumentGoneBeforeTheUpdateGivesAnError()
        {
            Assert.Null(FirmwareModule.LoadConfigFile());
            instrument = new Instrument.Instrument("COM3", "LORVENEX I", INSTRTYPE.wavescandual, 0, 2, 1, 4, "wave-scan dual", "7654321", "4840", 300);
            List<DeviceInfo> devices;
            Assert.Null(Communication.ListDevices(out devices));
            ProtocolCommand cmd = new ProtocolCommand();
            cmd.WriteByte(0x76);
            cmd.WriteByte(0x05);
            // Sending a command opens the port, which stays open after the instrument is disposed.
            Assert.Null(Communication.SendCommand(devices[0].SerialNr, cmd));
            instrument.Dispose();

            // The port is still open, as an update leaves it: the constructor's reopen fails.
            Wavescan wavescan = new Wavescan(Assert.Single(devices));
            // The constructor already sets HasError, and Startupdate still reports an error
            // message rather than throwing.
            Assert.True(wavescan.HasError);
            wavescan.InfoChanged += messages.Add;
            wavescan.Startupdate();
            Communication.CloseAll();
            Assert.Contains(messages, text => text.Contains("Error"));
        }

        [Fact]
        public void AnInstrumentGoneDuringTheUploadOrNoControllerImageIsReported()
        {
            // Only the dual FPGA is off, so the controller upload runs and loses the instrument
            // after its first block.
            File.WriteAllLines(paramFile, new[] { "FPGA=0" });
            Assert.Null(FirmwareModule.LoadConfigFile());
            Update("4840", true);

            // The update gives up after ten trials, before the flasher is reported running.
            Assert.Contains("Communication error after 10 trials.", messages);
            Assert.DoesNotContain("Flasher Programm is running", messages);

            // An empty Microcontroller carries no controller image; instrumentGone is reset so
            // that Update disposes the new instrument itself.
            FirmwareModule.FirmwareMicroCont = new Microcontroller();
            instrumentGone = false;
            Assert.True(Update("4840").HasError);
            Assert.Contains("Error: uC firmware is internal not loaded.", messages);
        }
    }
}
