namespace UpdateWavescan
{
    /// <summary>
    /// The parts of a wave-scan dual that can be updated.
    /// </summary>
    public enum FirmwareType
    {
        ftNone,
        ftUC_WS_DUAL,
        ftFPGA_WS_DUAL,
        ftFPGA_WS_T_II,
        ftFPGA_WS_FFT
    }
}
