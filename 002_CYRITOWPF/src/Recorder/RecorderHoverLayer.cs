/*
 * Draws the hover overlay of a recorder plot from a RecorderHoverFrame. SetFrame stores the frame
 * and requests a redraw. OnRender paints the vertical line and sample markers clipped to the
 * viewport, an optional value box near the pointer, and a time box. A null frame clears the
 * overlay.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NORNEZO.Recorder;

/// <summary>
/// Drawn over a plot: the hover line with the sample markers, the time under the plot
/// and, on the plot under the pointer, the values of the traces.
/// </summary>
public sealed class RecorderHoverLayer : FrameworkElement
{
    /// <summary>
    /// The brushes and pens are frozen, so these shared static instances are immutable and can be
    /// used from any thread.
    /// </summary>
    private static readonly Brush LineBrush = FrozenBrush("#99455A64");
    private static readonly Brush BoxBrush = FrozenBrush("#F2FFFFFF");
    private static readonly Brush TextBrush = FrozenBrush("#212121");
    private static readonly Pen LinePen = FrozenPen(LineBrush, 1);
    private static readonly Pen BoxPen = FrozenPen(FrozenBrush("#90A4AE"), 1);
    private static readonly Pen MarkerPen = FrozenPen(Brushes.White, 1.5);
    private static readonly Typeface Font = new("Segoe UI");
    private const double FontSize = 12;
    private const double Padding = 4;
    private RecorderHoverFrame? _frame;

    public RecorderHoverLayer()
    {
        // Hit testing is off so that pointer input reaches the plot beneath the layer.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public static Brush FrozenBrush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    internal void SetFrame(RecorderHoverFrame? frame)
    {
        // Skips the redraw only when the overlay is already cleared. Any other call repaints, even
        // with an unchanged frame.
        if (frame is null && _frame is null)
            return;
        _frame = frame;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        RecorderHoverFrame? frame = _frame;
        if (frame is null)
            return;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // With an empty viewport the line, markers and values are skipped, but the time box is
        // still drawn.
        if (!frame.Viewport.IsEmpty)
        {
            dc.PushClip(new RectangleGeometry(frame.Viewport));
            dc.DrawLine(LinePen, new Point(frame.X, frame.DataRect.Top), new Point(frame.X, frame.DataRect.Bottom));
            foreach (RecorderHoverMarker marker in frame.Markers)
            {
                dc.DrawEllipse(marker.Color, MarkerPen, marker.Position, 4, 4);
            }
            dc.Pop();

            if (frame.ShowValues && frame.Rows.Count > 0)
                DrawValues(dc, frame, pixelsPerDip);
        }

        FormattedText time = Text(frame.Time, TextBrush, pixelsPerDip);
        double width = time.Width + 2 * Padding;
        // Centres the time box on the hover X, then keeps it inside the layer. For example, X=10
        // with width 60 gives min(-20, …) and then max(0, …) = 0.
        double left = Math.Max(0, Math.Min(frame.X - width / 2, ActualWidth - width));
        Rect box = new(left, frame.TimeTop, width, time.Height + 2 * Padding);
        dc.DrawRoundedRectangle(BoxBrush, BoxPen, box, 3, 3);
        dc.DrawText(time, new Point(box.Left + Padding, box.Top + Padding));
    }

    private static void DrawValues(DrawingContext dc, RecorderHoverFrame frame, double pixelsPerDip)
    {
        // Rows must be non-empty here, since Max on an empty sequence throws; OnRender checks
        // Count before calling.
        FormattedText[] rows = frame.Rows.Select(row => Text(row.Text, row.Color, pixelsPerDip)).ToArray();
        double width = rows.Max(row => row.Width) + 2 * Padding;
        double height = rows.Sum(row => row.Height) + 2 * Padding;
        Rect viewport = frame.Viewport;

        // The value box goes 14 px right of the pointer and flips to the left when it would pass
        // the viewport's right edge. For example, pointer X 450, width 100 and right edge 500 give
        // 564 > 500, so left = 336.
        double left = frame.Pointer.X + 14;
        if (left + width > viewport.Right)
            left = frame.Pointer.X - 14 - width;
        // The left and top edges are clamped last, so a box larger than the viewport stays pinned
        // at the viewport's top-left corner.
        left = Math.Max(viewport.Left, left);
        double top = Math.Max(viewport.Top, Math.Min(frame.Pointer.Y + 14, viewport.Bottom - height));

        dc.DrawRoundedRectangle(BoxBrush, BoxPen, new Rect(left, top, width, height), 3, 3);
        double y = top + Padding;
        foreach (FormattedText row in rows)
        {
            dc.DrawText(row, new Point(left + Padding, y));
            y += row.Height;
        }
    }

    private static FormattedText Text(string text, Brush brush, double pixelsPerDip)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Font, FontSize, brush, pixelsPerDip);

    private static Pen FrozenPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }
}
