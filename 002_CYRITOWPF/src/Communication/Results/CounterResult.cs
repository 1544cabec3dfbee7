/*
 * Result carrying a nullable unsigned counter value alongside the success flag and message.
 */
namespace NORNEZO.Communication.Results;

internal class CounterResult : Result
{
    public uint? CounterValue;
    public CounterResult(bool success, string message, uint? counterValue) : base(success, message)
    {
        CounterValue = counterValue;
    }

}
