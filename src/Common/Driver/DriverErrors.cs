namespace Common.Driver
{
    /// <summary>
    /// The DeviceError codes that the protocols raise.
    /// </summary>
    public static class DriverErrors
    {
        /// <summary>
        /// The callers pick these by situation: errorCrc is raised on a NAK reply, and errorRead on
        /// a CRC mismatch of received data.
        /// </summary>
        public const int errorRet = DeviceError.ICE_TIMEOUT;
        public const int errorCrc = DeviceError.ICE_SIC_NAK;
        public const int errorRetsp = DeviceError.ICE_SIC_RESPONSE;
        public const int errorRead = DeviceError.ICE_CRC;
        public const int errorReadStx = DeviceError.ICE_SIC_NO_STX;
        public const int errorReadRead = DeviceError.ICE_SIC_NO_SOH;
        public const int errorReadRts = DeviceError.ICE_SIC_NO_RTS;
        public const int errorOpen = DeviceError.ICE_COMOPEN;
        /// <summary>
        /// This is a plain number, not a DeviceError constant. ProtocolSic.Open compares
        /// ErrorNumber with it before dropping DTR.
        /// </summary>
        public const int errorDTR_ON = 600;
    }
}
