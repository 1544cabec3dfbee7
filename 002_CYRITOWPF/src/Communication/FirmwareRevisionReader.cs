/*
 * Reads the firmware revision as one unsigned 32-bit value. GetFirmwareRevision sends a single
 * REQ_GET_FW_REV frame under the port lock and awaits the completion source, and
 * OnExpectedResponse accepts only a four-byte reply. Unlike the other readers in this folder, it
 * returns the bare number and lets failures escape as exceptions, so callers must catch them.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

internal class FirmwareRevisionReader : ConnectionHandler
{
    private uint _fwRevision { get; set; }

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            byte[] data = responseFrame.Data;
            // Decodes in the machine's byte order. For example, bytes 2C 01 00 00 give 300 on a
            // little-endian host.
            _fwRevision = BitConverter.ToUInt32(data, 0);
            Message = LocalizationService.Format("Communication_FirmwareRevisionReadFormat", _fwRevision);
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    public FirmwareRevisionReader(SerialPortInterface spi) : base(spi)
    {
        _expectedResponse = ResponseType.RE_REQ_GET_FW_REV;
        _expectedResponseLength = sizeof(uint);
    }

    public static async Task<uint> GetFirmwareRevision(SerialPortInterface spi)
    {
        DebugLogger.LogMethodEntry(nameof(GetFirmwareRevision));
        var reader = new FirmwareRevisionReader(spi);
        return await reader.RetrieveFirmwareRevision();
    }

    private async Task<uint> RetrieveFirmwareRevision()
    {
        await PortSynchronization.LockAsync(nameof(RetrieveFirmwareRevision));
        try
        {
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var req = new REQ(RequestType.REQ_GET_FW_REV, []);
            _frameStack.AddLast(req);
            PopFrameStackAndSendIt();
            // A false outcome becomes an exception carrying Message if it is set, otherwise a
            // generic localized text. The finally block still releases the lock.
            if (!await _tcs.Task)
                throw new InvalidOperationException(Message ?? LocalizationService.GetString("Communication_FirmwareRevisionReadFailed"));
            return _fwRevision;
        }
        finally
        {
            PortSynchronization.TryUnlock(nameof(RetrieveFirmwareRevision));
        }
    }
}
