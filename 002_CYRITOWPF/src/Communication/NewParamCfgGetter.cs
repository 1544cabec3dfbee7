/*
 * Reads one signed 32-bit configuration value and returns it in a CfgResult. GetParameterValue
 * creates a getter that sends a single REQ_GET_PARAM_CFG_NEW frame under the port lock and awaits
 * the completion source. OnExpectedResponse accepts only a four-byte reply and stores the decoded
 * number. On any failure the result carries false, the error text and 0.
 */
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

internal class NewParamCfgGetter : ConnectionHandler
{
    private int _value { get; set; }

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            byte[] data = responseFrame.Data;
            // Signed decode in the machine's byte order. For example, FF FF FF FF gives -1 on a
            // little-endian host, not 4294967295.
            _value = BitConverter.ToInt32(data, 0);
            Message = LocalizationService.GetString("Message_ReadCompleted");
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private NewParamCfgGetter(SerialPortInterface spi) : base(spi)
    {
        _expectedResponse = ResponseType.RE_REQ_GET_PARAM_CFG_NEW;
        // sizeof(int) is 4, so a reply of any other length is rejected.
        _expectedResponseLength = sizeof(int);
    }

    public static async Task<CfgResult> GetParameterValue(SerialPortInterface spi)
    {
        DebugLogger.LogMethodEntry(nameof(GetParameterValue));
        try
        {
            var npcg = new NewParamCfgGetter(spi);
            if (await npcg.ReadParameter())
            {
                return new CfgResult(true, npcg.Message, npcg._value);
            }
            // A false outcome is rethrown so that one catch produces the failure result.
            throw new Exception(LocalizationService.GetString("Communication_ParameterReadFailed"));
        }
        catch (Exception ex)
        {
            // 0 is also a valid value, so callers must check the success flag rather than the
            // number.
            return new CfgResult(false, ex.Message ?? "", 0);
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
            var req = new REQ(RequestType.REQ_GET_PARAM_CFG_NEW, []);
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
