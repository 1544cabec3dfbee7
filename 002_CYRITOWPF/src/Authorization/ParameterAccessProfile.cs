/*
 * Holds one device type's map from parameter code to minimum access level and to UI category. Both
 * are built once in the constructor and exposed read-only. The constructor rejects blank, padded
 * or duplicate codes and undefined enum values, so both dictionaries always have the same keys.
 * Lookups are ordinal and case-sensitive, so "lc" does not match "LC". Unknown codes resolve to
 * SuperUser and Uncategorized. ValidateParameterCodes cross-checks the profile against a model's
 * code list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NORNEZO.Class;

namespace NORNEZO.Authorization;

public sealed class ParameterAccessProfile
{
    private readonly IReadOnlyDictionary<string, ParameterAccessLevel> _parameters;
    private readonly IReadOnlyDictionary<string, ParameterCategory> _categories;

    public ParameterAccessProfile(EDeviceType deviceType, IEnumerable<ParameterAccessRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        DeviceType = deviceType;
        var parameters = new Dictionary<string, ParameterAccessLevel>(StringComparer.Ordinal);
        var categories = new Dictionary<string, ParameterCategory>(StringComparer.Ordinal);

        foreach (var rule in rules)
        {
            // Whitespace-only codes are caught here, before the trim check below.
            if (string.IsNullOrWhiteSpace(rule.ParameterCode))
                throw new ArgumentException("A parameter access rule must have a parameter code.", nameof(rules));
            // Rejects padding such as " LC", whose trimmed form differs, since ordinal lookups
            // would never match the unpadded code.
            if (!string.Equals(rule.ParameterCode, rule.ParameterCode.Trim(), StringComparison.Ordinal))
                throw new ArgumentException("A parameter code cannot contain leading or trailing whitespace.", nameof(rules));
            // Catches integers cast to the enum that match no declared member.
            if (!Enum.IsDefined(typeof(ParameterAccessLevel), rule.MinimumAccessLevel))
                throw new ArgumentException($"Unknown parameter access level: {rule.MinimumAccessLevel}.", nameof(rules));
            if (!Enum.IsDefined(typeof(ParameterCategory), rule.Category))
                throw new ArgumentException($"Unknown parameter category: {rule.Category}.", nameof(rules));
            // TryAdd fails on a repeated code. The category Add follows only after it succeeds, so
            // it cannot meet a duplicate.
            if (!parameters.TryAdd(rule.ParameterCode, rule.MinimumAccessLevel))
                throw new ArgumentException($"Duplicate parameter access rule for {deviceType}/{rule.ParameterCode}.", nameof(rules));
            categories.Add(rule.ParameterCode, rule.Category);
        }

        // The mutable dictionaries are held only through these wrappers, so the rules cannot
        // change after construction.
        _parameters = new ReadOnlyDictionary<string, ParameterAccessLevel>(parameters);
        _categories = new ReadOnlyDictionary<string, ParameterCategory>(categories);
    }

    public EDeviceType DeviceType { get; }

    public IReadOnlyDictionary<string, ParameterAccessLevel> Parameters => _parameters;

    public IReadOnlyDictionary<string, ParameterCategory> Categories => _categories;

    public ParameterAccessLevel GetMinimumAccessLevel(string parameterCode)
    {
        ArgumentNullException.ThrowIfNull(parameterCode);
        // A code the profile does not list requires SuperUser, so such codes stay hidden at User
        // level.
        return _parameters.TryGetValue(parameterCode, out var level)
            ? level
            : ParameterAccessLevel.SuperUser;
    }

    /// <summary>
    /// Compares enum values numerically. The answer therefore depends on ParameterAccessLevel
    /// members being declared in increasing order of access.
    /// </summary>
    public bool IsVisibleTo(ParameterAccessLevel accessLevel, string parameterCode)
        => accessLevel >= GetMinimumAccessLevel(parameterCode);

    /// <summary>
    /// Returns the explicit UI category for a parameter, or Uncategorized when absent.
    /// </summary>
    public ParameterCategory GetCategory(string parameterCode)
    {
        ArgumentNullException.ThrowIfNull(parameterCode);
        return _categories.TryGetValue(parameterCode, out var category)
            ? category
            : ParameterCategory.Uncategorized;
    }

    internal void ValidateParameterCodes(IEnumerable<string> modelParameterCodes)
    {
        ArgumentNullException.ThrowIfNull(modelParameterCodes);

        // Checks in one direction only. Every profile code must exist in the model, while model
        // codes absent from the profile are allowed and fall back to SuperUser. Duplicates in the
        // input collapse in the set, and the unknown codes are sorted so the message is stable.
        var registeredCodes = new HashSet<string>(modelParameterCodes, StringComparer.Ordinal);
        var unknown = _parameters.Keys
            .Where(code => !registeredCodes.Contains(code))
            .OrderBy(code => code, StringComparer.Ordinal)
            .ToArray();
        if (unknown.Length != 0)
        {
            throw new InvalidOperationException(
                $"Parameter access profile for {DeviceType} contains unknown parameter codes: " +
                string.Join(", ", unknown));
        }
    }
}
