/*
 * Reads or sets the data logger state with one class. Each static entry point passes the expected
 * answer type and data length to the constructor, and OnExpectedResponse branches on that answer
 * type. The get path decodes the single answer byte into _recorderState, while the set path only
 * checks that the answer is empty. Exceptions are caught and turned into failure results.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using NORNEZO.View.NastawyControls;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

/// <summary>
/// Reads or sets the data logger state: REQ_GET_RECORDER_STATE (answer 1 byte, <see cref="RecorderState"/>)
/// and REQ_SET_RECORDER_STATE [state] (empty answer).
/// </summary>
internal class RecorderHandler : ConnectionHandler
{
    /// <summary>
    /// Holds Off until a get decodes a valid byte. GetRecorderState returns it even after a failed
    /// exchange.
    /// </summary>
    private RecorderState _recorderState;

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        // Checked first so that Data[0] below is read only when the get answer has its one byte.
        if (responseFrame.Data.Length != _expectedResponseLength)
        {
            Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
            return false;
        }
        // Only the get answer carries a state, so the set answer passes with no data.
        if (_expectedResponse == ResponseType.RE_REQ_GET_RECORDER_STATE)
        {
            if (!Enum.IsDefined(typeof(RecorderState), responseFrame.Data[0]))
            {
                Message = LocalizationService.GetString("Communication_UnexpectedResponse");
                return false;
            }
            _recorderState = (RecorderState)responseFrame.Data[0];
        }
        Message = LocalizationService.GetString("Communication_TransmissionSucceeded");
        return true;
    }

    private RecorderHandler(SerialPortInterface spi, ResponseType expected, int expectedLength, RecorderState state) : base(spi)
    {
        _expectedResponse = expected;
        _expectedResponseLength = expectedLength;
        _recorderState = state;
    }

    public static async Task<Result> SetRecorderState(SerialPortInterface spi, RecorderState state)
    {
        DebugLogger.LogMethodEntry(nameof(SetRecorderState));
        try
        {
            var handler = new RecorderHandler(spi, ResponseType.RE_REQ_SET_RECORDER_STATE, 0, state);
            // The request payload is the state itself as one byte.
            if (await handler.ExchangeAsync(new REQ(RequestType.REQ_SET_RECORDER_STATE, [(byte)state]), nameof(RecorderHandler)))
                return new Result(true, handler.Message);
            throw new Exception(handler.Message);
        }
        catch (Exception ex)
        {
            return new Result(false, ex.Message ?? "");
        }
    }

    public static async Task<RecorderResult> GetRecorderState(SerialPortInterface spi)
    {
        DebugLogger.LogMethodEntry(nameof(GetRecorderState));
        try
        {
            // Starting at Off means a failed or invalid read reports Off along with success false.
            var handler = new RecorderHandler(spi, ResponseType.RE_REQ_GET_RECORDER_STATE, 1, RecorderState.Off);
            var success = await handler.ExchangeAsync(new REQ(RequestType.REQ_GET_RECORDER_STATE, []), nameof(RecorderHandler));
            return new RecorderResult(success, handler.Message, handler._recorderState);
        }
        catch (Exception ex)
        {
            return new RecorderResult(false, ex.Message ?? "", RecorderState.Off);
        }
    }
}
