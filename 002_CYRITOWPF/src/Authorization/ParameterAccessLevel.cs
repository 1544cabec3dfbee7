namespace NORNEZO.Authorization;

/// <summary>
/// Minimum access level of a parameter. Ordered: a higher level sees everything a lower one sees.
/// Lite mode works as <see cref="User"/>.
/// </summary>
public enum ParameterAccessLevel
{
    /// <summary>
    /// Comparisons rely on User being lower than SuperUser, so keep this order.
    /// </summary>
    User,
    SuperUser
}
