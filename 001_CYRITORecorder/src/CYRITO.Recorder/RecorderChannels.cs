/*
 * Builds a fixed, ordered list of 20 recorder channels once, at type initialization. Each channel
 * pairs a filtered reader with a raw reader. Temperature channels differ in the two readers; every
 * other channel uses the same reader for both.
 */
namespace CYRITO.Recorder;

public static class RecorderChannels
{
    /// <summary>
    /// Returns null when the given bit of the error register is set. For example, errors 0b010 with
    /// bit 1 gives null, while bit 0 keeps the value. A null register keeps the value.
    /// </summary>
    private static double? Temperature(double? value, byte? errors, int bit)
        => errors is { } e && (e & (1 << bit)) != 0 ? null : value;

    /// <summary>
    /// Shifts and masks one bit to 0 or 1, so value 0b0100 with bit 2 gives 1. A null value gives
    /// null.
    /// </summary>
    private static double? Bit(byte? value, int bit)
        => value is { } v ? (v >> bit) & 1 : null;

    private static IReadOnlyList<RecorderChannel> Create()
    {
        var channels = new List<RecorderChannel>
        {
            new("TempA1", "Recorder_TempA1", RecorderChannelKind.Temperature,
                r => Temperature(r.TempA1, r.TSErrReg, 0), r => r.TempA1),
            new("TempA2", "Recorder_TempA2", RecorderChannelKind.Temperature,
                r => Temperature(r.TempA2, r.TSErrReg, 1), r => r.TempA2),
            new("TempA3", "Recorder_TempA3", RecorderChannelKind.Temperature,
                r => Temperature(r.TempA3, r.TSErrReg, 2), r => r.TempA3),
        };

        // DO1 to DO7 come from bits 0 to 6 of DOReg.
        for (var bit = 0; bit < 7; bit++)
        {
            // Copies the loop variable so each lambda captures its own bit rather than the shared
            // counter.
            var b = bit;
            channels.Add(new($"DO{bit + 1}", $"Recorder_DO{bit + 1}", RecorderChannelKind.Digital,
                r => Bit(r.DOReg, b), r => Bit(r.DOReg, b)));
        }

        channels.Add(new("DI1", "Recorder_DI1", RecorderChannelKind.Digital,
            r => Bit(r.DIReg, 0), r => Bit(r.DIReg, 0)));

        channels.Add(new("DI2", "Recorder_DI2", RecorderChannelKind.Digital,
            r => r.DI2.HasValue ? r.DI2.Value : null,
            r => r.DI2.HasValue ? r.DI2.Value : null));

        channels.Add(new("NightMode", "Recorder_NightMode", RecorderChannelKind.Digital,
            r => r.NightMode.HasValue ? r.NightMode.Value : null,
            r => r.NightMode.HasValue ? r.NightMode.Value : null));

        channels.Add(new("WorkingMode", "Recorder_WorkingMode", RecorderChannelKind.State,
            r => r.WorkingMode.HasValue ? r.WorkingMode.Value : null,
            r => r.WorkingMode.HasValue ? r.WorkingMode.Value : null));

        channels.Add(new("CoolingPhase", "Recorder_CoolingPhase", RecorderChannelKind.State,
            r => r.CoolingPhase.HasValue ? r.CoolingPhase.Value : null,
            r => r.CoolingPhase.HasValue ? r.CoolingPhase.Value : null));

        for (var bit = 0; bit < 3; bit++)
        {
            var b = bit;
            // These are the same TSErrReg bits that Temperature uses to null out TempA1 to TempA3.
            channels.Add(new($"SensorErrorA{bit + 1}", $"Recorder_SensorErrorA{bit + 1}", RecorderChannelKind.Digital,
                r => Bit(r.TSErrReg, b), r => Bit(r.TSErrReg, b)));
        }

        for (var bit = 0; bit < 2; bit++)
        {
            var b = bit;
            // Bit 0 is named AlarmA1 and bit 1 is named AlarmA3, so there is no AlarmA2.
            channels.Add(new($"AlarmA{bit switch { 0 => 1, _ => 3 }}", $"Recorder_AlarmA{bit switch { 0 => 1, _ => 3 }}",
                RecorderChannelKind.Digital,
                r => Bit(r.AlarmReg, b), r => Bit(r.AlarmReg, b)));
        }

        return channels.AsReadOnly();
    }

    public static IReadOnlyList<RecorderChannel> All { get; } = Create();
}
