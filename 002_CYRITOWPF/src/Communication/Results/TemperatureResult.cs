/*
 * Result holding three nullable temperatures, unpacked from a tuple in A1, A2, A3 order;
 * TemperatureReader passes all nulls on failure.
 */
namespace NORNEZO.Communication.Results;

internal class TemperatureResult : Result
{
    public short? TempA1 { get; set; }
    public short? TempA2 { get; set; }
    public short? TempA3 { get; set; }
    public TemperatureResult(bool success, string message,
        (short?, short?, short?) temps) : base(success, message)
    {
        this.TempA1 = temps.Item1;
        this.TempA2 = temps.Item2;
        this.TempA3 = temps.Item3;
    }
}
