/*
 * Base of these result types: a success flag and a message, both settable after construction.
 */
namespace NORNEZO.Communication.Results;

internal class Result
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Result(bool success, string message)
    {
        this.Success = success;
        this.Message = message;
    }
}
