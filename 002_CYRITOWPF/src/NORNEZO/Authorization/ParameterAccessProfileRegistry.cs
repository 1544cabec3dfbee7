using System;
using System.Collections.Generic;
using NORNEZO.Class;

namespace NORNEZO.Authorization;

/// <summary>
/// The parameter access profiles in force, one per device type. Empty until configured at start.
/// </summary>
internal static class ParameterAccessProfileRegistry
{
    private static volatile IReadOnlyDictionary<EDeviceType, ParameterAccessProfile> _profiles =
        new Dictionary<EDeviceType, ParameterAccessProfile>();

    public static bool IsConfigured => _profiles.Count > 0;

    public static bool HasProfile(EDeviceType deviceType) => _profiles.ContainsKey(deviceType);

    public static bool TryGetProfile(EDeviceType deviceType, out ParameterAccessProfile profile)
        => _profiles.TryGetValue(deviceType, out profile);

    /// <summary>
    /// Replaces all profiles. An empty sequence clears them. Two profiles for one device type are refused.
    /// </summary>
    public static void Configure(IEnumerable<ParameterAccessProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        var byDeviceType = new Dictionary<EDeviceType, ParameterAccessProfile>();
        foreach (var profile in profiles)
        {
            ArgumentNullException.ThrowIfNull(profile, nameof(profiles));
            if (!byDeviceType.TryAdd(profile.DeviceType, profile))
                throw new ArgumentException($"Duplicate parameter access profile for {profile.DeviceType}.", nameof(profiles));
        }

        _profiles = byDeviceType;
    }
}
