namespace NORNEZO.NFC.Enums
{
    /// <summary>
    /// Error code carried by a RE_ERROR answer. The code names no value; the byte is kept as sent
    /// (2 when the answer has no payload).
    /// </summary>
    public enum ErrorCode : byte
    {
    }
}
