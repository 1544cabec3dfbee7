using System.Collections.Generic;
using CYRITO.Recorder;

namespace NORNEZO.Recorder;

/// <summary>
/// Values of one plotted trace at a time position: a line is read between its samples,
/// a step series keeps the value of its last sample. Overlapping segments give one value each.
/// </summary>
internal sealed class RecorderTraceLookup
{
    private readonly IReadOnlyList<RecorderSeriesSegment> _segments;
    private readonly bool _isStep;

    internal RecorderTraceLookup(IReadOnlyList<RecorderSeriesSegment> segments, bool isStep)
    {
        _segments = segments;
        _isStep = isStep;
    }

    /// <summary>
    /// Each segment whose X range holds x adds one value, so the list is empty when none does. X is
    /// taken as ascending within a segment.
    /// </summary>
    internal IReadOnlyList<double> FindSamples(double x)
    {
        var values = new List<double>();
        if (!double.IsFinite(x))
            return values;

        foreach (RecorderSeriesSegment segment in _segments)
        {
            double[] xs = segment.X;
            // Points outside a segment's first and last X are skipped, so after this check
            // LastAtOrBefore never returns -1.
            if (xs.Length == 0 || x < xs[0] || x > xs[^1])
                continue;

            int i = LastAtOrBefore(xs, x);
            double[] ys = segment.Y;
            // i + 1 is read only when xs[i] is below x, and then x is below xs[^1], so that index
            // exists and the divisor is positive. Example: xs {0, 10}, ys {2, 6}, x 5 gives 2 + 4
            // * 5 / 10 = 4.
            values.Add(_isStep || xs[i] == x
                ? ys[i]
                : ys[i] + (ys[i + 1] - ys[i]) * (x - xs[i]) / (xs[i + 1] - xs[i]));
        }
        return values;
    }

    /// <summary>
    /// Binary search for the last index whose value is not above x. It returns -1 when every value
    /// is above x, and the last of equal values when there are duplicates.
    /// </summary>
    private static int LastAtOrBefore(double[] xs, double x)
    {
        int left = 0, right = xs.Length;
        while (left < right)
        {
            int middle = left + (right - left) / 2;
            if (xs[middle] <= x)
                left = middle + 1;
            else
                right = middle;
        }
        return left - 1;
    }
}
