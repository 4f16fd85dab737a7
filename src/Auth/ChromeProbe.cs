using System;
using System.Threading.Tasks;
using Garrotix.Session;

namespace Garrotix.Auth;

/// <summary>
/// Set GARROTIX_TEST_EMAIL and GARROTIX_TEST_PASSWORD. After login, proves the answer view
/// renders by saving a PNG preview of the response WebView2 to TEMP and logging its size.
/// </summary>
internal static class ChromeProbe {
    private const string PreviewName = "garrotix-chrome-preview.png";

    /// <summary>
    /// Same fire-and-forget async void pattern as the tray probe.
    /// </summary>
    public static async void Run(SessionController controller, OverlayWindow overlay) {
        await Task.Delay(500);
        var email = Environment.GetEnvironmentVariable("GARROTIX_TEST_EMAIL");
        var password = Environment.GetEnvironmentVariable("GARROTIX_TEST_PASSWORD");
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) { Diagnostics.Log("chromeprobe: no creds"); return; }
        var r = await new AuthService().LoginAsync(email, password, controller.OverlayHotkeys, default);
        if (r.Outcome != AuthOutcome.Success) { Diagnostics.Log($"chromeprobe: login {r.Outcome}"); return; }
        controller.Dispatcher.TryEnqueue(() => controller.OnAuthenticated(r.Token, r.Config));
        // Waits for the overlay, the WebView2 and the page's "ready" before the snapshot.
        await Task.Delay(4000);
        var path = System.IO.Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? ".", PreviewName);
        var done = new TaskCompletionSource();
        // The snapshot touches the WebView2, so it runs on the UI thread.
        controller.Dispatcher.TryEnqueue(async () => { await overlay.TestSavePreviewAsync(PreviewName); done.SetResult(); });
        await done.Task;
        var info = new System.IO.FileInfo(path);
        Diagnostics.Log(info.Exists && info.Length > 0
            ? $"chromeprobe: answer view rendered, preview {info.Length} bytes (expect > 0)"
            : "chromeprobe: !!! no preview saved (answer view did not render) !!!");
    }
}
