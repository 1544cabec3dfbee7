/*
 * Draws extreme-value markers as a plot overlay: each marker becomes a ringed dot at its data
 * point plus a boxed label joined to it by a leader line. Render first reserves the legend's area
 * when it sits upper right, then handles markers in list order. For each marker it builds 28
 * candidate label boxes, takes the first one that overlaps nothing reserved, and reserves it, so
 * earlier markers get the preferred spots. The overlay adds no legend entries and no axis limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using SkiaSharp;

namespace NORNEZO.Recorder;

public sealed record RecorderExtremaMarker(Coordinates Location,
                                           string Text,
                                           Color Color,
                                           bool IsMaximum);

public sealed class RecorderExtremaOverlay : IPlottable
{
    public bool IsVisible { get; set; } = true;
    public IAxes Axes { get; set; } = new Axes();
    public IReadOnlyList<RecorderExtremaMarker> Markers { get; set; } = [];
    public IEnumerable<LegendItem> LegendItems => LegendItem.None;
    public AxisLimits GetAxisLimits() => AxisLimits.NoLimits;

    public void Render(RenderPack rp)
    {
        // Rectangles later labels must avoid; it grows by one box per drawn marker.
        List<SKRect> occupied = [];
        Legend legend = rp.Plot.Legend;
        if (legend.IsVisible && legend.Alignment == Alignment.UpperRight)
        {
            PixelSize size = legend.GetLayout(rp.DataRect.Size, rp.Paint).LegendRect.Size;
            if (size.Width > 0 && size.Height > 0)
            {
                // The legend box is padded by 4 px on each side so labels keep a gap from it.
                occupied.Add(new SKRect(
                    rp.DataRect.Right - legend.Margin.Right - size.Width - 4,
                    rp.DataRect.Top + legend.Margin.Top - 4,
                    rp.DataRect.Right - legend.Margin.Right + 4,
                    rp.DataRect.Top + legend.Margin.Top + size.Height + 4));
            }
        }

        using SKPaint paint = new() { IsAntialias = true };
        foreach (RecorderExtremaMarker marker in Markers)
        {
            Pixel pixel = Axes.GetPixel(marker.Location);
            // Only the vertical range is checked, so a point left or right of the data area is
            // still drawn.
            if (!float.IsFinite(pixel.X)
                || !float.IsFinite(pixel.Y)
                || pixel.Y < rp.DataRect.Top
                || pixel.Y > rp.DataRect.Bottom)
            {
                continue;
            }
            paint.Style = SKPaintStyle.Fill;
            paint.Color = Colors.White.ToSKColor();
            // A white fill then a 2 px coloured ring, both radius 5, so the dot stays visible over
            // the curve.
            rp.Canvas.DrawCircle(pixel.X, pixel.Y, 5, paint);
            paint.Color = marker.Color.ToSKColor();
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 2;
            rp.Canvas.DrawCircle(pixel.X, pixel.Y, 5, paint);

            LabelStyle label = new()
            {
                Text = marker.Text,
                FontName = "Segoe UI",
                FontSize = 11,
                Bold = true,
                ForeColor = marker.Color,
                BackgroundColor = Colors.White,
                BorderColor = marker.Color,
                BorderWidth = 1,
                BorderRadius = 3,
                PixelPadding = new PixelPadding(4),
                Alignment = Alignment.UpperLeft
            };
            PixelSize labelSize = label.Measure(rp.Paint).Size;
            // The reserved box is 8 px larger than the measured label, and the label is drawn 4 px
            // in from its top-left corner.
            float labelWidth = labelSize.Width + 8;
            float labelHeight = labelSize.Height + 8;
            List<SKRect> candidates = [];
            for (int level = 0; level < 7; level++)
            {
                // Distance from the point grows per level: with labelHeight 20, levels give 10,
                // 33, 56 px and so on up to level 6.
                float vertical = 10 + level * (labelHeight + 3);
                // The preferred side comes first: above the point for a maximum, below it for a
                // minimum.
                foreach (bool upper in (bool[])[marker.IsMaximum, !marker.IsMaximum])
                {
                    float top = upper ? pixel.Y - vertical - labelHeight : pixel.Y + vertical;
                    // Math.Max keeps the upper clamp bound at or above the lower one when the
                    // label is taller than the data area.
                    top = Math.Clamp(top, rp.DataRect.Top + 2, Math.Max(rp.DataRect.Top + 2,
                        rp.DataRect.Bottom - labelHeight - 2));
                    // Right of the point is tried before left, each 9 px away from the point.
                    foreach (float x in (float[])[pixel.X + 9, pixel.X - labelWidth - 9])
                    {
                        float left = Math.Clamp(x, rp.DataRect.Left + 2, Math.Max(rp.DataRect.Left + 2,
                            rp.DataRect.Right - labelWidth - 2));
                        candidates.Add(new SKRect(left, top, left + labelWidth, top + labelHeight));
                    }
                }
            }

            // With no free candidate, FirstOrDefault returns a default SKRect of width 0, while
            // real candidates are wider because labelWidth includes 8 px.
            SKRect place = candidates.FirstOrDefault(candidate => occupied.All(o => !o.IntersectsWith(candidate)));
            if (place.Width == 0)
            {
                // The first candidate is then used even though it overlaps something.
                place = candidates[0];
            }
            occupied.Add(place);
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1;
            paint.Color = marker.Color.ToSKColor();
            // Clamping the point into the box ends the leader line at the box edge nearest the
            // point.
            rp.Canvas.DrawLine(pixel.X, pixel.Y,
                Math.Clamp(pixel.X, place.Left, place.Right),
                Math.Clamp(pixel.Y, place.Top, place.Bottom), paint);
            label.Render(rp.Canvas, new Pixel(place.Left + 4, place.Top + 4), rp.Paint);
        }
    }
}
