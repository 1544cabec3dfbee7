namespace NORNEZO.Authorization;

/// <summary>
/// Application access mode: Lite (default, no access code) or Full (unlocked with the access code).
/// </summary>
public enum AccessMode
{
    /// <summary>
    /// Lite is first, so it is the enum's default value (0).
    /// </summary>
    Lite,
    Full
}
