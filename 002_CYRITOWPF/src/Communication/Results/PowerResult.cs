/*
 * Result carrying a DevicePowerState value alongside the success flag and message.
 */
namespace NORNEZO.Communication.Results;

internal class PowerResult : Result
{
    public DevicePowerState PowerState { get; set; }
    public PowerResult(bool success, string message, DevicePowerState ps) : base(success, message)
    {
        this.PowerState = ps;
    }

}
