/*
 * Holds one received reply in two forms: the raw bytes, and a list of typed values that
 * ParseByteArray decodes from them unless RowOnly is set. Every parse refills the raw buffer, and
 * that buffer alone decides IsEmpty and GetRowData. The decoded list feeds the indexed getters,
 * the insert and remove calls and the tab-joined text. Each getter checks the index, then accepts
 * only a fixed set of stored types, widening or truncating them to the requested type and raising
 * ProtocolException otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Driver
{
    #region ProtocolMessage

    public class ProtocolMessage
    {
        #region Members

        /// <summary>
        /// Decoded values in wire order; the index given to every getter refers to a position in
        /// this list.
        /// </summary>
        private List<DataObject> _data = new List<DataObject>();
        /// <summary>
        /// Copy of the last bytes given to ParseByteArray; InsertData and RemoveObject never touch
        /// it, so they change neither IsEmpty nor GetRowData.
        /// </summary>
        private List<byte> dataBytes = new List<byte>();

        #endregion Members

        public bool IsEmpty
        {
            get { return dataBytes.Count == 0; }
        }

        //Send raw data to the instrument?
        public bool RowOnly { get; set; }

        /// <summary>
        /// Decodes a stream of tag/value items: each item starts with one tag byte naming its type,
        /// followed by a fixed-size value or a zero-terminated string. Example: a SHORT tag
        /// followed by two value bytes moves pos forward by 3 and adds one item. Items decoded
        /// before an unknown tag stay in the list when the exception is thrown.
        /// </summary>
        public void ParseByteArray(byte[] bytes)
        {
            // The raw bytes are stored before the empty and RowOnly exits, so GetRowData still
            // works when nothing is decoded.
            SetRowData(bytes);
            // Clearing here means each call replaces the previous values instead of appending to
            // them.
            _data.Clear();

            if (bytes == null || bytes.Length == 0) return;

            //Create Raw Messages when RowOnly = true
            if (RowOnly) return;

            int pos = 0;

            while (pos < bytes.Length)
            {
                DataObject dataObject = null;

                // After this read, pos points at the first value byte of the item.
                DataObject.DataObjectType dataType = (DataObject.DataObjectType)bytes[pos++];
                switch (dataType)
                {
                    case DataObject.DataObjectType.BYTE_Type:
                        dataObject = new DataObject((sbyte)bytes[pos]);
                        pos++;
                        break;
                    case DataObject.DataObjectType.UBYTE_Type:
                        dataObject = new DataObject(bytes[pos]);
                        pos++;
                        break;

                    case DataObject.DataObjectType.SHORT_Type:
                        dataObject = new DataObject(ProtocolBitConverter.ToInt16(bytes, pos));
                        pos = pos + 2;
                        break;

                    case DataObject.DataObjectType.USHORT_Type:
                        dataObject = new DataObject(ProtocolBitConverter.ToUInt16(bytes, pos));
                        pos = pos + 2;
                        break;

                    case DataObject.DataObjectType.INT_Type:
                        dataObject = new DataObject(ProtocolBitConverter.ToInt32(bytes, pos));
                        pos = pos + 4;
                        break;

                    case DataObject.DataObjectType.UINT_Type:
                        dataObject = new DataObject(ProtocolBitConverter.ToUInt32(bytes, pos));
                        pos = pos + 4;
                        break;

                    case DataObject.DataObjectType.FLOAT_Type:
                        dataObject = new DataObject(ProtocolBitConverter.ToFloat(bytes, pos));
                        pos = pos + 4;
                        break;

                    case DataObject.DataObjectType.DOUBLE_Type:
                        dataObject = new DataObject(ProtocolBitConverter.ToDouble(bytes, pos));
                        pos = pos + 8;
                        break;

                    // Reads the string one byte at a time, taking each byte as one char, until a
                    // zero byte or the end of the buffer.
                    case DataObject.DataObjectType.STRING_Type:
                        StringBuilder stringValue = new StringBuilder();
                        char itemChar = (char)bytes[pos];
                        while ((pos < bytes.Length) && (itemChar != '\0'))
                        {
                            stringValue.Append(itemChar);
                            pos++;

                            if (pos < bytes.Length)
                                itemChar = (char)bytes[pos];
                        }

                        // Steps over the zero terminator; if a string runs unterminated to the
                        // end, pos passes the length and the outer loop stops.
                        pos++;

                        dataObject = new DataObject(stringValue.ToString());
                        break;

                    // A no-data tag consumes only its tag byte and adds no item.
                    case DataObject.DataObjectType.NODATAS_Type:
                        break;

                    default:
                        throw new ProtocolException("ParseByteArray: Invalid Read Format");
                }

                if (dataObject != null)
                    AddData(dataObject);
            }
        }

        private void AddData(DataObject dataObject)
        {
            _data.Add(dataObject);
        }

        /// <summary>
        /// Keeps the raw list non-null and replaces its contents; a null argument leaves it empty.
        /// </summary>
        private void SetRowData(byte[] bytes)
        {
            if (dataBytes != null) dataBytes.Clear();
            else dataBytes = new List<byte>();

            if (bytes != null) dataBytes.AddRange(bytes);
        }


        /// <summary>
        /// Shifts the later items up by one, so the indexes callers use with the getters change
        /// afterwards.
        /// </summary>
        public void InsertData(int index, DataObject element)
        {
            _data.Insert(index, element);
        }

        /// <summary>
        /// Returns the removed item; an index outside the list raises the List exception, not
        /// ProtocolException.
        /// </summary>
        public DataObject RemoveObject(int index)
        {
            DataObject o = _data[index];
            _data.RemoveAt(index);
            return o;
        }

        /// <summary>
        /// Accepts signed and unsigned byte, short and int items; wider values are cast and keep
        /// only their low 8 bits, e.g. an int 300 gives 44 and an unsigned byte 200 gives -56.
        /// </summary>
        public sbyte GetSByte(int i)
        {
            // Only the upper bound is checked here; a negative index reaches the List indexer and
            // raises that indexer's own exception.
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetByte: Out of range");

            DataObject item = _data[i];
            sbyte o;
            switch (item.ObjectType)
            {
                case DataObject.DataObjectType.BYTE_Type:
                    o = item.GetByte();
                    break;

                case DataObject.DataObjectType.UBYTE_Type:
                    o = (sbyte)item.GetUByte();
                    break;

                case DataObject.DataObjectType.SHORT_Type:
                    o = (sbyte)item.GetShort();
                    break;

                case DataObject.DataObjectType.USHORT_Type:
                    o = (sbyte)item.GetUShort();
                    break;

                case DataObject.DataObjectType.INT_Type:
                    o = (sbyte)item.GetInt();
                    break;

                default:
                    throw new ProtocolException("Type mismatch: signed BYTE needed");
            }
            return o;
        }


        /// <summary>
        /// Accepts unsigned byte, unsigned short and unsigned int items and refuses signed ones,
        /// even small values; an unsigned short 256 returns 0.
        /// </summary>
        public byte GetUByte(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetUByte: Out of range");

            DataObject item = _data[i];
            byte o;
            switch (item.ObjectType)
            {
                case DataObject.DataObjectType.UBYTE_Type:
                    o = item.GetUByte();
                    break;

                case DataObject.DataObjectType.USHORT_Type:
                    o = (byte)item.GetUShort();
                    break;

                case DataObject.DataObjectType.UINT_Type:
                    o = (byte)item.GetUInt();
                    break;

                default:
                    throw new ProtocolException("Type mismatch: unsigned BYTE needed");
            }
            return o;
        }


        /// <summary>
        /// Accepts signed byte, short and int; an int outside the short range wraps, e.g. 70000
        /// becomes 4464.
        /// </summary>
        public short GetShort(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetShort: Out of range");

            DataObject item = _data[i];
            short o;
            switch (item.ObjectType)
            {
                case DataObject.DataObjectType.BYTE_Type:
                    o = item.GetByte();
                    break;

                case DataObject.DataObjectType.SHORT_Type:
                    o = item.GetShort();
                    break;

                case DataObject.DataObjectType.INT_Type:
                    o = (short)item.GetInt();
                    break;

                default:
                    throw new ProtocolException("Type mismatch: short expected");
            }
            return o;
        }


        /// <summary>
        /// Unsigned byte and unsigned short widen exactly; the unsigned int case reads the item
        /// through GetInt and casts the result to 16 bits.
        /// </summary>
        public ushort GetUShort(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetUShort: Out of range");

            DataObject item = _data[i];
            ushort o;
            switch (item.ObjectType)
            {
                case DataObject.DataObjectType.UBYTE_Type:
                    o = item.GetUByte();
                    break;

                case DataObject.DataObjectType.USHORT_Type:
                    o = item.GetUShort();
                    break;

                case DataObject.DataObjectType.UINT_Type:
                    o = (ushort)item.GetInt();
                    break;

                default:
                    throw new ProtocolException("Type mismatch: unsigned short expected");
            }
            return o;
        }

        /// <summary>
        /// Accepts only signed types; an unsigned value throws even when it would fit in an int.
        /// </summary>
        public int GetInt(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetInt: Out of range");

            DataObject item = _data[i];
            int o;
            switch (item.ObjectType)
            {
                case DataObject.DataObjectType.BYTE_Type:
                    o = item.GetByte();
                    break;

                case DataObject.DataObjectType.SHORT_Type:
                    o = item.GetShort();
                    break;

                case DataObject.DataObjectType.INT_Type:
                    o = item.GetInt();
                    break;

                default:
                    throw new ProtocolException("Type mismatch: int expected");
            }
            return o;
        }


        /// <summary>
        /// Mirrors GetInt for the unsigned types and reuses its mismatch message text.
        /// </summary>
        public uint GetUInt(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetUInt: Out of range");

            DataObject item = _data[i];
            uint o;
            switch (item.ObjectType)
            {
                case DataObject.DataObjectType.UBYTE_Type:
                    o = item.GetUByte();
                    break;

                case DataObject.DataObjectType.USHORT_Type:
                    o = item.GetUShort();
                    break;

                case DataObject.DataObjectType.UINT_Type:
                    o = item.GetUInt();
                    break;

                default:
                    throw new ProtocolException("Type mismatch: int expected");
            }
            return o;
        }


        /// <summary>
        /// No conversion is done: only a stored float is returned, so an int item at this index
        /// throws.
        /// </summary>
        public float GetFloat(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetFloat: Out of range");

            DataObject item = _data[i];
            if(item.ObjectType == DataObject.DataObjectType.FLOAT_Type)
                return item.GetFloat();
            
            throw new ProtocolException("Type mismatch: float expected");
        }

        public double GetDouble(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetDouble: Out of range");

            DataObject item = _data[i];
            if(item.ObjectType==DataObject.DataObjectType.DOUBLE_Type)
                return item.GetDouble();
            
            throw new ProtocolException("Type mismatch: double expected");
        }

        /// <summary>
        /// Returns any item type through its ToString, so a numeric item comes back as text instead
        /// of throwing.
        /// </summary>
        public string GetString(int i)
        {
            if (i > _data.Count - 1)
                throw new ProtocolException("ProtocolMsg.GetString: Out of range");

            return (_data[i].ToString());
        }

        /// <summary>
        /// Returns null rather than an empty array when no bytes are stored, and a new array on
        /// each call.
        /// </summary>
        public byte[] GetRowData()
        {
            if (IsEmpty)
                return null;
            
            return dataBytes.ToArray();
        }

        /// <summary>
        /// Joins the decoded items with tabs and wraps string items in double quotes, e.g. a string
        /// ab followed by a number gives "ab", then a tab, then the number's text.
        /// </summary>
        public string ConvertDataToTabDelimitedString()
        {
            // Emptiness comes from the raw bytes; a RowOnly message has bytes but no decoded
            // items, so it gets past this check and the loop returns an empty string.
            if (IsEmpty)
                return "";

            string s = "";
            for (int i = 0; i < _data.Count; i++)
            {
                DataObject dataObject = _data[i];
                if (dataObject.ObjectType == DataObject.DataObjectType.STRING_Type)
                    s += "\"" + dataObject.ToString() + "\"";
                else
                    s += dataObject.ToString();

                // Puts a tab only between items, so the result has no trailing tab.
                if (i < _data.Count - 1)
                    s += "\t";
            }

            return s;
        }
    }
    #endregion ProtocolMessage
}
