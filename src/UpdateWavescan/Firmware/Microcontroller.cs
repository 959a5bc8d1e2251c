/*
 * Parses Motorola S-record text (S2 records only) into in-memory binary images for a main
 * microcontroller program and a flasher program, then joins them into one byte array.
 * LoadMicroFirmware first scans a map file for a CONST address and passes it to LoadMotStream,
 * which copies a six-byte version block from that address into infoStream and appends the load
 * time. LoadFlasherFirmware passes address 0, so it never writes version data. The version
 * properties read fixed offsets of infoStream and return 0 when those bytes are absent.
 * FirmwareBytes needs both images loaded first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace UpdateWavescan.Firmware
{
    public class Microcontroller
    {
        /// <summary>
        /// Each stays null until its load succeeds and is set to null again when a load fails.
        /// </summary>
        private MemoryStream firmwareMicro;
        private MemoryStream firmwareFlasher;
        /// <summary>
        /// Holds version bytes 0–5 followed by an 8-byte DateTime.ToBinary value at offsets 6–13.
        /// Only the micro load writes it.
        /// </summary>
        private MemoryStream infoStream = new MemoryStream();

        public string AssemblyName { get; set; }

        public string LoadMicroFirmware(Stream microStream, Stream mapStream)
        {
            // ReadConstAddress wraps mapStream in a StreamReader and disposes it, so the caller
            // cannot reuse the map stream afterward.
            uint constAddress = ReadConstAddress(mapStream);
            return LoadMotStream(microStream, infoStream, out firmwareMicro, constAddress);
        }

        public string LoadFlasherFirmware(Stream flasherStream)
        {
            return LoadMotStream(flasherStream, infoStream, out firmwareFlasher, 0);
        }

        /// <summary>
        /// Returns null on success or an error message on failure. On failure, firmware comes back
        /// as null.
        /// </summary>
        protected string LoadMotStream(Stream stream, MemoryStream infoData, out MemoryStream firmware, uint constAddress)
        {
            string errMsg = null;

            if (stream != null)
            {
                try
                {
                    firmware = new MemoryStream();

                    bool firstAddrRead = true;
                    uint firstAddress = 0;

                    uint address = 0;
                    byte dataLen = 0;
                    byte[] data = new byte[16];

                    List<string> lines = new List<string>();

                    // The whole input is read into lines before parsing. Disposing the reader also
                    // closes the caller's stream.
                    using (var reader = new StreamReader(stream))
                    {
                        while (!reader.EndOfStream)
                        {
                            lines.Add(reader.ReadLine());
                        }
                    }

                    foreach (string strLine in lines)
                    {
                        // Only S2 lines yield data, so header, count and termination records are
                        // skipped. For example, if the first record sits at 0x1000 with 16 bytes
                        // and the next sits at 0x1020, the buffer is 16 bytes long but needs 32,
                        // so 16 zero bytes are written before the second record.
                        if (SplitDataLine(strLine, ref address, ref dataLen, data))
                        {
                            if (firstAddrRead)
                            {
                                firstAddress = address;
                                firstAddrRead = false;
                            }
                            // Gaps between records are zero-filled so a byte's offset in the
                            // buffer equals its address minus the first record's address; a record
                            // below the first record's address is appended where the image ends.
                            if (firmware.Length < (long)address - firstAddress)
                            {
                                long gapLength = (address - firstAddress) - firmware.Length;
                                for (int i = 0; i < gapLength; i++) firmware.WriteByte(0);
                            }
                            firmware.Write(data, 0, dataLen);
                        }
                    }

                    // The version block is read only when a map address was found and its six
                    // bytes lie inside the image.
                    if (constAddress != 0 && constAddress >= firstAddress && constAddress + 6 <= (firmware.Length + firstAddress))
                    {
                        byte[] versData = new byte[6];
                        // Converts the absolute address to a buffer offset, for example CONST
                        // 0x1010 with first address 0x1000 gives offset 0x10.
                        firmware.Position = constAddress - firstAddress;
                        firmware.Read(versData, 0, 6);
                        infoData.Write(versData, 0, 6);

                        DateTime dt = DateTime.Now;
                        // Stored in the platform's byte order. CreateDateTime reads it back from
                        // offset 6.
                        byte[] timeBytes = BitConverter.GetBytes(dt.ToBinary());
                        infoData.Write(timeBytes, 0, timeBytes.Length);
                    }

                    // Two zero bytes always end the image, including when no S2 record was found.
                    firmware.Position = firmware.Length;
                    firmware.WriteByte(0);
                    firmware.WriteByte(0);
                }
                catch (Exception exception)
                {
                    firmware = null;
                    errMsg = exception.Message;
                }
            }
            else
            {
                firmware = null;
                errMsg = "No stream to read.";
            }

            return errMsg;
        }

        private bool SplitDataLine(string dataLine, ref uint address, ref byte dataLength, byte[] data)
        {
            if (dataLine.StartsWith("S2"))
            {
                // The count field covers the three address bytes and one checksum byte, hence the
                // −4. For "S214…", 0x14 = 20 gives 16 data bytes, which fills the 16-byte data
                // buffer exactly. Unparsable hex becomes 0.
                dataLength = (byte)(GetSafeIntFromHexaString(dataLine.Substring(2, 2)) - 4);
                address = GetSafeIntFromHexaString(dataLine.Substring(4, 6));
                for (int i = 0; i < dataLength; i++)
                    data[i] = (byte)GetSafeIntFromHexaString(dataLine.Substring(10 + (i * 2), 2));

                return true;
            }

            return false;
        }

        private uint ReadConstAddress(Stream mapStream)
        {
            uint retAddr = 0;
            List<string> mapLines = new List<string>();

            using (var reader = new StreamReader(mapStream))
            {
                while (!reader.EndOfStream)
                    mapLines.Add(reader.ReadLine());
            }

            // For a line such as "CONST   0000C000 …", removing "CONST" and leading spaces leaves
            // the address followed by a space at index 8, which yields 0xC000. Only the first line
            // that parses is used, and 0 means none was found.
            foreach (string line in mapLines.Where(p => p.StartsWith(@"CONST") && p.TrimEnd().Length > 5))
            {
                var rest = line.Remove(0, 5);
                rest = rest.TrimStart();
                if (rest.IndexOf(" ") == 8)
                {
                    try
                    {
                        retAddr = Convert.ToUInt32(rest.Substring(0, 8), 16);
                        break;
                    }
                    catch
                    { }
                }
            }

            return retAddr;
        }

        /// <summary>
        /// Any input Convert rejects, such as non-hex characters, yields 0 instead of throwing.
        /// </summary>
        private static uint GetSafeIntFromHexaString(string str)
        {
            uint retValue = 0;
            try
            {
                retValue = Convert.ToUInt32(str, 16);
            }
            catch
            { }
            return retValue;
        }

        /// <summary>
        /// Moves the shared infoStream position. Returns 0 for an index past the written data.
        /// </summary>
        private byte ReadInfoByte(int inx)
        {
            if (infoStream != null && infoStream.Length > inx)
            {
                infoStream.Position = inx;
                return (byte)infoStream.ReadByte();
            }
            else
                return 0;
        }

        public string GetVersion()
        {
            // For info bytes 1 and 2 with byte 0 equal to 0, this gives "1.2". With byte 0
            // nonzero, byte 4 = 0x34 and byte 5 = 0x12, it gives "1.2-1234".
            return string.Concat(VersionMajor, ".", VersionMinor, IsDeveloperVersion ? GetDevVersion() : "");
        }

        public bool IsDeveloperVersion
        {
            get
            {
                return ReadInfoByte(0) > 0;
            }
        }

        private string GetDevVersion()
        {
            // Byte 5 is the high byte and byte 4 the low byte, formatted in hex without padding.
            return String.Format("-{0:X}", ((ReadInfoByte(5) << 8) + ReadInfoByte(4)));
        }

        public byte VersionMajor
        {
            get
            {
                return ReadInfoByte(1);
            }
        }

        public byte VersionMinor
        {
            get
            {
                return ReadInfoByte(2);
            }
        }

        public byte Programm
        {
            get
            {
                return ReadInfoByte(3);
            }
        }

        public byte Compiled
        {
            get
            {
                return ReadInfoByte(4);
            }
        }

        public byte Revision
        {
            get
            {
                return ReadInfoByte(5);
            }
        }

        public DateTime CreateDateTime
        {
            get
            {
                // All 14 bytes (six version bytes plus eight time bytes) must be present.
                // Otherwise it returns DateTime's default value.
                if (infoStream != null && infoStream.Length >= 14)
                {
                    infoStream.Position = 6;
                    byte[] binary = new byte[8];
                    infoStream.Read(binary, 0, 8);
                    return DateTime.FromBinary(BitConverter.ToInt64(binary, 0));
                }
                else
                    return new DateTime();
            }
        }

        public bool IsLoaded
        {
            get
            {
                // True only after both loads have succeeded. A failed reload of either image makes
                // it false.
                return ((firmwareMicro != null) && (firmwareFlasher != null));
            }
        }

        public byte[] FirmwareBytes
        {
            get
            {
                // Requires both images to be loaded. The flasher is copied from offset 0, and the
                // micro image starts at offset 8192, so any unused space before that stays zero.
                byte[] retVal = new byte[8192 + firmwareMicro.Length];
                Buffer.BlockCopy(firmwareFlasher.ToArray(), 0, retVal, 0, (int)firmwareFlasher.Length);
                Buffer.BlockCopy(firmwareMicro.ToArray(), 0, retVal, 8192, (int)firmwareMicro.Length);
                return retVal;
            }
        }
    }
}
