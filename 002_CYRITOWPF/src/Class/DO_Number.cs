namespace NORNEZO.Class;

/// <summary>
/// Digital output number byte of REQ_GET_DEVICE_DO / REQ_SET_DEVICE_DO: the number in the output's name.
/// </summary>
public enum DO_Number : byte
{
    /// <summary>
    /// Values run 1 to 7, and there is no DO0.
    /// </summary>
    DO1 = 1,
    DO2,
    DO3,
    DO4,
    DO5,
    DO6,
    DO7
}
