/*
 * Loads the two FPGA images and the microcontroller and flasher images from embedded resources
 * into static fields that the update code reads. LoadFirmwares returns null on success or the
 * first error text, and it stops at that error.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace UpdateMicroWavescan.Firmware
{
	public static class FirmwareModule
	{
		public const string FPGA1_File = "FPGA_30_25_07.bin";
		public const string FPGA2_File = "FPGA_40_24_06.bin";
        public const string uC_File = "micro_wave_scan.mot";
        public const string uC_FlasherFile = "mws_FlashProg.mot";
		

		public static FPGA FirmwareFpga1;
		public static FPGA FirmwareFpga2;
		public static Microcontroller FirmwareMicroCont;

		public static string LoadFirmwares()
		{
            // The ?? chain runs each loader only while the previous one returned null. After a
            // failure, the later fields keep their earlier values, which are null if nothing was
            // loaded before.
            return LoadFpgaBin(FPGA1_File, out FirmwareFpga1) ??
                   LoadFpgaBin(FPGA2_File, out FirmwareFpga2) ??
                   LoadMicroMot(uC_File, uC_FlasherFile, out FirmwareMicroCont);
		}

		private static string LoadFpgaBin(string resName, out FPGA module)
		{
			module = null;
			Stream stream=GetStreamFromAssembly(resName);
			if (stream == null)
				return "Error! Embedded resource " + resName + " not found!";
			try
			{
				module = new FPGA(stream);
			}
			catch (Exception e)
			{
				return e.Message;
			}
			return null;
		}

        private static string LoadMicroMot(string resMicroName, string resFlasherName, out Microcontroller microcontroller)
		{
			microcontroller = null;
            Stream microStream = GetStreamFromAssembly(resMicroName);
            if (microStream == null)
                return "Error! Embedded resource " + resMicroName + " not found!";
            Stream flasherStream = GetStreamFromAssembly(resFlasherName);
            if (flasherStream == null)
                return "Error! Embedded resource " + resFlasherName + " not found!";
			try
			{
				// The instance is stored before loading, so FirmwareMicroCont can be non-null
				// while IsLoaded is false. The micro image loads first, and the flasher image
				// loads only if the micro load succeeds.
				microcontroller = new Microcontroller( );
                string error = microcontroller.LoadMicroFirmware(microStream) ?? microcontroller.LoadFlasherFirmware(flasherStream);
                if (error != null)
                    return error;
			}
			catch (Exception e)
			{
				return e.Message;
			}
			return null;
		}

		private static Stream GetStreamFromAssembly(string resourceName)
		{

			Assembly assembly = Assembly.GetExecutingAssembly();
            // Matches by substring, so a plain file name finds the namespace-prefixed resource. If
            // several names contain it, the first in manifest order wins.
            string resName = assembly.GetManifestResourceNames().FirstOrDefault(p => p.Contains(resourceName));
            if (!string.IsNullOrEmpty(resName))
            {
                return assembly.GetManifestResourceStream(resName);
            }
			return null;
		}
	}
}
