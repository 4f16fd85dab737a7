using System;
using System.Threading.Tasks;
using Garrotix.Session;
using Microsoft.UI.Dispatching;

namespace Garrotix.Auth;

/// <summary>
/// Set GARROTIX_TEST_EMAIL and GARROTIX_TEST_PASSWORD. After login, drives the
/// tray's Show/Hide path and checks that the main and child windows hide and show together.
/// </summary>
internal static class TrayProbe {
    /// <summary>
    /// Same fire-and-forget async void pattern as the session probe.
    /// </summary>
    public static async void Run(SessionController controller, OverlayWindow overlay) {
        await Task.Delay(500);
        var email = Environment.GetEnvironmentVariable("GARROTIX_TEST_EMAIL");
        var password = Environment.GetEnvironmentVariable("GARROTIX_TEST_PASSWORD");
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) { Diagnostics.Log("trayprobe: no creds"); return; }
        var r = await new AuthService().LoginAsync(email, password, controller.OverlayHotkeys, default);
        if (r.Outcome != AuthOutcome.Success) { Diagnostics.Log($"trayprobe: login {r.Outcome}"); return; }
        controller.Dispatcher.TryEnqueue(() => controller.OnAuthenticated(r.Token, r.Config));
        // Waits for OnAuthenticated to show the windows before checking visibility.
        await Task.Delay(3000);
        // All visibility checks and toggles run in one dispatcher callback, so no other UI work
        // runs between hide and show.
        controller.Dispatcher.TryEnqueue(() => {
            var (m, c) = overlay.TestBothVisible();
            Diagnostics.Log($"trayprobe: after login visible main={m} child={c} (expect True/True)");
            // Each toggle flips visibility, so two calls should return to the starting state.
            overlay.TestToggleVisibility(); // hide
            var (m2, c2) = overlay.TestBothVisible();
            Diagnostics.Log($"trayprobe: after toggle-hide main={m2} child={c2} (expect False/False - both together)");
            overlay.TestToggleVisibility(); // show again
            var (m3, c3) = overlay.TestBothVisible();
            Diagnostics.Log($"trayprobe: after toggle-show main={m3} child={c3} (expect True/True)");
        });
        await Task.Delay(800); // observe the hide/show before tearing down
        // Quitting happens only when GARROTIX_TEST_QUIT is exactly "1"; otherwise the app keeps
        // running after the probe.
        if (Environment.GetEnvironmentVariable("GARROTIX_TEST_QUIT") == "1") {
            Diagnostics.Log("trayprobe: quitting (expect clean exit, tray removed, session wiped)");
            await Task.Delay(500);
            controller.Dispatcher.TryEnqueue(() => overlay.TestQuitApp());
        }
        // Logged even when the quit was only queued and has not run yet.
        Diagnostics.Log("trayprobe: done");
    }
}
