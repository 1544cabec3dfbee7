/*
 * Reads an eight-byte header made of one 32-bit counter and two 16-bit fields, and returns them in
 * an EEPROMHeaderResult. GetParameterValue creates a reader that queues one request under the port
 * lock, sends it and awaits the completion source. OnExpectedResponse checks the reply length and
 * splits the reply into the three fields. Any failure, including a false outcome, becomes a result
 * with zeros and the error text.
 */
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

internal class EepromNfcHeaderInfoReader : ConnectionHandler
{
    private uint _flashWriteCyclesCnt { get; set; }
    private ushort _devModel { get; set; }
    private ushort _paramRev { get; set; }

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            byte[] data = responseFrame.Data;
            // BitConverter uses the machine's byte order. Bytes 0 to 3 give the write-cycle count,
            // 4 to 5 the model and 6 to 7 the revision. For example, 10 00 00 00 05 00 02 00 on a
            // little-endian host gives 16, 5 and 2.
            _flashWriteCyclesCnt = BitConverter.ToUInt32(data, 0);
            _devModel = BitConverter.ToUInt16(data, 4);
            _paramRev = BitConverter.ToUInt16(data, 6);
            Message = LocalizationService.GetString("Communication_EepromNfcHeaderRead");
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private EepromNfcHeaderInfoReader(SerialPortInterface spi) : base(spi)
    {
        _expectedResponse = ResponseType.RE_REQ_GET_DEV_NAME;
        // Two ushorts plus one uint: 2*2 + 4*1 = 8 bytes.
        _expectedResponseLength = (sizeof(ushort) * 2) + (sizeof(uint) * 1);
    }

    public static async Task<EEPROMHeaderResult> GetParameterValue(SerialPortInterface spi)
    {
        DebugLogger.LogMethodEntry(nameof(GetParameterValue));
        try
        {
            var enhir = new EepromNfcHeaderInfoReader(spi);
            if (await enhir.ReadParameter())
            {
                return new EEPROMHeaderResult(true, enhir.Message, enhir._flashWriteCyclesCnt, enhir._devModel, enhir._paramRev);
            }
            // Turning a false outcome into an exception lets a single catch build the failure
            // result.
            throw new Exception(LocalizationService.GetString("Communication_EepromNfcHeaderReadFailed"));
        }
        catch (Exception ex)
        {
            return new EEPROMHeaderResult(false, ex.Message ?? "", 0, 0, 0);
        }
    }

    private async Task<bool> ReadParameter()
    {
        await PortSynchronization.LockAsync(nameof(ReadParameter));
        try
        {
            // This source is created without RunContinuationsAsynchronously, so the code after the
            // await may run inline on the thread that completes it.
            _tcs = new TaskCompletionSource<bool>();
            var req = new REQ(RequestType.REQ_GET_DEV_NAME, []);
            _frameStack.AddLast(req);
            PopFrameStackAndSendIt();
            return await _tcs.Task;
        }
        finally
        {
            PortSynchronization.TryUnlock(nameof(ReadParameter));
        }
    }
}
