// Stand-in for a measuring instrument on a serial port, which this machine lacks: one instrument on
// a pseudo-terminal linked under its port name. It speaks LORVENEX I and the RS232 block transfer,
// answers the commands that the updaters and the driver send, keeps the uploaded blocks in two RAM
// blocks and checks each upload's CRC; or it speaks LORVENEX II, answering the driver's probe, its
// info request and the catalogue number. It logs one line for each command it takes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Driver;

namespace Instrument
{
    public class Upload
    {
        public int Block;
        public uint Address;
        public int Size;
        public bool CrcGood;
    }

    public class Instrument : IDisposable
    {
        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte RTS = 0x04;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private readonly byte type, subType, kindOfProgram, firmwareHigh, firmwareLow;
        private readonly string name, serialNr, catNr;
        private readonly uint version;
        private readonly PseudoTerminal pty;
        private readonly Thread thread;
        private volatile bool stopping;

        private readonly Dictionary<uint, byte>[] ram = { new Dictionary<uint, byte>(), new Dictionary<uint, byte>() };
        private readonly uint?[] uploadStart = new uint?[2];
        private bool dataMode;
        private uint crc32F7;

        public readonly List<string> Log = new List<string>();
        public readonly List<Upload> Uploads = new List<Upload>();
        public event Action<string> Logged;

        /// <summary>
        /// The first byte of the flasher commands: F0 on a micro wave-scan, else E0.
        /// </summary>
        public byte P { get { return type == INSTRTYPE.microwavescan ? (byte)0xF0 : (byte)0xE0; } }

        private string FirmwareText { get { return firmwareHigh + "." + firmwareLow.ToString("00"); } }

        public Instrument(string portName, string protocol, byte type, byte subType, byte kindOfProgram, byte firmwareHigh, byte firmwareLow,
            string name, string serialNr, string catNr, uint version)
        {
            this.type = type;
            this.subType = subType;
            this.kindOfProgram = kindOfProgram;
            this.firmwareHigh = firmwareHigh;
            this.firmwareLow = firmwareLow;
            this.name = name;
            this.serialNr = serialNr;
            this.catNr = catNr;
            this.version = version;
            if (protocol != "LORVENEX I" && protocol != "LORVENEX II")
                throw new ArgumentException("Unknown protocol " + protocol);
            pty = new PseudoTerminal(portName);
            thread = new Thread(protocol == "LORVENEX I" ? (ThreadStart)RunSic : RunMac) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            stopping = true;
            thread.Join();
            pty.Dispose();
        }

        /// <summary>
        /// The bytes at address in a RAM block, or null where any of them was never written.
        /// </summary>
        public byte[] ReadRam(int block, uint address, int count)
        {
            lock (ram)
            {
                byte[] bytes = new byte[count];
                for (int i = 0; i < count; i++)
                    if (!ram[block].TryGetValue(address + (uint)i, out bytes[i]))
                        return null;
                return bytes;
            }
        }

        private void Write(string line)
        {
            lock (Log)
                Log.Add(line);
            if (Logged != null)
                Logged(line);
        }

        private static string Hex(byte[] bytes, int count)
        {
            return BitConverter.ToString(bytes.Take(count).ToArray()).Replace("-", " ") + (bytes.Length > count ? " ..." : "");
        }

        #region LORVENEX I

        private void RunSic()
        {
            bool rtsTaken = false;
            while (!stopping)
            {
                if (!rtsTaken && pty.ReadByte(100) != RTS)
                    continue;
                rtsTaken = false;
                pty.Write(ACK);
                if (dataMode)
                {
                    ReceivePacket();
                    continue;
                }
                byte[] command = ReceiveCommand();
                if (command == null)
                    continue;
                byte[] answer = Execute(command);
                if (answer != null)
                    rtsTaken = !SendAnswer(answer);
            }
        }

        /// <summary>
        /// Joins the frames of one command, after the ACK to its first RTS. A frame with a bad CRC
        /// gets NAK and comes again.
        /// </summary>
        private byte[] ReceiveCommand()
        {
            List<byte> command = new List<byte>();
            while (true)
            {
                int first = pty.ReadByte(1000);
                if (first == RTS)
                {
                    pty.Write(ACK);
                    continue;
                }
                if (first != SOH)
                    return null;
                byte[] header = pty.Read(12, 500);
                if (header == null || pty.ReadByte(500) != STX)
                    return null;
                byte[] data = pty.Read(header[7] + 2, 500);
                if (data == null)
                    return null;
                uint crc = ProtocolBase.calc_CRC_SIC(data, data.Length, ProtocolBase.calc_CRC_SIC(header, header.Length, 0));
                if (crc != 0)
                {
                    Write("Frame with a bad CRC: NAK");
                    pty.Write(NAK);
                    continue;
                }
                pty.Write(ACK);
                command.AddRange(data.Take(header[7]));
                if (header[8] == 0 && header[9] == 0)
                    return command.ToArray();
            }
        }

        /// <summary>
        /// Sends the answer after RTS and ACK, one frame for each 255 bytes. Returns false when an RTS
        /// of the program came instead of the ACK: nobody takes the answer, and it is dropped.
        /// </summary>
        private bool SendAnswer(byte[] data)
        {
            int packets = Math.Max(1, (data.Length + 254) / 255);
            int offset = 0;
            while (packets-- > 0)
            {
                pty.Write(RTS);
                int reply;
                do
                    reply = pty.ReadByte(100);
                while (reply != ACK && reply != RTS && !stopping);
                if (reply != ACK)
                {
                    Write("Answer not taken: dropped");
                    return false;
                }
                int length = Math.Min(255, data.Length - offset);
                byte[] frame = new byte[16 + length];
                frame[0] = SOH;
                frame[2] = type;
                frame[3] = subType;
                frame[4] = kindOfProgram;
                frame[6] = firmwareHigh;
                frame[7] = firmwareLow;
                frame[8] = (byte)length;
                frame[9] = (byte)(packets & 0xFF);
                frame[10] = (byte)(packets >> 8);
                frame[13] = STX;
                Buffer.BlockCopy(data, offset, frame, 14, length);
                uint crc = ProtocolBase.ComputeCRCCCITT(frame, 1, 12, 0);
                crc = ProtocolBase.ComputeCRCCCITT(frame, 14, length, crc);
                frame[14 + length] = (byte)(crc >> 8);
                frame[15 + length] = (byte)crc;
                pty.Write(frame);
                if (pty.ReadByte(1000) != ACK)
                    return true;
                offset += length;
            }
            return true;
        }

        /// <summary>
        /// Typed values as a reply carries them: each behind its DataObject type byte.
        /// </summary>
        private static byte[] Typed(params object[] values)
        {
            List<byte> bytes = new List<byte>();
            foreach (object value in values)
            {
                if (value is string)
                {
                    bytes.Add((byte)DataObject.DataObjectType.STRING_Type);
                    bytes.AddRange(Encoding.ASCII.GetBytes((string)value));
                    bytes.Add(0);
                }
                else if (value is byte)
                {
                    bytes.Add((byte)DataObject.DataObjectType.UBYTE_Type);
                    bytes.Add((byte)value);
                }
                else if (value is ushort)
                {
                    bytes.Add((byte)DataObject.DataObjectType.USHORT_Type);
                    bytes.AddRange(BitConverter.GetBytes((ushort)value));
                }
                else
                {
                    bytes.Add((byte)DataObject.DataObjectType.UINT_Type);
                    bytes.AddRange(BitConverter.GetBytes((uint)value));
                }
            }
            return bytes.ToArray();
        }

        private static readonly Dictionary<byte, string> flasherCommands = new Dictionary<byte, string>
        {
            { 0x01, "delete FPGA flash" }, { 0x02, "write FPGA flash" }, { 0x03, "check FPGA flash" },
            { 0x10, "delete RAM" }, { 0x12, "start flasher" }, { 0xF9, "start flasher" },
            { 0xFB, "start main program" }, { 0x21, "FFT init RAM" }, { 0x22, "save FFT" },
        };

        /// <summary>
        /// Carries out one command and returns its answer, or null for a command without one.
        /// </summary>
        private byte[] Execute(byte[] command)
        {
            if (command.Length == 0)
                return null;
            if (command[0] != 0x40)
            {
                if (command.Length == 2 && command[0] == 0 && command[1] == 0)
                {
                    Write("System 00 00: answered with the header");
                    return new byte[0];
                }
                if (command.Length == 5 && command[0] == 26 && (command[1] == 27 || command[1] == 6))
                {
                    Write("System " + Hex(command, 5) + ": baud rate");
                    return null;
                }
                Write("Unknown system command " + Hex(command, 8) + ": nothing done");
                return null;
            }
            byte[] c = command.Skip(1).ToArray();
            string text = Hex(c, 4);
            if (c.Length == 0)
                return null;
            if (c.Length == 2 && c[0] == 0 && c[1] == 0)
            {
                Write(text + ": answered the whole info");
                return Typed(name, serialNr, catNr, type, subType, "", FirmwareText);
            }
            if (c.Length == 1 && (c[0] == 0 || c[0] == 2 || c[0] == 3))
            {
                string value = c[0] == 0 ? name : c[0] == 2 ? serialNr : catNr;
                Write(text + ": answered " + value);
                return Typed(value);
            }
            if (c.Length == 3 && c[0] == 0xA0 && c[1] == 0x84 && c[2] == 0)
            {
                Write(text + ": answered firmware " + FirmwareText);
                return Typed(FirmwareText);
            }
            if (c.Length == 1 && c[0] == 0xE2)
            {
                Write(text + ": answered ready");
                return Typed((byte)0);
            }
            if (c[0] == 0x76)
            {
                int start = c.Length > 1 && c[1] == 2 ? 5 : c.Length > 1 && c[1] == 3 ? 4 : c.Length;
                Write(text + ": display" + (start < c.Length ? " text \"" + Encoding.ASCII.GetString(c, start, c.Length - start).TrimEnd('\0') + "\"" : ""));
                return null;
            }
            if (c.Length == 3 && c[0] == 0x75 && c[1] == 1 && c[2] == 2)
            {
                Write(text + ": power off");
                return null;
            }
            if (c.Length == 2 && c[0] == 0xAA && c[1] == 7)
            {
                Write(text + ": file transfer announced");
                return null;
            }
            if (c[0] == 0x5B && Encoding.ASCII.GetString(c, 1, c.Length - 1).TrimEnd('\0') == "SERVICE")
            {
                Write("5B SERVICE: service mode");
                return null;
            }
            if (c.Length == 1 && c[0] == 0xFF)
            {
                Write(text + ": reset");
                return null;
            }
            if (c.Length >= 2 && c[0] == P)
                return ExecuteFlasher(c, text);
            Write("Unknown command " + text + ": nothing done");
            return null;
        }

        private byte[] ExecuteFlasher(byte[] c, string text)
        {
            string what;
            if (c.Length <= 3 && flasherCommands.TryGetValue(c[1], out what))
            {
                Write(text + ": " + what);
                return null;
            }
            if (c.Length == 2 && c[1] == 0x04)
            {
                Upload last = Uploads.LastOrDefault(u => u.Block == 1);
                ushort result = (ushort)(last != null && last.CrcGood ? 0 : 1);
                Write(text + ": flash check answered " + (result == 0 ? "OK" : "error"));
                return Typed(result);
            }
            if (c.Length == 3 && c[1] == 0xE2 && c[2] == 0)
            {
                Write(text + ": answered version " + version);
                return Typed(version);
            }
            if (c.Length == 2 && c[1] == 0xF8)
            {
                Write(text + ": answered CRC-32 " + crc32F7.ToString("X8"));
                return Typed(crc32F7);
            }
            if (c.Length == 3 && c[1] == 0x71 && c[2] == 1)
            {
                dataMode = true;
                Write(text + ": RS232 data mode");
                return null;
            }
            if (c[1] == 0xFF)
            {
                Write(text + ": file transfer of " + (c.Length - 2) + " bytes");
                return null;
            }
            if (c[1] == 0xF7 && c.Length >= 6)
            {
                crc32F7 = ProtocolBase.calc_CRC_32(c.Skip(6).ToArray(), c.Length - 6);
                Write(text + ": " + (c.Length - 6) + " bytes, CRC-32 " + (crc32F7 == BitConverter.ToUInt32(c, 2) ? "good" : "bad"));
                return null;
            }
            Write("Unknown command " + text + ": nothing done");
            return null;
        }

        #endregion

        #region LORVENEX II

        private const uint MagicNumber = 201392127;

        /// <summary>
        /// Each frame is answered by one frame. Bytes that stop coming for 50 ms before a frame is
        /// whole, such as the lone 0x04 bytes of the driver's probe, are dropped.
        /// </summary>
        private void RunMac()
        {
            while (!stopping)
            {
                int first = pty.ReadByte(100);
                byte[] more = first < 0 ? null : pty.Read(3, 50);
                if (more == null)
                    continue;
                byte[] lengthBytes = new[] { (byte)first }.Concat(more).ToArray();
                int length = BitConverter.ToInt32(lengthBytes, 0);
                byte[] rest = length >= 4 && length <= 0x10000 ? pty.Read(length, 50) : null;
                if (rest == null)
                    continue;
                byte[] frame = lengthBytes.Concat(rest).ToArray();
                if (ProtocolBase.calc_CRC_16(frame, frame.Length - 2, 0) != BitConverter.ToUInt16(frame, frame.Length - 2))
                {
                    Write("Frame with a bad CRC: dropped");
                    continue;
                }
                byte[] answer = ExecuteMac(frame.Skip(6).Take(length - 4).ToArray());
                List<byte> reply = new List<byte>(BitConverter.GetBytes(2 + answer.Length + 2));
                reply.AddRange(new byte[2]);
                reply.AddRange(answer);
                reply.AddRange(BitConverter.GetBytes((ushort)ProtocolBase.calc_CRC_16(reply.ToArray(), reply.Count, 0)));
                pty.Write(reply.ToArray());
            }
        }

        private byte[] ExecuteMac(byte[] payload)
        {
            if (payload.Length == 0)
            {
                Write("Probe: answered the magic number");
                return BitConverter.GetBytes(MagicNumber);
            }
            if (payload.Length == 2 && payload[0] == 0 && payload[1] == 0)
            {
                Write("System 00 00: answered the whole info");
                return Typed(name, serialNr, catNr, type, subType, "", FirmwareText);
            }
            if (payload.Length == 2 && payload[0] == 0x40 && payload[1] == 3)
            {
                Write("03: answered " + catNr);
                return Typed(catNr);
            }
            Write(Hex(payload, 4) + ": answered with no payload");
            return new byte[0];
        }

        #endregion

        #region RS232 data mode

        /// <summary>
        /// One block transfer packet, after the ACK to its RTS: length (payload + 2), command length,
        /// payload, CRC-16. Answered with two bytes, 0 for a good CRC.
        /// </summary>
        private void ReceivePacket()
        {
            byte[] lengthBytes = pty.Read(4, 1000);
            if (lengthBytes == null)
                return;
            int length = BitConverter.ToInt32(lengthBytes, 0);
            byte[] rest = length >= 2 && length <= 0x10000 ? pty.Read(length + 2, 1000) : null;
            if (rest == null)
                return;
            byte[] packet = lengthBytes.Concat(rest).ToArray();
            bool good = ProtocolBase.calc_CRC_16(packet, packet.Length - 2, 0) == BitConverter.ToUInt16(packet, packet.Length - 2);
            pty.Write(good ? (byte)0 : (byte)1, 0);
            if (!good)
            {
                Write("RS232 packet with a bad CRC");
                return;
            }
            byte[] payload = packet.Skip(6).Take(length - 2).ToArray();
            if (payload.Length >= 5 && (payload[0] == 0x0B || payload[0] == 0x0A))
            {
                int block = payload[0] == 0x0B ? 1 : 0;
                uint address = BitConverter.ToUInt32(payload, 1);
                lock (ram)
                    for (int i = 5; i < payload.Length; i++)
                        ram[block][address + (uint)(i - 5)] = payload[i];
                if (uploadStart[block] == null)
                    uploadStart[block] = address;
            }
            else if (payload.Length == 4 && payload[0] == 0x40 && payload[1] == P && payload[2] == 0x71 && payload[3] == 0)
            {
                dataMode = false;
                for (int block = 0; block < 2; block++)
                    if (uploadStart[block] != null)
                        CheckUpload(block, uploadStart[block].Value);
                uploadStart[0] = uploadStart[1] = null;
                Write(Hex(payload.Skip(1).ToArray(), 3) + ": RS232 data mode ended");
            }
            else
                Write("Unknown RS232 packet " + Hex(payload, 8) + ": nothing done");
        }

        /// <summary>
        /// An upload is length (n + 6), n image bytes and a CRC-16 over length and image.
        /// </summary>
        private void CheckUpload(int block, uint address)
        {
            byte[] lengthBytes = ReadRam(block, address, 4);
            int size = lengthBytes == null ? 0 : BitConverter.ToInt32(lengthBytes, 0) - 6;
            byte[] frame = size > 0 ? ReadRam(block, address, size + 6) : null;
            bool good = frame != null && ProtocolBase.calc_CRC_16(frame, size + 4, 0) == BitConverter.ToUInt16(frame, size + 4);
            lock (Uploads)
                Uploads.Add(new Upload { Block = block, Address = address, Size = size, CrcGood = good });
            Write(string.Format("Upload to RAM block {0} at 0x{1:X8}: {2} bytes, CRC {3}", block, address, size, good ? "good" : "bad"));
        }

        #endregion
    }
}
