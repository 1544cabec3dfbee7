/*
 * Result carrying one nullable integer parameter value alongside success and message.
 */
namespace NORNEZO.Communication.Results;

internal class ParameterResult : Result
{
    public int? Value { get; set; }
    public ParameterResult(bool success, string message, int? value) : base(success, message)
    {
        Value = value;
    }
}
