using System;
using System.Collections.Generic;
using System.Linq;
using NORNEZO.Class;

namespace NORNEZO.Authorization;

/// <summary>
/// The parameter access profiles in force, one per device type. Empty until configured at start.
/// </summary>
internal static class ParameterAccessProfileRegistry
{
    /// <summary>
    /// Configure swaps in a whole new dictionary. volatile lets other threads see the new one,
    /// never a partly built one. Duplicate device types make ToDictionary throw before the old
    /// profiles are replaced.
    /// </summary>
    private static volatile IReadOnlyDictionary<EDeviceType, ParameterAccessProfile> _profiles =
        new Dictionary<EDeviceType, ParameterAccessProfile>();

    /// <summary>
    /// An empty configuration counts as not configured.
    /// </summary>
    public static bool IsConfigured => _profiles.Count > 0;

    public static bool HasProfile(EDeviceType deviceType) => _profiles.ContainsKey(deviceType);

    public static bool TryGetProfile(EDeviceType deviceType, out ParameterAccessProfile profile)
        => _profiles.TryGetValue(deviceType, out profile);

    /// <summary>
    /// Replaces all profiles. An empty sequence clears them; two profiles for one device type are refused.
    /// </summary>
    public static void Configure(IEnumerable<ParameterAccessProfile> profiles)
        => _profiles = profiles.ToDictionary(profile => profile.DeviceType);
}
