/*
 * Decides what an AccessMode may do. Full allows every AppCapability and shows every parameter.
 * Any other mode gets only the fixed LiteCapabilities set, and parameter visibility is looked up
 * in ParameterAccessProfileRegistry at User level. Configure replaces the registry's profiles, and
 * Clear configures it with an empty sequence.
 */
using System;
using NORNEZO.Class;
using System.Collections.Generic;

namespace NORNEZO.Authorization;

public static class AccessPolicy
{
    public static bool IsParameterAccessProfileConfigured => ParameterAccessProfileRegistry.IsConfigured;

    public static bool HasParameterAccessProfile(EDeviceType deviceType)
        => ParameterAccessProfileRegistry.HasProfile(deviceType);

    /// <summary>
    /// For a non-Full mode, a capability is allowed only if it is listed in LiteCapabilities.
    /// </summary>
    public static bool Allows(AccessMode mode, AppCapability capability)
        => mode == AccessMode.Full || LiteCapabilities.Contains(capability);

    /// <summary>
    /// Full returns every enum value as an array, which also satisfies IReadOnlyCollection.
    /// </summary>
    public static IReadOnlyCollection<AppCapability> GetCapabilities(AccessMode mode)
        => mode == AccessMode.Full ? Enum.GetValues<AppCapability>() : LiteCapabilities;

    internal static void ConfigureParameterAccessProfiles(IEnumerable<ParameterAccessProfile> profiles)
        => ParameterAccessProfileRegistry.Configure(profiles);

    internal static void ClearParameterAccessProfiles()
        => ParameterAccessProfileRegistry.Configure(Array.Empty<ParameterAccessProfile>());

    public static bool IsParameterVisible(AccessMode mode, EDeviceType deviceType, string parameterCode)
    {
        ArgumentNullException.ThrowIfNull(parameterCode);

        if (mode == AccessMode.Full)
            return true;

        // In a non-Full mode a parameter is shown when its device type has no profile at all, or
        // when the profile grants it at User level. For example, MST "A1" is SuperUser and hidden,
        // while a device type without a profile shows everything.
        return !ParameterAccessProfileRegistry.TryGetProfile(deviceType, out var profile)
            || profile.IsVisibleTo(ParameterAccessLevel.User, parameterCode);
    }

    /// <summary>
    /// Returns the UI category for a parameter.
    /// </summary>
    public static ParameterCategory GetParameterCategory(EDeviceType deviceType, string parameterCode)
    {
        ArgumentNullException.ThrowIfNull(parameterCode);

        return ParameterAccessProfileRegistry.TryGetProfile(deviceType, out var profile)
            ? profile.GetCategory(parameterCode)
            : ParameterCategory.Uncategorized;
    }

    /// <summary>
    /// Does nothing for a device type without a profile. Otherwise the profile throws
    /// InvalidOperationException for codes the model does not know.
    /// </summary>
    internal static void ValidateParameterAccessProfile(EDeviceType deviceType, IEnumerable<string> modelParameterCodes)
    {
        ArgumentNullException.ThrowIfNull(modelParameterCodes);

        if (ParameterAccessProfileRegistry.TryGetProfile(deviceType, out var profile))
            profile.ValidateParameterCodes(modelParameterCodes);
    }

    /// <summary>
    /// The capabilities available outside Full mode. Anything not listed needs Full.
    /// </summary>
    private static readonly HashSet<AppCapability> LiteCapabilities = new HashSet<AppCapability>
    {
        AppCapability.OpenParameterSets,
        AppCapability.EditParameterSets,
        AppCapability.ReadParameters,
        AppCapability.WriteConfiguration,
        AppCapability.SetDateAndTime,
        AppCapability.ChangeLanguage,
        AppCapability.SelectCommunicationPort
    };
}
