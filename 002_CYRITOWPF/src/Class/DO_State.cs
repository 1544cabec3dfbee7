namespace NORNEZO.Class;

/// <summary>
/// Forced state of a digital output, sent as the state byte of REQ_SET_DEVICE_DO and read back by REQ_GET_DEVICE_DO.
/// Off and On are the device's 0/1; Auto (release the forcing) is numbered next in declaration order.
/// </summary>
public enum DO_State : byte
{
    /// <summary>
    /// Explicit byte values. Reordering the members must not change them.
    /// </summary>
    Off = 0,
    On = 1,
    Auto = 2
}
