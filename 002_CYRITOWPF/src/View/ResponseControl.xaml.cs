/*
 * Shows a success or error result with a countdown bar that drains and then hides the control.
 * Show fills the bar to 100 and makes the control visible. That visibility change starts a 10 ms
 * timer whose ticks take 0.15 off the bar until it reaches 0, at which point the control hides
 * itself. Hiding, whether by the timer or the OK button, stops the timer through the same handler.
 */
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows.Controls;
using System.Windows.Media;
using System;
using static NORNEZO.Class.Static.Palette;

namespace NORNEZO.View
{
    /// <summary>
    /// Interaction logic for ResponseControl.xaml
    /// </summary>
    public partial class ResponseControl : UserControl, IDisposable
    {
        private Timer DelayInvisibleTim;

        public ResponseControl()
        {
            InitializeComponent();
            IsVisibleChanged += ResponseControl_IsVisibleChanged;
        }

        private void ResponseControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Reads the control's own Visibility rather than the event value, so a visible control
            // restarts the countdown whenever IsVisible turns true, for example after a parent is
            // shown again.
            if (this.Visibility == System.Windows.Visibility.Visible) { HideResponse(); }
            else DisableTimer();
        }

        private void DisableTimer()
        {
            if (DelayInvisibleTim != null) { DelayInvisibleTim.Stop(); }
        }

        private void HideResponse()
        {
            // Each run gets a fresh timer. Starting from 100 at 0.15 per tick, the bar needs about
            // 667 ticks, roughly 6.7 s at the nominal 10 ms interval.
            DelayInvisibleTim = new Timer { Interval = 10 };
            DelayInvisibleTim.Elapsed += DelayTick;
            DelayInvisibleTim.Start();
        }

        private void DelayTick(object sender, EventArgs e)
        {
            try
            {
                // Elapsed fires on a thread-pool thread, so the bar and Visibility are touched
                // only inside Dispatcher.Invoke. Any exception is only written to the console.
                Dispatcher?.Invoke(new Action(() =>
                {
                    if (ProgressBar.Value <= 0)
                    {
                        DelayInvisibleTim.Stop();
                        this.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else ProgressBar.Value -= 0.15;
                }));
            }
            catch(Exception ex) { System.Console.WriteLine(ex.Message); }
        }            

        public void AwakeUI()
        {

        }

        public void Show(bool success, string res)
        {
            // The bar is refilled before Visible is set, so the countdown started by the
            // visibility change begins from a full bar.
            ProgressBar.Value = 100;
            response_lbl.Content = null;

            if (success) { Success(res); }
            else { Error(res); }

            this.Visibility = System.Windows.Visibility.Visible;
        }

        private void Success(string res)
        {
            ProgressBar.Foreground = Brushes.Green;
            ok_btn.Background = Brushes.Green;
            errorCross_path.Visibility = System.Windows.Visibility.Hidden;
            successTick_path.Visibility = System.Windows.Visibility.Visible;
            response_lbl.Content = res;
        }

        private void Error(string res)
        {
            ProgressBar.Foreground = PaintBrush.RED_ERROR;
            errorCross_path.Stroke = PaintBrush.RED_ERROR;
            ok_btn.Background = PaintBrush.RED_ERROR;
            successTick_path.Visibility = System.Windows.Visibility.Hidden;
            errorCross_path.Visibility = System.Windows.Visibility.Visible;
            response_lbl.Content = res;
        }

        private void ok_btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        public void Dispose()
        {
            DelayInvisibleTim?.Stop();
        }
    }
}
