namespace NORNEZO.Communication.Results;

/// <summary>
/// Defrost order byte of REQ_SET_DEFROST_FORCE / RE_REQ_GET_DEFROST_FORCE.
/// </summary>
public enum DEFROST_FORCE : byte
{
    /// <summary>
    /// Explicit values fix the byte sent or received on the wire.
    /// </summary>
    NoOrder = 0,
    ActiveOrder = 1
}
