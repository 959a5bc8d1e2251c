/*
 * Runs the firmware update of one connected instrument over the Communication driver. The
 * constructor sets the link to 9600 baud. Startupdate then uploads the microcontroller image and
 * starts its flasher, uploads the FPGA image matching the catalog number and optionally the FFT
 * image, and finally powers the device off and raises UpdateEnded. Each step sends protocol
 * commands, shows progress on the device display unless the device is in the IsRobotic list, and
 * waits by polling the instrument. Failures are reported through InfoChanged and HasError rather
 * than exceptions, and most steps still run after one has failed.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using Common.Driver;

namespace UpdateWavescan
{
  #region Wavescan

  public class Wavescan
  {
    public delegate void StatusDelegate(string status);
    public delegate void ProgressDelegate(int total, int current);

    public event StatusDelegate StatusChanged;
		public event StatusDelegate InfoChanged;
		/// <summary>
		/// The first argument is a marker: -1 announces the byte count in the second, 0 reports the
		/// current offset, and -2 with -1 signals the end of an upload.
		/// </summary>
		public event ProgressDelegate    ProgressChanged;
		public event System.Windows.Forms.MethodInvoker UpdateEnded;

    private DeviceInfo devInfo;

    private FirmwareType firmwareType;

    /// <summary>
    /// These setters only raise events; with no subscriber the text is dropped.
    /// </summary>
    private string StatusText { set { if (StatusChanged != null) { StatusChanged(value); }  } }
    private string InfoText   { set { if (InfoChanged != null) { InfoChanged(value); }  } }
    /// <summary>
    /// "0" stands for a missing device and is then the id that every Communication call receives.
    /// </summary>
    public string Id { get { return devInfo == null ? "0" : devInfo.SerialNr; } }
    /// <summary>
    /// Devices with these catalog numbers receive no display commands from this class.
    /// </summary>
    private bool IsRobotic { get { return devInfo != null && (devInfo.CatNr == "4850" || devInfo.CatNr == "4854" || devInfo.CatNr == "4822" || devInfo.CatNr == "4253" || devInfo.CatNr == "4838" || devInfo.CatNr == "4858"); } }
    public string ComportName { get { return devInfo == null ? "" : devInfo.ComportName; } }

    public bool HasError { get; private set; }
    #region Constructor

    public Wavescan(DeviceInfo deviceInfo)
    {
      devInfo  = deviceInfo;

      firmwareType = FirmwareType.ftNone;

      // This runs inside the constructor, so no handler can be attached yet, and an error here is
      // visible only through HasError.
      string retVal = Communication.SetBaudrate(this.Id, 9600);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
    }

    #endregion

    #region Display

    /// <summary>
    /// 0x76 starts every display command and the second byte selects the action. Robotic devices
    /// are skipped here because the callers below do not guard this call.
    /// </summary>
    private void DisplayDefault()
    {
      if (IsRobotic)
      {
        return;
      }
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteByte(0x76); // v
      cmd.WriteByte(0x05); // screen reload
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
    }

    private void DisplayClear()
    {
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteByte(0x76); // v
      cmd.WriteByte(0x00); // clear
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
    }

    private void DisplayRefresh()
    {
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteByte(0x76); // v
      cmd.WriteByte(0x01); // refresh
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
    }

    /// <summary>
    /// The text follows the 5-byte header with no terminator, whereas DisplayTextCenter appends
    /// 0x00; Encoding.ASCII turns non-ASCII characters into '?'.
    /// </summary>
    private void DisplayText(byte x, byte y, bool inv, string str)
    {
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteBytes(new byte[] { 0x76 /*v*/, 0x02 /*text*/, x, y, (byte)(inv ? 0x01 : 0x00) }, 5);
      foreach (byte ch in Encoding.ASCII.GetBytes(str))
      {
        cmd.WriteByte(ch);
      }
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
    }

    private void DisplayTextCenter(byte y, bool inv, string str)
    {
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteBytes(new byte[] { 0x76 /*v*/, 0x03 /*text center*/, y, (byte)(inv ? 1 : 0) }, 4);
      foreach (byte ch in Encoding.ASCII.GetBytes(str))
      {
        cmd.WriteByte(ch);
      }
      cmd.WriteByte(0x00);
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
    }

    private void DisplayDrawBar(byte y, byte start, byte end, byte bitPattern)
    {
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteBytes(new byte[] { 0x76 /*v*/, 0x04 /*bar*/, y, start, end, bitPattern }, 6);
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
    }

    #endregion

    #region Commands

    /// <summary>
    /// The reply and any error are ignored, so a failed power-off does not set HasError.
    /// </summary>
    private void PowerOff()
    {
      InfoText = "Power OFF";
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteBytes(new byte[] { 0x75, 0x01, 0x02 /*off*/ }, 3);
      Communication.SendCommand(this.Id, cmd);
    }

    /// <summary>
    /// The flash commands share the 0xE0 prefix and differ only in the second byte; each goes
    /// through CommonCommand and waits for the instrument before returning.
    /// </summary>
    private void Delete_FPGAFlash()
    {
			CommonCommand(new byte[] { 0xe0, 0x01 }, "Delete Flash FPGA", "Delete Flash");
    }

    private void Write_FPGAFlash()
    {
			CommonCommand(new byte[] { 0xe0, 0x02 }, "Write Flash FPGA", "Write Flash");
    }

    private void Check_FPGAFlash()
    {
			CommonCommand(new byte[] { 0xe0, 0x03 }, "Check Flash FPGA", "Check Flash");
    }

    private void Delete_RAM()
    {
			CommonCommand(new byte[] { 0xe0, 0x10 }, "Delete RAM", "Delete RAM");
    }

    private void SaveFpga2()
    {
      CommonCommand(new byte[] { 0xe0, 0x22 }, "Save FFT", "Save FFT");
      DisplayDefault();
    }

    private void InitFpga2()
    {
      CommonCommand(new byte[] { 0xe0, 0x21 }, "FFT Init RAM", "FFT Init RAM");
      DisplayDefault();
    }

    /// <summary>
    /// Shows a framed message on non-robotic devices, sends the command, then polls until the
    /// instrument answers again. A send error is recorded, but the wait still runs.
    /// </summary>
    private void CommonCommand(byte[] cmdPart, string status, string display)
    {
      InfoText = status;

			if (!IsRobotic)
			{
				DisplayClear();
				DisplayDrawBar(3, 0, 128, 0x40);
				DisplayTextCenter(4, false, display);
				DisplayDrawBar(5, 0, 128, 0x02);
				DisplayRefresh();
			}
      ProtocolCommand cmd = new ProtocolCommand();
			cmd.WriteBytes(cmdPart, cmdPart.Length);
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
      WaitForInstrument(false);
    }

    /// <summary>
    /// The wait runs in after-reset mode, closing all connections and listing devices again on each
    /// try.
    /// </summary>
    private void StartFlasherProgram()
    {
      InfoText = "Flasher Programm is running";
      StatusText = "Run Flasher...";
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteBytes(new byte[] { 0xE0, 0x12 }, 2);
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }
      WaitForInstrument(true);
      DisplayDefault();
      StatusText = null;
    }

    private void StartMainProgram()
    {
      InfoText = "Programm Start";
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteBytes(new byte[] { 0xE0, 0xFB }, 2);
      string retVal = Communication.SendCommand(this.Id, cmd);
      if (retVal != null)
      {
        InfoText = retVal;
        HasError = true;
      }

			// The fixed two-second pause comes before polling, so the first poll is not sent right
			// after the start command.
			Thread.Sleep(2000);
      WaitForInstrument(true);
      DisplayDefault();
    }

    /// <summary>
    /// Polls up to 50 times with command 0x03 and stops once the first string of the reply parses
    /// to a number above 1000; after 50 misses it returns without any error. Before each try the
    /// device's connection is closed; in after-reset mode all connections are closed and devices
    /// are listed again instead. Empty replies, send errors and non-numeric answers (which make
    /// Convert.ToInt32 throw) all count as misses.
    /// </summary>
    private void WaitForInstrument(bool isAfterReset)
    {
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteByte(0x03);

      for (int i = 0; i < 50; i++)
      {
        if (isAfterReset)
        {
          Communication.CloseAll();
          List<DeviceInfo> devices;
          Communication.ListDevices(out devices);
        }
        else
        {
          Communication.Close(this.Id);
        }

        ProtocolMessage msg = new ProtocolMessage();
        try
        {
          string retVal = Communication.SendCommand(this.Id, cmd, ref msg);
          if (retVal == null && msg != null && !msg.IsEmpty)
          {
            if (Convert.ToInt32(msg.GetString(0).Trim()) > 1000)
            {
              break;
            }
          }
        }
        catch { }
      }
    }

    /// <summary>
    /// A reply value of 0 means the flash check passed. Any other value shows an error and sets the
    /// info text, but not HasError.
    /// </summary>
    private bool CRC_OK_FPGAFlash()
    {
      ProtocolCommand cmd = new ProtocolCommand();
      cmd.WriteBytes(new byte[] { 0xE0, 0x04 }, 2);
      ProtocolMessage msg = new ProtocolMessage();
      string retVal = Communication.SendCommand(this.Id, cmd, ref msg);
      ushort code = msg.GetUShort(0);

      if (code == 0)
      {
        if (!IsRobotic)
        {
          DisplayTextCenter(4, false, "Check FLASH OK ");
          DisplayRefresh();
          DisplayDefault();
        }
      }
      else
      {
        if (!IsRobotic)
        {
          DisplayTextCenter(4, false, "Check FLASH Error");
          DisplayRefresh();
        }
        InfoText = "CRC Error FPGA Flash";
      }
      return code == 0;
    }

    #endregion

    #region Data

    /// <summary>
    /// Stores the type for the messages in DownloadDataFast. DUAL and T II upload to RAM block 1 at
    /// 0x40020, then erase, write and check the flash; FFT initialises RAM first and saves after
    /// the upload. RAM is then cleared and the main program restarted even when the upload failed,
    /// and the result is true only when the CRC check returned 0.
    /// </summary>
    private bool DownloadFpgaProgramm(byte[] data, FirmwareType frmType)
    {
      bool firmUpdated = false;
      firmwareType = frmType;

      try
      {
        switch (frmType)
        {
          case FirmwareType.ftFPGA_WS_DUAL:
          case FirmwareType.ftFPGA_WS_T_II:
            {
              if (DownloadDataFast(data, 0x40020, 1))
              {
                Delete_FPGAFlash();
                Write_FPGAFlash();
                Check_FPGAFlash();
                firmUpdated = CRC_OK_FPGAFlash();
              }
            }
            break;
          case FirmwareType.ftFPGA_WS_FFT:
            {
              InitFpga2();
              if (DownloadDataFast(data, 0x40020, 1))
              {
                SaveFpga2();
                firmUpdated = CRC_OK_FPGAFlash();
              }
            }
            break;
        }

        Delete_RAM();

        StartMainProgram();
        InfoText = "";
      }
      catch (Exception ex)
      {
        InfoText = ex.Message;
        HasError = true;
      }

      return firmUpdated;
    }

    /// <summary>
    /// Sends dataBytes as a framed packet in 256-byte blocks over the serial data channel. Returns
    /// false when one block fails 10 times or an exception is caught, otherwise true.
    /// </summary>
    private bool DownloadDataFast(byte[] dataBytes, uint startAddress, byte ramBlockNr)
    {
      long payloadSize = 256;

      switch (firmwareType)
      {
        case FirmwareType.ftFPGA_WS_DUAL: InfoText = "Upload FPGA data"; break;
        case FirmwareType.ftFPGA_WS_T_II: InfoText = "Upload FPGA T II"; break;
        case FirmwareType.ftFPGA_WS_FFT: InfoText = "Upload FPGA FFT"; break;
        default: InfoText = "Download Data"; break;
      }

      try
      {
        if (!IsRobotic)
        {
          DisplayClear();
          DisplayDrawBar(3, 0, 128, 0x40);
          DisplayTextCenter(4, false, "Upload Data");
          DisplayDrawBar(5, 0, 128, 0x02);
          DisplayRefresh();
        }

        // The packet holds the data length plus 6 in 4 bytes, then the data, then a 2-byte CRC
        // over the first data-length-plus-4 bytes. For 1000 data bytes the length field is 1006,
        // the CRC covers 1004 bytes and the whole packet is 1006 bytes.
        MemoryStream ms = new MemoryStream();
        ms.Write(BitConverter.GetBytes(dataBytes.Length + 6), 0, 4);
        ms.Write(dataBytes, 0, dataBytes.Length);

        uint crc = ProtocolBase.calc_CRC_CCITT(ms.ToArray(), dataBytes.Length + 4, 0);
        // Only the first two bytes of the uint's BitConverter form are written, which on
        // little-endian machines are its low 16 bits.
        ms.Write(BitConverter.GetBytes(crc), 0, 2);

        ProtocolCommand cmdRestart = new ProtocolCommand();
        // Sent after each failed block, before that block is tried again.
        cmdRestart.WriteBytes(new byte[] { 0x40, 0xE0, 0x71, 0x01 }, 4);

        uint address = startAddress;
        ProtocolCommand cmd = new ProtocolCommand();
        // RAM block 1 uses command byte 0x0B and any other block uses 0x0A.
        byte cmdR = ramBlockNr == 1 ? (byte)0x0B : (byte)0x0A;

        long dataLen = ms.Length;
        long remLen = payloadSize;
        if (dataLen < remLen)
        {
          remLen = dataLen;
        }

        byte[] allData = ms.ToArray();
        long index = 0;

        Communication.StartRs232(this.Id, false);
        Communication.SetSystemCommand(this.Id, true);
        if (ProgressChanged != null) { ProgressChanged(-1, dataBytes.Length); }

        // Each block goes to the address right after the previous one. The 1006-byte packet above
        // goes out as 256, 256, 256 and 238 bytes at offsets 0x000, 0x100, 0x200 and 0x300,
        // because remLen shrinks only once fewer than 256 bytes are left.
        while (dataLen > 0)
        {
          // The offset shown and reported counts packet bytes, including the 4-byte length prefix,
          // while the total is dataBytes.Length.
          StatusText = "Send bytes for address: " + String.Format("{0:X8}", address - startAddress) + String.Format(" / {0:X8}", dataBytes.Length);

          if (ProgressChanged != null) { ProgressChanged(0, (int)(address - startAddress)); }

          int retry = 10;

          byte[] data = new byte[remLen];
          Buffer.BlockCopy(allData, (int)index, data, 0, data.Length);
          ProtocolCommand dataCmd = new ProtocolCommand();
          dataCmd.WriteBytes(data, data.Length);

          cmd.Clear();
          cmd.WriteByte(cmdR);
          cmd.WriteBytes(BitConverter.GetBytes(address), 4);

          do
          {
            try
            {
              string retVal = Communication.SendRs232Data(this.Id, cmd, dataCmd);
              if (retVal != null)
                throw new ProtocolException(retVal);
              retry = 0;
            }
            catch (Exception ex)
            {
              // Each failed block sends the restart command and retries the same block. The upload
              // gives up after 10 failures on that block and ends serial mode.
              retry--;
              Communication.SendCommand(this.Id, cmdRestart);
              InfoText = ex.Message;
              InfoText = "Communication error. remaining trials: " + retry;
              if (retry == 0)
              {
                InfoText = "Communication error after 10 trials.";
                Communication.SetSystemCommand(this.Id, false);
                Communication.StopRs232(this.Id, false);
                return false;
              }
            }
          }
          while (retry > 0);

          address += (uint)remLen;
          dataLen -= remLen;
          index += remLen;

          if (dataLen < remLen)
          {
            remLen = dataLen;
          }
        }

        if (ProgressChanged != null) { ProgressChanged(-2, -1); }
        Communication.SetSystemCommand(this.Id, false);
        Communication.StopRs232(this.Id, false);
      }
      catch (Exception ex)
      {
        InfoText = ex.Message;
        HasError = true;
        return false;
      }
      StatusText = null;
      // False has been returned above when the retry limit was reached or an exception was caught.
      return true;
    }

    /// <summary>
    /// Clears RAM, uploads the image to RAM block 0 at 0x4DFFC, and starts the flasher only when
    /// the upload reports success. Returns false only when an exception reaches this method.
    /// </summary>
    private bool DownloaduCProgramm(byte[] uCBytes)
    {
      bool ok = true;
      try
      {
        Delete_RAM();

        if (DownloadDataFast(uCBytes, 0x4DFFC, 0))
        {
          StartFlasherProgram();
        }
      }
      catch (Exception ex)
      {
        InfoText = ex.Message;
        HasError = true;
        ok = false;
      }
      InfoText = "";
      return ok;
    }

    #endregion
     
    #region Update

    /// <summary>
    /// Runs the microcontroller stage, then the main FPGA, then FFT, and each later stage needs ok
    /// from the stage before. A microcontroller image that is not loaded sets HasError but leaves
    /// ok true, so the FPGA stages still run. The FFT result is not checked, and power-off and
    /// UpdateEnded follow in every case.
    /// </summary>
    public void Startupdate()
    {
      bool ok       = true;

      StatusText = "Update...";
      if ( Firmware.FirmwareModule.EnabledFirmwareTypes.Contains (FirmwareType.ftUC_WS_DUAL))
      {
				if (Firmware.FirmwareModule.FirmwareMicroCont.IsLoaded)
        {
					ok = DownloaduCProgramm (Firmware.FirmwareModule.FirmwareMicroCont.FirmwareBytes);
				}
				else
				{
          InfoText = "Error: uC firmware is internal not loaded.";
          HasError = true;
				}
			}

      if (ok)
      {
        // Catalog numbers 4852 and 4858 take the T II image and every other device takes the dual
        // image. The chosen type must also be enabled; otherwise the FPGA step is skipped and ok
        // keeps its value.
        FirmwareType fType = (devInfo.CatNr == "4852" || devInfo.CatNr == "4858") ? FirmwareType.ftFPGA_WS_T_II : FirmwareType.ftFPGA_WS_DUAL;
        if (Firmware.FirmwareModule.EnabledFirmwareTypes.Contains(fType))
        {
          ok = DownloadFpgaProgramm(Firmware.FirmwareModule.GetFirmwareBytesByType(fType), fType);
        }
      }

      if (ok && Firmware.FirmwareModule.EnabledFirmwareTypes.Contains(FirmwareType.ftFPGA_WS_FFT))
      {
        DownloadFpgaProgramm(Firmware.FirmwareModule.FirmwareFpgaFft.FirmwareBytes, FirmwareType.ftFPGA_WS_FFT);
      }

			StatusText = "Finished";
      PowerOff();

			if (UpdateEnded != null)
			{
				UpdateEnded();
			}
		}
    #endregion
  }

  #endregion
}
