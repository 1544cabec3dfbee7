using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.LayoutEngines;

namespace NORNEZO.Recorder;

/// <summary>
/// Lays out stacked plots with one common left and right padding (the widest one of the visible plots),
/// so that their data areas and time axes line up.
/// </summary>
public sealed class RecorderAlignedPlotLayout : ILayoutEngine
{
    private readonly Func<(Plot Plot, PixelSize Size)[]> _plots;
    private readonly Automatic _automatic = new();
    private readonly Dictionary<Plot, (float Left, float Right)> _applied = [];
    private (float Left, float Right) _padding = (float.NaN, float.NaN);

    public RecorderAlignedPlotLayout(Func<(Plot, PixelSize)[]> plots)
    {
        _plots = plots;
    }

    public event Action? HorizontalPaddingChanged;

    /// <summary>
    /// Every plot gets the widest left and right padding among itself and the other measured plots,
    /// but keeps its own top and bottom. Example: own left 40, another plot's left 55, so both use
    /// 55.
    /// </summary>
    public Layout GetLayout(PixelRect figureRect, Plot plot, Paint paint)
    {
        Layout own = _automatic.GetLayout(figureRect, plot, paint);
        float left = own.DataRect.Left - figureRect.Left;
        float right = figureRect.Right - own.DataRect.Right;
        foreach ((Plot other, PixelSize size) in _plots())
        {
            // The negated comparisons also skip sizes that are NaN, as well as plots that are not
            // laid out yet.
            if (ReferenceEquals(other, plot) || !(size.Width > 0) || !(size.Height > 0))
                continue;
            PixelRect rect = new(size);
            Layout layout = _automatic.GetLayout(rect, other, paint);
            left = Math.Max(left, layout.DataRect.Left - rect.Left);
            right = Math.Max(right, rect.Right - layout.DataRect.Right);
        }

        // The padding starts as NaN, and NaN never compares equal, so the first layout always
        // counts as a change.
        bool changed = (left, right) != _padding;
        _padding = (left, right);
        _applied[plot] = _padding;
        PixelPadding padding = new(left, right,
                                   figureRect.Bottom - own.DataRect.Bottom,
                                   own.DataRect.Top - figureRect.Top);
        Layout aligned = new FixedPadding(padding).GetLayout(figureRect, plot, paint);
        // Raised only after the own layout is done, so handlers can re-layout the other plots
        // using the new common padding.
        if (changed)
            HorizontalPaddingChanged?.Invoke();
        return aligned;
    }

    /// <summary>True when the plot was last laid out with another padding than the common one.</summary>
    public bool NeedsAlignment(Plot plot)
        => !_applied.TryGetValue(plot, out var applied) || applied != _padding;
}
