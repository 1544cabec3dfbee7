/*
 * Builds the time-axis ticks of the recorder lanes for ScottPlot. Regenerate turns the visible
 * range into minutes and picks the smallest spacing from StepMinutes that keeps the labels within
 * the shared width. It then aligns the first tick to a multiple of that spacing and steps forward
 * to the end of the range. ToTime and ToAxis convert between axis values and DateTime in both
 * modes, and Label formats each tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ScottPlot;

namespace NORNEZO.Recorder;

/// <summary>
/// Time ticks for the recorder lanes. Without an origin the axis is in days (OLE date); with an origin
/// it is in minutes from that origin (relative time, the year is not known). The tick spacing follows
/// the given width, so that all lanes get the same ticks.
/// </summary>
public sealed class RecorderTimeTickGenerator : ITickGenerator
{
    private const double MinutesPerDay = 1440;
    /// <summary>
    /// Candidate spacings in minutes, in ascending order, from one minute through 1440 (a day) up
    /// to 525600 (365 days); the loop takes the first one that fits.
    /// </summary>
    private static readonly double[] StepMinutes =
        [1, 2, 5, 10, 15, 30, 60, 120, 180, 360, 720, 1440, 2880, 4320, 10080, 20160, 43200, 86400, 129600, 259200, 525600];

    private readonly DateTime? _origin;
    private readonly Func<float> _width;

    public RecorderTimeTickGenerator(DateTime? origin, Func<float> width)
    {
        _origin = origin;
        _width = width;
    }

    public Tick[] Ticks { get; set; } = [];

    public int MaxTickCount { get; set; } = 1000;

    public void Regenerate(CoordinateRange range, Edge edge, PixelLength size, Paint paint, LabelStyle labelStyle)
    {
        Ticks = [];
        // Min and Max are ordered so an inverted axis is handled like a normal one; an empty or
        // non-finite range leaves Ticks empty.
        double low = Math.Min(range.Min, range.Max), high = Math.Max(range.Min, range.Max);
        if (!double.IsFinite(low) || !double.IsFinite(high) || high <= low)
            return;

        float width = _width();
        // The negated comparison also catches NaN and falls back to this axis's own pixel length.
        if (!(width > 0))
            width = size.Length;
        float labelWidth = labelStyle.Measure(_origin is null ? "8888-88-88" : "88-88", paint).Size.Width;
        // One label slot is the widest-digit template plus 16 px of gap, e.g. 800 px with a 64 px
        // label allows 800 / 80 = 10 ticks.
        int maxTicks = Math.Clamp((int)(width / (labelWidth + 16)), 1, Math.Max(1, MaxTickCount));

        double unitsPerMinute = _origin is null ? 1 / MinutesPerDay : 1;
        double spanMinutes = (high - low) / unitsPerMinute;
        // A whole multiple of the largest step is the fallback when no candidate fits.
        double step = StepMinutes[^1] * Math.Max(1, Math.Ceiling(spanMinutes / maxTicks / StepMinutes[^1]));
        foreach (double candidate in StepMinutes)
        {
            // Smallest candidate with at most maxTicks intervals, e.g. 600 minutes and 10 ticks:
            // 30 gives 20 intervals, 60 gives 10, so the step is 60.
            if (spanMinutes / candidate <= maxTicks)
            {
                step = candidate;
                break;
            }
        }

        try
        {
            DateTime first = ToTime(low);
            // Sub-day steps align to multiples since midnight (first at 10:07, step 15: ceil(607 /
            // 15) = 41, so 10:15); longer steps count whole steps of days from DateTime.MinValue.
            DateTime start = step < MinutesPerDay
                ? first.Date.AddMinutes(Math.Ceiling(first.TimeOfDay.TotalMinutes / step) * step)
                : DateTime.MinValue.AddDays(Math.Ceiling((first - DateTime.MinValue).TotalDays / (step / MinutesPerDay)) * (step / MinutesPerDay));
            var ticks = new List<Tick>();
            for (DateTime time = start; ticks.Count <= maxTicks + 1; time = time.AddMinutes(step))
            {
                double x = ToAxis(time);
                if (x > high)
                    break;
                ticks.Add(Tick.Major(x, Label(time, step)));
            }
            Ticks = ticks.ToArray();
        }
        catch (ArgumentException)
        {
            // The visible range lies outside the dates a DateTime can hold: no ticks.
        }
    }

    private DateTime ToTime(double x) => _origin is { } origin ? origin.AddMinutes(x) : DateTime.FromOADate(x);

    private double ToAxis(DateTime time) => _origin is { } origin ? (time - origin).TotalMinutes : time.ToOADate();

    private string Label(DateTime time, double step)
    {
        string date = time.ToString(_origin is null ? "yyyy-MM-dd" : "MM-dd", CultureInfo.InvariantCulture);
        // Below a day the time goes on a second label line; longer steps show only the date.
        return step < MinutesPerDay
            ? date + "\n" + time.ToString("HH:mm", CultureInfo.InvariantCulture)
            : date;
    }
}
