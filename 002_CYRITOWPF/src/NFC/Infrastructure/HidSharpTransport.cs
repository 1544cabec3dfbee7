/*
 * Wraps the first local HID device that matches a vendor and product id as a byte transport for
 * the reader. The constructor throws a localized InvalidOperationException if no device matches or
 * the device cannot be opened. It then sets 5-second read and write timeouts on the opened stream.
 * The synchronous and asynchronous methods pass buffers straight to that stream, and Dispose
 * closes it.
 */
using HidSharp;
using NORNEZO.Localization;
using NORNEZO.NFC.Interfaces;

namespace NORNEZO.NFC.Infrastructure
{
    internal sealed class HidSharpTransport : ITransport, IDisposable
    {
        private readonly HidStream _stream;

        public HidSharpTransport(int vendorId, int productId)
        {
            var device = DeviceList.Local.GetHidDevices(vendorId, productId).FirstOrDefault()
                ?? throw new InvalidOperationException(LocalizationService.GetString("Nfc_ReaderNotFound"));
            if (!device.TryOpen(out _stream))
            {
                throw new InvalidOperationException(LocalizationService.GetString("Nfc_ReaderOpenFailed"));
            }

            _stream.ReadTimeout = 5_000;
            _stream.WriteTimeout = 5_000;
        }

        public void Write(byte[] buffer) => _stream.Write(buffer);
        public int Read(byte[] buffer) => _stream.Read(buffer);
        public async Task WriteAsync(byte[] buffer, CancellationToken ct) =>
            await _stream.WriteAsync(buffer, ct);
        public async Task<int> ReadAsync(byte[] buffer, CancellationToken ct) =>
            await _stream.ReadAsync(buffer, ct);
        public void Dispose() => _stream.Dispose();
    }
}
