/*
 * Sets and clears the WPF global override cursor through the application dispatcher, so either
 * method can be called from any thread; Invoke blocks until the change is applied.
 */
namespace NORNEZO.Class;

public static class CursorHelper
{
    public static void ShowWaitCursor()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            System.Windows.Input.Cursor? waitCursor = System.Windows.Input.Cursors.Wait;
            System.Windows.Input.Mouse.OverrideCursor = waitCursor;
            return waitCursor;
        });
    }

    public static void ResetCursor()
    {
        System.Windows.Application.Current.Dispatcher.Invoke<System.Windows.Input.Cursor?>(() =>
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            return null;
        });
    }
}
