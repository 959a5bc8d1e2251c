using System.Text;
using Common.Driver;
using Xunit;

namespace Common.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void Crc16IsXmodemAsTheProbePacketCarriesIt()
        {
            byte[] probe = { 4, 0, 0, 0, 0, 0, 161, 6 };
            Assert.Equal(0x06A1u, ProtocolBase.calc_CRC_16(probe, 6, 0));
            Assert.Equal(0x06A1u, ProtocolBase.calc_CRC_CCITT(probe, 6, 0));
            // A receiver's running CRC over the data and its CRC, high byte first, comes out 0.
            byte[] sic = { 4, 0, 0, 0, 0, 0, 6, 161 };
            Assert.Equal(0u, ProtocolBase.calc_CRC_SIC(sic, sic.Length, 0));
            Assert.Equal(0u, ProtocolBase.ComputeCRCCCITT(sic, 2, 6, ProtocolBase.ComputeCRCCCITT(sic, 0, 2, 0)));
        }

        [Fact]
        public void Crc32IsTheStandardOne()
        {
            Assert.Equal(0xCBF43926u, ProtocolBase.calc_CRC_32(Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void ParsesATypedReplyAndKeepsTheGettersTypeRules()
        {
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
            Assert.Equal(-2, msg.GetSByte(1));
            Assert.Equal(-2, msg.GetInt(1));
            Assert.Equal(200, msg.GetUByte(2));
            Assert.Equal(200, msg.GetUShort(2));
            Assert.Equal(0x1234, msg.GetUShort(3));
            Assert.Equal(0x12345678u, msg.GetUInt(4));
            Assert.Equal(-1, msg.GetInt(5));
            Assert.Equal(1.5f, msg.GetFloat(6));
            Assert.Throws<ProtocolException>(() => msg.GetUByte(1));
            Assert.Throws<ProtocolException>(() => msg.GetFloat(0));
            Assert.Throws<ProtocolException>(() => msg.GetString(7));
            Assert.Throws<ProtocolException>(() => new ProtocolMessage().ParseByteArray(new byte[] { 0xEE }));
        }
    }
}
