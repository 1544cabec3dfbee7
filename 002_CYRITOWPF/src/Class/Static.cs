using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using NORNEZO.Authorization;
using NORNEZO.Localization;

namespace NORNEZO.Class;

/// <summary>
/// Application-wide state and helpers: the access mode (<see cref="Authenticate"/>), message boxes and brushes.
/// Everything that touches WPF sits inside methods (or in <see cref="Palette"/>), so that the access checks
/// can run where WPF is not loaded.
/// </summary>
public static class Static
{
    /// <summary>
    /// Raised with the names <see cref="CurrentAccessMode"/>, <see cref="IsFullMode"/> and
    /// <see cref="IsLoggedAdmin"/> when the access mode is set.
    /// </summary>
    public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

    /// <summary>
    /// Read live from Authenticate; StaticPropertyChanged announces each change.
    /// </summary>
    public static AccessMode CurrentAccessMode => Authenticate.CurrentMode;

    public static bool IsFullMode => Authenticate.CurrentMode == AccessMode.Full;

    public static bool IsLoggedAdmin => IsFullMode;

    /// <summary>
    /// NoInlining keeps the WPF types used here out of callers' bodies, so a caller loads WPF only
    /// when this method actually runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowErrorBox(string message, string title = null)
    {
        System.Windows.MessageBox.Show(
            message,
            title ?? LocalizationService.GetString("Common_Error"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowWarningBox(string message, string title)
    {
        // A null title falls back to the localized warning title, though the parameter has no
        // default.
        System.Windows.MessageBox.Show(
            message,
            title ?? LocalizationService.GetString("Common_Warning"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
    }

    private static void RaiseStaticPropertyChanged(string propertyName)
        => StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// The access mode (Lite at start) and the capability checks of <see cref="AccessPolicy"/>.
    /// Full mode is entered only through <see cref="LoginScreen"/>, i.e. with a code that
    /// <see cref="AccessCodeVerifier"/> accepts.
    /// </summary>
    public static class Authenticate
    {
        public enum AUTH_TYPE
        {
            USER,
            ADMIN
        }

        /// <summary>Raised after the access mode is set; USER for Lite, ADMIN for Full.</summary>
        public static event Action<AUTH_TYPE> UTypeChanged;

        /// <summary>
        /// Only SetMode changes it.
        /// </summary>
        public static AccessMode CurrentMode { get; private set; } = AccessMode.Lite;

        public static void EnterLiteMode() => SetMode(AccessMode.Lite);

        /// <summary>
        /// Shows the access-code window; Full mode is entered when it reports success.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoginScreen()
        {
            var application = System.Windows.Application.Current;
            // Owner is the active window, else the main window; both are null when no WPF
            // Application exists.
            var form = new NORNEZO.Form.AccessCodeForm
            {
                Owner = application?.Windows.OfType<System.Windows.Window>().FirstOrDefault(window => window.IsActive)
                        ?? application?.MainWindow
            };

            // Full is entered only when the dialog returns true and its result reports success;
            // cancelling leaves the mode as it was.
            if (form.ShowDialog() == true && form.Result is { Success: true })
                SetMode(AccessMode.Full);
        }

        public static bool HasCapability(AppCapability capability)
            => AccessPolicy.Allows(CurrentMode, capability);

        /// <summary>
        /// True when the current mode allows <paramref name="capability"/>. Otherwise, with
        /// <paramref name="prompt"/>, offers the access-code window and checks again.
        /// </summary>
        public static bool EnsureCapability(AppCapability capability, bool prompt = true)
        {
            if (HasCapability(capability))
                return true;
            if (!prompt)
                return false;

            // Checked again after the window, so a login that still does not grant the capability
            // returns false.
            LoginScreen();
            return HasCapability(capability);
        }

        /// <summary>
        /// Throws <see cref="UnauthorizedAccessException"/> when the current mode does not allow <paramref name="capability"/>.
        /// </summary>
        public static void DemandCapability(AppCapability capability)
        {
            if (!HasCapability(capability))
                throw new UnauthorizedAccessException(LocalizationService.GetString("Message_AdminRequired"));
        }

        private static void SetMode(AccessMode mode)
        {
            // The mode is stored before any event fires, so handlers see the new mode;
            // UTypeChanged fires before the three property notices. Setting the current mode again
            // still raises all of them.
            CurrentMode = mode;
            UTypeChanged?.Invoke(mode == AccessMode.Full ? AUTH_TYPE.ADMIN : AUTH_TYPE.USER);
            RaiseStaticPropertyChanged(nameof(CurrentAccessMode));
            RaiseStaticPropertyChanged(nameof(IsFullMode));
            RaiseStaticPropertyChanged(nameof(IsLoggedAdmin));
        }
    }

    /// <summary>
    /// Status colours of the UI.
    /// </summary>
    public static class Palette
    {
        public enum Hue
        {
            RED_ERROR,
            GREEN_SUCCESS
        }

        public static class PaintBrush
        {
            /// <summary>
            /// Created on the first use of PaintBrush, which is when WPF is first needed here.
            /// </summary>
            public static System.Windows.Media.Brush RED_ERROR { get; } = Create(100, Hue.RED_ERROR);

            /// <summary>
            /// A frozen solid brush of <paramref name="hue"/> at <paramref name="intensity"/> percent opacity.
            /// </summary>
            public static System.Windows.Media.Brush Create(int intensity, Hue hue)
            {
                // Only GREEN_SUCCESS gives green; any other Hue is red.
                var color = hue == Hue.GREEN_SUCCESS
                    ? System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32)
                    : System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28);
                // Intensity is clamped to 0 to 100 and scaled to 0 to 1: 150 gives full opacity,
                // 40 gives 0.4.
                var brush = new System.Windows.Media.SolidColorBrush(color)
                {
                    Opacity = Math.Clamp(intensity, 0, 100) / 100d
                };
                // Frozen, so the brush is read-only and can be used from any thread.
                brush.Freeze();
                return brush;
            }
        }
    }
}
