namespace NORNEZO.Communication.Results;

/// <summary>
/// Power state byte of REQ_SET_POWER_STATE / RE_REQ_GET_POWER_STATE, numbered in declaration order.
/// </summary>
public enum DevicePowerState : byte
{
    /// <summary>
    /// Implicit numbering makes Off 0 and On 1. Inserting a member before On would change the wire
    /// byte.
    /// </summary>
    Off,
    On
}
