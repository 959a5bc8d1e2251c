/*
 * Builds the microcontroller and flasher images from S-record text. Only S2 lines count, and each
 * one's data bytes are placed at their offset from the first address. The record at
 * BuildInfoAddress is also copied into infoStream, which the version properties read. Both images
 * must be loaded before FirmwareBytes joins them into one array, with the flasher first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UpdateMicroWavescan.Firmware
{
	/// <summary>
	/// Klasse zum Laden der Firmware-Dateien des Geräts
	/// </summary>
	public class Microcontroller
	{
		private const int MaxBlockLen = 16;
		private const uint BuildInfoAddress = 0xC0000;
		private const int BuildInfoMinLen = 6;
		private const string S2 = "S2";
		private const int FlashStart = 8192;

		/// <summary>
		/// Both loads append to this one stream, and the readers start at position 0. So when both
		/// images contain a build-info record, the micro image's copy (loaded first) is the one
		/// read.
		/// </summary>
		private MemoryStream infoStream = new MemoryStream();
		private MemoryStream firmwareMicro;
		private MemoryStream firmwareFlasher;

        public string LoadMicroFirmware(Stream microStream)
		{
            return LoadMotStream(microStream, infoStream, out firmwareMicro);
		}

        public string LoadFlasherFirmware(Stream flasherStream)
		{
            return LoadMotStream(flasherStream, infoStream, out firmwareFlasher);
        }

        protected string LoadMotStream(Stream stream, MemoryStream infoData, out MemoryStream firmware)
        {
            string ret = null;
            if (stream != null)
            {
                try
                {
                    firmware = new MemoryStream();
                    bool isFirstAddress = true;
                    uint firstAddress = 0;
                    uint address = 0;
                    byte dataLength = 0;
                    List<string> dataLines = new List<string>();
                    // Disposing the reader also closes the resource stream.
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        while (!reader.EndOfStream)
                        {
                            dataLines.Add(reader.ReadLine());
                        }
                    }

                    foreach (string dataLine in dataLines)
                    {
                        // A fresh zeroed buffer per line. A record longer than 16 data bytes
                        // throws here, and the catch returns that as the error text.
                        byte[] data = new byte[MaxBlockLen];
                        if (SplitDataLine(dataLine, ref address, ref dataLength, data))
                        {
                            if (isFirstAddress)
                            {
                                firstAddress = address;
                                isFirstAddress = false;
                            }
                            // The first six data bytes are stored, followed by the load time as 8
                            // DateTime.ToBinary bytes, which gives 14 bytes per record. Bytes the
                            // record lacks come from the zeroed buffer.
                            if (address == BuildInfoAddress)
                            {
                                DateTime dt = DateTime.Now;
                                infoData.Write(data, 0, BuildInfoMinLen);
                                byte[] timeBytes = BitConverter.GetBytes(dt.ToBinary());
                                infoData.Write(timeBytes, 0, timeBytes.Length);
                            }
                            // Pads gaps with zeros. With first address 0x4000, a record at 0x4020
                            // while the image holds 0x10 bytes gets 0x10 zeros written before its
                            // data.
                            if (firmware.Length < (long)address - firstAddress)
                            {
                                long countZeros = (address - firstAddress) - firmware.Length;
                                for (int j = 0; j < countZeros; j++)
                                    firmware.WriteByte(0);
                            }
                            firmware.Write(data, 0, dataLength);
                        }
                    }
                    // Every image ends with two zero bytes after the last record.
                    firmware.WriteByte(0);
                    firmware.WriteByte(0);
                }
                catch (Exception e)
                {
                    firmware = null;
                    ret = e.Message;
                }
            }
            else
            {
                firmware = null;
                ret = "No stream to read.";

            }
            return ret;
        }

		private bool SplitDataLine(string dataLine, ref uint address, ref byte dataLength, byte[] data)
		{
			if(dataLine.StartsWith(S2))
			{
				// The count field covers 3 address bytes and 1 checksum byte, hence minus 4. For
				// example, count 0x14 gives 16 data bytes, read as hex pairs from character 10 on.
				dataLength = (byte) (GetSafeIntFromHexaString(dataLine.Substring(2, 2)) - 4);
				address = GetSafeIntFromHexaString(dataLine.Substring(4, 6));
				for (int i = 0; i < dataLength; i++)
				{
					data[i] = (byte) GetSafeIntFromHexaString(dataLine.Substring(10 + i * 2, 2));
				}
				return true;
			}
			return false ;
		}
		/// <summary>
		/// Text that is not valid hex yields 0 instead of throwing.
		/// </summary>
		private static uint GetSafeIntFromHexaString(string str)
		{
			uint retVal = 0;
			try
			{
				retVal = Convert.ToUInt32(str, 16);
			}
			catch 
			{
			}
			return retVal;
		}

		/// <summary>
		/// Returns 0 while the info stream is shorter than the index, for example when no
		/// build-info record was found.
		/// </summary>
		private byte ReadInfoByte(int inx)
		{
            if (infoStream!=null && infoStream.Length > inx)
			{
                infoStream.Position = inx;
                return (byte)infoStream.ReadByte();
			}
			return 0;
		}
		/// <summary>
		/// No padding is added, so major 2 and minor 5 give "2.5" and minor 10 gives "2.10".
		/// </summary>
		public string GetVersion()
		{
			return VersionMajor + "." + VersionMinor;
		}
		public bool IsDeveloperVersion
		{
			get { return ReadInfoByte(0) > 0; }
		}
		public byte VersionMajor
		{
			get { return ReadInfoByte(1); }	
		}
		public byte VersionMinor
		{
			get { return ReadInfoByte(2); }	
		}
		public byte Programm
		{
			get { return ReadInfoByte(3 ); }	
		}
		public byte Compiled
		{
			get { return ReadInfoByte(4); }	
		}
		public byte Revision
		{
			get { return ReadInfoByte(5 ); }	
		}
		public DateTime CreateDateTime
		{
			get 
			{
                // The 8 time bytes follow the six info bytes of the first record. Without them, a
                // default DateTime is returned.
                if (infoStream!=null && infoStream.Length >= (8 + BuildInfoMinLen))
				{
                    infoStream.Position = BuildInfoMinLen;
					byte[] data = new byte[8];
                    infoStream.Read(data, 0, 8);
					return DateTime.FromBinary(BitConverter.ToInt64(data, 0));
				}
				return new DateTime();
			}	
		}
		public bool IsLoaded
		{
			get 
			{
                return firmwareMicro != null && firmwareFlasher!=null;
			}	
		}

		public byte[] FirmwareBytes
		{
			get 
			{
				// The flasher image fills offset 0, the micro image starts at 8192, and bytes
				// between them stay zero. A flasher longer than 8192 bytes makes the first copy
				// throw, and both images must be non-null.
				byte[] retVal = new byte[FlashStart + firmwareMicro.Length];
                Buffer.BlockCopy(firmwareFlasher.ToArray(), 0, retVal, 0, (int)firmwareFlasher.Length);
                Buffer.BlockCopy(firmwareMicro.ToArray(), 0, retVal, FlashStart, (int)firmwareMicro.Length);
				return retVal;
			}
		}
	}
}
