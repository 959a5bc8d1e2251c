/*
 * Wraps a System.IO.Ports.SerialPort as a Device, always set to 8 data bits, one stop bit and no
 * parity. _Open opens the port and sets a 150 ms timeout, and SetTimeOut copies a timeout into the
 * port's ReadTimeout and WriteTimeout only while it is open. _Send and _Read rely on those two
 * values to bound their loops. Their failures reach the caller as ProtocolException through
 * ThrowExceptionOnError. SetBaudRate closes an open port, changes the rate and reopens it.
 */
using System;

using System.IO.Ports;

namespace Common.Driver
{
	public class ComDevice : Device
	{
        /// <summary>
        /// Holds the port name given to the constructor, for example "COM3"; GetComPortNumber
        /// parses a number out of it.
        /// </summary>
        private String _portId;

        public String PortId
        {
            get { return _portId; }
            private set { _portId = value; }
        }

        private SerialPort port;


        /// <summary>
        /// The baud rate stays at the SerialPort default, and the base class rate stays 0 because
        /// SetBaudRate is not called here.
        /// </summary>
        public ComDevice(String portNumber) : base()
        {
            PortId = portNumber;
            port = new SerialPort(portNumber);
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            port.Parity = Parity.None;
        }

        public ComDevice(String portNumber, int baudrate) : base()
        {
            PortId = portNumber;
            port = new SerialPort(portNumber, baudrate, Parity.None);
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            // Records the rate in the base class too; the port is still closed here, so
            // SetBaudRate does no close and reopen.
            SetBaudRate(baudrate);
        }


		/// <summary>
		/// A failed open comes back as a ProtocolException carrying the SerialPort message; the 150
		/// ms timeout is applied only once the port is really open.
		/// </summary>
		public override void _Open()
		{
            if (!IsConnected())
            {
                try
                {
                    port.Open();
                }
                catch(Exception e)
	            {
                    ThrowExceptionOnError(e.Message);
	            }
            }

            if (IsConnected())
                SetTimeOut(150);
		}

		/// <summary>
		/// Any exception from SerialPort.Close is swallowed, so closing never throws.
		/// </summary>
		public override void _Close()
		{
            // call (ex.Message) on Close needs try..catch
            if (IsConnected())
                try
                {
                    port.Close();
                }
                catch { }; 

		}

		public override bool IsConnected()
		{
            return port.IsOpen;
		}

        /// <summary>
        /// Returns 0 for a closed port instead of throwing.
        /// </summary>
        public override int CountRX()
        {
            if (IsConnected())
                return port.BytesToRead;
            return 0;
        }

		public override void SetDTR(bool val)
		{
            if (!IsConnected())
                _Open();
            // Opening here also resets both port timeouts to 150 ms through _Open.
            port.DtrEnable = val;
		}

		/// <summary>
		/// The base class always stores the value, but while the port is closed the port timeouts
		/// are left alone, and the next _Open sets them to 150 ms.
		/// </summary>
		public override void SetTimeOut(int timeout)
		{
            base.SetTimeOut(timeout);
            if (IsConnected())
            {
                port.ReadTimeout = timeout;
                port.WriteTimeout = timeout;
            }

		}

        public override int GetBaudRate()
        {
            return port.BaudRate; 
        }

        public override void SetBaudRate(int baudRate)
        {
            base.SetBaudRate(baudRate);

            // The rate is changed with the port closed; an open port is reopened so callers see no
            // change in state.
            bool wasOpen = port.IsOpen;
            if (wasOpen)
                port.Close();
            port.BaudRate = baudRate;

            if (wasOpen)
                port.Open();
	  }

		public override void ClearBuffer()
		{
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
		}

		/// <summary>
		/// Writes in chunks no larger than the free output buffer space and no larger than 1024
		/// bytes. The timer restarts after every chunk, so WriteTimeout limits each wait for buffer
		/// space rather than the whole send. For example, 2500 bytes with ample space go out as
		/// 1024, 1024 and 452. Returns the bytes written, or 0 when the port is closed.
		/// </summary>
		public override uint _Send(byte[] sendData)
		{
            UInt32 result = 0;
            if (IsConnected())
            {
                Int32 dataPos = 0;
                Int32 dataLen = sendData.Length;
                DateTime dtLast = DateTime.Now;
                while (dataLen > 0)
                {
                    if ((DateTime.Now - dtLast).TotalMilliseconds > port.WriteTimeout)
                    {
                        ThrowExceptionOnError("Device: Timeout Write");
                        break;
                    }
                    Int32 outSize = OutFreeSpace();
                    if (outSize > 0)
                    {
                        if (outSize > dataLen)
                            outSize = dataLen;
                        if (outSize > 1024)
                            outSize = 1024;
                        port.Write(sendData, dataPos, outSize);
                        dataPos += outSize;
                        dataLen -= outSize;
                        dtLast = DateTime.Now;
                    }
                }
                result = (UInt32)dataPos;
            }
            return result;
		}

        /// <summary>
        /// Fills the whole buffer by polling every 20 ms and reading whatever has arrived. The
        /// timer restarts after each chunk, so ReadTimeout counts from the last data received. A
        /// closed port throws.
        /// </summary>
        public override void _Read(byte[] buffer, out int bytesReturned, bool doCreateTimeOutException)
		{
            bytesReturned = 0;
            if (IsConnected())
            {
                DateTime dtLast = DateTime.Now;

                Int32 rxDataLen = 0;
                Int32 bufferPos = 0;
                Int32 bufferLen = buffer.Length;

                // Polls every 20 ms. After ReadTimeout ms with no new data and no exception
                // requested, the loop ends with a short count.
                while (bufferLen > 0)
                {
                    System.Threading.Thread.Sleep(20);
                    // HACK for non-responding devices (MiniScan)
                    if ((DateTime.Now - dtLast).TotalMilliseconds > port.ReadTimeout)
                    {
                        if (doCreateTimeOutException)
                            ThrowExceptionOnError("DeviceCOM: Timeout Read");
                        break;
                    }
                    else
                    {
                        rxDataLen = port.BytesToRead;
                        if (rxDataLen <= 0)
                            continue;
                    }

                    // Never reads past the buffer: with 10 bytes waiting and 4 places left, it
                    // reads 4 and the other 6 stay in the driver.
                    if (rxDataLen > bufferLen)
                        rxDataLen = bufferLen;
                    port.Read(buffer, bufferPos, rxDataLen);

                    bytesReturned += rxDataLen;
                    if ((bytesReturned == 0) && (bufferLen > 0))
                    {
                        if (doCreateTimeOutException)
                            ThrowExceptionOnError("DeviceCOM Timeout Read");
                        break;
                    }
                    bufferLen -= rxDataLen;
                    bufferPos += rxDataLen;

                    dtLast = DateTime.Now;
                }
            }
            else
                ThrowExceptionOnError("Device is not opened!");
		}

        /// <summary>
        /// Free space is WriteBufferSize minus the bytes still waiting to go out.
        /// </summary>
        private int OutFreeSpace()
        {
            if (IsConnected())
                return port.WriteBufferSize - port.BytesToWrite;
            return 0;
        }

        /// <summary>
        /// A null message throws nothing; any other message becomes a ProtocolException.
        /// </summary>
        private void ThrowExceptionOnError(String message)
        {
            if (message != null)
                throw new ProtocolException(message);
        }

        public override int GetComPortNumber()
        {
            try
            {
                // "COM12" gives 12; a name that does not parse after "COM" is removed gives 0.
                return Convert.ToInt32(PortId.Replace("COM", ""));
            }
            catch
            {
                return 0;
            }
        }

        public override String GetComPortName()
        {
            return PortId;
        }
        
    }
};
