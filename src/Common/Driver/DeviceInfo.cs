/*
 * Holds the identity data read from one instrument (name, type codes, serial, catalogue and
 * version strings, COM port) and renders it as tab-separated or fixed-width text rows. The
 * firmware major and minor bytes are either set directly or parsed lazily from FirmwareVersion
 * when first read.
 */
namespace Common.Driver
{
	using System;

	public class DeviceInfo
	{
		private string _name;

		private byte firmwareVerHigh;

		private byte firmwareVerLow;

		public string CatNr { get; set; }

		public byte InstType { get; set; }

		public byte InstSubType { get; set; }

		public string BootloaderVersion { get; set; }

		public string FirmwareVersion { get; set; }

		public string SerialNr { get; set; }

		public byte KindOfProgram { get; set; }

		public string ComportName { get; set; }

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				// Trims surrounding whitespace. Null is stored as null, while the constructor and
				// Clear store an empty string.
				_name = value == null ? null : value.Trim();
			}
		}

		public void SetFirmwareVerHigh(byte val)
		{
			this.firmwareVerHigh = val;
		}

		public void SetFirmwareVerLow(byte val)
		{
			this.firmwareVerLow = val;
		}

		public DeviceInfo()
		{
			this._name = "";
			this.CatNr = "";
			this.InstType = 0;
			this.InstSubType = 0;
			this.BootloaderVersion = "";
			this.FirmwareVersion = "";
			this.SerialNr = "";
			this.firmwareVerHigh = 0;
			this.firmwareVerLow = 0;
			this.KindOfProgram = 0;
		}

		public string GetText()
		{
			return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", Name, InstType, InstSubType,SerialNr, FirmwareVersion, CatNr);
		}

		public string GetText2()
		{
			// Builds a fixed-width row of 30 + 6 + 9 + 12 + 5 = 62 characters when every field
			// fits. PadLeft never truncates, so a longer value shifts the later columns. An empty
			// name leaves the type column blank.
			string text = Name.PadLeft(30);
			if (Name == "")
			{
				text += "      ";
			}
			else
			{
				text += (InstType.ToString() + " " + InstSubType.ToString()).PadLeft(6);
			}
			text += SerialNr.PadLeft(9);
			text += FirmwareVersion.PadLeft(12);
			text += CatNr.PadLeft(5);
			return text;
		}
		public string GetTextOld()
		{
			return string.Format("{0}\t{1}\t{2}\t{3}\t{4}", Name, InstType, InstSubType, SerialNr, FirmwareVersion);
		}
		public byte GetFirmwareVerHigh()
		{
            // Parses the part before the first dot only while the cached value is 0, so a value
            // set through SetFirmwareVerHigh takes priority. For example, "3.12" gives 3, while
            // "300.1" or "x.1" makes Convert.ToByte throw, so the result stays 0 and is parsed
            // again on the next call.
            if (firmwareVerHigh == 0)
            {
				if(FirmwareVersion!= "")
                {
					string[] arr_str = FirmwareVersion.Split('.');
					if (arr_str.Length > 0)
					{
						try
						{
							firmwareVerHigh = Convert.ToByte(arr_str[0]);
						}
						catch (Exception)
						{
							firmwareVerHigh = 0;
						}
					}

				}
            }
			return firmwareVerHigh;
		}

		public byte GetFirmwareVerLow()
		{
			// Uses the same lazy parse on the part after the first dot: "3.12" gives 12, and "3"
			// gives 0.
			if (firmwareVerLow == 0)
			{
				if (FirmwareVersion != "")
				{
					string[] arr_str = FirmwareVersion.Split('.');
					if (arr_str.Length > 1)
					{
						try
						{
							firmwareVerLow = Convert.ToByte(arr_str[1]);
						}
						catch (Exception)
						{
							firmwareVerLow = 0;
						}
					}

				}
			}
			return firmwareVerLow;
		}
		public void Clear()
		{

			this._name = "";
			this.CatNr = "";
			this.InstType = 0;
			this.InstSubType = 0;
			this.BootloaderVersion = "";
			this.FirmwareVersion = "";
			this.SerialNr = "";
			this.firmwareVerHigh = 0;
			this.firmwareVerLow = 0;
		}
	}
}
