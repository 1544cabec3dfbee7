namespace NORNEZO.Class
{
    /// <summary>
    /// Start value of <see cref="Crc16Ccitt"/>: the usual CRC-16/CCITT presets.
    /// </summary>
    public enum InitialCrcValue
    {
        Zeros = 0x0000,
        NonZero1 = 0xFFFF,
        NonZero2 = 0x1D0F
    }
}
