using System;

/// <summary>
/// Provides helper methods for working with enumeration flags.
/// </summary>
public static class EnumHelper
{
    /// <summary>
    /// Validates whether the specified enum value is a valid flag of the enum type.
    /// </summary>
    /// <typeparam name="TEnum">The type of the enum to validate.</typeparam>
    /// <param name="value">The enum value to validate.</param>
    /// <returns>True if the enum value is a valid flag; otherwise, false.</returns>
    public static bool IsValidFlag<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        // Union of every defined member's bits; with members 1, 2 and 4 it is 7.
        ulong validMask = 0;
        foreach (var enumValue in Enum.GetValues(typeof(TEnum)))
            validMask |= Convert.ToUInt64(enumValue);

        var valueBits = Convert.ToUInt64(value);
        // A value passes only if it has no bits outside that union, so 5 passes and 8 fails. Zero
        // always passes.
        return (valueBits & ~validMask) == 0;
    }
}
