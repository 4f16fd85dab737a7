using System.Text.Json;
using System.Web;
using Garrotix.Auth;
using Garrotix.Configuration;
using Garrotix.Session;
using Xunit;

namespace Garrotix.Tests;

public class AuthTests
{
    private static readonly Dictionary<string, string> Hotkeys = new() { ["toggle"] = "Ctrl+Shift+Alt+H" };

    /// <summary>
    /// Status 0 stands for no usable HTTP answer at all. A 200 without a token is still a failure,
    /// and a missing error text gets the fixed fallback message.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"token\":\"t1\",\"config\":{\"model\":\"m\"}}", AuthOutcome.Success, null)]
    [InlineData(401, "{\"error\":\"No such account\"}", AuthOutcome.BadCredentials, "No such account")]
    [InlineData(401, "", AuthOutcome.BadCredentials, "Incorrect email or password.")]
    [InlineData(200, "{\"config\":{}}", AuthOutcome.NetworkError, "Sign-in failed (HTTP 200). Please try again.")]
    [InlineData(503, "{\"message\":\"Down for maintenance\"}", AuthOutcome.NetworkError, "Down for maintenance")]
    [InlineData(0, "", AuthOutcome.NetworkError, "Couldn't reach the server. Check your connection and try again.")]
    public async Task Login_outcomes(int status, string body, AuthOutcome outcome, string? message)
    {
        // Login requests carry no bearer token, so TestBackend finds this route by the email in
        // the JSON body. A fresh key keeps the cases apart.
        var email = TestBackend.NewKey() + "@example.com";
        JsonElement sent = default;
        TestBackend.On(email, async (ctx, req) =>
        {
            sent = JsonDocument.Parse(req).RootElement.Clone();
            if (status == 0)
            {
                // The connection drops halfway through the answer.
                ctx.Response.ContentLength64 = 100;
                // Declaring 100 bytes and sending one before aborting makes the client fail
                // mid-read rather than see a status code.
                await ctx.Response.OutputStream.WriteAsync(new byte[] { 123 });
                ctx.Response.Abort();
                return;
            }
            await TestBackend.Write(ctx, status, body);
        });
        // The space in the password checks that it is sent exactly as given.
        var r = await new AuthService().LoginAsync(email, "pw d", Hotkeys);
        Assert.Equal((outcome, message), (r.Outcome, r.Message));
        Assert.Equal("pw d", sent.GetProperty("password").GetString());
        Assert.Equal("Ctrl+Shift+Alt+H", sent.GetProperty("hotkeys").GetProperty("toggle").GetString());
        if (outcome == AuthOutcome.Success)
            Assert.Equal(("t1", "m"), (r.Token, r.Config.GetProperty("model").GetString()));
    }

    [Fact]
    public async Task Google_sign_in_takes_the_token_from_the_loopback_redirect()
    {
        string? opened = null;
        string? page = null;
        var oauth = new OAuthLoopback(url =>
        {
            opened = url;
            var redirect = HttpUtility.ParseQueryString(new Uri(url).Query)["redirect_uri"]!;
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                // The favicon request comes first and carries no token. The expected result shows
                // the loopback must ignore it and keep waiting for the real redirect.
                await http.GetAsync(new Uri(new Uri(redirect), "/favicon.ico"));
                page = await http.GetStringAsync(redirect + "?token=tok-123");
            });
        });
        Assert.Equal("tok-123", await oauth.AuthenticateAsync("http://backend.test"));
        Assert.StartsWith("http://backend.test/auth/google/start?redirect_uri=http%3A%2F%2F127.0.0.1%3A", opened);
        // The success page is read on a background task, so poll for it for up to about one
        // second.
        for (var i = 0; i < 50 && page is null; i++) await Task.Delay(20);
        Assert.Contains("Signed in", page);
    }

    [Fact]
    public async Task Google_sign_in_gives_up_after_its_wait()
        => Assert.Null(await new OAuthLoopback(_ => { }, TimeSpan.FromMilliseconds(300)).AuthenticateAsync("http://backend.test"));

    /// <summary>
    /// Polls every 50 ms for up to ms. It then checks done() once more, so a condition met during
    /// the last wait still counts.
    /// </summary>
    private static async Task<bool> Until(Func<bool> done, int ms = 5000)
    {
        for (var waited = 0; !done() && waited < ms; waited += 50) await Task.Delay(50);
        return done();
    }

    [Fact]
    public async Task Heartbeat_rotates_the_token_hands_on_config_and_ends_once_on_401()
    {
        // The interval is shared static state. One second keeps the test short; tests run one at a
        // time, so nothing else sees it.
        RuntimeConfig.Current.HeartbeatIntervalSeconds = 1;
        var key = TestBackend.NewKey();
        var rotated = key + "-2";
        var calls = 0;
        TestBackend.On(key, (ctx, _) => TestBackend.Write(ctx, 200, $"{{\"token\":\"{rotated}\",\"config\":{{\"model\":\"m2\"}}}}"));
        // calls counts only requests made with the rotated token. So (1, 1) below proves the
        // heartbeat switched tokens and sent nothing after the first 401.
        TestBackend.On(rotated, (ctx, _) => { calls++; return TestBackend.Write(ctx, 401, "{}"); });
        SessionManager.Current.Set(key, default);
        var configs = new List<JsonElement>();
        var invalid = 0;
        var hb = new HeartbeatService(TestBackend.Url, () => Hotkeys, c => configs.Add(c), () => invalid++);
        hb.Start();
        Assert.True(await Until(() => invalid > 0));
        // Leaves room for at least one more tick; a second request would break the (1, 1) check.
        await Task.Delay(1500);
        hb.Stop();
        Assert.Equal(rotated, SessionManager.Current.Token);
        Assert.Equal("m2", Assert.Single(configs).GetProperty("model").GetString());
        Assert.Equal((1, 1), (invalid, calls));
        SessionManager.Current.Clear();
    }

    [Fact]
    public async Task Heartbeat_tolerates_a_dead_server_and_stops_promptly()
    {
        RuntimeConfig.Current.HeartbeatIntervalSeconds = 1;
        SessionManager.Current.Set("tok", default);
        var invalid = 0;
        // Nothing listens on this port, so every heartbeat fails to connect.
        var hb = new HeartbeatService("http://127.0.0.1:" + TestBackend.FreePort(), () => Hotkeys, _ => { }, () => invalid++);
        hb.Start();
        await Task.Delay(2500);
        hb.Stop();
        // Connection failures must neither report an invalid session nor drop the token.
        Assert.Equal(0, invalid);
        Assert.Equal("tok", SessionManager.Current.Token);
        SessionManager.Current.Clear();
    }
}
