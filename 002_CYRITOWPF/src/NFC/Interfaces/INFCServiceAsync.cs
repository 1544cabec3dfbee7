using NORNEZO.NFC.Responses;

namespace NORNEZO.NFC.Interfaces
{
    /// <summary>Async operations of the NFC reader used by the parameter service.</summary>
    public interface INFCServiceAsync
    {
        Task<ReHelloResponse> HelloAsync(CancellationToken ct = default);
        Task<byte[]> ReadMemoryAsync(byte[] readPassword, ushort startAddress, int length, CancellationToken ct = default);
        Task WriteMemoryAsync(byte[] writePassword, ushort startAddress, byte[] data, CancellationToken ct = default);
    }
}
