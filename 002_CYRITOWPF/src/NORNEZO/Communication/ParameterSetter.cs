using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Request;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

/// <summary>
/// Writes one parameter as a raw int: a 2-character code with REQ_SET_PARAM_CFG, a 3-character code with REQ_SET_PARAM_CFG_NEW.
/// The answer is the empty RE_REQ_SET_PARAM_CFG(_NEW).
/// </summary>
internal class ParameterSetter : ConnectionHandler
{
    private readonly string _code;
    private readonly int _value;

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            Message = LocalizationService.GetString("Communication_TransmissionSucceeded");
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private ParameterSetter(SerialPortInterface spi, string code, int value) : base(spi)
    {
        _code = code;
        _value = value;
        _expectedResponse = code.Length == 3 ? ResponseType.RE_REQ_SET_PARAM_CFG_NEW : ResponseType.RE_REQ_SET_PARAM_CFG;
        _expectedResponseLength = 0;
    }

    public static async Task<Result> SetParameter(SerialPortInterface spi, string code, int value, CancellationToken cancellationToken = default)
    {
        DebugLogger.LogMethodEntry(nameof(SetParameter));
        try
        {
            var setter = new ParameterSetter(spi, code, value) { OperationCancellation = cancellationToken };
            if (await setter.WriteParameter())
                return new Result(true, setter.Message);
            throw new Exception(setter.Message);
        }
        catch (Exception ex)
        {
            return new Result(false, ex.Message ?? "");
        }
    }

    private async Task<bool> WriteParameter()
    {
        await PortSynchronization.LockAsync(nameof(ParameterSetter));
        try
        {
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            REQ req = _code.Length == 3 ? new REQ_SET_PARAM_CFG_NEW(_code, _value) : new REQ_SET_PARAM_CFG(_code, _value);
            _frameStack.AddLast(req);
            PopFrameStackAndSendIt();
            return await _tcs.Task.WaitAsync(OperationCancellation);
        }
        finally
        {
            PortSynchronization.TryUnlock(nameof(ParameterSetter));
        }
    }
}
