using System;

namespace Common.Driver
{
    /// <summary>
    /// Reads the instruments' multi-byte fields, which are little-endian whatever the host is.
    /// </summary>
    public static class ProtocolBitConverter
    {
        /// <summary>
        /// Bytes 0x34 0x12 give 0x1234. Fewer than two bytes left from startIndex throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static short ToInt16(byte[] value, int startIndex)
        {
            return (short)(value[startIndex] | (value[startIndex + 1] << 8));
        }

        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            return (ushort)ToInt16(value, startIndex);
        }

        public static int ToInt32(byte[] value, int startIndex)
        {
            // The shift by 24 reaches the sign bit, so a top byte of 0x80 or more gives a negative
            // int. ToUInt32 reinterprets the same bits.
            return value[startIndex] | (value[startIndex + 1] << 8) | (value[startIndex + 2] << 16) | (value[startIndex + 3] << 24);
        }

        public static uint ToUInt32(byte[] value, int startIndex)
        {
            return (uint)ToInt32(value, startIndex);
        }

        public static float ToFloat(byte[] value, int startIndex)
        {
            // GetBytes and ToSingle both use host order, so the round trip keeps the wire bit
            // pattern on any host.
            return BitConverter.ToSingle(BitConverter.GetBytes(ToInt32(value, startIndex)), 0);
        }

        public static double ToDouble(byte[] value, int startIndex)
        {
            // The low word is read unsigned so its top bit is not sign-extended over the high 32
            // bits.
            return BitConverter.Int64BitsToDouble(ToUInt32(value, startIndex) | ((long)ToInt32(value, startIndex + 4) << 32));
        }
    }
}
