/*
 * Lists instruments through Communication, with USB adapters described by the FTD2XX_ADAPTERS
 * environment variable, and checks which device and protocol each one gets. Every test builds its
 * list through List, which sets that variable first. Dispose closes every port, turns the USB-only
 * filter off, clears the variable and disposes the test instrument, so the next test starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Driver;
using Xunit;

namespace UpdateFirmware.Tests
{
    /// <summary>
    /// LORVENEX II instruments behind FTDI adapters, which the D2XX stand-in reports from
    /// FTD2XX_ADAPTERS.
    /// </summary>
    public class UsbDeviceTests : IDisposable
    {
        private const string Serial = "3456789";
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own instrument on COM7
        /// with this serial and catalogue number 4563.
        /// </summary>
        private readonly Instrument.Instrument instrument =
            new Instrument.Instrument("COM7", "LORVENEX II", 20, 1, 2, 2, 0, "micro-gloss", Serial, "4563", 0);

        public void Dispose()
        {
            Communication.CloseAll();
            Communication.SetOnlyUsb(false);
            Environment.SetEnvironmentVariable("FTD2XX_ADAPTERS", null);
            instrument.Dispose();
        }

        private static List<DeviceInfo> List(string adapters)
        {
            Environment.SetEnvironmentVariable("FTD2XX_ADAPTERS", adapters);
            List<DeviceInfo> devices;
            Assert.Null(Communication.ListDevices(out devices));
            return devices;
        }

        [Fact]
        public void TheAdapterDescriptionChoosesLorvenexII()
        {
            // An entry has the form port=description; this description alone picks ProtocolMac, so
            // no probe line is logged.
            DeviceInfo info = Assert.Single(List("COM7=C-3PO"));
            Assert.Equal("micro-gloss", info.Name);
            Assert.Equal(Serial, info.SerialNr);
            Assert.Equal("4563", info.CatNr);
            Assert.Equal("COM7", info.ComportName);
            Device device = DeviceList.GetInstance().GetDeviceByDeviceId(Serial);
            Assert.IsType<UsbDevice>(device);
            Assert.IsType<ProtocolMac>(device.GetProtocol());
            Assert.DoesNotContain(instrument.Log, line => line.StartsWith("Probe"));

            ProtocolCommand cmd = new ProtocolCommand();
            cmd.WriteByte(0x03);
            ProtocolMessage msg = new ProtocolMessage();
            // Command byte 0x03 is answered with the catalogue number as a string item.
            Assert.Null(Communication.SendCommand(Serial, cmd, ref msg));
            Assert.Equal("4563", msg.GetString(0));
            Assert.Null(Communication.SetBaudrate(Serial, 38400));
            Assert.Equal(38400, device.GetBaudRate());
        }

        [Fact]
        public void OtherwiseTheProbesAnswerChoosesLorvenexII()
        {
            // A generic description falls back to probing, and the answer still leads to
            // ProtocolMac.
            Assert.Equal(Serial, Assert.Single(List("COM7=USB Serial Port")).SerialNr);
            Assert.IsType<ProtocolMac>(DeviceList.GetInstance().GetDeviceByDeviceId(Serial).GetProtocol());
            Assert.Contains("Probe: answered the magic number", instrument.Log);
        }

        [Fact]
        public void SetOnlyUsbLeavesOutTheComPorts()
        {
            using (new Instrument.Instrument("COM3", "LORVENEX I", INSTRTYPE.wavescandual, 0, 2, 1, 4, "wave-scan dual", "1234567", "4850", 300))
            {
                Communication.SetOnlyUsb(true);
                // The second instrument sits on COM3; the filter leaves only COM7, and without it
                // COM3 is listed first.
                Assert.Equal(new[] { Serial }, List("COM7=C-3PO").Select(info => info.SerialNr));
                Communication.SetOnlyUsb(false);
                Assert.Equal(new[] { "1234567", Serial }, List("COM7=C-3PO").Select(info => info.SerialNr));
            }
        }
    }
}
