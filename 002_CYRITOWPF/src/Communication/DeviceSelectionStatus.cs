namespace NORNEZO.Communication;

/// <summary>
/// Outcome of <see cref="DeviceSelectionVerifier.VerifyAsync"/>.
/// </summary>
internal enum DeviceSelectionStatus
{
    /// <summary>
    /// The selected model does not use the named serial protocol, so no name is read.
    /// </summary>
    NotRequired,
    IdentificationUnavailable,
    Match,
    Mismatch
}
