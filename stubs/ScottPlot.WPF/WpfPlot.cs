// Stand-in for ScottPlot.WPF.WpfPlot from the ScottPlot.WPF package, which NuGet here does not serve.
// It hands on to the served ScottPlot core: Refresh() redraws, and OnRender renders the Multiplot with SkiaSharp
// into a WriteableBitmap of ActualWidth x ActualHeight device pixels (Plot.ScaleFactor = display scale).
// Mouse input is not forwarded to UserInputProcessor and there is no context menu.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using ScottPlot.Interactivity;

namespace ScottPlot.WPF
{
    public class WpfPlot : FrameworkElement, IPlotControl
    {
        private WriteableBitmap? _bitmap;

        public WpfPlot()
        {
            Multiplot = new Multiplot(new Plot { PlotControl = this });
            UserInputProcessor = new UserInputProcessor(this);
        }

        public Plot Plot => Multiplot.GetPlot(0);
        public IMultiplot Multiplot { get; set; }
        public UserInputProcessor UserInputProcessor { get; }
        public IPlotMenu? Menu { get; set; }
        public GRContext? GRContext => null;
        public float DisplayScale { get; set; } = 1;

        public void Refresh() => InvalidateVisual();

        public void Reset() => Reset(new Plot());

        public void Reset(Plot plot)
        {
            Plot oldPlot = Plot;
            Multiplot.Reset(plot);
            oldPlot.Dispose();
            plot.PlotControl = this;
        }

        /// <summary>
        /// Menu starts null here and nothing assigns it, so this does nothing unless a caller sets
        /// a menu. The ScottPlot.WPF control creates a default context menu in its constructor.
        /// </summary>
        public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

        public float DetectDisplayScale() => (float)VisualTreeHelper.GetDpi(this).DpiScaleX;

        public void SetCursor(ScottPlot.Cursor cursor) => Cursor = cursor switch
        {
            ScottPlot.Cursor.No => Cursors.No,
            ScottPlot.Cursor.Wait => Cursors.Wait,
            ScottPlot.Cursor.Hand => Cursors.Hand,
            ScottPlot.Cursor.Cross => Cursors.Cross,
            ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
            ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
            ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
            _ => Cursors.Arrow,
        };

        protected override void OnRender(DrawingContext drawingContext)
        {
            DisplayScale = DetectDisplayScale();
            int width = (int)(ActualWidth * DisplayScale);
            int height = (int)(ActualHeight * DisplayScale);
            if (width < 1 || height < 1)
                return;

            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);

            _bitmap.Lock();
            try
            {
                SKImageInfo info = new(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using SKSurface surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride);
                Plot.ScaleFactor = DisplayScale;
                Multiplot.Render(surface.Canvas, new PixelRect(0, width, height, 0));
                _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                _bitmap.Unlock();
            }

            drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
        }
    }
}
