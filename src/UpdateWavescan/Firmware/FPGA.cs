/*
 * Loads an FPGA bit-file image from a stream, reversing the bit order inside every byte, and later
 * serves it as a byte array. The constructor stamps the header with the current time and reads the
 * whole stream. FirmwareBytes then builds the image once, starting it with an 11-byte header of
 * ProgNr, RevNr, CompNr and the timestamp unless AssemblyName contains "FPGA_FFT_". Callers set
 * AssemblyName and the header numbers between construction and the first FirmwareBytes read.
 */
using System;
using System.IO;

namespace UpdateWavescan.Firmware
{
	public class FPGA
	{
    #region

		public class TFPGAHeader
		{
			public UInt16 size = 0;
			public Byte RevNr = 0;
			public Byte ProgNr = 0;
			public Byte CompNr = 0;
			public DateTime Timestamp = new DateTime();
			public Char[] Text = new Char[261];
		}
	  #endregion

    #region Variables

	  public String AssemblyName { get; set; }

		public TFPGAHeader FHeader = new TFPGAHeader();
	  #endregion

    #region

		public FPGA(Stream firmStream)
		{
			FHeader = new TFPGAHeader();
			FHeader.Timestamp = DateTime.Now;
			LoadFirmware (firmStream);
		}

    #endregion

    #region private Methods

		protected void LoadFirmware(Stream stream)
		{
			try
			{
				BinaryReader br = new BinaryReader(stream);
				long length = stream.Length;

				bitFileContent = new MemoryStream ();

				try
				{
					// The loop has no bound of its own; BinaryReader throwing EndOfStreamException
					// at the end of data is what stops it.
					while (true)
					{
						byte b = br.ReadByte();
						bitFileContent.WriteByte(SwapBit(b));
					}
				}
				catch (EndOfStreamException)
				{
					br.Close();
				}
			}
			catch (Exception)
			{
				// Any other read error leaves the content null and is passed on, so the load fails.
				bitFileContent = null;
				stream.Close();
				throw;
			}

			stream.Close();
		}

		/// <summary>
		/// Reverses bit order: each pass moves the lowest remaining bit of b into the right end of
		/// ret, so 0xB4 (10110100) becomes 0x2D (00101101) and 0x01 becomes 0x80.
		/// </summary>
		private byte SwapBit(byte b)
		{
			byte ret = 0;
			for (int loop = 0; loop < 8; loop++)
			{
				ret <<= 1;
				ret += (byte)(b & 1);
				b >>= 1;
			}
			return ret;
		}
    #endregion

    #region public Properties

		private MemoryStream bitFileContent;
		private MemoryStream FirmwareFPGA;
		public byte[] FirmwareBytes
		{
			get
			{
				// Built on the first read only, so header values changed afterwards do not reach
				// the cached image; each call still returns a fresh array via ToArray.
				if (FirmwareFPGA == null)
				{
					bitFileContent.Position = 0;
					FirmwareFPGA = new MemoryStream ();
					if (!AssemblyName.Contains("FPGA_FFT_"))
					{
						FirmwareFPGA.WriteByte (FHeader.ProgNr);
						FirmwareFPGA.WriteByte (FHeader.RevNr);
						FirmwareFPGA.WriteByte (FHeader.CompNr);
						// ToBinary packs the DateTime into a long, so these are 8 bytes in the
						// platform's byte order.
						byte[] ts = BitConverter.GetBytes (FHeader.Timestamp.ToBinary ());
						foreach (byte b in ts)
						{
							FirmwareFPGA.WriteByte (b);
						}
					}

					FirmwareFPGA.Write (bitFileContent.ToArray (), 0, (int)bitFileContent.Length);
				}
				return FirmwareFPGA.ToArray ();
			}
		}
    #endregion
  }
}
