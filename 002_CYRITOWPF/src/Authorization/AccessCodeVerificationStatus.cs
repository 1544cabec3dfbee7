namespace NORNEZO.Authorization;

/// <summary>
/// Outcome of <see cref="AccessCodeVerifier"/>.
/// </summary>
public enum AccessCodeVerificationStatus
{
    /// <summary>
    /// ConfigurationUnavailable is distinct from InvalidCode because the code was never checked.
    /// </summary>
    Success,
    InvalidCode,
    ConfigurationUnavailable
}
