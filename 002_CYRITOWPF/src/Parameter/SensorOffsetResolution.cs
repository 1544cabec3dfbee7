/*
 * Decides, per firmware revision and per preset, whether the offset codes A1, A2 and A3 hold whole
 * numbers or tenths, checks offsets against that, and encodes them as integers. UsesDecimals
 * drives both validators and Encode. The preset helpers read a per-code decimal map whose required
 * shape depends on the preset's schema version and device model.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using NORNEZO.Class;
using static NORNEZO.Class.JSONConverter;
namespace NORNEZO.Parameter;

public static class SensorOffsetResolution
{
    public const int CurrentPresetSchemaVersion = 2;
    public const uint LastIntegerFirmwareRevision = 25095;
    public static IReadOnlyList<string> Codes { get; } = Array.AsReadOnly(new[] { "A1", "A2", "A3" });
    public static bool UsesDecimals(uint firmwareRevision) => firmwareRevision > LastIntegerFirmwareRevision;
    public static bool SupportsModel(EDeviceType model) => model is EDeviceType.MST or EDeviceType.MST_AKVmini or EDeviceType.MST_MARTA or EDeviceType.MSTX or EDeviceType.MSTX_MARTA or EDeviceType.MST_5_6;
    public static Dictionary<string, bool> GetModes(NastawConf preset)
    {
        if (!SupportsModel(preset.deviceType)) return new();
        // A stored entry wins. A missing entry, or no map at all, means decimals only for a schema
        // 1 preset of an MSTX device.
        return Codes.ToDictionary(code => code, code => preset.sensorOffsetDecimalModes != null && preset.sensorOffsetDecimalModes.TryGetValue(code, out var decimals) ? decimals : preset.schemaVersion == 1 && preset.deviceType == EDeviceType.MSTX);
    }
    public static bool IsMetadataValid(NastawConf preset)
    {
        if (preset.schemaVersion is < 1 or > CurrentPresetSchemaVersion) return false;
        var modes = preset.sensorOffsetDecimalModes;
        if (modes == null) return preset.schemaVersion == 1 || !SupportsModel(preset.deviceType);
        if (!SupportsModel(preset.deviceType)) return modes.Count == 0;
        // A version 2 preset of a supported model must list all three codes, while version 1 may
        // list any subset. Unknown codes make the map invalid in both versions.
        return modes.Keys.All(code => Codes.Contains(code)) && (preset.schemaVersion == 1 || modes.Count == Codes.Count);
    }
    public static void ValidateValue(string code, decimal value, bool useDecimals)
    {
        if (!CanRepresentValue(value, useDecimals))
            throw new ArgumentOutOfRangeException(code, Localization.LocalizationService.Format("SensorOffset_InvalidValueFormat", code, useDecimals ? 0.1m : 1m));
    }
    public static bool CanRepresentValue(decimal value, bool useDecimals)
    {
        decimal maxAbsolute = useDecimals ? 9.9m : 10m;
        // Example: with decimals, 9.9 and -0.3 pass while 10 and 0.15 fail; without decimals, -10
        // passes and 2.5 fails.
        return value >= -maxAbsolute && value <= maxAbsolute && value == decimal.Round(value, useDecimals ? 1 : 0);
    }
    public static int Encode(string code, decimal value, uint firmwareRevision)
    {
        bool decimals = UsesDecimals(firmwareRevision);
        ValidateFirmwareValue(code, value, firmwareRevision);
        // Example: 2.3 on decimal firmware encodes as 23, and 7 on integer firmware encodes as 7.
        return decimal.ToInt32(value * (decimals ? 10m : 1m));
    }
    public static void ValidateFirmwareValue(string code, decimal value, uint firmwareRevision)
    {
        bool decimals = UsesDecimals(firmwareRevision);
        if (CanRepresentValue(value, decimals))
            return;
        throw new ArgumentOutOfRangeException(code, Localization.LocalizationService.Format("SensorOffset_FirmwareValueInvalidFormat", code, firmwareRevision, decimals ? -9.9m : -10m, decimals ? 9.9m : 10m, decimals ? 0.1m : 1m));
    }
}
