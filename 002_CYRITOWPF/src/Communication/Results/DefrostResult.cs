/*
 * Result carrying the DEFROST_FORCE state alongside the success flag and message.
 */
namespace NORNEZO.Communication.Results;

internal class DefrostResult : Result
{
    public DEFROST_FORCE DefrostForceState { get; set; }

    public DefrostResult(bool success, string message, DEFROST_FORCE df) : base(success, message)
    {
        DefrostForceState = df;
    }


}
