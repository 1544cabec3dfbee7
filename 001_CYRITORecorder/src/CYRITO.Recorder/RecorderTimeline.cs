/*
 * Places a dataset's records on one X axis for plotting and marks a break before each gap or
 * backward step. Build picks calendar dates, minutes from the first record, or plain record
 * positions, and Resolve supplies each record's DateTime. The median positive step becomes the
 * typical interval used to count gaps. GetTimeRange reads the chosen axis back to turn a day, week
 * or month ending at the last point into an X span.
 */
namespace CYRITO.Recorder;

public readonly record struct RecorderTimelinePoint(double X, bool BreakBefore, DateTime? Time);

// X is in days (OLE date) for calendar time, in minutes from the first record for relative time,
// and the record position when the record times cannot be placed on a time axis.
public sealed class RecorderTimeline {
    /// <summary>
    /// Year given to yearless records on a relative axis. X is measured from the first record, so
    /// this year only decides which dates exist; 2000 is a leap year, so February 29 resolves.
    /// </summary>
    private const int RelativeYear = 2000;
    private const double GapFactor = 1.5;
    /// <summary>
    /// First record's time on a relative axis, otherwise null; UsesRelativeTime and GetTimeRange
    /// tell the axis kind from it.
    /// </summary>
    private readonly DateTime? _origin;

    private RecorderTimeline(
        RecorderTimelinePoint[] points,
        bool usesCalendarTime,
        DateTime? origin,
        TimeSpan? typicalInterval,
        int gaps,
        int discontinuities) {
        Points = points.AsReadOnly();
        UsesCalendarTime = usesCalendarTime;
        _origin = origin;
        TypicalInterval = typicalInterval;
        Gaps = gaps;
        Discontinuities = discontinuities;
    }

    public IReadOnlyList<RecorderTimelinePoint> Points { get; }

    public bool UsesCalendarTime { get; }

    public bool UsesRelativeTime => _origin is not null;

    public TimeSpan? TypicalInterval { get; }

    public int Gaps { get; }

    public int Discontinuities { get; }

    public static RecorderTimeline Build(RecorderDataset dataset, int? referenceYear, bool allowYearRollover) {
        var records = dataset.Records;
        var calendar = !dataset.HasMissingYear || referenceYear is not null;
        // Relative time needs every record to lack a year. A mix of records with and without a
        // year, and no reference year, leaves both flags false.
        var relative = !calendar && records.All(r => r.Time.Year is null);
        var times = calendar || relative
            ? Resolve(records, calendar ? referenceYear : RelativeYear, allowYearRollover)
            : null;
        if (times is null || times.Length == 0)
            return new(records.Select((_, i) => new RecorderTimelinePoint(i, false, null)).ToArray(), false, null, null, 0, 0);

        // steps[i] runs from record i to record i+1, because after Skip(1) Select's index i names
        // the previous record.
        var steps = times.Skip(1).Select((time, i) => time - times[i]).ToArray();
        var positive = steps.Where(step => step > TimeSpan.Zero).Order().ToArray();
        // Upper median of the positive steps: steps of 5, 5, 6 and 60 minutes give index 4/2 = 2,
        // which is 6 minutes.
        TimeSpan? typical = positive.Length == 0 ? null : positive[positive.Length / 2];

        var points = new RecorderTimelinePoint[times.Length];
        int gaps = 0, discontinuities = 0;
        for (var i = 0; i < times.Length; i++) {
            // With a typical step of 6 minutes the limit is 9 minutes, so a 10-minute step is a
            // gap and a 9-minute one is not.
            var gap = i > 0 && typical is { } interval && steps[i - 1] > interval * GapFactor;
            var backwards = i > 0 && steps[i - 1] < TimeSpan.Zero;
            if (gap) gaps++;
            if (backwards) discontinuities++;
            points[i] = relative
                ? new((times[i] - times[0]).TotalMinutes, gap || backwards, null)
                : new(times[i].ToOADate(), gap || backwards, times[i]);
        }

        return new(points, calendar, relative ? times[0] : null, typical, gaps, discontinuities);
    }

    public (double, double) GetTimeRange(RecorderTimeRange range) {
        // Max throws on an empty timeline. X is turned back into a DateTime so that months can be
        // subtracted in calendar terms.
        var right = Points.Max(p => p.X);
        var end = UsesCalendarTime ? DateTime.FromOADate(right)
            : _origin is { } origin ? origin.AddMinutes(right)
            : throw new InvalidOperationException("The timeline has no time axis.");
        var start = range switch {
            RecorderTimeRange.Day => end.AddDays(-1),
            RecorderTimeRange.ThreeDays => end.AddDays(-3),
            RecorderTimeRange.Week => end.AddDays(-7),
            RecorderTimeRange.Month => end.AddMonths(-1),
            RecorderTimeRange.TwoMonths => end.AddMonths(-2),
            _ => throw new ArgumentOutOfRangeException(nameof(range))
        };
        return (UsesCalendarTime ? start.ToOADate() : (start - _origin!.Value).TotalMinutes, right);
    }

    // Year for records without one: the given year, moved on by one each time the month/day goes back
    // (New Year) when rollover is allowed. Null when a record's date does not exist in its year.
    private static DateTime[]? Resolve(IReadOnlyList<RecorderRecord> records, int? year, bool allowYearRollover) {
        var times = new DateTime[records.Count];
        try {
            for (var i = 0; i < records.Count; i++) {
                var time = records[i].Time;
                // Only a yearless record can advance the year, and it is compared with the
                // previous record whatever that record's year. With year 2023, December 31 then
                // January 1 puts January 1 in 2024; a null year stays null.
                if (time.Year is null && allowYearRollover && i > 0
                    && (time.Month, time.Day).CompareTo((records[i - 1].Time.Month, records[i - 1].Time.Day)) < 0)
                    year++;
                times[i] = time.ToDateTime(year)!.Value;
            }
        } catch (ArgumentOutOfRangeException) {
            return null;
        }

        return times;
    }
}
