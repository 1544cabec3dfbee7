/*
 * A dialog that checks an entered code and slows down repeated failures. Ok_Click passes the
 * password to Unlock, keeps the answer in Result and clears the box. On success it closes;
 * otherwise Describe turns the answer into localized text. The failure count and the pause end are
 * static, so they carry over to every later instance of the form in the process.
 */
using System;
using System.Windows;
using NORNEZO.Authorization;
using NORNEZO.Localization;

namespace NORNEZO.Form
{
    /// <summary>
    /// Asks for the access code that unlocks Full mode. The code is checked by <see cref="AccessCodeVerifier"/>;
    /// after <see cref="AttemptsBeforePause"/> invalid codes in a row further attempts wait <see cref="Pause"/>.
    /// Closes with DialogResult true only when the code is accepted.
    /// </summary>
    public partial class AccessCodeForm : Window
    {
        private const int AttemptsBeforePause = 3;
        private static readonly TimeSpan Pause = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Shared by all instances; reset on success and when a pause starts.
        /// </summary>
        private static int _invalidAttempts;
        private static DateTime _pausedUntilUtc;

        /// <summary>Answer to the last attempt; null when none was made.</summary>
        public FullModeUnlockResult? Result { get; private set; }

        public AccessCodeForm()
        {
            InitializeComponent();
            Loaded += (_, _) => CodeBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var result = Unlock(CodeBox.Password);
            Result = result;
            CodeBox.Clear();

            if (result.Success)
            {
                DialogResult = true;
                return;
            }

            MessageText.Text = Describe(result);
            MessageText.Visibility = Visibility.Visible;
            CodeBox.Focus();
        }

        private static FullModeUnlockResult Unlock(string accessCode)
        {
            var now = DateTime.UtcNow;
            // While paused, the code is not verified at all and the remaining wait is returned.
            if (now < _pausedUntilUtc)
                return new FullModeUnlockResult(FullModeUnlockStatus.RetryLater, _pausedUntilUtc - now);

            switch (AccessCodeVerifier.VerifyWithStatus(accessCode))
            {
                case AccessCodeVerificationStatus.Success:
                    _invalidAttempts = 0;
                    return new FullModeUnlockResult(FullModeUnlockStatus.Success, TimeSpan.Zero);
                case AccessCodeVerificationStatus.InvalidCode:
                    // The third invalid code in a row takes the count to 3, resets it to 0 and
                    // starts the pause. The answer is still InvalidCode, but RetryAfter is 30
                    // seconds, so Describe adds the retry text.
                    if (++_invalidAttempts < AttemptsBeforePause)
                        return new FullModeUnlockResult(FullModeUnlockStatus.InvalidCode, TimeSpan.Zero);
                    _invalidAttempts = 0;
                    _pausedUntilUtc = now + Pause;
                    return new FullModeUnlockResult(FullModeUnlockStatus.InvalidCode, Pause);
                default:
                    // Any other verifier status leaves the failure count and pause untouched.
                    return new FullModeUnlockResult(FullModeUnlockStatus.ConfigurationUnavailable, TimeSpan.Zero);
            }
        }

        private static string Describe(FullModeUnlockResult result)
        {
            // Seconds are rounded up, so 12.3 seconds left shows as 13.
            string retry = LocalizationService.Format("AccessCode_RetryLaterFormat",
                (int)Math.Ceiling(result.RetryAfter.TotalSeconds));
            return result.Status switch
            {
                FullModeUnlockStatus.ConfigurationUnavailable => LocalizationService.GetString("AccessCode_ConfigurationUnavailable"),
                FullModeUnlockStatus.RetryLater => retry,
                _ when result.RetryAfter > TimeSpan.Zero => LocalizationService.GetString("AccessCode_InvalidCode") + " " + retry,
                _ => LocalizationService.GetString("AccessCode_InvalidCode")
            };
        }
    }
}
