/*
 * Keeps a synchronised hover readout across several ScottPlot panels stacked inside a
 * ScrollViewer. A mouse move over any panel stores the source plot and pointer. A single
 * Render-priority dispatcher callback then converts that pointer to a plot X and snaps it to the
 * nearest timeline sample. It then builds a frame for every panel with markers, value rows and a
 * time label. BeginUpdate wipes all traces, so SetTraces must follow it on each data refresh. Held
 * buttons, leaving, visibility changes and real scrolling clear every layer, while re-renders and
 * non-scrolling viewport changes re-queue the update while a source is set.
 */
using CYRITO.Recorder;
using NORNEZO.Localization;
using ScottPlot.Rendering;
using ScottPlot.WPF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NORNEZO.Recorder;

internal sealed class RecorderHoverController : IDisposable
{
    /// <summary>
    /// Each plot is paired with the layer that draws its hover frame, and frames are built in this
    /// array's order.
    /// </summary>
    private readonly (WpfPlot Plot, RecorderHoverLayer Layer)[] _panels;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// A plot with no entry here gets a null frame on every update.
    /// </summary>
    private readonly Dictionary<WpfPlot, IReadOnlyList<RecorderHoverTrace>> _traces = [];
    private RecorderDataset? _dataset;
    private RecorderTimeline? _timeline;
    private RecorderSampleLookup? _samples;
    private bool _showSeconds;
    /// <summary>
    /// A null source means no hover is active, so render and scroll events do not re-queue an
    /// update.
    /// </summary>
    private WpfPlot? _source;
    private Point _pointer;
    /// <summary>
    /// Coalesces bursts of mouse, scroll and render events into one pending dispatcher callback.
    /// </summary>
    private bool _queued;
    private bool _disposed;

    internal RecorderHoverController(
        ScrollViewer scroll,
        params (WpfPlot Plot, RecorderHoverLayer Layer)[] panels)
    {
        _scroll = scroll;
        _panels = panels;
        scroll.ScrollChanged += ScrollChanged;

        foreach ((WpfPlot plot, _) in panels)
        {
            plot.MouseMove += MouseMove;
            plot.MouseLeave += MouseLeave;
            plot.PreviewMouseDown += MouseDown;
            plot.IsVisibleChanged += VisibleChanged;
            plot.Plot.RenderManager.RenderFinished += RenderFinished;
        }
    }

    internal void BeginUpdate(RecorderDataset dataset, RecorderTimeline timeline)
    {
        Clear();
        _traces.Clear();
        // The lookup is rebuilt only for a new timeline instance, and the seconds scan only runs
        // for a new dataset instance, so passing the same objects keeps the cached values.
        if (!ReferenceEquals(_timeline, timeline))
            _samples = new(timeline);
        if (!ReferenceEquals(_dataset, dataset))
            _showSeconds = dataset.Records.Any(static r => r.Time.Second != 0);
        _dataset = dataset;
        _timeline = timeline;
    }

    internal void SetTraces(
        WpfPlot plot,
        IReadOnlyList<RecorderHoverTrace> traces) => _traces[plot] = traces;

    private void MouseMove(object sender, MouseEventArgs e)
    {
        // Moving with any button held, such as while panning, hides the hover instead of tracking
        // it.
        if (e.LeftButton != MouseButtonState.Released ||
            e.RightButton != MouseButtonState.Released ||
            e.MiddleButton != MouseButtonState.Released)
        {
            Clear();
            return;
        }
        Move((WpfPlot)sender, e.GetPosition((WpfPlot)sender));
    }

    internal void Move(WpfPlot source, Point pointer)
    {
        _source = source;
        _pointer = pointer;
        Queue();
    }

    private void MouseLeave(object sender, MouseEventArgs e) => Clear();

    private void MouseDown(object sender, MouseButtonEventArgs e) => Clear();

    private void VisibleChanged(
        object sender,
        DependencyPropertyChangedEventArgs e) => Clear();

    private void ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A zero-offset ScrollChanged, from an extent or viewport size change, keeps the hover but
        // recomputes it because the visible clip may differ.
        if (e.VerticalChange != 0 || e.HorizontalChange != 0)
        {
            Clear();
            return;
        }
        if (_source is not null)
            Queue();
    }

    private void RenderFinished(object? sender, ScottPlot.RenderDetails e)
    {
        if (_source is not null)
            Queue();
    }

    private void Queue()
    {
        if (_queued || _disposed)
            return;
        _queued = true;
        _ = _scroll.Dispatcher.InvokeAsync(() =>
        {
            // The flag is reset before Update so events raised during Update can queue the next
            // pass.
            _queued = false;
            if (!_disposed)
                Update();
        }, DispatcherPriority.Render);
    }

    private void Update()
    {
        // The pointer must lie inside the source plot's data area from its last render.
        if (_source?.IsVisible != true ||
            _dataset is null ||
            _timeline is null ||
            _dataset.Records.Count == 0 ||
            !DataRect(_source).Contains(_pointer))
        {
            Clear();
            return;
        }

        // The pointer is in device-independent units while GetCoordinates takes scaled pixels; at
        // 150% scaling a pointer X of 100 becomes 150.
        DpiScale dpi = VisualTreeHelper.GetDpi(_source);
        double x = _source.Plot.GetCoordinates(
            (float)(_pointer.X * dpi.DpiScaleX),
            (float)(_pointer.Y * dpi.DpiScaleY)).X;
        RecorderSamplePosition? cursor = _samples?.FindNearest(x);
        if (cursor is null)
        {
            Clear();
            return;
        }
        // Snapping to the sample's X makes every panel show the same sample rather than the raw
        // pointer position.
        x = cursor.Value.X;
        string time = FormatTime(
            _dataset,
            _timeline,
            cursor.Value.RecordPosition,
            _showSeconds);

        foreach ((WpfPlot plot, RecorderHoverLayer layer) in _panels)
        {
            if (!plot.IsVisible || !_traces.TryGetValue(plot, out var traces))
            {
                layer.SetFrame(null);
                continue;
            }

            Rect data = DataRect(plot);
            // Panels with different axis limits may place this sample outside their data area, and
            // such a panel gets no frame.
            double left = Pixel(plot, x, 0).X;
            if (!double.IsFinite(left) || left < data.Left || left > data.Right)
            {
                layer.SetFrame(null);
                continue;
            }

            var markers = new List<RecorderHoverMarker>();
            var rows = new List<RecorderHoverRow>();
            foreach (RecorderHoverTrace trace in traces)
            {
                // A trace can yield zero, one or several values at this X; all appear in its row,
                // but only those inside the data area become markers.
                IReadOnlyList<double> values = trace.Lookup.FindSamples(x);
                foreach (double value in values)
                {
                    // The offset moves the marker to where the trace is drawn, while the row text
                    // keeps the raw value.
                    Point point = Pixel(plot, x, value + trace.Offset);
                    if (double.IsFinite(point.X) &&
                        double.IsFinite(point.Y) &&
                        data.Contains(point))
                    {
                        markers.Add(new(point, trace.Color));
                    }
                }
                // For a temperature trace with values 21.456 and 22, the text is "21.46 °C / 22
                // °C".
                string text = values.Count == 0
                    ? LocalizationService.GetString("Recorder_HoverNoData")
                    : string.Join(
                        " / ",
                        values.Select(v => v.ToString(
                            "0.##",
                            CultureInfo.CurrentUICulture) +
                            (trace.Kind == RecorderChannelKind.Temperature ? " °C" : "")));
                rows.Add(new(trace.Name + ": " + text, trace.Color));
            }
            // The plot's bounds are mapped into the scroll viewer, clipped to its visible
            // viewport, mapped back into plot coordinates and finally clipped to the data area. An
            // empty intersection stays empty.
            Rect viewport = new(
                plot.TranslatePoint(new Point(), _scroll),
                plot.RenderSize);
            viewport.Intersect(new Rect(
                0,
                0,
                _scroll.ViewportWidth,
                _scroll.ViewportHeight));
            if (!viewport.IsEmpty)
                viewport = new Rect(
                    _scroll.TranslatePoint(viewport.TopLeft, plot),
                    viewport.Size);
            viewport.Intersect(data);
            // The time label sits 2 units below the plot's bottom, and values are shown only on
            // the panel under the pointer.
            layer.SetFrame(new(data, viewport, _pointer, left, plot.ActualHeight + 2, time, markers, rows, plot == _source));
        }
    }

    internal static Rect DataRect(WpfPlot plot)
    {
        // The last render's data area is in ScottPlot pixels. ScaleFactor divided by DPI scale
        // converts it to WPF units, and negative sizes are clamped to zero.
        ScottPlot.PixelRect r = plot.Plot.RenderManager.LastRender.DataRect;
        DpiScale dpi = VisualTreeHelper.GetDpi(plot);
        double x = plot.Plot.ScaleFactor / dpi.DpiScaleX;
        double y = plot.Plot.ScaleFactor / dpi.DpiScaleY;
        return new(
            r.Left * x,
            r.Top * y,
            Math.Max(0, r.Width * x),
            Math.Max(0, r.Height * y));
    }

    /// <summary>
    /// Converts plot coordinates to WPF units, the inverse of the scaling used for the pointer in
    /// Update.
    /// </summary>
    private static Point Pixel(WpfPlot plot, double x, double y)
    {
        var p = plot.Plot.GetPixel(new(x, y));
        DpiScale dpi = VisualTreeHelper.GetDpi(plot);
        return new(p.X / dpi.DpiScaleX, p.Y / dpi.DpiScaleY);
    }

    internal static string FormatTime(
        RecorderDataset dataset,
        RecorderTimeline timeline,
        int position,
        bool showSeconds = false)
    {
        // A position outside either the records or the timeline points yields a dash.
        if (position < 0 ||
            position >= dataset.Records.Count ||
            position >= timeline.Points.Count)
        {
            return "—";
        }
        RecorderTimestamp recordTime = dataset.Records[position].Time;
        // Seconds are shown when requested or when this record's own second is nonzero.
        bool seconds = showSeconds || recordTime.Second != 0;
        string dateTimeFormat = seconds
            ? "yyyy-MM-dd HH:mm:ss"
            : "yyyy-MM-dd HH:mm";
        // The timeline's time wins. Next comes the record's converted date-time, and last a
        // month.day form built from the raw fields.
        DateTime? pointTime = timeline.Points[position].Time;
        if (pointTime is not null)
            return pointTime.Value.ToString(
                dateTimeFormat,
                CultureInfo.InvariantCulture);
        string exact = recordTime.ToDateTime()?.ToString(
                dateTimeFormat,
                CultureInfo.InvariantCulture) ??
            $"{recordTime.Month:00}.{recordTime.Day:00} " +
            $"{recordTime.Hour:00}:{recordTime.Minute:00}" +
            (seconds ? $":{recordTime.Second:00}" : "");
        // Absolute timelines prefix a 1-based sample number, so position 4 is labelled as sample
        // 5.
        return timeline.UsesRelativeTime
            ? exact
            : LocalizationService.Format("Recorder_HoverSampleFormat", position + 1, exact);
    }

    internal void Clear()
    {
        _source = null;
        foreach (var panel in _panels)
            panel.Layer.SetFrame(null);
    }

    public void Dispose()
    {
        // Set first so an already queued dispatcher callback skips Update.
        _disposed = true;
        Clear();
        _traces.Clear();
        _dataset = null;
        _timeline = null;
        _samples = null;
        _scroll.ScrollChanged -= ScrollChanged;
        foreach ((WpfPlot plot, _) in _panels)
        {
            plot.MouseMove -= MouseMove;
            plot.MouseLeave -= MouseLeave;
            plot.PreviewMouseDown -= MouseDown;
            plot.IsVisibleChanged -= VisibleChanged;
            var renderManager = plot.Plot.RenderManager;
            renderManager.RenderFinished -= RenderFinished;
            // If unsubscribing leaves the event with no handlers, an empty handler is assigned so
            // it is not null afterwards.
            renderManager.RenderFinished ??= (_, _) => { };
        }
    }
}

internal sealed record RecorderHoverMarker(Point Position, Brush Color);

internal sealed record RecorderHoverRow(string Text, Brush Color);

/// <summary>
/// X is the cursor line's pixel position, and Viewport is the visible part of the data area.
/// </summary>
internal sealed record RecorderHoverFrame(
    Rect DataRect,
    Rect Viewport,
    Point Pointer,
    double X,
    double TimeTop,
    string Time,
    IReadOnlyList<RecorderHoverMarker> Markers,
    IReadOnlyList<RecorderHoverRow> Rows,
    bool ShowValues);
