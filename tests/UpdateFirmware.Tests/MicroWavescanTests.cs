using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common.Driver;
using UpdateMicroWavescan.MicroWaveScan;
using Xunit;
using MicroFirmware = UpdateMicroWavescan.Firmware.FirmwareModule;

namespace UpdateFirmware.Tests
{
    public class MicroWavescanTests
    {
        /// <summary>
        /// Gathers every InfoChanged text and is not cleared between Update calls within one test.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        private Instrument.Instrument instrument;
        private bool instrumentGone;

        public MicroWavescanTests()
        {
            Assert.Null(MicroFirmware.LoadFirmwares());
        }

        /// <summary>
        /// Lists a micro wave-scan stand-in and updates it as the window does; the stand-in has
        /// ended when it returns. With goneMidUpload the stand-in ends after the first block.
        /// </summary>
        private MicroWavescan Update(byte kindOfProgram, byte firmwareLow, uint version, bool goneMidUpload = false)
        {
            // FW_HIGH stays 1, so firmwareLow 3 gives firmware 1.03 and firmwareLow 4 gives 1.04.
            instrument = new Instrument.Instrument("COM3", "LORVENEX I", INSTRTYPE.microwavescan, 0, kindOfProgram, 1, firmwareLow, "micro wave-scan", "2345678", "4850", version);
            try
            {
                List<DeviceInfo> devices;
                Assert.Null(Communication.ListDevices(out devices));
                MicroWavescan microWavescan = new MicroWavescan(Assert.Single(devices));
                bool ended = false;
                microWavescan.InfoChanged += messages.Add;
                microWavescan.UpdateEnded += () => ended = true;
                microWavescan.ProgressChanged += (kind, value) =>
                {
                    if (goneMidUpload && kind == 0 && value > 0 && !instrumentGone)
                    {
                        instrument.Dispose();
                        instrumentGone = true;
                    }
                };
                microWavescan.Startupdate();
                // Startupdate has to have raised UpdateEnded by the time it returns.
                Assert.True(ended);
                return microWavescan;
            }
            finally
            {
                // Runs even when an assertion above fails.
                Communication.CloseAll();
                if (!instrumentGone)
                    instrument.Dispose();
            }
        }

        [Fact]
        public void LoadFirmwaresLoadsTheFourEmbeddedFiles()
        {
            Assert.Equal("3.2", MicroFirmware.FirmwareMicroCont.GetVersion());
            Assert.Equal(8192 + 1024 + 2, MicroFirmware.FirmwareMicroCont.FirmwareBytes.Length);

            var header = MicroFirmware.FirmwareFpga1.FHeader;
            Assert.Equal(new byte[] { 0x30, 0x25, 0x07 }, new[] { header.ProgNr, header.RevNr, header.CompNr });
            Assert.Equal("FPGA 30.25.07", new string(header.Text));
            // "V002" in front reverses each byte's bits, "V003" leaves them.
            Assert.Equal(400, MicroFirmware.FirmwareFpga1.FirmwareBytes.Length);
            Assert.Equal(new byte[] { 0x80, 0x30 }, MicroFirmware.FirmwareFpga1.FirmwareBytes.Take(2).ToArray());
            Assert.Equal(new byte[] { 1, 14 }, MicroFirmware.FirmwareFpga2.FirmwareBytes.Take(2).ToArray());

            // A record below the first one's address is appended.
            var controller = new UpdateMicroWavescan.Firmware.Microcontroller();
            // Both are S2 records with two data bytes: 01 02 at address 0x000100, then 03 04 at
            // 0x000000. From offset 8192, 01 02 comes first, 03 04 follows, and two zero bytes end
            // the image.
            string records = "S2060001000102F5\nS2060000000304F4\n";
            Assert.Null(controller.LoadMicroFirmware(new MemoryStream(Encoding.ASCII.GetBytes(records))));
            Assert.Null(controller.LoadFlasherFirmware(new MemoryStream(Encoding.ASCII.GetBytes(records))));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0 }, controller.FirmwareBytes.Skip(8192).ToArray());
            // A truncated image fails its load.
            Assert.Throws<System.ArgumentException>(() => new UpdateMicroWavescan.Firmware.FPGA(new MemoryStream(new byte[] { 1, 2, 3 })));
        }

        [Fact]
        public void AboveVersion255TheBlockUploadThenBothFpgaImages()
        {
            MicroWavescan microWavescan = Update(2, 4, 300);

            Assert.False(microWavescan.HasError, string.Join("\n", messages));
            Assert.Equal(3, instrument.Uploads.Count);
            // The controller image goes at kind 0 to 0x4DFFC, and both FPGA images go at kind 1 to
            // 0x40020, in that order.
            WavescanTests.AssertUpload(instrument.Uploads[0], 0, 0x4DFFC, MicroFirmware.FirmwareMicroCont.FirmwareBytes);
            WavescanTests.AssertUpload(instrument.Uploads[1], 1, 0x40020, MicroFirmware.FirmwareFpga1.FirmwareBytes);
            WavescanTests.AssertUpload(instrument.Uploads[2], 1, 0x40020, MicroFirmware.FirmwareFpga2.FirmwareBytes);
            Assert.Contains("F0 F9: start flasher", instrument.Log);
            Assert.Contains("F0 01 01: delete FPGA flash", instrument.Log);
            Assert.Contains("F0 02 02: write FPGA flash", instrument.Log);
            Assert.Equal(2, instrument.Log.Count(line => line == "F0 04: flash check answered OK"));
        }

        [Fact]
        public void From96To255TheImageGoesWithItsCrc32()
        {
            MicroWavescan microWavescan = Update(2, 4, 200);

            Assert.False(microWavescan.HasError, string.Join("\n", messages));
            Assert.Contains(instrument.Log, line => line.EndsWith(": 9218 bytes, CRC-32 good"));
            Assert.Contains(instrument.Log, line => line.StartsWith("F0 F8: answered CRC-32"));
            Assert.Contains("F0 F9: start flasher", instrument.Log);
            Assert.Empty(instrument.Uploads);
        }

        [Fact]
        public void UpTo95AndInTheBootloaderThePlainFileTransfer()
        {
            foreach (byte[] kindFirmwareLowVersion in new[] { new byte[] { 2, 4, 95 }, new byte[] { 3, 4, 0 } })
            {
                Update(kindFirmwareLowVersion[0], kindFirmwareLowVersion[1], kindFirmwareLowVersion[2]);

                Assert.Contains("AA 07: file transfer announced", instrument.Log);
                Assert.Contains(instrument.Log, line => line.EndsWith(": file transfer of 9218 bytes"));
                Assert.DoesNotContain("F0 F9: start flasher", instrument.Log);
            }
        }

        [Fact]
        public void ABootloaderBelowFirmware104GivesNoVersion()
        {
            MicroWavescan microWavescan = Update(3, 3, 0);

            Assert.True(microWavescan.HasError);
            Assert.Contains("Can´t read instrument version.", messages);
            Assert.DoesNotContain(instrument.Log, line => line.StartsWith("F0 "));
        }

        [Fact]
        public void AnInstrumentGoneDuringTheUploadOrNoControllerImageEndsWithAnError()
        {
            MicroWavescan microWavescan = Update(2, 4, 300, true);

            Assert.True(microWavescan.HasError);
            Assert.Contains("Communication error after 10 trials.", messages);
            Assert.DoesNotContain("Flasher Programm is running", messages);

            // An empty Microcontroller in place of the loaded one leaves no controller image, and
            // exactly one error message comes out.
            MicroFirmware.FirmwareMicroCont = new UpdateMicroWavescan.Firmware.Microcontroller();
            messages.Clear();
            instrumentGone = false;
            microWavescan = Update(2, 4, 300);
            Assert.True(microWavescan.HasError);
            Assert.Equal(new[] { "Error: uC firmware is internal not loaded." }, messages);
        }
    }
}
