using System;
using System.Collections.Generic;
using System.Linq;
using Common.Driver;
using Xunit;

// The tests share the singleton DeviceList and real ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateFirmware.Tests
{
    /// <summary>
    /// A wave-scan dual stand-in on COM3, listed once for the tests of a class.
    /// </summary>
    public class ListedInstrument : IDisposable
    {
        public const string Serial = "1234567";
        public readonly Instrument.Instrument Instrument =
            new Instrument.Instrument("COM3", "LORVENEX I", INSTRTYPE.wavescandual, 0, 2, 1, 4, "wave-scan dual", Serial, "4850", 300);
        public readonly List<DeviceInfo> Devices;

        public ListedInstrument()
        {
            // Communication methods give null on success and an error text otherwise, as the
            // unknown-id check shows.
            Assert.Null(Communication.ListDevices(out Devices));
        }

        /// <summary>
        /// Looked up in the DeviceList singleton on each access rather than kept from the listing.
        /// </summary>
        public Device Device
        {
            get { return DeviceList.GetInstance().GetDeviceByDeviceId(Serial); }
        }

        public void Dispose()
        {
            Communication.CloseAll();
            Instrument.Dispose();
        }
    }

    public class ListDevicesTests
    {
        [Fact]
        public void FindsTheInstrumentOnTheFallbackPortsAndNoneWithoutIt()
        {
            using (ListedInstrument listed = new ListedInstrument())
            {
                DeviceInfo info = Assert.Single(listed.Devices);
                Assert.Equal("wave-scan dual", info.Name);
                Assert.Equal(ListedInstrument.Serial, info.SerialNr);
                Assert.Equal("4850", info.CatNr);
                Assert.Equal("1.04", info.FirmwareVersion);
                Assert.Equal("COM3", info.ComportName);
                Assert.Equal(INSTRTYPE.wavescandual, info.InstType);
            }
            List<DeviceInfo> devices;
            Assert.Null(Communication.ListDevices(out devices));
            Assert.Empty(devices);
        }
    }

    public class CommunicationTests : IClassFixture<ListedInstrument>, IDisposable
    {
        private readonly ListedInstrument listed;

        public CommunicationTests(ListedInstrument listed)
        {
            this.listed = listed;
        }

        public void Dispose()
        {
            Communication.CloseAll();
        }

        private static ProtocolCommand Command(params byte[] bytes)
        {
            ProtocolCommand cmd = new ProtocolCommand();
            cmd.WriteBytes(bytes, bytes.Length);
            return cmd;
        }

        [Fact]
        public void SendCommandWithAndWithoutReply()
        {
            Assert.Null(Communication.SendCommand(ListedInstrument.Serial, Command(0x76, 0x05)));
            ProtocolMessage msg = new ProtocolMessage();
            Assert.Null(Communication.SendCommand(ListedInstrument.Serial, Command(0x03), ref msg));
            Assert.Equal("4850", msg.GetString(0));
            Assert.Contains(listed.Instrument.Log, line => line.StartsWith("76 05: display"));

            // An unknown id gives an error text instead of throwing.
            Assert.Equal("Error: Device with Id 999 not found.", Communication.SendCommand("999", Command(0x03)));
        }

        [Fact]
        public void DeviceSendThenReadGivesTheAnswer()
        {
            ProtocolMessage msg;
            listed.Device.Send(Command(0x03));
            listed.Device.Read(out msg);
            Assert.Equal("4850", msg.GetString(0));

            // Fewer bytes than asked for give a short count: the instrument answers RTS with ACK.
            byte[] answer = new byte[2];
            int received;
            listed.Device._Open();
            listed.Device.SendByte(ProtocolSic.RTS);
            listed.Device._Read(answer, out received, false);
            Assert.Equal(1, received);
            Assert.Equal(ProtocolSic.ACK, answer[0]);
        }

        [Fact]
        public void Rs232BlockTransferPutsTheBlockAtItsAddress()
        {
            string id = ListedInstrument.Serial;
            Assert.Null(Communication.SendCommand(id, Command(0x76, 0x05)));
            // SetBaudrate(9600) gives no error, yet the device still reports 115200 afterwards,
            // and the test requires just that.
            Assert.Null(Communication.SetBaudrate(id, 9600));
            Assert.Equal(115200, listed.Device.GetBaudRate());

            // 300 bytes of i * 7 cut to a byte, so the values wrap: i = 37 gives 259, which is
            // stored as 3.
            byte[] block = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            Assert.Null(Communication.StartRs232(id, false));
            Assert.Null(Communication.SetSystemCommand(id, true));
            Assert.Null(Communication.SendRs232Data(id, Command(0x0B, 0x20, 0x00, 0x04, 0x00), Command(block)));
            Assert.Null(Communication.SetSystemCommand(id, false));
            Assert.Null(Communication.StopRs232(id, false));

            // Bytes 0x20 0x00 0x04 0x00 of the command, read low byte first, give 0x40020. That is
            // where ReadRam(1, ...) must now find the whole block.
            Assert.Equal(block, listed.Instrument.ReadRam(1, 0x40020, block.Length));
            Assert.Contains(listed.Instrument.Log, line => line == "E0 71 00: RS232 data mode ended");
        }

        [Fact]
        public void CloseAndCloseAllLeaveThePortClosedAndItOpensAgain()
        {
            string id = ListedInstrument.Serial;
            Assert.Null(Communication.SendCommand(id, Command(0x76, 0x05)));
            Assert.True(listed.Device.IsConnected());
            // Close drops the connection for one id, and the next SendCommand connects again
            // without any new listing.
            Assert.Null(Communication.Close(id));
            Assert.False(listed.Device.IsConnected());

            Assert.Null(Communication.SendCommand(id, Command(0x76, 0x05)));
            Assert.True(listed.Device.IsConnected());
            // CloseAll disconnects in the same way, and a command with a reply still works
            // afterwards.
            Communication.CloseAll();
            Assert.False(listed.Device.IsConnected());

            ProtocolMessage msg = new ProtocolMessage();
            Assert.Null(Communication.SendCommand(id, Command(0x03), ref msg));
            Assert.Equal("4850", msg.GetString(0));
        }
    }
}
