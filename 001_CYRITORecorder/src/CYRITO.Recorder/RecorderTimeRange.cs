/*
 * Spans that RecorderTimeline.GetTimeRange counts back from the last point's time.
 */
namespace CYRITO.Recorder;

public enum RecorderTimeRange {
    Day,
    ThreeDays,
    Week,
    Month,
    TwoMonths
}
