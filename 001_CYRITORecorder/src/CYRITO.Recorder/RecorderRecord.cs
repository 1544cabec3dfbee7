/*
 * Describes one decoded recorder sample: its index, timestamp and time basis, three optional
 * temperatures, optional byte registers and mode flags, and a raw byte buffer. Optional values
 * left unset stay null.
 */
namespace CYRITO.Recorder;

public sealed record RecorderRecord {
    public int Index { get; init; }

    public RecorderTimestamp Time { get; init; } = new RecorderTimestamp(null, 1, 1, 0, 0);

    public RecorderTimeBasis TimeBasis { get; init; }

    public double? TempA1 { get; init; }

    public double? TempA2 { get; init; }

    public double? TempA3 { get; init; }

    public byte? TSErrReg { get; init; }

    public byte? DOReg { get; init; }

    public byte? DIReg { get; init; }

    public byte? DI2 { get; init; }

    public byte? WorkingMode { get; init; }

    public byte? CoolingPhase { get; init; }

    public byte? AlarmReg { get; init; }

    public byte? NightMode { get; init; }

    public ReadOnlyMemory<byte> RawData { get; init; }
}
