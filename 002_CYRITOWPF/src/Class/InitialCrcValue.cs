namespace NORNEZO.Class
{
    /// <summary>
    /// Start value of <see cref="Crc16Ccitt"/>, taken as its 16-bit number. Nothing names a value
    /// (the serial frames use <c>Ver5x.CRC</c>, which starts at 0xFFFF).
    /// </summary>
    public enum InitialCrcValue : ushort
    {
    }
}
