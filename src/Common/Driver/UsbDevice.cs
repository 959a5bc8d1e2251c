using FTD2XX_NET;

namespace Common.Driver
{
    /// <summary>
    /// One FTDI USB adapter. Its description can choose the protocol; all port work goes to the
    /// ComDevice of the adapter's COM port, set with SetPortConnected.
    /// </summary>
    public class UsbDevice : Device
    {
        public UsbDevice(FTDI.FT_DEVICE_INFO_NODE node) : base()
        {
            // Only the description is taken from the node; the port it works through comes later,
            // from SetPortConnected.
            SetDescription(node.Description);
        }

        /// <summary>
        /// This is read again on every access, so each call below goes to whichever port is
        /// connected at that moment, even one set after construction.
        /// </summary>
        private Device Port
        {
            get { return GetPortConnected(); }
        }

        public override void _Open()
        {
            Port._Open();
        }

        public override void _Close()
        {
            Port._Close();
        }

        public override bool IsConnected()
        {
            return Port.IsConnected();
        }

        public override uint _Send(byte[] buffer)
        {
            return Port._Send(buffer);
        }

        public override void _Read(byte[] buffer, out int bytesReturned, bool doCreateTimeOutException)
        {
            Port._Read(buffer, out bytesReturned, doCreateTimeOutException);
        }

        public override int CountRX()
        {
            return Port.CountRX();
        }

        public override void ClearBuffer()
        {
            Port.ClearBuffer();
        }

        public override void SetDTR(bool value)
        {
            Port.SetDTR(value);
        }

        public override int GetTimeOut()
        {
            return Port.GetTimeOut();
        }

        public override void SetTimeOut(int timeout)
        {
            Port.SetTimeOut(timeout);
        }

        public override int GetBaudRate()
        {
            return Port.GetBaudRate();
        }

        public override void SetBaudRate(int baudRate)
        {
            Port.SetBaudRate(baudRate);
        }

        public override int GetComPortNumber()
        {
            return Port.GetComPortNumber();
        }

        public override string GetComPortName()
        {
            return Port.GetComPortName();
        }
    }
}
