namespace NORNEZO.Authorization;

/// <summary>
/// Access level and UI category of one parameter code in a <see cref="ParameterAccessProfile"/>.
/// </summary>
public sealed record ParameterAccessRule(
    string ParameterCode,
    ParameterAccessLevel MinimumAccessLevel,
    ParameterCategory Category);
