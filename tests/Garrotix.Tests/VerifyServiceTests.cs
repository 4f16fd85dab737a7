using System.Text.Json;
using Garrotix.Auth;
using Xunit;

namespace Garrotix.Tests;

public class VerifyServiceTests
{
    private static readonly Dictionary<string, string> Hotkeys = new() { ["capture"] = "Ctrl+Shift+Alt+Space" };

    /// <summary>
    /// Each call uses a fresh key, so its handler on the shared backend answers only this request.
    /// </summary>
    private static Task<VerifyResult> Verify(int status, string body, Action<JsonElement>? seen = null)
    {
        var key = TestBackend.NewKey();
        TestBackend.On(key, async (ctx, req) =>
        {
            // Cloned so the element stays usable apart from the parsed document.
            seen?.Invoke(JsonDocument.Parse(req).RootElement.Clone());
            await TestBackend.Write(ctx, status, body);
        });
        return new VerifyService(TestBackend.Url).VerifyAsync(key, Hotkeys, default);
    }

    [Fact]
    public async Task A_200_rotates_the_token_and_hands_on_the_config()
    {
        JsonElement sent = default;
        var r = await Verify(200, "{\"token\":\"rotated\",\"config\":{\"model\":\"m\"}}", b => sent = b);
        Assert.Equal(VerifyStatus.Ok, r.Status);
        Assert.Equal("rotated", r.Token);
        Assert.Equal("m", r.Config.GetProperty("model").GetString());
        Assert.Equal("Ctrl+Shift+Alt+Space", sent.GetProperty("hotkeys").GetProperty("capture").GetString());
        // Only the presence of osVersion is checked, as its value depends on the machine.
        Assert.True(sent.TryGetProperty("osVersion", out _));
    }

    [Fact]
    public async Task A_200_without_rotation_keeps_the_token_and_has_no_config()
    {
        var key = TestBackend.NewKey();
        TestBackend.On(key, (ctx, _) => TestBackend.Write(ctx, 200, "{}"));
        var r = await new VerifyService(TestBackend.Url).VerifyAsync(key, Hotkeys, default);
        Assert.Equal(VerifyStatus.Ok, r.Status);
        // With no token in the body, the key that was sent is kept.
        Assert.Equal(key, r.Token);
        Assert.Equal(JsonValueKind.Undefined, r.Config.ValueKind);
    }

    /// <summary>
    /// Only 401 is a session failure; server errors, 429 and an unparseable 200 are all transient.
    /// </summary>
    [Theory]
    [InlineData(401, "{}", VerifyStatus.SessionInvalid)]
    [InlineData(500, "{}", VerifyStatus.Transient)]
    [InlineData(429, "{}", VerifyStatus.Transient)]
    [InlineData(200, "not json", VerifyStatus.Transient)]
    public async Task Only_a_401_invalidates_the_session(int status, string body, VerifyStatus expected)
        => Assert.Equal(expected, (await Verify(status, body)).Status);

    [Fact]
    public async Task An_unreachable_server_is_transient()
    {
        // Nothing listens on the free port, so the connection fails.
        var r = await new VerifyService("http://127.0.0.1:" + TestBackend.FreePort()).VerifyAsync("x", Hotkeys, default);
        Assert.Equal(VerifyStatus.Transient, r.Status);
    }
}
