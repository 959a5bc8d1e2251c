/*
 * Runs a firmware update on one connected instrument through the Communication driver, addressed
 * by the serial number in DeviceInfo. Startupdate sends the microcontroller image, then the first
 * and second FPGA images, each only after the step before succeeded, using the static images in
 * FirmwareModule. For the microcontroller image, instruments reporting version 255 or lower go
 * through the nested MicroWavescanOld wrapper, and newer ones through block-wise transfer in
 * DownloadDataFast. Failures set HasError and are reported through InfoChanged instead of being
 * thrown. fFPGATyp, set per FPGA download, is read by the flash commands.
 */
using Common.Driver;
using System.Collections.Generic;
using System.Threading;
using UpdateMicroWavescan.Firmware;
using System.Windows.Forms;
using System;
using System.IO;

namespace UpdateMicroWavescan.MicroWaveScan
{

    public class MicroWavescan
    {
        #region events
        /// <summary>
        /// DownloadDataFast uses the first argument as a mode. -1 starts the transfer with the
        /// total in the second argument, 0 reports the current offset, and -2 marks the end.
        /// </summary>
        public delegate void ProgressDelegate(int total, int current);
        public delegate void StatusDelegate(string status);

        public event StatusDelegate StatusChanged;
        public event StatusDelegate InfoChanged;
        public event ProgressDelegate ProgressChanged;
        public event MethodInvoker UpdateEnded;
        #endregion

        #region private fields
        private DeviceInfo devInfo;
        /// <summary>
        /// Set to 1 or 2 by DownloadFPGAProgramm, and 0 before any FPGA download. It is sent as the
        /// third byte of the FPGA flash commands and picks the download label.
        /// </summary>
        private byte fFPGATyp;
        #endregion

        #region properties
        /// <summary>
        /// Every command addresses the device by this string, and "0" is used when there is no
        /// device info.
        /// </summary>
        public string Id
        {
            get
            {
                if (this.devInfo == null)
                    return "0";
                return this.devInfo.SerialNr;
            }
        }
        public string ComportName
        {
            get
            {
                if (this.devInfo == null)
                    return "";
                return this.devInfo.ComportName;
            }
        }
        public bool HasError { get; private set; }

        /// <summary>
        /// Unlike InfoText, null is passed on to handlers, which clears the status line. InfoText
        /// drops null but still delivers an empty string.
        /// </summary>
        private string StatusText
        {
            set
            {
                if (this.StatusChanged != null)
                    this.StatusChanged(value);
            }
        }

        private string InfoText
        {
            set
            {
                if (value != null && this.InfoChanged != null)
                    this.InfoChanged(value);
            }
        }
        #endregion



        #region constructor
        /// <summary>
        /// A failed baud-rate change doesn't throw. The object is created anyway with HasError set.
        /// </summary>
        public MicroWavescan(DeviceInfo deviceInfo)
        {
            this.devInfo = deviceInfo;
            this.fFPGATyp = 0;
            string str = Communication.SetBaudrate(this.Id, 9600);
            if (str != null)
            {
                this.InfoText = str;
                this.HasError = true;
            }
        }
        #endregion

        #region API-Functions
        /// <summary>
        /// All display commands start with byte 118 (0x76) and differ in the second byte. A failure
        /// only flags HasError, and the caller goes on.
        /// </summary>
        private void DisplayDefault()
        {
            ProtocolCommand command = new ProtocolCommand();
            command.WriteByte(118);
            command.WriteByte(5);
            string error = Communication.SendCommand(this.Id, command);
            if (error == null)
                return;
            this.InfoText = error;
            this.HasError = true;
        }

        private void DisplayClear()
        {
            ProtocolCommand command = new ProtocolCommand();
            command.WriteByte(118);
            command.WriteByte(0);
            string error = Communication.SendCommand(this.Id, command);
            if (error == null)
                return;
            this.InfoText = error;
            this.HasError = true;
        }

        private void DisplayRefresh()
        {
            ProtocolCommand command = new ProtocolCommand();
            command.WriteByte(118);
            command.WriteByte(1);
            string error = Communication.SendCommand(this.Id, command);
            if (error == null)
                return;
            this.InfoText = error;
            this.HasError = true;
        }

        /// <summary>
        /// The frame is 0x76, 0x03, row and inverse flag, then the text and a zero terminator.
        /// Characters outside ASCII are sent as '?' by Encoding.ASCII.
        /// </summary>
        private void DisplayTextCenter(byte y, bool inv, string str)
        {
            ProtocolCommand command = new ProtocolCommand();
            command.WriteBytes(new byte[4]
      {
        0x76,
        0x03,
        y,
        !inv ? (byte) 0 : (byte) 1
      }, 4);
            foreach (byte character in System.Text.Encoding.ASCII.GetBytes(str))
                command.WriteByte(character);
            command.WriteByte(0);
            string error = Communication.SendCommand(this.Id, command);
            if (error == null)
                return;
            this.InfoText = error;
            this.HasError = true;
        }

        private void DisplayDrawBar(byte y, byte start, byte end, byte bitPattern)
        {
            ProtocolCommand command = new ProtocolCommand();
            command.WriteBytes(new byte[6]
      {
        0x76,
        0x04,
        y,
        start,
        end,
        bitPattern
      }, 6);
            string error = Communication.SendCommand(this.Id, command);
            if (error == null)
                return;
            this.InfoText = error;
            this.HasError = true;
        }

        /// <summary>
        /// The third byte is fFPGATyp, so DownloadFPGAProgramm must set it before any of these
        /// flash commands run.
        /// </summary>
        private void Delete_FPGAFlash()
        {
            this.CommonCommand(new byte[3]
      {
        0xF0,
        0x01,
        this.fFPGATyp
      }, "Delete Flash FPGA", "Delete Flash");
        }

        private void Write_FPGAFlash()
        {
            this.CommonCommand(new byte[3]
      {
        0xF0,
        0x02,
        this.fFPGATyp
      }, "Write Flash FPGA", "Write Flash");
        }

        private void Check_FPGAFlash()
        {
            this.CommonCommand(new byte[3]
      {
        0xF0,
        0x03,
        this.fFPGATyp
      }, "Check Flash FPGA", "Check Flash");
        }

        private void Delete_RAM()
        {
            this.CommonCommand(new byte[2] { 0xF0, 0x10 }, "Delete RAM", "Delete RAM");
        }

        /// <summary>
        /// The screen is drawn before the command is sent. The wait runs even when sending failed,
        /// so a failed command still goes through the whole polling loop unless the device answers.
        /// </summary>
        private void CommonCommand(byte[] cmdPart, string status, string display)
        {
            this.InfoText = status;
            this.DisplayClear();
            this.DisplayDrawBar(3, 0, 128, 0x40);
            this.DisplayTextCenter(4, false, display);
            this.DisplayDrawBar(5, 0, 128, 0x02);
            this.DisplayRefresh();
            ProtocolCommand command = new ProtocolCommand();
            command.WriteBytes(cmdPart, cmdPart.Length);
            string error = Communication.SendCommand(this.Id, command);
            if (error != null)
            {
                this.InfoText = error;
                this.HasError = true;
            }
            this.WaitForInstrument(false);
        }

        private void StartFlasherProgram()
        {
            this.InfoText = "Flasher Programm is running";
            this.StatusText = "Run Flasher...";
            ProtocolCommand command = new ProtocolCommand();
            command.WriteBytes(new byte[2]{0xF0, 0xF9}, 2);
            string error = Communication.SendCommand(this.Id, command);
            if (error != null)
            {
                this.InfoText = error;
                this.HasError = true;
            }
            // Passes true so that each polling round closes all connections and lists the devices
            // again.
            this.WaitForInstrument(true);
            this.DisplayDefault();
            this.StatusText = null;
        }

        private void StartMainProgram()
        {
            this.InfoText = "Programm Start";
            ProtocolCommand command = new ProtocolCommand();
            command.WriteBytes(new byte[2]{0xF0, 0xFB}, 2);
            string error = Communication.SendCommand(this.Id, command);
            if (error != null)
            {
                this.InfoText = error;
                this.HasError = true;
            }
            // A fixed two-second pause comes before polling starts.
            System.Threading.Thread.Sleep(2000);
            this.WaitForInstrument(true);
            this.DisplayDefault();
        }

        /// <summary>
        /// Makes up to 50 rounds. Each round closes the connection, sends the single byte 3, and
        /// stops once the trimmed reply parses as an integer above 1000; for example, " 1500 "
        /// gives 1500 and stops. Send errors and parse exceptions are swallowed, and after 50
        /// rounds the method returns without setting HasError.
        /// </summary>
        private void WaitForInstrument(bool isAfterReset)
        {
            ProtocolCommand command = new ProtocolCommand();
            command.WriteByte(3);
            for (int index = 0; index < 50; ++index)
            {
                if (isAfterReset)
                {
                    Communication.CloseAll();
                    List<DeviceInfo> lstDevInfo;
                    Communication.ListDevices(out lstDevInfo);
                }
                else
                    Communication.Close(this.Id);
                ProtocolMessage resultMessage = new ProtocolMessage();
                try
                {
                    if (Communication.SendCommand(this.Id, command, ref resultMessage) == null && resultMessage != null && !resultMessage.IsEmpty && System.Convert.ToInt32(resultMessage.GetString(0).Trim()) > 1000)
                        break;
                }
                catch
                {
                }
            }
        }

        private bool CRC_OK_FPGAFlash()
        {
            ProtocolCommand command = new ProtocolCommand();
            command.WriteBytes(new byte[2] { 0xF0, 0x04 }, 2);
            ProtocolMessage resultMessage = new ProtocolMessage();
            // The send result isn't checked. A reply value of 0 counts as a good CRC, and only
            // that case restores the default display.
            Communication.SendCommand(this.Id, command, ref resultMessage);
            ushort crcResult = resultMessage.GetUShort(0);
            if (crcResult == 0)
            {
                this.DisplayTextCenter(4, false, "Check FLASH OK ");
                this.DisplayRefresh();
                this.DisplayDefault();
            }
            else
            {
                this.DisplayTextCenter(4, false, "Check FLASH Error");
                this.DisplayRefresh();
            }
            return crcResult == 0;
        }
        #endregion

        #region AccessHelper-Functions
        private uint ReadInstVersion()
        {
            uint version = 0;
            this.InfoText = "Read Version";
            if (this.devInfo.KindOfProgram == 3)
                version = this.devInfo.GetFirmwareVerHigh() * 256 + this.devInfo.GetFirmwareVerLow() >= 260 ? 87U : 0U;
            else
            {
                ProtocolCommand command = new ProtocolCommand();
                command.WriteBytes(new byte[3]
        {
          0xF0,
          0xE2,
          0x00
        }, 3);
                ProtocolMessage resultMessage = new ProtocolMessage();
                string error = Communication.SendCommand(this.Id, command, ref resultMessage);
                if (error == null)
                {
                    try
                    {
                        // A parse failure leaves version at 0 and reports the message but doesn't
                        // set HasError.
                        version = resultMessage.GetUInt(0);
                    }
                    catch (System.Exception ex)
                    {
                        this.InfoText = ex.Message;
                    }
                }
                else
                {
                    this.InfoText = error;
                    this.HasError = true;
                }
            }
            return version;
        }

        private bool DownloadFPGAProgramm(byte[] data, byte fpgaType)
        {
            bool result = false;
            this.fFPGATyp = fpgaType;
            try
            {
                // Only versions above 255 go on, and lower ones return false with no message. The
                // image goes to 0x40020 with RAM block 1, so the block command is 0x0B.
                if (this.ReadInstVersion() > byte.MaxValue && this.DownloadDataFast(data, 0x40020, 1))
                {
                    this.Delete_FPGAFlash();
                    this.Write_FPGAFlash();
                    this.Check_FPGAFlash();
                    // The result comes only from the CRC check. Delete_RAM and the main program
                    // start run whatever the CRC says.
                    result = this.CRC_OK_FPGAFlash();
                    this.Delete_RAM();
                    this.StartMainProgram();
                    this.InfoText = "";
                }
            }
            catch (System.Exception ex)
            {
                this.InfoText = ex.Message;
                this.HasError = true;
            }
            return result;
        }

        private bool DownloadDataFast(byte[] dataBytes, uint startAddress, byte ramBlockNr)
        {
            long blockSize = 256;
            switch (this.fFPGATyp)
            {
                case 1:
                    this.InfoText = "Download Measure";
                    break;
                case 2:
                    this.InfoText = "Download Calculate";
                    break;
                default:
                    this.InfoText = "Download Data";
                    break;
            }
            try
            {
                this.DisplayClear();
                this.DisplayDrawBar(3, 0, 128, 0x40);
                this.DisplayTextCenter(4, false, "Upload Data");
                this.DisplayDrawBar(5, 0, 128, 0x02);
                this.DisplayRefresh();
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                // The payload is a 4-byte length, the data, then a 2-byte CRC. For 1000 data bytes
                // the length field is 1006, the CRC covers the first 1004 bytes, and 1006 bytes
                // are sent.
                memoryStream.Write(System.BitConverter.GetBytes(dataBytes.Length + 6), 0, 4);
                memoryStream.Write(dataBytes, 0, dataBytes.Length);
                // Only the low two bytes of the CRC are appended, in BitConverter's machine byte
                // order.
                uint crcCcitt = ProtocolBase.calc_CRC_CCITT(memoryStream.ToArray(), dataBytes.Length + 4, 0U);
                memoryStream.Write(System.BitConverter.GetBytes(crcCcitt), 0, 2);
                ProtocolCommand retryCommand = new ProtocolCommand();
                retryCommand.WriteBytes(new byte[4]
        {
          0x40,
          0xF0,
          0x71,
          0x01
        }, 4);
                uint address = startAddress;
                ProtocolCommand addressCommand = new ProtocolCommand();
                byte blockCommand = ramBlockNr == 1 ? (byte)0x0B : (byte)0x0A;
                long remaining = memoryStream.Length;
                long count = blockSize;
                if (remaining < count)
                    count = remaining;
                byte[] allBytes = memoryStream.ToArray();
                long offset = 0;
                // The transfer mode is switched on here. It is switched off after the last block,
                // or before returning after ten failures on one block.
                Communication.StartRs232(this.Id, true);
                Communication.SetSystemCommand(this.Id, true);
                if (this.ProgressChanged != null)
                    this.ProgressChanged(-1, dataBytes.Length);
                while (remaining > 0)
                {
                    this.StatusText = "Send bytes for address: " + string.Format("{0:X8}", address - startAddress) + string.Format(" / {0:X8}", dataBytes.Length);
                    if (this.ProgressChanged != null)
                        this.ProgressChanged(0, (int)(address - startAddress));
                    // Each block gets up to 10 tries, and the count restarts for every block. Each
                    // failure sends the fixed retry command and reports the error text.
                    int trials = 10;
                    byte[] block = new byte[count];
                    System.Buffer.BlockCopy(allBytes, (int)offset, block, 0, block.Length);
                    ProtocolCommand dataCommand = new ProtocolCommand();
                    dataCommand.WriteBytes(block, block.Length);
                    addressCommand.Clear();
                    addressCommand.WriteByte(blockCommand);
                    // The block command byte is followed by the 4-byte target address of this
                    // block.
                    addressCommand.WriteBytes(System.BitConverter.GetBytes(address), 4);
                    do
                    {
                        try
                        {
                            string error = Communication.SendRs232Data(this.Id, addressCommand, dataCommand);
                            if (error != null)
                                throw new ProtocolException(error);
                            trials = 0;
                        }
                        catch (System.Exception ex)
                        {
                            --trials;
                            Communication.SendCommand(this.Id, retryCommand);
                            this.InfoText = ex.Message;
                            this.InfoText = "Communication error. remaining trials: " + trials;
                            if (trials == 0)
                            {
                                this.InfoText = "Communication error after 10 trials.";
                                this.HasError = true;
                                Communication.SetSystemCommand(this.Id, false);
                                Communication.StopRs232(this.Id, true);
                                return false;
                            }
                        }
                    }
                    while (trials > 0);
                    // Advances by the size just sent. The last block is shorter, so 1006 bytes go
                    // as 256, 256, 256 and 238.
                    address += (uint)count;
                    remaining -= count;
                    offset += count;
                    if (remaining < count)
                        count = remaining;
                }
                if (this.ProgressChanged != null)
                    this.ProgressChanged(-2, -1);
                Communication.SetSystemCommand(this.Id, false);
                Communication.StopRs232(this.Id, true);
            }
            catch (System.Exception ex)
            {
                this.InfoText = ex.Message;
                this.HasError = true;
                return false;
            }
            this.StatusText = null;
            return true;
        }

        /// <summary>
        /// A version of 0 is an error, and a version up to 255 uses the wrapper. Higher versions
        /// clear RAM and then use the fast transfer. The flasher starts only after a successful
        /// download, and the result reflects the download, not the flasher start.
        /// </summary>
        private bool DownloaduCProgramm(byte[] uCBytes)
        {
            bool result = true;
            try
            {
                uint instVersion = this.ReadInstVersion();
                if (instVersion != 0U)
                {
                    if (instVersion <= byte.MaxValue)
                    {
                        // The wrapper stores the handler list current at this point, so handlers
                        // added later never receive its messages.
                        MicroWavescanOld microWavescanOld = new MicroWavescanOld(this.Id, uCBytes, uCBytes.Length, (short)instVersion, ref this.InfoChanged);
                        if ((result = microWavescanOld.DownloadData()))
                            this.StartFlasherProgram();
                    }
                    else
                    {
                        this.Delete_RAM();
                        // RAM block 0 selects block command 0x0A, with the image placed at
                        // 0x4DFFC.
                        if ((result = this.DownloadDataFast(uCBytes, 0x4DFFC, 0)))
                            this.StartFlasherProgram();
                    }
                }
                else
                {
                    this.InfoText = "Can´t read instrument version.";
                    this.HasError = true;
                    result = false;
                }
            }
            catch (System.Exception ex)
            {
                this.InfoText = ex.Message;
                this.HasError = true;
                result = false;
            }
            // An empty info text goes out even after a failure, so it is the last info handlers
            // receive.
            this.InfoText = "";
            return result;
        }
        #endregion

        #region public Functions
        /// <summary>
        /// Runs synchronously on the calling thread, including sleeps and polling loops. The second
        /// FPGA result is ignored, and "Finished" and UpdateEnded follow whether or not the steps
        /// succeeded.
        /// </summary>
        public void Startupdate()
        {
            this.StatusText = "Update...";
            if (FirmwareModule.FirmwareMicroCont.IsLoaded)
            {
                if (this.DownloaduCProgramm(FirmwareModule.FirmwareMicroCont.FirmwareBytes) && this.DownloadFPGAProgramm(FirmwareModule.FirmwareFpga1.FirmwareBytes, 1))
                    this.DownloadFPGAProgramm(FirmwareModule.FirmwareFpga2.FirmwareBytes, 2);
            }
            else
            {
                this.InfoText = "Error: uC firmware is internal not loaded.";
                this.HasError = true;
            }
            this.StatusText = "Finished";
            // The local copy means the null check and the call use the same handler list.
            MethodInvoker updateEnded = this.UpdateEnded;
            if (updateEnded == null)
                return;
            updateEnded();
        }
        #endregion
        /// <summary>
        /// Wrapper class for old (beta) version of instrument
        /// </summary>
        internal class MicroWavescanOld
        {
            #region private fields
            private string devId;
            private byte[] sendData;
            private int dataLength;
            private short version;
            private StatusDelegate InfoChanged;
            #endregion
            #region properties

            internal bool HasError { get; private set; }
            private string InfoText
            {
                set
                {
                    if (value != null && InfoChanged != null)
                        InfoChanged(value);
                }
            }
            #endregion
           #region constructor
            /// <summary>
            /// Holds the old-protocol transfer state for one device. dataSize is the number of
            /// bytes the CRC-32 in Send covers.
            /// </summary>
            internal MicroWavescanOld (string id, byte[] data, int dataSize, short vers, ref StatusDelegate infoChanged)
            {
                this.devId = id;
                this.sendData = data;
                this.dataLength = dataSize;
                this.version = vers;
                this.InfoChanged= infoChanged;
            }
            #endregion
            #region private functions
            /// <summary>
            /// Polls with byte 226 until a reply byte is 0, and a non-zero reply just polls again.
            /// Send errors are counted over the whole call with a 100 ms pause each, and the tenth
            /// one ends with false and reports the error.
            /// </summary>
            private bool Wait()
            {
                int uByte=0;
                int  errorCount = 0;
                ProtocolCommand command = new ProtocolCommand();
                command.WriteByte(226);
                do
                {
                    ProtocolMessage resultMessage = new ProtocolMessage();
                    string result = Communication.SendCommand(devId, command, ref resultMessage);
                    if (result == null)
                        uByte = resultMessage.GetUByte(0);
                    else
                    {
                        ++errorCount;
                        uByte = 0xff;
                        Thread.Sleep(100);
                        if (errorCount == 10)
                        {
                            InfoText=result;
                            break;
                        }
                    }
                }
                while (uByte != 0);
                return uByte == 0;
            }
            #endregion
            #region internal functions
            internal bool SetService()
            {
                // The frame is byte 91, the ASCII text SERVICE and a zero terminator.
                List<byte> commandStr = new List<byte> { 91 };
                commandStr.AddRange(System.Text.Encoding.ASCII.GetBytes("SERVICE"));
                commandStr.Add(0);

                ProtocolCommand command = new ProtocolCommand();
                command.WriteBytes(commandStr.ToArray(), commandStr.Count);
                string res=Communication.SendCommand(devId, command);
                if (res != null)
                {
                    this.InfoText = res;
                    this.HasError = true;
                }
                return res==null;
            }

            internal bool ResetInstrument()
            {
                InfoText = "Reset Instrument";
                // The reset byte 255 is sent only after the service command succeeded.
                if (SetService())
                {
                    ProtocolCommand command = new ProtocolCommand();
                    command.WriteByte(255);
                    string result = Communication.SendCommand(devId, command);
                    if (result != null)
                        InfoText = result;
                    return result==null;
                }
                return false;
            }

            internal bool Send()
            {
                // The CRC-32 covers the first dataLength bytes. The frame is 240, 247, the 4 CRC
                // bytes, then all of sendData.
                uint crc=ProtocolBase.calc_CRC_32(sendData,dataLength);
                List<byte> commandStr = new List<byte> { 240, 247 };
                commandStr.AddRange(BitConverter.GetBytes(crc));
                commandStr.AddRange(sendData);

                InfoText = "Send Data";
                ProtocolCommand command = new ProtocolCommand();
                command.WriteBytes(commandStr.ToArray(), commandStr.Count);
                if (Communication.SendCommand(devId, command)==null)
                {
                    InfoText = "Checking Data";
                    if (Wait())
                    {
                        command.Clear();
                        ProtocolMessage resultMessage = new ProtocolMessage();
                        command.WriteBytes(new byte[]{ 240, 248 }, 2);
                        string str = Communication.SendCommand(devId, command, ref resultMessage);
                        if (str == null)
                        {
                            // The device's reported CRC must equal the local one. On a mismatch
                            // the instrument is reset and false is returned.
                            if (resultMessage.GetUInt(0) == crc)
                                return true;
                            ResetInstrument();
                            InfoText = "Wrong CRC-Summe";
                        }
                    }
                }
                return false;
            }
            #endregion
            #region public functions
            public bool DownloadData()
            {
                // Versions up to 95 send 170, 7 and then the whole image after 240, 255, without a
                // CRC. Newer versions use Send, and the Wait result after it is not checked.
                if (version <= 95)
                {
                    ProtocolCommand command = new ProtocolCommand();
                    command.WriteBytes(new byte[]
          { 170, 7 }, 2);
                    if (Communication.SendCommand(devId, command)==null)
                    {
                        List<byte> commandStr = new List<byte>
            { 240, 255 };
                        commandStr.AddRange(sendData);
                        InfoText = "Send File";
                        command.Clear();
                        command.WriteBytes(commandStr.ToArray(), commandStr.Count);
                        if (Communication.SendCommand(devId, command )== null)
                        {
                            Wait();
                        }
                    }
                }
                else
                {
                    if (Send())
                    {
                        Wait();
                        return true;
                    }
                }
                return false;
            }
            #endregion
        }
    }
}
