/*
 * Runs the native sign-in window, sized to a fixed 420 by 640 with a title bar coloured to match
 * the content. Email sign-in trims the email, rejects empty fields, then passes the credentials
 * and the active hotkey map to the auth service. Google sign-in runs a browser-based loopback flow
 * against the backend URL. Both paths disable the inputs while waiting and raise Authenticated
 * with a token on success. On failure they show an inline error and re-enable the inputs. The
 * forgot-password and sign-up links open backend pages in the default browser.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using WinRT;

namespace Garrotix
{
    // The native login window: email + password inputs, Sign in, Google button,
    // forgot-password / sign-up links to the web pages, inline errors.
    public sealed partial class LoginWindow : Microsoft.UI.Xaml.Window, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Passed unchanged to LoginAsync together with the credentials.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _activeHotkeys;
        /// <summary>
        /// Carries the token and a JSON config; the Google path passes default, a JsonElement whose
        /// ValueKind is Undefined.
        /// </summary>
        public event Action<string, System.Text.Json.JsonElement>? Authenticated;
        private readonly Auth.AuthService _auth = new Auth.AuthService();

        public LoginWindow(IReadOnlyDictionary<string, string> activeHotkeys)
        {
            this.InitializeComponent();
            _activeHotkeys = activeHotkeys;

            // Fixed size window, no maximize/resize.
            if (AppWindow.Presenter is OverlappedPresenter p)
            {
                p.IsResizable = false;
                p.IsMaximizable = false;
            }
            // Sets the window size in pixels once at construction; with resizing and maximizing
            // turned off above, it stays at this size.
            AppWindow.Resize(new Windows.Graphics.SizeInt32(420, 640));

            // Dark title bar to match the window's background.
            ApplyDarkTitleBar();
        }

        private void ApplyDarkTitleBar()
        {
            // Where customization is unsupported, the system title bar is left as it is.
            if (!AppWindowTitleBar.IsCustomizationSupported()) return;
            var tb = AppWindow.TitleBar;
            var bg   = Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x16, 0x16, 0x1A);   // matches the window content background
            var fg   = Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xE8, 0xE8, 0xF0);
            var muted= Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x8A, 0x8A, 0x95);
            // The background is the same in both states, so an inactive window only dims its text
            // and button glyphs to the muted colour.
            tb.BackgroundColor = bg;        tb.InactiveBackgroundColor = bg;
            tb.ForegroundColor = fg;        tb.InactiveForegroundColor = muted;
            tb.ButtonBackgroundColor = bg;  tb.ButtonInactiveBackgroundColor = bg;
            tb.ButtonForegroundColor = fg;  tb.ButtonInactiveForegroundColor = muted;
            tb.ButtonHoverBackgroundColor   = Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x2E, 0x2E, 0x36);
            tb.ButtonHoverForegroundColor   = fg;
            tb.ButtonPressedBackgroundColor = Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x1E, 0x1E, 0x24);
            tb.ButtonPressedForegroundColor = fg;
        }

        /// <summary>
        /// Both the button and the Enter key in the password box run DoLoginAsync.
        /// </summary>
        private async void OnSignIn(object sender, RoutedEventArgs e) => await DoLoginAsync();
        private void OnForgotPassword(object sender, RoutedEventArgs e)
            => OpenUrl(Configuration.AppConfig.Current.BackendUrl + "/forgot-password");
        private void OnSignUp(object sender, RoutedEventArgs e)
            => OpenUrl(Configuration.AppConfig.Current.BackendUrl + "/signup");

        private static void OpenUrl(string url)
        {
            // UseShellExecute lets the shell open the URL with its registered handler; a failure
            // is only logged and the window stays as it is.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception ex) { Diagnostics.Log("login: open url failed: " + ex.Message); }
        }

        private async void OnPasswordKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter) await DoLoginAsync();
        }

        private async Task DoLoginAsync()
        {
            // Only the email is trimmed; the password is sent exactly as typed.
            string email = EmailBox.Text.Trim();
            string password = PasswordBox.Password;
            // Returns before SetBusy, so the inputs stay enabled for correction.
            if (email.Length == 0 || password.Length == 0) { ErrorText.Text = "Enter your email and password."; return; }
            SetBusy(true);
            var result = await _auth.LoginAsync(email, password, _activeHotkeys);
            // On success SetBusy(false) is not called, so the inputs stay disabled.
            if (result.Outcome == Auth.AuthOutcome.Success)
                Authenticated?.Invoke(result.Token, result.Config);
            else
            { ErrorText.Text = result.Message ?? "Sign-in failed."; SetBusy(false); }
        }

        private async void OnGoogle(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            // Written after SetBusy(true) because that call clears ErrorText.
            ErrorText.Text = "Opening your browser for Google sign-in…";
            string? token = null;
            try
            {
                token = await new Auth.OAuthLoopback().AuthenticateAsync(Configuration.AppConfig.Current.BackendUrl);
            }
            catch (Exception ex) { Diagnostics.Log("oauth: " + ex.Message); }

            // A null or empty token counts as failure.
            if (!string.IsNullOrEmpty(token))
                Authenticated?.Invoke(token!, default);
            else
            { ErrorText.Text = "Google sign-in didn't complete. Try email and password."; SetBusy(false); }
        }

        private void SetBusy(bool busy)
        {
            Busy.IsActive = busy;
            SignInButton.IsEnabled = !busy;
            GoogleButton.IsEnabled = !busy;
            EmailBox.IsEnabled = !busy;
            PasswordBox.IsEnabled = !busy;
            // Text is cleared only on entering the busy state, so a message set just before
            // SetBusy(false) stays visible.
            if (busy) ErrorText.Text = string.Empty;
        }
    }
}
