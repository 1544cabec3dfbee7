/*
 * Builds the fixed set of parameter access profiles. MST and MST_5_6 get identical rule lists,
 * each from its own CreateMstRules call, and MSTX gets a separate, wider list. CreateRules expands
 * one access level and category over a list of codes. ParameterAccessProfile then indexes the
 * rules by code. Codes missing from a profile fall back there to SuperUser and Uncategorized.
 */
using System.Collections.Generic;
using NORNEZO.Class;

namespace NORNEZO.Authorization;

public static class ApprovedParameterAccessProfiles
{
    /// <summary>
    /// Built once when the type initializes. A blank, padded or duplicated code in a list makes the
    /// ParameterAccessProfile constructor throw, which surfaces as a TypeInitializationException on
    /// first access.
    /// </summary>
    public static IReadOnlyCollection<ParameterAccessProfile> All { get; } = new List<ParameterAccessProfile>
    {
        new ParameterAccessProfile(EDeviceType.MST, CreateMstRules()),
        new ParameterAccessProfile(EDeviceType.MST_5_6, CreateMstRules()),
        new ParameterAccessProfile(EDeviceType.MSTX, CreateMstxRules())
    }.AsReadOnly();

    /// <summary>
    /// The order of groups does not affect lookups. Only uniqueness of codes across the whole
    /// returned list matters, because the profile rejects duplicates.
    /// </summary>
    private static ParameterAccessRule[] CreateMstRules()
    {
        var rules = new List<ParameterAccessRule>();
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.General, "LC"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Temperature,
            "AF", "AH", "Hi", "tc"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Compressor,
            "FA", "Fi", "CE"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Sensors,
            "FC", "CA", "F0"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Defrost,
            "Ei", "FE", "EC", "EF", "EH", "HH", "EE"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Fans,
            "HA", "CC", "HF", "CB"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Alarms,
            "8A", "88", "8C", "80", "8E", "8F"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.NightMode,
            "HE", "tn", "n1", "n2", "n3", "n4"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.DataLogger,
            "5t"));

        // From here on the codes need SuperUser, so AccessPolicy hides them outside Full mode.
        // Categories are shared across levels: Fans and Alarms also hold User codes above.
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Fans,
            "A8", "AC", "A0"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Alarms,
            "CI", "8L"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Sensors,
            "A1", "A2", "A3", "o1", "o2", "o3"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Advanced,
            "Ad", "bC", "br", "ti"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.WorkdaySchedule,
            "E1", "E2", "E3", "E4", "E5", "E6"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.NonWorkdaySchedule,
            "H1", "H2", "i1", "i2", "i3", "i4", "i5", "i6", "rt"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Lighting,
            "8n", "8t"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.InputsOutputs,
            "8i"));
        // "Ed" is the only Defrost code that needs SuperUser; the other Defrost codes are User.
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Defrost,
            "Ed"));

        return rules.ToArray();
    }

    /// <summary>
    /// Differs from the MST list as follows. A8/AC/A0 under Fans, CI/8L under Alarms, and both
    /// schedule groups are User level here. Defrost adds "Et", Advanced adds "0A"/"0b" (SuperUser)
    /// and "rE"/"nt" (User), Lighting adds "8u", and InputsOutputs adds P0–P9, "8r", "8b" and "8y".
    /// </summary>
    private static ParameterAccessRule[] CreateMstxRules()
    {
        var rules = new List<ParameterAccessRule>();
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.General, "LC"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Temperature,
            "AF", "AH", "Hi", "tc"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.NightMode,
            "HE", "tn", "n1", "n2", "n3", "n4"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Compressor,
            "FA", "Fi", "CE"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Sensors,
            "FC", "CA", "F0"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Defrost,
            "Ei", "FE", "EC", "EF", "EH", "HH", "EE", "Et"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Fans,
            "HA", "CC", "HF", "CB", "A8", "AC", "A0"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Alarms,
            "CI", "8A", "88", "8C", "80", "8E", "8F", "8L"));

        // Sensor calibration-style codes A1–A3 and o1–o3 stay SuperUser, as in the MST list.
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Sensors,
            "A1", "A2", "A3", "o1", "o2", "o3"));
        // Sits among SuperUser groups but is User level, matching MST.
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.DataLogger,
            "5t"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Advanced,
            "Ad", "bC", "br", "ti", "0A", "0b"));
        // Advanced is split: these two codes are visible in a non-Full mode, while the rest of
        // Advanced needs Full.
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.Advanced,
            "rE", "nt"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.WorkdaySchedule,
            "E1", "E2", "E3", "E4", "E5", "E6"));
        rules.AddRange(CreateRules(ParameterAccessLevel.User, ParameterCategory.NonWorkdaySchedule,
            "H1", "H2", "i1", "i2", "i3", "i4", "i5", "i6", "rt"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Lighting,
            "8n", "8t", "8u"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.InputsOutputs,
            "8i", "P0", "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9",
            "8r", "8b", "8y"));
        rules.AddRange(CreateRules(ParameterAccessLevel.SuperUser, ParameterCategory.Defrost,
            "Ed"));

        return rules.ToArray();
    }

    /// <summary>
    /// Creates one rule per code with the shared level and category, keeping the argument order. An
    /// empty code list gives an empty array.
    /// </summary>
    private static ParameterAccessRule[] CreateRules(
        ParameterAccessLevel accessLevel,
        ParameterCategory category,
        params string[] parameterCodes)
    {
        var rules = new ParameterAccessRule[parameterCodes.Length];
        for (int i = 0; i < parameterCodes.Length; i++)
            rules[i] = new ParameterAccessRule(parameterCodes[i], accessLevel, category);

        return rules;
    }
}
