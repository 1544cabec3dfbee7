/*
 * Writes one controller parameter. SetParameter builds the legacy or NEW set frame from the code
 * length and the value, and ExchangeAsync runs it. OnExpectedResponse accepts only an answer with
 * no data bytes. Failures and exceptions both return a Result with success false and the message.
 */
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
    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        // The set answer carries no payload, so any data byte (any length other than 0) counts as
        // a malformed answer.
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            Message = LocalizationService.GetString("Communication_TransmissionSucceeded");
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private ParameterSetter(SerialPortInterface spi, string code) : base(spi)
    {
        _expectedResponse = code.Length == 3 ? ResponseType.RE_REQ_SET_PARAM_CFG_NEW : ResponseType.RE_REQ_SET_PARAM_CFG;
        _expectedResponseLength = 0;
    }

    public static async Task<Result> SetParameter(SerialPortInterface spi, string code, int value, CancellationToken cancellationToken = default)
    {
        DebugLogger.LogMethodEntry(nameof(SetParameter));
        try
        {
            var setter = new ParameterSetter(spi, code) { OperationCancellation = cancellationToken };
            // The constructor uses the same 3-character rule, which keeps the request and the
            // expected answer type paired.
            REQ request = code.Length == 3 ? new REQ_SET_PARAM_CFG_NEW(code, value) : new REQ_SET_PARAM_CFG(code, value);
            if (await setter.ExchangeAsync(request, nameof(ParameterSetter)))
                return new Result(true, setter.Message);
            throw new Exception(setter.Message);
        }
        catch (Exception ex)
        {
            // Also catches exceptions from building the setter or the request, such as a null
            // code.
            return new Result(false, ex.Message ?? "");
        }
    }
}
