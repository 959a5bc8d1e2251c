/*
 * Base class for an instrument connection. Its virtual transport primitives (_Open, _Close, _Send,
 * _Read, CountRX, ClearBuffer, IsConnected) do nothing or return defaults, and subclasses such as
 * ComDevice override them. The public Open, Close, Send, SendRead and Read pass through the
 * ProtocolBase set with SetProtocol. Without a protocol, Open does nothing and Send sends nothing.
 * SendRead and Read open the device, run the exchange and close it again, while Send leaves it
 * open. On failure each of them closes the device and rethrows through the protocol's
 * ThrowProtocolException. SendRs232Data builds its own length-and-CRC packet and drives an RTS/ACK
 * handshake straight over the primitives.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Common.Driver
{
    public class Device
    {
        public Device()
        {
            _timeOut = 0;
            DefaultProtocolName = "";
            _pProtocol = null;
            Info = new DeviceInfo();
            _pPortConnected = null;
            _baudRate = 0;
            _pUscData = null;
            FixBaudRate = false;
        }

        public virtual Device GetHandle()
        {
            return this;
        }

        public bool FixBaudRate;
        /// <summary>
        /// Only stores the value; ComDevice overrides this to change the real port rate as well.
        /// </summary>
        public virtual void SetBaudRate(int baudRate)
        {
            _baudRate = baudRate;
        }

        /// <summary>
        /// Shared by all devices; Init resets it to 0.
        /// </summary>
        public static int gPassword = 0;

        public static bool dllLoaded;

        private int _baudRate;

        private int _deviceID;

        public DeviceInfo Info;

        private ProtocolBase _pProtocol;

        private int _timeOut;

        private bool _findInstIsRunning;

        private bool _existsOnPC;

        private ProtocolMessage _pUscData;

        private string _description;

        private Device _pPortConnected;

        private static DeviceList deviceList = null;

        public string DefaultProtocolName = "";

        public string Name;

        public virtual int GetBaudRate()
        {
            return _baudRate;
        }

        /// <summary>
        /// Only the description "µGloss" sets a rate, 38400; any other description leaves the
        /// stored rate as it is.
        /// </summary>
        public void BaudRateByDescription()
        {
            if (GetDescription() == "µGloss")
            {
                _baudRate = 38400;
            }
        }

        public virtual int GetTimeOut()
        {
            return _timeOut;
        }

        public virtual void SetTimeOut(int timeout)
        {
            _timeOut = timeout;
        }

        public virtual bool GetDTR()
        {
            return false;
        }

        public virtual void SetDTR(bool value)
        {
        }

        public virtual string GetDescription()
        {
            return _description;
        }

        /// <summary>
        /// These two descriptions select the "LORVENEX II" protocol as default. Other values leave
        /// DefaultProtocolName unchanged.
        /// </summary>
        public virtual void SetDescription(string value)
        {
            _description = value;
            if (_description == "µGloss" || _description == "C-3PO")
                DefaultProtocolName = "LORVENEX II";
        }

        public virtual void SetDeviceID(int id)
        {
            _deviceID = id;
        }

        public virtual int GetDeviceID()
        {
            return _deviceID;
        }

        public virtual void SetExistsOnPC(bool value)
        {
            _existsOnPC = value;
        }

        public virtual void _Open()
        {
        }

        public virtual void _Close()
        {
        }

        public virtual uint _Send(byte[] buffer)
        {
            return 0;
        }

        public virtual void _SendData(byte[] buffer)
        {
        }

        public virtual void _Read(byte[] buffer, out int bytesReturned, bool doCreateTimeOutException)
        {
            bytesReturned = 0;
        }

        public virtual void CloseAll()
        {
            Close();
        }

        public virtual int CountRX()
        {
            return 0;
        }

        public virtual void ClearBuffer()
        {
        }

        /// <summary>
        /// The base class reports -1 here because its GetComPortNumber returns -1.
        /// </summary>
        public override String ToString()
        {
            return String.Format(" Device ID={0}", GetComPortNumber());
        }

        public virtual String GetDeviceName()
        {
            return "";
        }

        public virtual int GetComPortNumber()
        {
            return -1;
        }

        public virtual String GetComPortName()
        {
            return "";
        }

        /// <summary>
        /// Init runs until dllLoaded becomes true. If DeviceList.GetInstance throws, the exception
        /// is swallowed, dllLoaded stays false, and the next call tries again.
        /// </summary>
        public static void CheckDllLoaded()
        {
            if (!dllLoaded)
                Init();
        }

        public static void Init()
        {
            try
            {
                gPassword = 0;
                deviceList = DeviceList.GetInstance();
                dllLoaded = true;
            }
            catch (Exception) {; }
        }

        public Device GetPortConnected()
        {
            return _pPortConnected;
        }

        public void SetPortConnected(Device device)
        {
            _pPortConnected = device;
        }

        public void SetProtocol(ProtocolBase pProtocol)
        {
            _pProtocol = pProtocol;
        }

        public ProtocolBase GetProtocol()
        {
            return _pProtocol;
        }

        public void SetFindInstIsRunning(bool value)
        {
            _findInstIsRunning = value;
        }

        public bool GetFindInstIsRunning()
        {
            return _findInstIsRunning;
        }

        public bool GetExistsOnPC()
        {
            return _existsOnPC;
        }

        /// <summary>
        /// A device counts as having an instrument once a protocol has been attached.
        /// </summary>
        public bool HasInstrument()
        {
            return _pProtocol != null;
        }


        /// <summary>
        /// A result of 0 means success and throws nothing; any other code becomes a DeviceError
        /// carrying that code.
        /// </summary>
        public void ThrowExceptionOnError(String message, int result)
        {
            if (result != 0)
            {
                throw new DeviceError(message, result);
            }
        }

        public string InfoTextOld()
        {
            string text = "";
            if (Info != null)
                text = Info.GetTextOld();
            return String.Format("{0}\t{1}", GetDeviceID(), text);
        }

        public string InfoText()
        {
            string text = "";
            if (Info != null)
                text = Info.GetText();
            return String.Format("{0}\t{1}", GetComPortNumber(), text);
        }

        public bool SendByte(byte value)
        {
            try
            {
                _Send(new byte[] { value });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads with timeout exceptions turned off, so a silent device gives false and a value of
        /// 0 instead of throwing.
        /// </summary>
        public bool Readbyte(out byte value)
        {
            int BytesReturned;
            byte[] buff = new byte[1];
            _Read(buff, out BytesReturned, false);
            value = (BytesReturned == 1) ? buff[0] : (byte)0;
            return BytesReturned == 1;
        }



        public virtual bool IsConnected()
        {
            return false;
        }

        /// <summary>
        /// Polls CountRX in a tight loop with no sleep and returns once at least one byte is
        /// waiting. If the time runs out with nothing received, it throws DeviceError ICE_TIMEOUT.
        /// </summary>
        public void WaitForData(int timeOut)
        {
            DateTime dtStart = DateTime.Now;
            int inCount = 0;
            do
            {
                inCount = CountRX();
                if ((DateTime.Now - dtStart).TotalMilliseconds > timeOut)
                {
                    if (inCount == 0)
                        ThrowExceptionOnError("WaitForData", DeviceError.ICE_TIMEOUT);
                }
            }
            while (inCount <= 0);
        }

        public string StreamToString(byte[] buff, int buffLength)
        {
            return "";
        }


        /// <summary>
        /// Does nothing if the device is already connected or has no protocol. Catalogue number
        /// "6330" gets a 10000 ms protocol timeout and every other device 5000 ms, and then the
        /// protocol opens the device.
        /// </summary>
        public void Open()
        {
            if (IsConnected() || _pProtocol == null)
                return;
            if (Info.CatNr == "6330")
                _pProtocol.TimeOut = 10000;
            else
                _pProtocol.TimeOut = 5000;
            _pProtocol.Open(this);
        }

        /// <summary>
        /// Closes an open port, through the protocol when one is set, else with _Close(). A closed
        /// port is left as it is.
        /// </summary>
        public void Close()
        {
            if (!IsConnected())
                return;
            if (_pProtocol != null)
                _pProtocol.Close(this);
            else
                _Close();
        }

        /// <summary>
        /// On success the device is left open. On failure it is closed and the error goes through
        /// the protocol; with no protocol set, the exception ends here.
        /// </summary>
        public void Send(ProtocolCommand cmd)
        {
            try
            {
                Open();

                if (_pProtocol != null)
                    _pProtocol.Send(this, cmd);
            }
            catch (Exception e)
            {
                Close();
                if (_pProtocol != null)
                    _pProtocol.ThrowProtocolException(e);
            }
        }

        /// <summary>
        /// Packet layout: a 4-byte total length, then a 2-byte send length, then the data packet,
        /// then a 2-byte CRC, all written in BitConverter byte order. For a 3-byte command with no
        /// data and no system-command flag, the data packet is 0x40 plus 3 bytes, so sendLength is
        /// 4, packLength is 6 and the packet is 12 bytes long.
        /// </summary>
        public void SendRs232Data(ProtocolCommand cmd, ProtocolCommand data)
        {
            try
            {
                byte[] cmdBytes = cmd.GetBytes();

                byte[] dataBytes = null;

                if (data != null)
                    dataBytes = data.GetBytes();

                MemoryStream dataPacket = new MemoryStream();
                ushort sendLength = (ushort)cmdBytes.Length;

                if (!_pProtocol.SystemCommand)
                {
                    dataPacket.WriteByte(0x40);
                    sendLength++;
                }
                dataPacket.Write(cmdBytes, 0, cmdBytes.Length);
                if (dataBytes != null && dataBytes.Length > 0)
                    dataPacket.Write(dataBytes, 0, dataBytes.Length);

                // The CRC starts at 0 and is chained through the length field, the send-length
                // field and the data packet, each call seeded with the result of the one before.
                ushort crc = 0;
                Int32 packLength = (Int32)dataPacket.Length + 2;
                crc = (ushort)ProtocolBase.calc_CRC_CCITT(BitConverter.GetBytes(packLength), 4, crc);
                crc = (ushort)ProtocolBase.calc_CRC_CCITT(BitConverter.GetBytes(sendLength), 2, crc);
                crc = (ushort)ProtocolBase.calc_CRC_CCITT(dataPacket.ToArray(), (int)dataPacket.Length, crc);

                MemoryStream packet = new MemoryStream();
                packet.Write(BitConverter.GetBytes(packLength), 0, 4);
                packet.Write(BitConverter.GetBytes(sendLength), 0, 2);
                packet.Write(dataPacket.ToArray(), 0, (int)dataPacket.Length);
                packet.Write(BitConverter.GetBytes(crc), 0, 2);

                // Discards stale bytes first, so the byte read after RTS really answers this
                // handshake.
                ClearBuffer();

                // The handshake sends RTS, waits up to 2000 ms and expects ACK; only then does the
                // packet go out and a 2-byte reply follow.
                SetTimeOut(1000);
                SendByte(ProtocolSic.RTS);
                WaitForData(2000);
                byte result = 0;

                if (Readbyte(out result) && result == ProtocolSic.ACK)
                {
                    if (_Send(packet.ToArray()) == packet.Length)
                    {
                        byte[] bytesReturned = new byte[2];
                        Int32 received = 0;
                        WaitForData(2000);
                        _Read(bytesReturned, out received, true);
                        if (received < 2)
                            throw new ProtocolException("_SendData: timeout read CRC");
                        // The 2-byte reply must read as zero; any other value is reported as a
                        // wrong CRC.
                        if (BitConverter.ToInt16(bytesReturned, 0) != 0)
                            throw new ProtocolException("_SendData: Wrong CRC");
                    }
                    else
                    {
                        throw new ProtocolException("_SendData: timeout send");
                    }
                }
                // result holds the byte received, or 0 when Readbyte got none, so a missing reply
                // also ends here.
                if (result != ProtocolSic.ACK)
                {
                    throw new ProtocolException("_SendData: got no ACK");
                }
            }
            catch (Exception ex)
            {
                if (_pProtocol != null)
                    _pProtocol.ThrowProtocolException(ex);
            }
        }

        /// <summary>
        /// Closes the device after the exchange whether it succeeded or failed, so every call opens
        /// the device again.
        /// </summary>
        public void SendRead(ProtocolCommand cmd, out ProtocolMessage msg, byte maxError)
        {
            msg = null;

            try
            {
                Open();

                if (_pProtocol != null)
                {
                    _pProtocol.SendRead(this, cmd, out msg);
                }
            }
            catch (Exception e)
            {
                Close();
                if (_pProtocol != null)
                    _pProtocol.ThrowProtocolException(e);
            }

            if (IsConnected())
                Close();
        }

        public void Read(out ProtocolMessage msg)
        {
            msg = null;

            try
            {
                Open();

                if (_pProtocol != null)
                {
                    _pProtocol.Read(this, out msg);
                }
            }
            catch (Exception e)
            {
                Close();
                if (_pProtocol != null)
                    _pProtocol.ThrowProtocolException(e);
            }

            if (IsConnected())
                Close();

        }

        public void StartSearchTimer(int timeOut)
        {
            // Sets a deadline timeOut ms from now; GetSearchTimeOut turns true once that moment
            // has passed.
            _searchTimeOut = DateTime.Now.AddMilliseconds(timeOut);
        }

        DateTime _searchTimeOut;

        public bool GetSearchTimeOut()
        {
            return _searchTimeOut <= DateTime.Now;
        }


        // test for device if any connected
        public int GetDevice(int portNumber, out Device device)
        {
            if (deviceList == null)
                deviceList = DeviceList.GetInstance();
            else
                deviceList.Clear();

            deviceList.LoadDevices(true);

            device = deviceList.FindDevice(portNumber);
            if (device != null)
                return 0;
            else
                return DeviceError.ICE_FT_DEVICE_NOT_FOUND;
        }

        public void SetUscData(ProtocolMessage pUscData)
        {
            _pUscData = pUscData;
        }

        /// <summary>
        /// Does nothing when no protocol is attached.
        /// </summary>
        public void SetSystemCommand(bool isSystemCommand)
        {
            if (_pProtocol != null)
            {
                _pProtocol.SystemCommand = isSystemCommand;
            }
        }
    }
}
