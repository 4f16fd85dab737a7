/*
 * Manual session test driven by credentials from environment variables: it logs in, starts the
 * controller's session, then works through heartbeat observation, direct verify calls, a heartbeat
 * against an unreachable loopback URL, a forced invalid token and a second login. Each phase waits
 * a fixed time and writes its outcome, next to the expected value, to Diagnostics.Log, so the log
 * is where results are read; nothing is asserted or thrown. It is async void, so callers cannot
 * await it.
 */
using System;
using System.Threading.Tasks;
using Garrotix.Configuration;
using Garrotix.Session;
using Microsoft.UI.Dispatching;

namespace Garrotix.Auth;

/// <summary>
/// Set GARROTIX_TEST_EMAIL and GARROTIX_TEST_PASSWORD. Logs in, then observes
/// heartbeats (expect unchanged no-op), then corrupts the token to force a 401 and
/// asserts full teardown + clean re-auth (<see cref="SessionManager"/>).
/// </summary>
internal static class SessionProbe {
    public static async void Run(SessionController controller) {
        await Task.Delay(500);
        var email = Environment.GetEnvironmentVariable("GARROTIX_TEST_EMAIL");
        var password = Environment.GetEnvironmentVariable("GARROTIX_TEST_PASSWORD");
        // Either variable missing or empty stops the probe before any network call.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) {
            Diagnostics.Log("sessionprobe: creds not set");
            return;
        }
        var r = await new AuthService().LoginAsync(email, password, controller.OverlayHotkeys, default);
        Diagnostics.Log($"sessionprobe: login {r.Outcome}");
        if (r.Outcome != AuthOutcome.Success) return;

        // The session start runs on the controller's dispatcher, not on the thread this await
        // resumes on.
        controller.Dispatcher.TryEnqueue(() => controller.OnAuthenticated(r.Token, r.Config));

        Diagnostics.Log("sessionprobe: === observing heartbeats (expect unchanged no-op) ===");
        await Task.Delay(14_000);

        // Targeted verify coverage: a valid token stays ok, and an invalid one is
        // reported as a dead session.
        var baseUrl = AppConfig.Current.BackendUrl;
        var verify = new VerifyService(baseUrl);
        // Reads the token from SessionManager.Current after the wait rather than using r.Token, so
        // it checks whatever the live session holds.
        var valid = await verify.VerifyAsync(Session.SessionManager.Current.Token, controller.OverlayHotkeys, default);
        var badToken = await verify.VerifyAsync("bad.token.forced", controller.OverlayHotkeys, default);
        // A loopback URL exercises the network-failure path, which VerifyService reports as
        // Transient.
        var badUrl = await new VerifyService("http://127.0.0.1:59999").VerifyAsync("x", controller.OverlayHotkeys, default);
        Diagnostics.Log($"sessionprobe: verify valid={valid.Status} badToken={badToken.Status} badUrl={badUrl.Status}");

        Diagnostics.Log("sessionprobe: === network-blip (bad URL heartbeat, expect tolerate, NO teardown) ===");
        // Network blip: a heartbeat to a dead URL must TOLERATE (stay logged in).
        var blip = new HeartbeatService("http://127.0.0.1:59999",
            () => controller.OverlayHotkeys, _ => { }, () => Diagnostics.Log("sessionprobe: !!! BLIP CAUSED TEARDOWN (BUG) !!!"));
        blip.Start(); await Task.Delay(9_000); blip.Stop();
        Diagnostics.Log($"sessionprobe: after blip authed={SessionManager.Current.IsAuthenticated} (expect True)");

        Diagnostics.Log("sessionprobe: === corrupting token to force 401 teardown ===");
        // The invalid token goes into the live session, and the log line after the wait records
        // whether the session became unauthenticated.
        SessionManager.Current.UpdateToken("invalid.token.forced");
        await Task.Delay(9_000);
        Diagnostics.Log($"sessionprobe: after teardown authed={SessionManager.Current.IsAuthenticated} (expect False)");

        Diagnostics.Log("sessionprobe: === re-auth after teardown ===");
        var r2 = await new AuthService().LoginAsync(email, password, controller.OverlayHotkeys, default);
        // If the second login fails, the probe ends without logging anything.
        if (r2.Outcome == AuthOutcome.Success) {
            controller.Dispatcher.TryEnqueue(() => controller.OnAuthenticated(r2.Token, r2.Config));
            await Task.Delay(7_000);
            Diagnostics.Log($"sessionprobe: after re-auth authed={SessionManager.Current.IsAuthenticated} (expect True)");
        }
    }
}
