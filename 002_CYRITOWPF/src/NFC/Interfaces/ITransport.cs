namespace NORNEZO.NFC.Interfaces
{
    /// <summary>Report-level link to the NFC reader (64-byte HID reports).</summary>
    public interface ITransport : IDisposable
    {
        void Write(byte[] buffer);
        int Read(byte[] buffer);
        Task WriteAsync(byte[] buffer, CancellationToken ct);
        Task<int> ReadAsync(byte[] buffer, CancellationToken ct);
    }
}
