/*
 * Parses an FPGA image stream into a header and a payload held in memory. Each payload byte is
 * bit-reversed unless a number read from the first bytes is 3 or more. The constructor does all
 * the work and closes the stream, so FirmwareBytes can be read right after construction.
 */
using System;
using System.IO;

namespace UpdateMicroWavescan.Firmware
{
	public class FPGA
	{
		public TFPGAHeader FHeader;
		private MemoryStream FirmwareFPGA;

		public FPGA(Stream firmStream)
		{
			LoadFirmware(firmStream);
		}

		protected void LoadFirmware(Stream stream)
		{
			try
			{
				FHeader = new TFPGAHeader();
				BinaryReader r  = new BinaryReader(stream);
				long streamSize = stream.Length;
				byte[] nameData= new byte[3];
				// Bytes 1 to 3 of the first four are read as ASCII digits. If they don't parse,
				// swapBit stays 0 and the payload bits get reversed.
				Buffer.BlockCopy(r.ReadBytes(4), 1, nameData, 0, 3);
				int swapBit=0;
				try
				{
					swapBit = Convert.ToInt16(System.Text.Encoding.ASCII.GetString(nameData));
				}
				catch
				{
				}
				FHeader.size = r.ReadUInt16();
				FHeader.RevNr = r.ReadByte();
				FHeader.ProgNr = r.ReadByte();
				FHeader.CompNr = r.ReadByte();
				// The size counts its own 2 bytes and the three one-byte fields, so size 40 leaves
				// 35 text chars. A size below 5 makes ReadChars throw.
				FHeader.Text = r.ReadChars(FHeader.size - 2 - 1 - 1 - 1);
				// This is the load time, not a value from the file.
				FHeader.Timestamp = DateTime.Now;
				FirmwareFPGA = new MemoryStream();
				try
				{
					while (true)
					{
						byte b = r.ReadByte();
						FirmwareFPGA.WriteByte(swapBit < 3 ?  SwapBit(b) : b);
					}
				}
				catch (EndOfStreamException)
				{
					r.Close();
				}
			}
			catch
			{
				// A read error leaves the stream null and is passed on, so the load fails.
				FirmwareFPGA = null;
				stream.Close();
				throw;
			}
			stream.Close();
		}

		/// <summary>
		/// Mirrors the bit order: 0x01 becomes 0x80, and 0x06 becomes 0x60.
		/// </summary>
		private byte SwapBit(byte b)
		{
			byte retVal = 0x00;
			for (int i = 0; i < 8; i++)
			{
				retVal = (byte) (retVal << 1);
				retVal = (byte) (retVal + (b & 0x01));
				b = (byte) (b >> 1);
			}
			return retVal;
		}

		public byte[] FirmwareBytes
		{
			get { return FirmwareFPGA.ToArray(); }
		}

		public class TFPGAHeader
		{
			public ushort size;
			public byte RevNr;
			public byte ProgNr;
			public byte CompNr;
			public char[] Text = new char[261];
			public DateTime Timestamp;
		}
	}
}
