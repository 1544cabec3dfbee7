/*
 * Sends one command through a transport and returns its checked reply. The command is serialized
 * and written, then a single read fills a fresh buffer of NFCFrame.BufferSize bytes, which
 * ParseResponse validates. Send and SendAsync share one single-slot semaphore, so no two exchanges
 * interleave and each read belongs to the write just before it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NORNEZO.NFC.Commands;
using NORNEZO.Localization;
using NORNEZO.NFC.Enums;
using NORNEZO.NFC.Interfaces;
using NORNEZO.NFC.Protocol;
using NORNEZO.NFC.Responses;
using System.IO;

namespace NORNEZO.NFC;

/// <summary>Single write/read exchange for one command, protected by a semaphore.</summary>
sealed class NFCReader
{
    private readonly     ITransport    _transport;
    private readonly     SemaphoreSlim _semaphore     = new( 1, 1 );

    public NFCReader( ITransport transport )
    {
        _transport = transport;
    }

    public NFCResponse Send( NFCCommand command )
    {
        _semaphore.Wait();
        try
        {
            var request = command.Serialize();
            _transport.Write( request );
            var report = new byte[ NFCFrame.BufferSize ];
            var bytesRead = _transport.Read( report );

            return ParseResponse( command.Type, request[ NFCFrame.IdOffset ], report, bytesRead );
        }
        finally { _semaphore.Release(); }
    }

    public async Task<NFCResponse> SendAsync( NFCCommand command, CancellationToken ct = default )
    {
        // The wait sits outside the try, so a wait canceled through ct throws without releasing a
        // slot it never took.
        await _semaphore.WaitAsync( ct );
        try
        {
            var request = command.Serialize();
            await _transport.WriteAsync( request, ct );
            var report = new byte[ NFCFrame.BufferSize ];
            var bytesRead = await _transport.ReadAsync( report, ct );
            return ParseResponse( command.Type, request[ NFCFrame.IdOffset ], report, bytesRead );
        }
        finally { _semaphore.Release(); }
    }
    /// <summary>
    /// Checks in this order: a read count outside the buffer, a reply id that differs from the
    /// request's id byte, a protocol error reply, and a reply type other than the request type with
    /// its top bit set.
    /// </summary>
    private static NFCResponse ParseResponse( MessageType requestType, byte requestId, byte[] report, int bytesRead )
    {
        if ( bytesRead < 0 || bytesRead > report.Length )
            throw new InvalidDataException( LocalizationService.GetString( "Nfc_InvalidResponseLength" ) );

        var response = NFCResponse.Parse( report.AsSpan( 0, bytesRead ) );
        if ( response.MessageId != requestId )
            throw new InvalidDataException( LocalizationService.GetString( "Nfc_ResponseIdMismatch" ) );
        if ( response is ReErrorResponse error )
            throw new IOException( LocalizationService.Format( "Nfc_ProtocolErrorFormat", ( byte ) error.Code ) );
        // Example: request type 0x05 expects reply type 0x85, while a request type that already
        // has the top bit set expects itself.
        var expectedType = ( MessageType ) ( ( byte ) requestType | 0x80 );
        if ( response.Type != expectedType )
            throw new InvalidDataException( LocalizationService.Format( "Nfc_ResponseTypeMismatchFormat", ( byte ) expectedType, ( byte ) response.Type ) );

        return response;
    }
}
