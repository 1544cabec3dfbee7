/*
 * Result carrying an integer configuration value alongside the success flag and message.
 */
namespace NORNEZO.Communication.Results;

internal class CfgResult : Result
{
    public int Value { get; set; }
    public CfgResult(bool success, string message, int value) : base(success, message)
    {
        Value = value;
    }
}
