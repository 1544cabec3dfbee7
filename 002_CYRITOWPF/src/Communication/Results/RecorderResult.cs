/*
 * Result carrying a RecorderState, exposed as a public field rather than a property, alongside
 * success and message.
 */
using NORNEZO.View.NastawyControls;

namespace NORNEZO.Communication.Results;

internal class RecorderResult : Result
{
    public RecorderState DeviceState;
    public RecorderResult(bool success, string message, RecorderState deviceState) : base(success, message)
    {
        DeviceState = deviceState;
    }


}
