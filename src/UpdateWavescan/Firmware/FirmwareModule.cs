/*
 * Keeps the process-wide firmware images for one update run and decides which of them are enabled.
 * LoadFirmwares fills the static FPGA and microcontroller fields from embedded resources.
 * LoadConfigFile then reads update.param beside the executable to fill EnabledFirmwareTypes and
 * can replace the FFT image with an external file. The update code reads images back through
 * GetFirmwareBytesByType or the static fields and lists their names with GetUsedFilesList. The
 * loaders report failure as a message string and success as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UpdateWavescan.Firmware
{
  public static class FirmwareModule
  {
    #region definitions

    /// <summary>
    /// The six hex digits after the last underscore of the FPGA names are parsed by
    /// FillVersionsNumber into the header numbers.
    /// </summary>
    public const string FpgaFile = "FPGA_60052C.bit";
    public const string FpgaT2File = "FPGA_T_II_620503.bit";
    public const string FpgaFftFile = "FPGA_FFT_630031.bit";
    public const string UcFile = "wave_scan_dual.mot";
    public const string UcMap = "wave_scan_dual.map";
    public const string UcFlasherFile = "wsd_FlashProg.mot";

    #endregion

    #region firmware

    public static FPGA FirmwareFpga = null;
    public static FPGA FirmwareFpgaT2 = null;
    public static FPGA FirmwareFpgaFft = null;
    public static Microcontroller FirmwareMicroCont = null;

    public static List<FirmwareType> EnabledFirmwareTypes = new List<FirmwareType>();

		#endregion

		#region methods
		/// <summary>
		/// Loads in a fixed order and stops at the first loader that returns an error message, so
		/// the later fields stay null; a null result means all four loaded.
		/// </summary>
		public static string LoadFirmwares ()
		{
			return
				LoadFpgaBin (FpgaFile, out FirmwareFpga) ??
				LoadFpgaBin (FpgaT2File, out FirmwareFpgaT2) ??
				LoadFpgaBin (FpgaFftFile, out FirmwareFpgaFft) ??
				LoadWsMot (out FirmwareMicroCont);
		}

    /// <summary>
    /// Unlike the embedded images, the header numbers here are fixed at 0xAB rather than parsed
    /// from the name. AssemblyName is the bare file name, so a name containing "FPGA_FFT_" also
    /// drops the header bytes from FirmwareBytes.
    /// </summary>
    private static string LoadFpgaBinFromFile(FileInfo fileInfo, out FPGA module)
    {
      module = null;
      try
      {
        using (FileStream stream = File.OpenRead(fileInfo.FullName))
          {
            module = new FPGA (stream);
            module.AssemblyName = fileInfo.Name;
						module.FHeader.CompNr = 0xAB;
						module.FHeader.ProgNr = 0xAB;
						module.FHeader.RevNr = 0xAB;
          }
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
      return null;
    }

    /// <summary>
    /// Finds the resource by substring, builds the image and fills the header numbers from the
    /// name. Any exception, including a parse failure in FillVersionsNumber, comes back as its
    /// message, and module may already be assigned by then.
    /// </summary>
    private static string LoadFpgaBin(string resName, out FPGA module)
		{
			module = null;

			Stream stream = GetStreamFromAssembly(resName);
			if (stream == null)
				return "Error! Embedded resource " + resName + " not found!";
			
			try
			{
				module = new FPGA(stream);
				module.AssemblyName = resName;
				FillVersionsNumber(module, resName);
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
			return null;
		}

		/// <summary>
		/// Reads six hex digits after the last underscore as ProgNr, RevNr and CompNr:
		/// "FPGA_60052C.bit" gives 0x60, 0x05, 0x2C and "FPGA_T_II_620503.bit" gives 0x62, 0x05,
		/// 0x03. Fewer than six characters make Substring throw, and non-hex digits make
		/// Convert.ToByte throw.
		/// </summary>
		static void FillVersionsNumber(FPGA module, string resName)
		{
			if (!string.IsNullOrEmpty(resName))
			{
				int start = resName.LastIndexOf("_") + 1;
				int end = resName.LastIndexOf(".");

				if ((start > -1) && (end > -1) && ((end - start) > 0))
				{
					byte progNr = Convert.ToByte(resName.Substring(start, 2), 16);
					byte revNr = Convert.ToByte(resName.Substring(start + 2, 2), 16);
					byte compNr = Convert.ToByte(resName.Substring(start + 4, 2), 16);
					module.FHeader.ProgNr = progNr;
					module.FHeader.RevNr = revNr;
					module.FHeader.CompNr = compNr;
				}
			}
		}

		/// <summary>
		/// All three resources must exist before anything is parsed. The firmware and map load
		/// before the flasher, and the first error stops the chain. AssemblyName then carries the
		/// resource name plus the version reported by the loaded firmware.
		/// </summary>
		private static string LoadWsMot(out Microcontroller microcontroller)
		{
			microcontroller = null;

			Stream microStream = GetStreamFromAssembly(UcFile);
			if (microStream == null)
				return "Error! Embedded resource wave_scan_dual.mot not found!";

			Stream flasherStream = GetStreamFromAssembly(UcFlasherFile);
			if (flasherStream == null)
				return "Error! Embedded resource wsd_FlashProg.mot not found!";

			Stream mapStream = GetStreamFromAssembly(UcMap);
			if (mapStream == null)
				return "Error! Embedded resource wave_scan_dual.map not found!";

			try
			{
				microcontroller = new Microcontroller();
				string error = microcontroller.LoadMicroFirmware(microStream, mapStream) ?? microcontroller.LoadFlasherFirmware (flasherStream);
				if (error != null)
					return error;
				microcontroller.AssemblyName = UcFile + " " + microcontroller.GetVersion();
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
			return null;
		}

      /// <summary>
      /// Manifest resource names carry a namespace prefix, so the match is by substring and the
      /// first name containing resourceName wins; the result is null when none matches.
      /// </summary>
      private static Stream GetStreamFromAssembly(string resourceName)
		{
			//get the assembly which contains the embedded resource
			Assembly asm = Assembly.GetExecutingAssembly();

			string resName = asm.GetManifestResourceNames().FirstOrDefault(p => p.Contains(resourceName));

			if (!string.IsNullOrEmpty(resName))
			{
				return asm.GetManifestResourceStream(resName);
			}

			return null;
		}
		#endregion

    #region Configuration

    /// <summary>
    /// Each call appends to EnabledFirmwareTypes without clearing it, so a second call adds
    /// duplicate entries. The external FFT image only lasts if LoadFirmwares ran first, because
    /// LoadFirmwares assigns FirmwareFpgaFft itself. Returns null on success or when no parameter
    /// file exists.
    /// </summary>
    public static string LoadConfigFile()
    {
				#region Update
			FileInfo fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
			if (File.Exists(fileInfo.DirectoryName + "\\update.param"))
			{
				FileInfo paraFile = new FileInfo(fileInfo.DirectoryName + "\\update.param");
				List<string> updateCfg = new List<string>();
				using (StreamReader reader = paraFile.OpenText())
				{
					while (!reader.EndOfStream)
					{
						updateCfg.Add(reader.ReadLine());
					}
				}
					// MicroController, FPGA and FPGA_T are enabled when their line is missing;
					// FPGA_FFT is disabled when its line is missing.
					if (IsEnabledByConfigLine("MicroController", updateCfg, true))
					{
						EnabledFirmwareTypes.Add(FirmwareType.ftUC_WS_DUAL);
					}
					if (IsEnabledByConfigLine("FPGA", updateCfg, true))
					{
						EnabledFirmwareTypes.Add(FirmwareType.ftFPGA_WS_DUAL);
					}
					if (IsEnabledByConfigLine("FPGA_T", updateCfg, true))
					{
						EnabledFirmwareTypes.Add(FirmwareType.ftFPGA_WS_T_II);
					}
					if (IsEnabledByConfigLine("FPGA_FFT", updateCfg, false))
					{
						EnabledFirmwareTypes.Add(FirmwareType.ftFPGA_WS_FFT);
					}

					// The key is matched case-insensitively as a line prefix. The value is the
					// rest of the line with every '=' and '"' removed, so fft_file_path =
					// "ext.bit" gives ext.bit.
					string fftPathLine = updateCfg.FirstOrDefault(p => p.ToLower().StartsWith("fft_file_path"));
					if (fftPathLine != null)
					{
						try
						{
							FileInfo externFftFile = new FileInfo(fftPathLine.Substring("fft_file_path".Length).Replace("=", "").Replace("\"", "").Trim());
							// A missing external file is skipped without a message, and the
							// embedded FFT image stays.
							if (externFftFile.Exists)
							{
								FPGA fpgaFft;
								string retVal = LoadFpgaBinFromFile(externFftFile, out fpgaFft);
								if (retVal == null)
								{
									FirmwareFpgaFft = fpgaFft;
								}
								else
								{
									// On failure FirmwareFpgaFft keeps its embedded image, and the
									// types already enabled above stay in the list.
									return "Error at loading extern FFT file. The internal file will be used. " + retVal;
								}
							}
						}
						catch (Exception ex)
						{
							return "Error at loading extern FFT file. The internal file will be used. " + ex.Message;
						}
					}
				}
				else // Configuration file doesn't exist
				{
					// Without update.param the three non-FFT types are enabled and the FFT type is
					// not.
					EnabledFirmwareTypes.Add(FirmwareType.ftUC_WS_DUAL);
					EnabledFirmwareTypes.Add(FirmwareType.ftFPGA_WS_DUAL);
					EnabledFirmwareTypes.Add(FirmwareType.ftFPGA_WS_T_II);
				}
      #endregion
      return null;
    }

		/// <summary>
		/// Finds the first line whose text before the first '=' equals itemName, ignoring case, so
		/// "FPGA" does not match an "FPGA_T=1" line. The value is the line lower-cased with the
		/// name and every '=' removed: "FPGA_T = 1" becomes "1" and enables, "FPGA=0" disables, and
		/// a missing line returns defaultValue.
		/// </summary>
		private static bool IsEnabledByConfigLine(string itemName, List<string> lines, bool defaultValue)
		{
			if (string.IsNullOrEmpty(itemName) || (lines == null))
			{
				return defaultValue;
			}
			string enabled = (lines.FirstOrDefault(p => p.Split('=')[0].Trim().ToLower() == itemName.ToLower()));
			if (enabled != null)
			{
				enabled = enabled.ToLower().Trim();
				enabled = enabled.Replace(itemName.ToLower(), "");
				enabled = enabled.Replace ("=", "").Trim ();
				return enabled.StartsWith("1");
			}
			return defaultValue;
		}

    /// <summary>
    /// Returns the image from the matching static field, which must already be loaded; any other
    /// type, such as ftNone, gives an empty array.
    /// </summary>
    public static byte[] GetFirmwareBytesByType(FirmwareType neededType)
    {
      switch (neededType)
      {
        case FirmwareType.ftUC_WS_DUAL: return FirmwareMicroCont.FirmwareBytes;
        case FirmwareType.ftFPGA_WS_DUAL: return FirmwareFpga.FirmwareBytes;
        case FirmwareType.ftFPGA_WS_T_II: return FirmwareFpgaT2.FirmwareBytes;
				case FirmwareType.ftFPGA_WS_FFT: return FirmwareFpgaFft.FirmwareBytes;
        default: return new byte[0];
      }
    }

    /// <summary>
    /// Gives one name per enabled entry, in the order the types were enabled; each referenced image
    /// must be loaded.
    /// </summary>
    public static List<string> GetUsedFilesList()
    {
      List<string> retVal = new List<string>();
      foreach (FirmwareType ft in EnabledFirmwareTypes)
      {
        switch (ft)
        {
          case FirmwareType.ftUC_WS_DUAL: retVal.Add(FirmwareMicroCont.AssemblyName); break;
          case FirmwareType.ftFPGA_WS_DUAL: retVal.Add(FirmwareFpga.AssemblyName); break;
          case FirmwareType.ftFPGA_WS_T_II: retVal.Add(FirmwareFpgaT2.AssemblyName); break;
					case FirmwareType.ftFPGA_WS_FFT: retVal.Add(FirmwareFpgaFft.AssemblyName); break;
        }
      }
      return retVal;
    }
    #endregion
  }

	}
