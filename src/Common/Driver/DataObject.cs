namespace Common.Driver
{
    /// <summary>
    /// One typed value of an instrument's reply. Whole numbers are kept in one long, so every
    /// getter of a whole-number type converts the value as a cast does.
    /// </summary>
    public class DataObject
    {
        /// <summary>
        /// The values are the type bytes in front of each value on the wire.
        /// </summary>
        public enum DataObjectType : byte
        {
            BYTE_Type = 0,
            UBYTE_Type = 1,
            SHORT_Type = 2,
            USHORT_Type = 3,
            INT_Type = 4,
            UINT_Type = 5,
            FLOAT_Type = 6,
            DOUBLE_Type = 7,
            STRING_Type = 8,
            NODATAS_Type = 9
        }

        /// <summary>
        /// _integer holds every whole-number type, sign- or zero-extended; _real holds both FLOAT
        /// and DOUBLE, so a float is kept widened to double and GetFloat narrows it back without
        /// loss.
        /// </summary>
        private long _integer;
        private double _real;
        private string _text;

        public DataObjectType ObjectType { get; private set; }

        /// <summary>
        /// Shared by the six whole-number constructors. Examples: sbyte -1 is stored as -1, and
        /// uint 0xFFFFFFFF as 4294967295.
        /// </summary>
        private DataObject(DataObjectType type, long value)
        {
            ObjectType = type;
            _integer = value;
        }

        public DataObject(sbyte value) : this(DataObjectType.BYTE_Type, value) { }
        public DataObject(byte value) : this(DataObjectType.UBYTE_Type, value) { }
        public DataObject(short value) : this(DataObjectType.SHORT_Type, value) { }
        public DataObject(ushort value) : this(DataObjectType.USHORT_Type, value) { }
        public DataObject(int value) : this(DataObjectType.INT_Type, value) { }
        public DataObject(uint value) : this(DataObjectType.UINT_Type, value) { }

        public DataObject(float value)
        {
            ObjectType = DataObjectType.FLOAT_Type;
            _real = value;
        }

        public DataObject(double value)
        {
            ObjectType = DataObjectType.DOUBLE_Type;
            _real = value;
        }

        public DataObject(string value)
        {
            ObjectType = DataObjectType.STRING_Type;
            _text = value;
        }

        /// <summary>
        /// No getter checks ObjectType. On a FLOAT or STRING object the whole-number getters return
        /// 0, the unset field.
        /// </summary>
        public sbyte GetByte() { return (sbyte)_integer; }
        public byte GetUByte() { return (byte)_integer; }
        public short GetShort() { return (short)_integer; }
        public ushort GetUShort() { return (ushort)_integer; }
        public int GetInt() { return (int)_integer; }
        public uint GetUInt() { return (uint)_integer; }
        public float GetFloat() { return (float)_real; }
        public double GetDouble() { return _real; }

        /// <summary>
        /// FLOAT is printed through float so 0.1f shows as "0.1", not as the widened double's
        /// digits. No culture is passed, so the current culture's decimal separator is used.
        /// </summary>
        public override string ToString()
        {
            switch (ObjectType)
            {
                case DataObjectType.FLOAT_Type:
                    return GetFloat().ToString();
                case DataObjectType.DOUBLE_Type:
                    return _real.ToString();
                case DataObjectType.STRING_Type:
                    return _text;
                default:
                    return _integer.ToString();
            }
        }
    }
}
