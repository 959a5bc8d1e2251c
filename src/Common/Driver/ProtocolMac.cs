using System;
using System.Collections.Generic;

namespace Common.Driver
{
    /// <summary>
    /// Protocol "LORVENEX II". A frame is its length (4 bytes: 2 + payload + 2), a block count (2),
    /// the payload and a CRC-16 (2, low byte first) over all before it. Every frame sent is
    /// answered by one frame.
    /// </summary>
    public class ProtocolMac : ProtocolBase
    {
        /// <summary>
        /// RSP_TIMEOUT bounds the wait for an answer to start. CHR_TIMEOUT is the read timeout for
        /// the rest of the frame.
        /// </summary>
        private const int RSP_TIMEOUT = 2000;
        private const int CHR_TIMEOUT = 500;
        private const int MAX_FRAMELEN = 65536;

        /// <summary>
        /// The two zero bytes go out as a system command, so no 0x40 frame type precedes them. The
        /// reply must hold seven items in the order read below; a missing or mistyped item makes
        /// the getter throw ProtocolException.
        /// </summary>
        public override void ReadInfo(Device pDevice)
        {
            ProtocolCommand sendProtocolCommand = new ProtocolCommand();
            ProtocolMessage recievedData;
            sendProtocolCommand.WriteByte(0);
            sendProtocolCommand.WriteByte(0);

            // Reset in finally so a failed exchange does not leave later frames without their
            // frame-type byte.
            SystemCommand = true;
            try
            {
                pDevice.SendRead(sendProtocolCommand, out recievedData, 4);
            }
            finally
            {
                SystemCommand = false;
            }

            int index = 0;
            pDevice.Info.Name = recievedData.GetString(index++);
            pDevice.Info.SerialNr = recievedData.GetString(index++);
            pDevice.Info.CatNr = recievedData.GetString(index++);
            pDevice.Info.InstType = recievedData.GetUByte(index++);
            pDevice.Info.InstSubType = recievedData.GetUByte(index++);
            pDevice.Info.BootloaderVersion = recievedData.GetString(index++);
            pDevice.Info.FirmwareVersion = recievedData.GetString(index++);
            pDevice.Info.ComportName = pDevice.GetComPortName();
        }

        /// <summary>
        /// The answer frame is read and checked; its payload is dropped.
        /// </summary>
        public override void _Send(Device pDevice, byte[] dataToSend)
        {
            byte[] answer;
            _SendRead(pDevice, dataToSend, out answer);
        }

        public override void _SendRead(Device pDevice, byte[] dataToSend, out byte[] readData)
        {
            List<byte> frame = new List<byte>();
            // The payload counts the 0x40 frame-type byte for normal commands. For the two-byte
            // system command the length field is 2 + 2 + 2 = 6, and the frame is 10 bytes.
            int payloadLength = dataToSend.Length + (SystemCommand ? 0 : 1);
            // BitConverter writes host byte order, so these fields match the little-endian wire
            // only on a little-endian host.
            frame.AddRange(BitConverter.GetBytes(2 + payloadLength + 2));
            frame.AddRange(BitConverter.GetBytes((ushort)0));
            if (!SystemCommand)
                frame.Add(0x40);
            frame.AddRange(dataToSend);
            // The CRC covers the length, block count and payload, but not itself.
            ushort crc = (ushort)calc_CRC_16(frame.ToArray(), frame.Count, 0);
            frame.AddRange(BitConverter.GetBytes(crc));

            // Stale bytes are dropped before sending so they cannot be taken as the answer's
            // header.
            pDevice.ClearBuffer();
            pDevice._Send(frame.ToArray());
            _Read(pDevice, out readData);
        }

        public override void _Read(Device pDevice, out byte[] readData)
        {
            pDevice.WaitForData(RSP_TIMEOUT);
            pDevice.SetTimeOut(CHR_TIMEOUT);

            // The length field (4) plus the block count (2).
            byte[] header = new byte[6];
            int numRead;
            pDevice._Read(header, out numRead, true);
            int length = ProtocolBitConverter.ToInt32(header, 0);
            // A length below 4 cannot hold the block count and CRC. The upper bound is checked
            // before any buffer is allocated from the length.
            if (length < 4 || length > MAX_FRAMELEN)
                pDevice.ThrowExceptionOnError("Protocol Mac (Read)", DeviceError.ICE_INVALID_LENGTH);

            byte[] frame = new byte[4 + length];
            Buffer.BlockCopy(header, 0, frame, 0, header.Length);
            // The length counts the block count already read, so the rest is payload plus CRC.
            // Example: length 10 gives 6 + 8 = 14 = 4 + 10 bytes.
            byte[] rest = new byte[length - 2];
            pDevice._Read(rest, out numRead, true);
            Buffer.BlockCopy(rest, 0, frame, header.Length, rest.Length);

            // The CRC over all but the last two bytes is compared with those two bytes read low
            // byte first.
            if (calc_CRC_16(frame, frame.Length - 2, 0) != ProtocolBitConverter.ToUInt16(frame, frame.Length - 2))
                pDevice.ThrowExceptionOnError("Protocol Mac (Read)", DriverErrors.errorRead);

            // Length minus block count and CRC. A length of exactly 4 yields an empty payload.
            readData = new byte[length - 4];
            Buffer.BlockCopy(frame, header.Length, readData, 0, readData.Length);
        }
    }
}
