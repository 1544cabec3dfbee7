namespace NORNEZO.Class;

/// <summary>
/// Controller models. The order is the order the device lists show; MRT_6 is the first (0).
/// </summary>
public enum EDeviceType
{
    /// <summary>
    /// Values are positional: inserting a member shifts the number of every later device.
    /// </summary>
    MRT_6,
    MRT_12,
    MRT_MARTA,
    MST,
    MST_5_6,
    MST_MARTA,
    MST_AKVmini,
    AKVmini,
    MSTX,
    MSTX_MARTA,
    NFC,
    MST_LITE,
    MST_PRO,
    MST_BASIC
}
