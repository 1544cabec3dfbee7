/*
 * Wraps a USB NFC reader as a command-per-method API: each public method builds one command
 * object, sends it through the shared NFCReader and casts the reply to the matching response type.
 * Async methods await SendAsync with an optional cancellation token, while the sync versions call
 * the blocking Send with the same commands. ReadMemoryAsync and WriteMemoryAsync split longer
 * ranges into 16-byte ReadData and WriteData calls and stop with an IOException at the first chunk
 * whose status is not Ok. The transport is created or injected once, shared with the reader, and
 * released by Dispose.
 */
using NORNEZO.NFC.Commands;
using NORNEZO.NFC.Enums;
using NORNEZO.NFC.Infrastructure;
using NORNEZO.NFC.Interfaces;
using NORNEZO.NFC.Responses;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NORNEZO.Localization;

namespace NORNEZO.NFC;

/// <summary>
/// High-level async-first API for working with the CYRITO USB NFC reader.
/// Sync methods are provided for backwards compatibility.
/// </summary>
public sealed class NFCService : INFCServiceAsync, IDisposable
{
    private const int VendorId = 0x0483;   // 1155
    private const int ProductId = 0x5750;  // 22352

    /// <summary>
    /// Both fields are set once in a constructor and refer to the same transport, so the reader and
    /// Dispose act on one connection.
    /// </summary>
    private readonly NFCReader _reader;
    private readonly ITransport _transport;

    /// <summary>
    /// Create a service using the default transport (HidSharp).
    /// </summary>
    public NFCService(int vendorId = VendorId, int productId = ProductId)
    {
        // The public constructor builds its own HID transport for the given vendor and product IDs
        // and hands that same instance to the reader.
        _transport = new HidSharpTransport(vendorId, productId);
        _reader = new NFCReader(_transport);
    }

    /// <summary>
    /// Create a service with a custom (or mock) transport.
    /// </summary>
    internal NFCService(ITransport transport)
    {
        // An injected transport is released by Dispose as well, so the service takes ownership of
        // it.
        _transport = transport;
        _reader = new NFCReader(transport);
    }

    // ==================== Async API ====================

    public async Task<ReHelloResponse> HelloAsync(CancellationToken ct = default)
        => (ReHelloResponse)await _reader.SendAsync(new HelloCommand(), ct);

    /// <summary>
    /// Each explicit cast throws InvalidCastException if the reader returns a different response
    /// type, so every command must stay paired with its response class.
    /// </summary>
    public async Task<ReGetUIDResponse> GetUIDAsync(CancellationToken ct = default)
        => (ReGetUIDResponse)await _reader.SendAsync(new GetUIDCommand(), ct);

    public async Task<ReReadDataResponse> ReadDataAsync(
        byte[] readPassword,
        ushort address,
        byte size,
        CancellationToken ct = default)
        => (ReReadDataResponse)await _reader.SendAsync(new ReadDataCommand(readPassword, address, size), ct);

    public async Task<ReWriteDataResponse> WriteDataAsync(
        byte[] writePassword,
        ushort address,
        byte size,
        byte[] data,
        CancellationToken ct = default)
        => (ReWriteDataResponse)await _reader.SendAsync(new WriteDataCommand(writePassword, address, size, data), ct);

    public async Task<ReDisableReadVerificationResponse> DisableReadVerificationAsync(
        byte[] writePassword,
        CancellationToken ct = default)
        => (ReDisableReadVerificationResponse)await _reader.SendAsync(new DisableReadVerificationCommand(writePassword), ct);

    public async Task<ReEnableReadVerificationResponse> EnableReadVerificationAsync(
        byte[] writePassword,
        byte[] newReadPassword,
        CancellationToken ct = default)
        => (ReEnableReadVerificationResponse)await _reader.SendAsync(new EnableReadVerificationCommand(writePassword, newReadPassword), ct);

    public async Task<ReDisableWriteVerificationResponse> DisableWriteVerificationAsync(
        byte[] writePassword,
        CancellationToken ct = default)
        => (ReDisableWriteVerificationResponse)await _reader.SendAsync(new DisableWriteVerificationCommand(writePassword), ct);

    public async Task<ReEnableWriteVerificationResponse> EnableWriteVerificationAsync(
        byte[] writePassword,
        byte[] newWritePassword,
        CancellationToken ct = default)
        => (ReEnableWriteVerificationResponse)await _reader.SendAsync(new EnableWriteVerificationCommand(writePassword, newWritePassword), ct);

    // ==================== Sync API (for backward compatibility) ====================

    public ReHelloResponse Hello() => (ReHelloResponse)_reader.Send(new HelloCommand());

    /// <summary>
    /// The sync methods send the same commands through Send and return only when the reply is
    /// available.
    /// </summary>
    public ReGetUIDResponse GetUID() => (ReGetUIDResponse)_reader.Send(new GetUIDCommand());

    public ReReadDataResponse ReadData(byte[] readPassword, ushort address, byte size)
        => (ReReadDataResponse)_reader.Send(new ReadDataCommand(readPassword, address, size));

    public ReWriteDataResponse WriteData(byte[] writePassword, ushort address, byte size, byte[] data)
        => (ReWriteDataResponse)_reader.Send(new WriteDataCommand(writePassword, address, size, data));

    public ReDisableReadVerificationResponse DisableReadVerification(byte[] writePassword)
        => (ReDisableReadVerificationResponse)_reader.Send(new DisableReadVerificationCommand(writePassword));

    public ReEnableReadVerificationResponse EnableReadVerification(byte[] writePassword, byte[] newReadPassword)
        => (ReEnableReadVerificationResponse)_reader.Send(new EnableReadVerificationCommand(writePassword, newReadPassword));

    public ReDisableWriteVerificationResponse DisableWriteVerification(byte[] writePassword)
        => (ReDisableWriteVerificationResponse)_reader.Send(new DisableWriteVerificationCommand(writePassword));

    public ReEnableWriteVerificationResponse EnableWriteVerification(byte[] writePassword, byte[] newWritePassword)
        => (ReEnableWriteVerificationResponse)_reader.Send(new EnableWriteVerificationCommand(writePassword, newWritePassword));

    // ==================== High-Level Helpers ====================

    /// <summary>
    /// Read a large memory region (auto-chunked, max 16 bytes per read).
    /// </summary>
    public async Task<byte[]> ReadMemoryAsync(
        byte[] readPassword,
        ushort startAddress,
        int length,
        CancellationToken ct = default)
    {
        // The result is sized up front; a length of 0 skips the loop and returns an empty array.
        var result = new byte[length];
        int offset = 0;

        while (offset < length)
        {
            // Each request reads at most 16 bytes: for length 40 the reads are 16 bytes at
            // startAddress, 16 at startAddress+16 and 8 at startAddress+32.
            byte chunkSize = (byte)Math.Min(16, length - offset);
            var response = await ReadDataAsync(readPassword, (ushort)(startAddress + offset), chunkSize, ct);

            // The first failing chunk aborts the whole read, with that chunk's address in the
            // message, and the bytes already read are not returned.
            if (response.Status != ReadStatus.Ok)
                throw new System.IO.IOException(LocalizationService.Format("Nfc_ReadAddressFailedFormat", startAddress + offset));

            // Exactly chunkSize bytes are copied, so the response data must hold at least that
            // many or Array.Copy throws.
            Array.Copy(response.Data, 0, result, offset, chunkSize);
            offset += chunkSize;
        }

        return result;
    }

    /// <summary>
    /// Write a large memory region (auto-chunked, max 16 bytes per write).
    /// </summary>
    public async Task WriteMemoryAsync(
        byte[] writePassword,
        ushort startAddress,
        byte[] data,
        CancellationToken ct = default)
    {
        int offset = 0;

        // Empty data sends no command at all.
        while (offset < data.Length)
        {
            byte chunkSize = (byte)Math.Min(16, data.Length - offset);
            var chunk = new byte[16];
            Array.Copy(data, offset, chunk, 0, chunkSize);

            // The range slice chunk[..chunkSize] yields a new array of exactly chunkSize bytes, so
            // the 5-byte tail of a 21-byte buffer is sent as 5 bytes, not padded to 16.
            var response = await WriteDataAsync(writePassword, (ushort)(startAddress + offset), chunkSize, chunk[..chunkSize], ct);

            // A failed status stops the loop with an IOException naming the chunk address; chunks
            // written before it stay written.
            if (response.Status != ReadStatus.Ok)
                throw new System.IO.IOException(LocalizationService.Format("Nfc_WriteAddressFailedFormat", startAddress + offset));

            offset += chunkSize;
        }
    }

    public void Dispose()
    {
        _transport.Dispose();
    }
}
