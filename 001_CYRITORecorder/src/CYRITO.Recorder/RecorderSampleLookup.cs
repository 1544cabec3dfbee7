/*
 * Maps an X coordinate to the nearest timeline sample, or to null when that sample is too far
 * away. The constructor builds a sorted array of finite X positions once, keeping only the last
 * sample for each repeated X, and derives distance tolerances from the timeline's typical
 * interval. FindNearest then binary-searches that array.
 */
namespace CYRITO.Recorder;

public readonly record struct RecorderSamplePosition(int RecordPosition, double X);

public sealed class RecorderSampleLookup {
    private readonly RecorderSamplePosition[] _samples;
    private readonly int _count;
    private readonly double _halfInterval;
    private readonly double _connectedInterval;

    public RecorderSampleLookup(RecorderTimeline timeline) {
        _samples = timeline.Points
            .Select((point, i) => new RecorderSamplePosition(i, point.X))
            .Where(point => double.IsFinite(point.X))
            .OrderBy(point => point.X)
            .ToArray();

        var count = 0;
        foreach (var sample in _samples) {
            if (count > 0 && _samples[count - 1].X == sample.X)
                _samples[count - 1] = sample;
            else
                _samples[count++] = sample;
        }

        _count = count;

        // The interval is in days for calendar time, in minutes for relative time, and 1
        // otherwise; with no typical interval it is infinite, so every lookup matches.
        var interval = timeline.UsesCalendarTime || timeline.UsesRelativeTime
            ? timeline.TypicalInterval is { } typical
                ? timeline.UsesCalendarTime ? typical.TotalDays : typical.TotalMinutes
                : double.PositiveInfinity
            : 1.0;
        _halfInterval = interval / 2;
        _connectedInterval = interval * 1.5;
    }

    public RecorderSamplePosition? FindNearest(double x) {
        if (!double.IsFinite(x) || _count == 0)
            return null;

        // Lower-bound search: left ends at the first sample with X at or above x, or at _count if
        // there is none.
        int left = 0, right = _count;
        while (left < right) {
            var middle = left + (right - left) / 2;
            if (_samples[middle].X < x)
                left = middle + 1;
            else
                right = middle;
        }

        var i = left == _count ? _count - 1 : left;
        // Ties go to the earlier sample; for example, samples at 0 and 2 with x = 1 return the one
        // at 0.
        if (left > 0 && x - _samples[left - 1].X <= _samples[i].X - x)
            i = left - 1;

        var point = _samples[i];
        // If x sits between two samples no more than 1.5 intervals apart, the nearest one is
        // returned at any distance; otherwise it must lie within half an interval.
        var connected = left > 0 && left < _count && _samples[left].X - _samples[left - 1].X <= _connectedInterval;
        return connected || Math.Abs(point.X - x) <= _halfInterval ? point : null;
    }
}
