/*
 * Reads the device name from a single 16-byte reply and returns it as text in a Result.
 * GetDeviceName creates a reader that carries the caller's cancellation token and optional
 * diagnostics. It sends one REQ_GET_DEV_NAME frame under the port lock and waits for either the
 * completion source or cancellation. On success the Result's text field holds the name; on failure
 * the same field holds the error text.
 */
using NORNEZO.Class;
using NORNEZO.Class.Ver5x;
using NORNEZO.Communication.Results;
using NORNEZO.Interface;
using NORNEZO.Localization;
using System;
using System.Text;
using System.Threading.Tasks;

namespace NORNEZO.Communication;

internal class DeviceNameReader : ConnectionHandler
{
    private string _deviceName { get; set; } = "";

    protected override bool OnExpectedResponse(REQ requestFrame, RE_REQ responseFrame)
    {
        if (responseFrame.Data.Length == _expectedResponseLength)
        {
            // Decodes the bytes as ASCII, then trims NUL padding and whitespace. For example,
            // "MST" followed by 13 zero bytes becomes "MST". Bytes above 127 decode as '?'.
            _deviceName = Encoding.ASCII.GetString(responseFrame.Data).Trim('\0').Trim();
            Message = LocalizationService.GetString("Communication_DeviceNameRead");
            return true;
        }

        Message = LocalizationService.Format("Communication_UnexpectedByteCountFormat", _expectedResponseLength);
        return false;
    }

    private DeviceNameReader(SerialPortInterface spi) : base(spi)
    {
        _expectedResponse = ResponseType.RE_REQ_GET_DEV_NAME;
        _expectedResponseLength = 16;
    }

    /// <summary>
    /// This overload cannot be cancelled and waits until the exchange finishes.
    /// </summary>
    public static Task<Result> GetDeviceName(SerialPortInterface spi)
    {
        return GetDeviceName(spi, System.Threading.CancellationToken.None);
    }

    public static async Task<Result> GetDeviceName(
        SerialPortInterface spi,
        System.Threading.CancellationToken cancellationToken,
        Recorder.RecorderDiagnosticOperation? diagnostics = null)
    {
        DebugLogger.LogMethodEntry(nameof(GetDeviceName));
        try
        {
            var dnr = new DeviceNameReader(spi) { OperationCancellation = cancellationToken, DiagnosticLog = diagnostics };
            if (await dnr.ReadDeviceName())
            {
                return new Result(true, dnr._deviceName);
            }
            // A false outcome is turned into an exception so that both failure paths share the
            // catch and return the localized text.
            throw new Exception(LocalizationService.GetString("Communication_DeviceNameReadFailed"));
        }
        catch (Exception ex)
        {
            return new Result(false, ex.Message ?? "");
        }
    }

    private async Task<bool> ReadDeviceName()
    {
        await PortSynchronization.LockAsync(nameof(ReadDeviceName));
        try
        {
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var req = new REQ(RequestType.REQ_GET_DEV_NAME, []);
            _frameStack.AddLast(req);
            PopFrameStackAndSendIt();
            // WaitAsync ends only the wait. On cancellation it throws OperationCanceledException,
            // which GetDeviceName turns into a failed Result, and the finally block still releases
            // the lock.
            return await _tcs.Task.WaitAsync(OperationCancellation);
        }
        finally
        {
            PortSynchronization.TryUnlock(nameof(ReadDeviceName));
        }
    }
}
