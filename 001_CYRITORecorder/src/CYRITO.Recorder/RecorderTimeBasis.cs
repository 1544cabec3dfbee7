/*
 * Three recorder time bases, numbered 0 to 2 in declared order.
 */
namespace CYRITO.Recorder;

public enum RecorderTimeBasis {
    Absolute,
    MissingYear,
    FileDataTime
}
