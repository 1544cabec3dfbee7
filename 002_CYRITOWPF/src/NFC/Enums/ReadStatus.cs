namespace NORNEZO.NFC.Enums
{
    /// <summary>Status byte that opens an answer payload; the reader sends 0 or 1.</summary>
    public enum ReadStatus : byte
    {
        Ok = 0,
        Error = 1,
    }
}
