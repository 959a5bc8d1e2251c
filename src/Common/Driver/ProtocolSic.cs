/*
 * Implements a framed serial protocol over a Device. Each frame is preceded by an RTS/ACK
 * handshake, carries a 14-byte header, up to 255 data bytes and a two-byte CRC, and is answered
 * with ACK or NAK. _Send splits outgoing data into numbered frames and gives each up to five
 * attempts; _Read collects incoming frames until one with sequence number zero arrives and copies
 * their header fields into pDevice.Info. Open raises DTR, synchronizes and negotiates a faster
 * baud rate, and Close returns the link to 9600 baud before dropping DTR. The shared SystemCommand
 * flag decides whether _Send puts a frame-type byte before the payload, so callers set it around
 * system requests.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;


namespace Common.Driver
{

    public class ProtocolSic : ProtocolBase
    {
        #region defines

        /// <summary>
        /// Byte offsets within an outgoing frame; _Read stores the received header starting after
        /// SOH, so there the same field sits one position lower.
        /// </summary>
        private const int SH_SOH = 0;
        private const int SH_DSTINSTR = 1;
        private const int SH_SRCINSTR = 2;
        private const int SH_SRCINSTT = 3;
        private const int SH_KINDPROG = 4;
        private const int SH_STATUS = 5;
        private const int SH_FVERSHIG = 6;
        private const int SH_FVERSLOW = 7;
        private const int SH_DATALEN = 8;
        private const int SH_BLSEQLOW = 9;
        private const int SH_BLSEQHIG = 10;
        private const int SH_DUMMYLOW = 11;
        private const int SH_DUMMYHIG = 12;
        private const int SH_STX = 13;
        private const int SH_DATA = 14;
        /// <summary>
        /// Fixed overhead per frame: 14 header bytes before the data and 2 CRC bytes after it.
        /// </summary>
        private const int SH_SIC_BYTES = 16;

        /// <summary>
        /// Buffer size for one frame; 16 overhead bytes plus at most 255 data bytes fit in it.
        /// </summary>
        private const int MAX_SICLEN = 272;
        /// <summary>
        /// Timeouts in milliseconds, passed to Device waits and timeouts.
        /// </summary>
        private const int ACK_RETRIES = 10;
        private const int ACK_TIMEOUT = 200;
        private const int RSP_TIMEOUT = 500;
        private const int RTS_TIMEOUT = 4000;
        private const int CHR_TIMEOUT = 1000;

        #region Byte code

        public const byte SOH = 0x01;
        public const byte STX = 0x02;
        public const byte RTS = 0x04;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;

        #endregion Byte code

        #endregion defines

        //Initialise the Protocol
        public ProtocolSic()
        {
        }

        /// <summary>
        /// Forces FixBaudRate on and opens the device with up to four attempts, then sends a system
        /// request. It then fills Name, versions, serial and catalog numbers according to the
        /// instrument type. FixBaudRate and SystemCommand are restored on both the success and the
        /// error path.
        /// </summary>
        public override void ReadInfo(Device pDevice)
        {
            int retries;
            bool lastBaudrateFixRate = pDevice.FixBaudRate;

            try
            {
                // The value saved in lastBaudrateFixRate is put back at the end.
                pDevice.FixBaudRate = true;

                // Makes four attempts; the exception from the last one propagates.
                retries = 4;
                while (retries > 0)
                {
                    try
                    {
                        pDevice.Open();
                        break;
                    }
                    catch
                    {
                        retries--;

                        if (retries == 0)
                            throw;
                    }
                }

                try
                {
                    // System requests go out without the frame-type byte that _Send adds
                    // otherwise.
                    SystemCommand = true;

                    ProtocolCommand sendProtocolCommand = new ProtocolCommand();
                    ProtocolMessage receivedData;
                    sendProtocolCommand.WriteByte(0);
                    sendProtocolCommand.WriteByte(0);
                    // _Read copies the reply's frame header into pDevice.Info (type, subtype,
                    // firmware bytes, program kind), and the code below relies on those fields.
                    pDevice.SendRead(sendProtocolCommand, out receivedData, 4);

                    SystemCommand = false;

                    pDevice.Info.ComportName = pDevice.GetComPortName();
                    pDevice.Info.BootloaderVersion = "";
                    // The version text is high "." low, with the low part padded to two digits,
                    // e.g. 2 and 5 give "2.05" and 2 and 12 give "2.12".
                    pDevice.Info.FirmwareVersion = pDevice.Info.GetFirmwareVerHigh() + ".";

                    if (pDevice.Info.GetFirmwareVerLow() < 10)
                        pDevice.Info.FirmwareVersion += "0";

                    pDevice.Info.FirmwareVersion += pDevice.Info.GetFirmwareVerLow();


                    if (pDevice.Info.KindOfProgram == 3) //BOOTLOADER == 3
                    {
                        pDevice.Info.Name = "BOOTLOADER";
                    }
                    else if ((pDevice.Info.InstType > INSTRTYPE.cloudrunner) && (pDevice.Info.InstType != INSTRTYPE.acquire_2) && (pDevice.Info.InstType != INSTRTYPE.acquire_Standard))
                    {
                        // Types above a threshold, except the two excluded ones, answer with a
                        // list of seven decoded fields. The same command bytes are sent again, but
                        // SystemCommand is now off, so _Send prepends the frame-type byte.
                        ProtocolMessage receivedNewData;
                        pDevice.SendRead(sendProtocolCommand, out receivedNewData, 4);
                        int index = 0;

                        // Reads the fields in fixed order: name, serial, catalog number, type,
                        // subtype, bootloader version and firmware version; a shorter reply throws
                        // at the first missing index.
                        pDevice.Info.Name = receivedNewData.GetString(index++);
                        pDevice.Info.SerialNr = receivedNewData.GetString(index++);
                        pDevice.Info.CatNr = receivedNewData.GetString(index++);
                        pDevice.Info.InstType = receivedNewData.GetUByte(index++);
                        pDevice.Info.InstSubType = receivedNewData.GetUByte(index++);

                        pDevice.Info.BootloaderVersion = receivedNewData.GetString(index++);
                        pDevice.Info.FirmwareVersion = receivedNewData.GetString(index++);

                    }
                    else
                    {
                        // Default name when the type is not matched below; the subtype switches
                        // keep the type-level name when the subtype is unknown.
                        pDevice.Info.Name = "none";

                        string name = "";
                        switch (pDevice.Info.InstType)
                        {
                            case INSTRTYPE.colorGuide340: // color-guide 45/0
                                pDevice.Info.Name = "color-guide 45/0";
                                break;
                            case INSTRTYPE.microtrigloss: // micro-TRI-gloss (RX) micron, MTRI_micron1 & 2
                                pDevice.Info.Name = "micro-TRI-gloss micron";
                                switch (pDevice.Info.InstSubType)
                                {
                                    case 0:
                                        pDevice.Info.Name = "micro-haze plus";
                                        break;
                                    case 1:
                                        pDevice.Info.Name = "micro-metallic Fe";
                                        break;
                                    case 2:
                                        pDevice.Info.Name = "micro-metallic nFe";
                                        break;
                                    case 3:
                                        pDevice.Info.Name = "micro-TRI gloss";
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case INSTRTYPE.colorGuideSphere: // color-guide sphere 
                                pDevice.Info.Name = "color-guide sphere";
                                break;
                            case INSTRTYPE.wavescan: // wave-scan T & wave-scan DOI
                                switch (pDevice.Info.InstSubType)
                                {
                                    case 0: // wave-scan T
                                        pDevice.Info.Name = "wave-scan T";
                                        break;
                                    case 1: // wave-scan DOI
                                        pDevice.Info.Name = "wave-scan DOI";
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case INSTRTYPE.tempgard: // temp-gard
                                pDevice.Info.Name = "temp-gard";
                                break;
                            case INSTRTYPE.hazegard: // haze-gard dual (65 & 33°)
                                pDevice.Info.Name = "haze-gard dual";
                                // Changing the saved value makes FixBaudRate stay true after
                                // ReadInfo returns, for this type only.
                                lastBaudrateFixRate = true;
                                break;
                            case INSTRTYPE.acquire_Rx: // Acquire Rx
                                pDevice.Info.Name = "Acquire Rx";
                                break;
                            case INSTRTYPE.microgloss: // micro-gloss  micro-TRI-gloss u-Tri µ
                                pDevice.Info.Name = "micro-gloss NEW";
                                switch (pDevice.Info.InstSubType)
                                {
                                    case 0:
                                        pDevice.Info.Name = "micro-gloss 20°";
                                        break;
                                    case 1:
                                        pDevice.Info.Name = "micro-gloss 60°";
                                        break;
                                    case 2:
                                        pDevice.Info.Name = "micro-gloss 85°";
                                        break;
                                    case 3:
                                        pDevice.Info.Name = "micro-TRI-gloss";
                                        break;
                                    case 4:
                                        pDevice.Info.Name = "micro-TRI gloss µ";
                                        break;
                                    case 5:
                                        pDevice.Info.Name = "micro-gloss 45°";
                                        break;
                                    case 6:
                                        pDevice.Info.Name = "micro-gloss 75°";
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case INSTRTYPE.microwavescan: // micro-wave-scan
                                pDevice.Info.Name = "micro wave-scan";
                                // Reuses the command object; Clear drops the earlier bytes so only
                                // the new one-byte request is sent.
                                sendProtocolCommand.Clear();
                                sendProtocolCommand.WriteByte(0);
                                ProtocolMessage readRN;
                                pDevice.SendRead(sendProtocolCommand, out readRN, 1);
                                // An empty reply or an empty string keeps the fixed name set just
                                // above.
                                if (!readRN.IsEmpty)
                                {
                                    name = readRN.GetString(0);
                                    if (!string.IsNullOrEmpty(name)) pDevice.Info.Name = name;
                                }
                                break;
                            case INSTRTYPE.spectroguide: // spectro-guide
                                pDevice.Info.Name = "spectro-guide";
                                break;
                            case INSTRTYPE.wavescandual: // Wave scan dual
                            case INSTRTYPE.cloudrunner: // cloud-runner
                                switch (pDevice.Info.InstType)
                                {
                                    case INSTRTYPE.wavescandual:
                                        pDevice.Info.Name = "wave scan dual";
                                        break;
                                    case INSTRTYPE.cloudrunner:
                                        pDevice.Info.Name = "Cloudrunner";
                                        break;
                                }
                                sendProtocolCommand.Clear();
                                sendProtocolCommand.WriteByte(0);
                                ProtocolMessage readINAM;
                                pDevice.SendRead(sendProtocolCommand, out readINAM, 1);
                                if (!readINAM.IsEmpty)
                                {
                                    name = readINAM.GetString(0);
                                    if (!string.IsNullOrEmpty(name)) pDevice.Info.Name = name;
                                }

                                // A second request for these two types; a nonempty string in its
                                // reply replaces the firmware version built earlier.
                                sendProtocolCommand.Clear();
                                sendProtocolCommand.WriteByte(0xA0);
                                sendProtocolCommand.WriteByte(0x84);
                                sendProtocolCommand.WriteByte(0x00);
                                ProtocolMessage readNvmString;
                                pDevice.SendRead(sendProtocolCommand, out readNvmString, 1);
                                if (!readNvmString.IsEmpty)
                                {
                                    name = readNvmString.GetString(0);
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        pDevice.Info.FirmwareVersion = name;
                                    }
                                }
                                break;
                            case INSTRTYPE.acquire_2: // Acquire 2
                                pDevice.Info.Name = "Acquire 2";
                                break;
                            case INSTRTYPE.acquire_Standard: // Acquire standard
                                pDevice.Info.Name = "Acquire Standard";
                                break;
                        }
                        // The serial number (command 2) and catalog number (command 3) are
                        // requested for every type but one. Each value is replaced only when its
                        // reply holds a nonempty string.
                        if (pDevice.Info.InstType != INSTRTYPE.acquire_2)
                        {
                            sendProtocolCommand.Clear();
                            sendProtocolCommand.WriteByte(2);
                            ProtocolMessage readRNR;
                            pDevice.SendRead(sendProtocolCommand, out readRNR, 1);
                            if (!readRNR.IsEmpty)
                            {
                                string strRNR = readRNR.GetString(0);
                                if (!string.IsNullOrEmpty(strRNR)) pDevice.Info.SerialNr = strRNR;
                            }

                            sendProtocolCommand.Clear();
                            sendProtocolCommand.WriteByte(3);
                            ProtocolMessage readINCN;
                            pDevice.SendRead(sendProtocolCommand, out readINCN, 1);
                            if (!readINCN.IsEmpty)
                            {
                                string strCatNr = readINCN.GetString(0);
                                if (!string.IsNullOrEmpty(strCatNr)) pDevice.Info.CatNr = strCatNr;
                            }

                            // Known catalog numbers override the name chosen from type and
                            // subtype, because this check runs after the switch.
                            if (pDevice.Info.CatNr == "4528") // micro-TRI-gloss micron 4528
                                pDevice.Info.Name = "micro-TRI-gloss micron";
                            else if (pDevice.Info.CatNr == "4820") // wave-scan DOI T 4820 
                                pDevice.Info.Name = "wave-scan T DOI";
                            else if (pDevice.Info.CatNr == "4816") // wave-scan DOI 4816 
                                pDevice.Info.Name = "wave-scan DOI";
                            else if (pDevice.Info.CatNr == "4812") // wave-scan plus 5 4812
                                pDevice.Info.Name = "wave-scan plus 5";
                            else if (pDevice.Info.CatNr == "4810") // wave-scan T 4810 
                                pDevice.Info.Name = "wave-scan T";
                            else if (pDevice.Info.CatNr == "4806") // wave-scan plus 4806
                                pDevice.Info.Name = "wave-scan plus";
                        }
                    }
                }
                catch
                {
                    // Any failure of the queries closes the device before the outer handler
                    // restores state and rethrows.
                    pDevice.Close();
                    throw;
                }
                // Close errors after a successful read are swallowed so they do not replace the
                // result.
                if (pDevice.IsConnected())
                {
                    try
                    {
                        pDevice.Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Restoring here as well as after the try keeps SystemCommand and FixBaudRate
                // unchanged by ReadInfo whether it fails or succeeds.
                SystemCommand = false;
                pDevice.FixBaudRate = lastBaudrateFixRate;
                throw;
            }

            SystemCommand = false;
            pDevice.FixBaudRate = lastBaudrateFixRate;
        }



        /// <summary>
        /// Opens the port, raises DTR and waits ACK_TIMEOUT. When FixBaudRate is set, it then runs
        /// an RTS/ACK handshake of up to 4.5 seconds followed by baud negotiation. Any failure
        /// after the port opens closes it and is reported as errorOpen instead of the original
        /// exception.
        /// </summary>
        public override void Open(Device pDevice)
        {
            if (pDevice != null)
            {
                SystemCommand = false;
                pDevice._Open();

                if (pDevice.IsConnected())
                {
                    try
                    {
                        pDevice.SetTimeOut(100);
                        pDevice.SetDTR(true);

                        Thread.Sleep(ACK_TIMEOUT);

                        if (pDevice.FixBaudRate)
                        {
                            try
                            {
                                Synchronize(pDevice, 4500, true);
                            }
                            catch (Exception ex)
                            {
                                // For the DTR error, DTR is dropped before the exception is
                                // rethrown to the outer handler.
                                if ((ex as DeviceError) != null && ((DeviceError)ex).ErrorNumber == DriverErrors.errorDTR_ON)
                                {
                                    pDevice.SetDTR(false);
                                }
                                throw;
                            }

                            AutoBaudRate(pDevice);
                        }

                        // A short timeout lets ClearBuffer drain pending bytes quickly before the
                        // normal TimeOut is applied.
                        pDevice.SetTimeOut(10);
                        pDevice.ClearBuffer();

                        pDevice.SetTimeOut(TimeOut);
                    }
                    catch (Exception)
                    {
                        pDevice._Close();
                        pDevice.ThrowExceptionOnError("Protocol Sic (Open)", DriverErrors.errorOpen);
                    }
                }
                else
                {
                    pDevice.ThrowExceptionOnError("Protocol Sic (Open)", DriverErrors.errorOpen);
                }
            }
        }



        /// <summary>
        /// Tries the rates from fastest to slowest, and the first one that ChangeBaudRate confirms
        /// is kept. After each failed attempt the local side falls back to 9600; if all attempts
        /// fail, the link stays at 9600 and no error is raised.
        /// </summary>
        public void AutoBaudRate(Device pDevice)
        {
            SystemCommand = true;

            int[] baudsDesired = new int[5];
            baudsDesired[0] = 115200; // 8 bit, no parity, 1 stop-bit
            baudsDesired[1] = 57600;
            baudsDesired[2] = 28800;
            baudsDesired[3] = 19200;
            baudsDesired[4] = 9600;
            try
            {
                pDevice.SetBaudRate(9600);

                int index = 0;
                do
                {
                    try
                    {
                        ChangeBaudRate(pDevice, baudsDesired[index]);
                        // Moves index past the end: after the increment below, 3001 fails the loop
                        // test and the search stops.
                        index = 3000;
                    }
                    catch (Exception)
                    {
                        pDevice.SetBaudRate(9600);
                    }
                    index++;
                } while (index < 5);
            }
            catch
            {
                SystemCommand = false;
                throw;
            }

            SystemCommand = false;

        }



        /// <summary>
        /// Sends the rate-change command, switches the local port, then confirms the new rate with
        /// a 250 ms handshake. The fourth command byte is looked up from the rate, e.g. 57600 gives
        /// index 1 and the command 26, 27, 0, 2, 8. A rate of 0 sends a different command, and
        /// rates not in the table are treated as 9600.
        /// </summary>
        private void ChangeBaudRate(Device pDevice, int newBaudRate)
        {
            byte[] dataBytes = new byte[5];
            int[] baudsDesired = new int[5];

            dataBytes[0] = 1;
            dataBytes[1] = 2;
            dataBytes[2] = 4;
            dataBytes[3] = 6;
            dataBytes[4] = 12;

            baudsDesired[0] = 115200; // 8 bit, no parity, 1 stop-bit
            baudsDesired[1] = 57600;
            baudsDesired[2] = 28800;
            baudsDesired[3] = 19200;
            baudsDesired[4] = 9600;

            List<byte> data = new List<byte> { 26, 27, 0, 0, 8 };
            int i = 4;
            switch (newBaudRate)
            {
                case 115200:
                    i = 0;
                    break;
                case 57600:
                    i = 1;
                    break;
                case 28800:
                    i = 2;
                    break;
                case 19200:
                    i = 3;
                    break;
                case 9600:
                    i = 4;
                    break;
                default:
                    i = 4;
                    break;
            }
            // For a rate of 0, i keeps its default of 4, so baudsDesired[i] below sets the local
            // port to 9600.
            if (newBaudRate > 0)
            {
                data[3] = dataBytes[i];
            }
            else
            {
                data[1] = 6;
                data[3] = 3;
            }

            // Sent as a system command, so no frame-type byte is prepended.
            SystemCommand = true;

            try
            {
                _Send(pDevice, data.ToArray());
                // The local port switches only after the command has gone out at the old rate, so
                // the handshake runs at the new rate on both sides.
                pDevice.SetBaudRate(baudsDesired[i]);
                Synchronize(pDevice, 250, true);
            }
            catch
            {
                SystemCommand = false;
                // Any failure resets the local port to 9600 before rethrowing; AutoBaudRate relies
                // on this for its next attempt.
                pDevice.SetBaudRate(9600);
                throw;
            }

            SystemCommand = false;
        }



        /// <summary>
        /// Sends RTS repeatedly until the instrument answers; only ACK counts when waitForAck is
        /// true, otherwise any nonzero byte does. Each wait lasts timeout / 4 + 1 ms, e.g. 500
        /// gives 126, and the start-time check bounds the whole loop by timeout.
        /// </summary>
        private void Synchronize(Device pDevice, int timeout, bool waitForAck)
        {
            // Uses a slightly longer read timeout at the lowest rate.
            pDevice.SetTimeOut(pDevice.GetBaudRate() == 9600 ? 150 : 100);
            pDevice.ClearBuffer();

            byte content = 0;

            bool success = false;
            DateTime startTime = DateTime.Now;
            while (!success)
            {
                // handle timeout
                if ((DateTime.Now - startTime).TotalMilliseconds > timeout)
                {
                    pDevice.ThrowExceptionOnError("Synchronize", DriverErrors.errorRet);
                }

                pDevice.SendByte(RTS);
                try
                {
                    pDevice.WaitForData(timeout / 4 + 1);
                    content = 0;
                    int numRead;
                    byte[] data = new byte[1];
                    pDevice._Read(data, out numRead, true);
                    if (numRead > 0)
                    {
                        content = data[0];
                    }
                }
                catch
                {
                    // A read failure counts as no answer, and the loop sends RTS again.
                    content = 0;
                }
                if (waitForAck) success = (content == ACK);
                else success = (content > 0);
            }
        }



        /// <summary>
        /// If the link was moved off 9600, sends the reset command (rate 0) so the instrument
        /// returns to 9600, then sets the local port to 9600 whatever the command's outcome. Errors
        /// from these steps and from dropping DTR are ignored, so base.Close always runs.
        /// </summary>
        public override void Close(Device pDevice)
        {
            if (pDevice != null)
            {
                try
                {
                    if (pDevice.GetBaudRate() != 9600)
                    {
                        try
                        {
                            ChangeBaudRate(pDevice, 0);
                        }
                        catch
                        {
                        }

                        pDevice.SetBaudRate(9600);
                    }
                }
                catch
                {
                }

                try
                {
                    pDevice.SetDTR(false);
                }
                catch
                {
                }

                base.Close(pDevice);
            }
        }



        /// <summary>
        /// Splits databytes into frames of at most 255 data bytes, numbered downward so the last
        /// frame carries sequence 0; e.g. 300 bytes give two frames of 255 and 45 bytes with
        /// sequences 1 and 0. Each frame is preceded by an RTS/ACK handshake, must itself be
        /// answered with ACK, and gets up to five attempts.
        /// </summary>
        public override void _Send(Device pDevice, byte[] databytes)
        {

            int length = databytes.Length; // size of requested object

            pDevice.ClearBuffer(); // clean buffer
            byte[] sicData = new byte[MAX_SICLEN]; // byte array to store the data
            uint crc;

            int bytesToSend = length;
            // Outside system commands, a one-byte frame type goes ahead of the first frame's data
            // and counts toward its length.
            bool addFrameType = !SystemCommand;

            if (addFrameType)
            {
                bytesToSend = bytesToSend + 1;
            }

            if (bytesToSend > 65535)
            {
                _strLastError = " Too many data bytes";
                throw new ProtocolException(_strLastError);
            }

            int bytesSend = 0;
            // Ceiling division by 255, e.g. 255 bytes give 1 packet and 256 give 2.
            int packets = (bytesToSend + 254) / 255;

            // SetPacket
            sicData[SH_SOH] = SOH; // Frame begin indicator
            // These header fields stay the same for every frame of one call; only the length and
            // sequence fields change per frame.
            sicData[SH_DSTINSTR] = INSTRTYPE.reception; // Address of reciever
            sicData[SH_SRCINSTR] = 0x00; // SA Source instrument (0x00, PC)
            sicData[SH_SRCINSTT] = 0xFF; // SA Source instrument (0xFF, PC)
            sicData[SH_KINDPROG] = 0x00; // Program Language (User->BL(0x00); BL->US(0x01); US(0x02))
            sicData[SH_STATUS] = 0x01;
            sicData[SH_FVERSHIG] = 0x00;
            sicData[SH_FVERSLOW] = 0x00;
            sicData[SH_DATALEN] = 0x00; // Data Length (Low)
            sicData[SH_BLSEQLOW] = 0x00;
            sicData[SH_BLSEQHIG] = 0x00;

            // The low dummy byte is chosen from Device.gPassword; any other value leaves it zero.
            if (Device.gPassword == 120709)
            {
                sicData[SH_DUMMYLOW] = 0x42;
            }
            else if (Device.gPassword == 123456)
            {
                sicData[SH_DUMMYLOW] = 0x55;
            }
            else
            {
                sicData[SH_DUMMYLOW] = 0x00;
            }

            sicData[SH_DUMMYHIG] = 0x00;

            sicData[SH_STX] = STX;

            while (packets > 0)
            {
                // Decremented before it is written, so the sequence numbers count down to 0 on the
                // final frame.
                packets--;
                // Gives each frame five attempts, counting begin down from 4 to 0.
                int begin = 4;
                while (begin >= 0)
                {
                    try
                    {
                        // calculate package length
                        if (bytesToSend > 255)
                        {
                            length = 255;
                        }
                        else
                        {
                            length = bytesToSend;
                        }

                        // store length and packets in array (low byte)
                        sicData[SH_DATALEN] = (byte)(length & 0xFF);
                        sicData[SH_BLSEQLOW] = (byte)(packets & 0xFF);

                        // High byte of Packag
                        sicData[SH_BLSEQHIG] = (byte)((packets >> BITSHIFT8BIT) & 0xFF);

                        if (addFrameType)
                        {
                            // frame type BYTE | length of frame in WORD (not this counted), total bytes to send
                            sicData[SH_DATA] = 0x40;
                            // The type byte takes the first data slot, so this frame carries one
                            // fewer payload byte.
                            Buffer.BlockCopy(databytes, bytesSend, sicData, SH_DATA + 1, length - 1);
                        }
                        else
                        {
                            Buffer.BlockCopy(databytes, bytesSend, sicData, SH_DATA, length);
                        }
                        // calc CRC over header and data
                        crc = ComputeCRCCCITT(sicData, SH_DSTINSTR, SH_DUMMYHIG, 0);
                        crc = ComputeCRCCCITT(sicData, SH_DATA, length, crc);

                        int pos = SH_DATA + length;

                        // store CRC behind the data (high byte first)
                        sicData[pos++] = (byte)((crc >> BITSHIFT8BIT) & 0xFF);
                        sicData[pos] = (byte)(crc & 0xFF);

                        // clean buffer, wait for ACK
                        pDevice.ClearBuffer();
                        // Every attempt, retries included, starts with a new RTS/ACK handshake.
                        Synchronize(pDevice, RSP_TIMEOUT, true);

                        pDevice.SetTimeOut(RSP_TIMEOUT);
                        pDevice.ClearBuffer();

                        // transmit
                        byte[] frame = new byte[SH_SIC_BYTES + length];

                        // Copies only the header, data and CRC bytes, leaving out the unused end
                        // of the buffer.
                        Buffer.BlockCopy(sicData, 0, frame, 0, frame.Length);

                        pDevice._Send(frame);

                        // waiting for Response
                        byte rsp = 0;
                        int numBytes = 0;
                        try
                        {
                            if (pDevice.Readbyte(out rsp))
                            {
                                numBytes = 1;
                            }
                        }
                        catch
                        {
                            numBytes = 0;
                        }

                        if (numBytes == 0)
                            pDevice.ThrowExceptionOnError("Protocol Sic (Send)", DriverErrors.errorRet);

                        if ((rsp == NAK) || (rsp == 0x0f)) // CRC-error  ||Command not allowed
                            pDevice.ThrowExceptionOnError("Protocol Sic (Send)", DriverErrors.errorCrc);

                        if (rsp != ACK)
                            pDevice.ThrowExceptionOnError("Protocol Sic (Send)", DriverErrors.errorRetsp);

                        // The type byte did not come from databytes, so on the first frame the
                        // source offset advances by length - 1; later frames carry no type byte.
                        if (addFrameType)
                        {
                            addFrameType = false;
                            bytesSend = bytesSend + length - 1;
                        }
                        else
                        {
                            bytesSend = bytesSend + length;
                        }

                        bytesToSend = bytesToSend - length; // bytes still to send

                        // Ends the retry loop for this frame.
                        begin = -1;

                    }
                    catch
                    {
                        // repeat transmission
                        if (begin > 0)
                        begin--;
                        else
                            throw;
                    }
                }
            }
        }



        /// <summary>
        /// Sends and then reads the reply, both under the current SystemCommand value.
        /// </summary>
        public override void _SendRead(Device pDevice, byte[] dataToSend, out byte[] readData)
        {
            _Send(pDevice, dataToSend);
            _Read(pDevice, out readData);
        }



        /// <summary>
        /// Answers each RTS with ACK and each frame with ACK or NAK. The data of every valid frame
        /// is appended without its CRC bytes, and the first error ends the loop and is raised after
        /// it.
        /// </summary>
        public override void _Read(Device pDevice, out byte[] readData)
        {
            byte content = 0;

            byte[] data = new byte[1];
            readData = null;
            List<byte> tempReadData = new List<byte>();
            int returnType = 0;

            pDevice.SetTimeOut(CHR_TIMEOUT); //set timeout to CHR_TIMEOUT 

            Thread.Sleep(50);
            //Start reading from the other instrument
            byte[] sicHeader = new byte[12];
            // Waits up to five seconds for the first byte of the reply.
            pDevice.WaitForData(5000); // 5 second timeout

            // Repeats while no error has occurred and the received sequence number, held at
            // sicHeader[8] and sicHeader[9], is nonzero.
            do
            {
                int numRead = 0;
                pDevice.Readbyte(out content);
                // Discards anything buffered after the first byte, keeping only the expected RTS.
                pDevice.ClearBuffer();
                if (content == RTS)
                {
                    content = ACK;
                    pDevice.SendByte(content);

                    pDevice.Readbyte(out data[0]);
                    // If SOH did not arrive at once, reads one more byte after 50 ms.
                    if (data[0] != SOH)
                    {
                        Thread.Sleep(50);
                        pDevice.Readbyte(out data[0]);
                    }
                    if (data[0] == SOH)
                    {
                        // Reads the 12 header bytes that follow SOH, so sicHeader[i] holds the
                        // frame field at offset i + 1.
                        pDevice._Read(sicHeader, out numRead, true);
                        pDevice.Readbyte(out content);
                        if (content == STX)
                        {
                            // sicHeader[7] is the data length field (frame offset 8), and the two
                            // CRC bytes follow the data, e.g. a length of 45 reads 47 bytes.
                            byte[] readBufferSic = new byte[sicHeader[7] + 2]; // 2 CRC bytes
                            pDevice._Read(readBufferSic, out numRead, true);

                            uint crc = 0;
                            // The CRC runs over the header, the data and the received CRC bytes; a
                            // zero result is taken as a valid frame.
                            crc = ProtocolBase.calc_CRC_SIC(sicHeader, sicHeader.Length, crc);
                            crc = ProtocolBase.calc_CRC_SIC(readBufferSic, readBufferSic.Length, crc);

                            if (crc == 0x00) //data all right
                            {
                                content = ACK;
                                pDevice.SendByte(content);

                                // Every valid frame overwrites these pDevice.Info fields, so the
                                // values from the last frame remain.
                                pDevice.Info.InstType = sicHeader[1];
                                pDevice.Info.InstSubType = sicHeader[2];
                                pDevice.Info.SetFirmwareVerHigh(sicHeader[5]);
                                pDevice.Info.SetFirmwareVerLow(sicHeader[6]);


                                // Sets the version only when no version string exists yet.
                                if (string.IsNullOrEmpty(pDevice.Info.FirmwareVersion))
                                    pDevice.Info.FirmwareVersion = sicHeader[5] + "." + sicHeader[6];

                                pDevice.Info.KindOfProgram = sicHeader[3];

                                tempReadData.AddRange(readBufferSic);
                                // Cut off the CRC bytes
                                tempReadData.RemoveAt(tempReadData.Count - 1);
                                tempReadData.RemoveAt(tempReadData.Count - 1);
                            }
                            else
                            {
                                // On a CRC mismatch, NAK is sent and the loop ends with errorRead.
                                content = NAK;
                                pDevice.SendByte(content);
                                returnType = DriverErrors.errorRead;
                            }
                        }
                        else
                        {
                            returnType = DriverErrors.errorReadStx;
                        }
                    }
                    else
                    {
                        returnType = DriverErrors.errorReadRead;
                    }
                }
                else
                {
                    returnType = DriverErrors.errorReadRts;
                }
            } while ((returnType == 0) && ((sicHeader[SH_BLSEQHIG - 1] != 0) || (sicHeader[SH_BLSEQLOW - 1] != 0)));


            if (returnType != 0)
                pDevice.ThrowExceptionOnError("Protocol Sic (Read)", returnType);

            // Holds only the data bytes of all frames, in arrival order; on error, readData stays
            // null.
            readData = tempReadData.ToArray();
        }



    }

}
