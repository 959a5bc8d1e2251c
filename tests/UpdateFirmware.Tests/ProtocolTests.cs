/*
 * Checks the driver's checksum helpers, the typed reply parser and the read paths of two framings
 * against hand-built frames. The read tests feed a frame through ScriptedDevice, an in-memory
 * Device drained by _Read. They then inspect both the parsed message and the bytes the protocol
 * sent back. SicAnswer and MacFrame compute their CRCs with the helpers pinned down in the first
 * tests.
 */
using System.Collections.Generic;
using System.Text;
using Common.Driver;
using Xunit;

namespace UpdateFirmware.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void Crc16IsXmodemAsTheProbePacketCarriesIt()
        {
            // The CRC over the first six bytes is 0x06A1, and the packet stores it low byte first:
            // 161 is 0xA1 and 6 is 0x06.
            byte[] probe = { 4, 0, 0, 0, 0, 0, 161, 6 };
            // calc_CRC_16 and calc_CRC_CCITT take (buffer, count, seed) and must agree on the same
            // six bytes.
            Assert.Equal(0x06A1u, ProtocolBase.calc_CRC_16(probe, 6, 0));
            Assert.Equal(0x06A1u, ProtocolBase.calc_CRC_CCITT(probe, 6, 0));
            // A receiver's running CRC over the data and its CRC, high byte first, comes out 0.
            byte[] sic = { 4, 0, 0, 0, 0, 0, 6, 161 };
            Assert.Equal(0u, ProtocolBase.calc_CRC_SIC(sic, sic.Length, 0));
            // ComputeCRCCCITT takes (buffer, offset, count, seed); passing the result for the
            // first two bytes as the seed for the other six gives the one-pass result, which
            // SicAnswer relies on to skip bytes.
            Assert.Equal(0u, ProtocolBase.ComputeCRCCCITT(sic, 2, 6, ProtocolBase.ComputeCRCCCITT(sic, 0, 2, 0)));
        }

        [Fact]
        public void Crc32IsTheStandardOne()
        {
            // 0xCBF43926 is the well-known CRC-32 check value for the ASCII digits 1 to 9.
            Assert.Equal(0xCBF43926u, ProtocolBase.calc_CRC_32(Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void ParsesATypedReplyAndKeepsTheGettersTypeRules()
        {
            // Each item is a type byte followed by its payload, with multi-byte values
            // little-endian: 0x34, 0x12 reads as 0x1234, and 0, 0, 0xC0, 0x3F as 0x3FC00000, which
            // is 1.5f.
            byte[] reply =
            {
                (byte)DataObject.DataObjectType.STRING_Type, (byte)'4', (byte)'8', (byte)'5', (byte)'2', 0,
                (byte)DataObject.DataObjectType.BYTE_Type, 0xFE,
                (byte)DataObject.DataObjectType.UBYTE_Type, 200,
                (byte)DataObject.DataObjectType.USHORT_Type, 0x34, 0x12,
                (byte)DataObject.DataObjectType.UINT_Type, 0x78, 0x56, 0x34, 0x12,
                (byte)DataObject.DataObjectType.INT_Type, 0xFF, 0xFF, 0xFF, 0xFF,
                (byte)DataObject.DataObjectType.NODATAS_Type,
                (byte)DataObject.DataObjectType.FLOAT_Type, 0, 0, 0xC0, 0x3F,
            };
            ProtocolMessage msg = new ProtocolMessage();
            msg.ParseByteArray(reply);

            Assert.Equal("4852", msg.GetString(0));
            // 0xFE as a signed byte is -2, and GetInt widens it keeping the sign.
            Assert.Equal(-2, msg.GetSByte(1));
            Assert.Equal(-2, msg.GetInt(1));
            Assert.Equal(200, msg.GetUByte(2));
            Assert.Equal(200, msg.GetUShort(2));
            Assert.Equal(0x1234, msg.GetUShort(3));
            Assert.Equal(0x12345678u, msg.GetUInt(4));
            Assert.Equal(-1, msg.GetInt(5));
            // The float is item 6, so the NODATAS byte adds no item.
            Assert.Equal(1.5f, msg.GetFloat(6));
            // Reading a signed byte as unsigned, a string as float, or past the last item raises
            // ProtocolException, as does a 0xEE type byte at parse time.
            Assert.Throws<ProtocolException>(() => msg.GetUByte(1));
            Assert.Throws<ProtocolException>(() => msg.GetFloat(0));
            Assert.Throws<ProtocolException>(() => msg.GetString(7));
            Assert.Throws<ProtocolException>(() => new ProtocolMessage().ParseByteArray(new byte[] { 0xEE }));
            Assert.True(new ProtocolMessage().IsEmpty);
        }
    
        /// <summary>
        /// A port that hands out prepared bytes and records what is sent to it.
        /// </summary>
        private class ScriptedDevice : Device
        {
            private readonly Queue<byte> input;
            public readonly List<byte> Sent = new List<byte>();

            public ScriptedDevice(byte[] bytes)
            {
                input = new Queue<byte>(bytes);
            }

            public override bool IsConnected() { return true; }
            public override int CountRX() { return input.Count; }

            public override uint _Send(byte[] buffer)
            {
                Sent.AddRange(buffer);
                return (uint)buffer.Length;
            }

            /// <summary>
            /// Copies as many queued bytes as fit and stops early when the queue runs dry, never
            /// throwing whatever doCreateTimeOutException says.
            /// </summary>
            public override void _Read(byte[] buffer, out int bytesReturned, bool doCreateTimeOutException)
            {
                bytesReturned = 0;
                while (bytesReturned < buffer.Length && input.Count > 0)
                    buffer[bytesReturned++] = input.Dequeue();
            }
        }

        /// <summary>
        /// Layout: RTS, SOH, twelve header bytes (index 2 to 13, instrument type at 3, data length
        /// at 9), STX at 14, the data, then the CRC high byte first. The CRC covers only the header
        /// and the data; corrupt flips the lowest bit of the low CRC byte.
        /// </summary>
        private static byte[] SicAnswer(byte[] data, bool corrupt)
        {
            List<byte> frame = new List<byte> { ProtocolSic.RTS, ProtocolSic.SOH, 0, INSTRTYPE.wavescandual, 0, 1, 0, 2, 5, (byte)data.Length, 0, 0, 0, 0, ProtocolSic.STX };
            frame.AddRange(data);
            uint crc = ProtocolBase.ComputeCRCCCITT(frame.ToArray(), 2, 12, 0);
            crc = ProtocolBase.ComputeCRCCCITT(frame.ToArray(), 15, data.Length, crc);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)(crc ^ (corrupt ? 1u : 0u)));
            return frame.ToArray();
        }

        [Fact]
        public void SicReadTakesAGoodFrameAndRefusesACorruptOne()
        {
            byte[] data = { (byte)DataObject.DataObjectType.STRING_Type, (byte)'4', (byte)'8', 0 };
            ScriptedDevice good = new ScriptedDevice(SicAnswer(data, false));
            ProtocolMessage msg;
            new ProtocolSic().Read(good, out msg);
            Assert.Equal("48", msg.GetString(0));
            Assert.Equal(INSTRTYPE.wavescandual, good.Info.InstType);
            Assert.Contains("2.5", good.Info.GetText2());
            // A good frame is answered with exactly two ACK bytes.
            Assert.Equal(new byte[] { ProtocolSic.ACK, ProtocolSic.ACK }, good.Sent);

            ScriptedDevice corrupt = new ScriptedDevice(SicAnswer(data, true));
            DeviceError error = Assert.Throws<DeviceError>(() => new ProtocolSic().Read(corrupt, out msg));
            Assert.Equal(DeviceError.ICE_CRC, error.ErrorNumber);
            // A bad CRC ends in ICE_CRC, with NAK as the last byte sent back.
            Assert.Equal(ProtocolSic.NAK, corrupt.Sent[corrupt.Sent.Count - 1]);
        }
    
        /// <summary>
        /// A four-byte length in BitConverter order, one UBYTE item of 200 behind two zero bytes,
        /// then a CRC-16 over all of that, low byte first. The matching length is 6: four payload
        /// bytes plus two CRC bytes.
        /// </summary>
        private static byte[] MacFrame(int length, byte crcFlip)
        {
            List<byte> frame = new List<byte>(System.BitConverter.GetBytes(length));
            frame.AddRange(new byte[] { 0, 0, (byte)DataObject.DataObjectType.UBYTE_Type, 200 });
            uint crc = ProtocolBase.calc_CRC_16(frame.ToArray(), frame.Count, 0) ^ crcFlip;
            frame.AddRange(new[] { (byte)crc, (byte)(crc >> 8) });
            return frame.ToArray();
        }

        [Fact]
        public void MacReadChecksTheFramesCrcAndLength()
        {
            ProtocolMessage msg;
            new ProtocolMac().Read(new ScriptedDevice(MacFrame(6, 0)), out msg);
            Assert.Equal(200, msg.GetUByte(0));

            DeviceError badCrc = Assert.Throws<DeviceError>(() => new ProtocolMac().Read(new ScriptedDevice(MacFrame(6, 1)), out msg));
            Assert.Equal(DeviceError.ICE_CRC, badCrc.ErrorNumber);
            // A length of 2 disagrees with the six bytes that follow and is refused.
            DeviceError badLength = Assert.Throws<DeviceError>(() => new ProtocolMac().Read(new ScriptedDevice(MacFrame(2, 0)), out msg));
            Assert.Equal(DeviceError.ICE_INVALID_LENGTH, badLength.ErrorNumber);
        }
    }
}
