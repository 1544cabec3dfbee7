/*
 * Reads one controller parameter over the serial link. GetParameter chooses the legacy or NEW
 * request from the code length and awaits ExchangeAsync. OnExpectedResponse then decodes the
 * answer into _value. Every outcome, thrown exceptions included, comes back as a ParameterResult,
 * whose value is null on failure.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Class.Ver5x.Request;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

/// <summary>
/// Reads one parameter as a raw int: a 2-character code with REQ_GET_PARAM_CFG, a 3-character code with REQ_GET_PARAM_CFG_NEW.
/// </summary>
internal class ParameterReader : ConnectionHandler
{
    private readonly bool _debugMode;
    /// <summary>
    /// Null until a decode succeeds, and handed to the result as the read value.
    /// </summary>
    private int? _value;

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        if (_debugMode)
            Trace.WriteLine($"{requestFrame}\n{responseFrame}");

        if (ParameterReadResponseValidator.TryDecode(requestFrame, responseFrame, out decimal value, out string error))
        {
            // TryDecode has already matched the answer type to the request, checked the 4-byte
            // length and applied the divide-by-10 for float parameters.
            _value = (int)value;
            Message = LocalizationService.GetString("Message_ReadCompleted");
            return true;
        }

        Message = error;
        return false;
    }

    private ParameterReader(SerialPortInterface spi, string code, bool debugMode) : base(spi)
    {
        _debugMode = debugMode;
        // Exactly 3 characters selects the NEW frame, and any other length uses the legacy one.
        // GetParameter applies the same rule, so the request and the expected answer agree.
        _expectedResponse = code.Length == 3 ? ResponseType.RE_REQ_GET_PARAM_CFG_NEW : ResponseType.RE_REQ_GET_PARAM_CFG;
        _expectedResponseLength = sizeof(int);
    }

    public static async Task<ParameterResult> GetParameter(SerialPortInterface spi, string code, bool debugMode = false, CancellationToken cancellationToken = default)
    {
        DebugLogger.LogMethodEntry(nameof(GetParameter));
        try
        {
            var reader = new ParameterReader(spi, code, debugMode) { OperationCancellation = cancellationToken };
            REQ request = code.Length == 3 ? new REQ_GET_PARAM_CFG_NEW(code) : new REQ_GET_PARAM_CFG(code);
            if (await reader.ExchangeAsync(request, nameof(ParameterReader)))
                return new ParameterResult(true, reader.Message, reader._value);
            // A failed exchange is turned into an exception so that the catch below builds the
            // single failure result. The fallback text covers a null Message.
            throw new Exception(reader.Message ?? LocalizationService.GetString("Communication_ParameterReadFailed"));
        }
        catch (Exception ex)
        {
            return new ParameterResult(false, ex.Message ?? "", null);
        }
    }
}
