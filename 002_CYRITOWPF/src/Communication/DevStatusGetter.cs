/*
 * Reads the device status in a single request/response exchange and wraps it in a DevStatusResult.
 * GetDevStatus builds a getter that sends one REQ_GET_DEV_STATUS frame under the port lock and
 * awaits the completion source. OnExpectedResponse accepts only a seven-byte reply and parses it
 * into a DEV_STATUS.
 */
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

internal class DevStatusGetter : ConnectionHandler
{
    /// <summary>
    /// Stays null unless a reply was parsed, and GetDevStatus hands it on as it is.
    /// </summary>
    public DEV_STATUS? _devStatus;

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        // The length must match exactly: a six- or eight-byte reply is rejected with a message
        // naming the expected count of 7.
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            try
            {
                // A failing DEV_STATUS constructor yields a false outcome with the reason in
                // Message instead of an exception.
                _devStatus = new DEV_STATUS(responseFrame.Data);
            }
            catch (Exception ex)
            {
                Message = LocalizationService.Format("Communication_StatusConversionFailedFormat", ex.Message);
                return false;
            }
            Message = LocalizationService.Format("Communication_PowerStateReadFormat", _devStatus);
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private DevStatusGetter(SerialPortInterface spi) : base(spi)
    {
        _expectedResponse = ResponseType.RE_REQ_GET_DEV_STATUS;
        _expectedResponseLength = 7;
    }

    public static async Task<DevStatusResult> GetDevStatus(SerialPortInterface spi)
    {
        DebugLogger.LogMethodEntry(nameof(GetDevStatus));
        try
        {
            var getter = new DevStatusGetter(spi);
            var success = await getter.GetDevStatusInternal();
            return new DevStatusResult(success, getter.Message, getter._devStatus);
        }
        catch (Exception ex)
        {
            return new DevStatusResult(false, ex.Message ?? "", null);
        }
    }

    private async Task<bool> GetDevStatusInternal()
    {
        await PortSynchronization.LockAsync(nameof(GetDevStatusInternal));
        try
        {
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var req = new REQ(RequestType.REQ_GET_DEV_STATUS, []);
            _frameStack.AddLast(req);
            PopFrameStackAndSendIt();
            return await _tcs.Task;
        }
        catch (Exception ex)
        {
            // Completing the source here as well keeps it from being left pending when sending
            // throws.
            Message = ex.Message;
            _tcs.TrySetResult(false);
            return false;
        }
        finally
        {
            PortSynchronization.TryUnlock(nameof(GetDevStatusInternal));
        }
    }
}
