/*
 * Result carrying a DEV_STATUS object alongside the success flag and message.
 */
namespace NORNEZO.Communication.Results;

internal class DevStatusResult : Result
{
    public DEV_STATUS DevStatus { get; set; }

    public DevStatusResult(bool success, string message, DEV_STATUS ds) : base(success, message)
    {
        this.DevStatus = ds;
    }
}
