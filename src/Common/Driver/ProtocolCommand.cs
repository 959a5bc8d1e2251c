using System.Collections.Generic;

namespace Common.Driver
{
    /// <summary>
    /// The bytes of one command to an instrument, collected before a protocol frames them.
    /// </summary>
    public class ProtocolCommand
    {
        private List<byte> _bytes = new List<byte>();

        public void WriteByte(byte value)
        {
            _bytes.Add(value);
        }

        /// <summary>
        /// Appends the first count bytes of data.
        /// </summary>
        public void WriteBytes(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
                _bytes.Add(data[i]);
        }

        public void Clear()
        {
            _bytes.Clear();
        }

        public byte[] GetBytes()
        {
            return _bytes.ToArray();
        }
    }
}
