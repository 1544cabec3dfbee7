namespace NORNEZO.Authorization;

/// <summary>
/// Outcome of an attempt to unlock Full mode (<see cref="FullModeUnlockResult"/>).
/// RetryLater: the attempt was refused without checking the code; see RetryAfter.
/// </summary>
public enum FullModeUnlockStatus
{
    /// <summary>
    /// The first three members match AccessCodeVerificationStatus value for value. RetryLater is
    /// added last.
    /// </summary>
    Success,
    InvalidCode,
    ConfigurationUnavailable,
    RetryLater
}
