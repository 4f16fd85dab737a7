using System.Text.Json;
using Garrotix.Net;
using Garrotix.Session;
using Xunit;

namespace Garrotix.Tests;

public class SendPathTests
{
    private static readonly UsageState Before = new(900, 1100, 2000, false, false, false, "free", "none");

    [Fact]
    public void A_done_frame_updates_the_usage()
    {
        // TokensUsed 900 + 300 = 1200; TokensRemaining takes the frame's 800.
        var after = Before.After(new QueryUsage(300, 800, true, false, false, true, 4, false));
        Assert.Equal(Before with { TokensUsed = 1200, TokensRemaining = 800, UsageWarning75 = true, BlurResponses = true }, after);
        // No remaining count reported: this query's tokens come off the last known count.
        Assert.Equal(1000, Before.After(new QueryUsage(100, 0, false, false, false, false, 0, false)).TokensRemaining);
        // OverCap forces 0 even though 1100 - 100 would be 1000.
        Assert.Equal(0, Before.After(new QueryUsage(100, 0, false, true, false, false, 0, OverCap: true)).TokensRemaining);
    }

    [Fact]
    public async Task The_telemetry_record_of_a_query_is_posted()
    {
        var key = TestBackend.NewKey();
        var got = new TaskCompletionSource<JsonElement>();
        TestBackend.On(key, async (ctx, body) =>
        {
            got.TrySetResult(JsonDocument.Parse(body).RootElement.Clone());
            await TestBackend.Write(ctx, 200, "{}");
        });
        var usage = new QueryUsage(300, 800, false, false, UsedFallback: true, false, 4, OverCap: false);
        QueryTelemetry.Fire("", QueryTelemetry.Build("m", "prompt", true, 1500, 300, usage, Before));   // no token: not sent
        QueryTelemetry.Fire(key, QueryTelemetry.Build("m", "prompt", true, 1500, 300, usage, Before));
        // Fire does not wait for the post, so wait here, with a timeout.
        var t = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // prompt_chars is "prompt".Length = 6.
        Assert.Equal(("m", true, 6, true), (t.GetProperty("model_used").GetString(), t.GetProperty("used_fallback").GetBoolean(),
            t.GetProperty("prompt_chars").GetInt32(), t.GetProperty("has_image").GetBoolean()));
        Assert.Equal((1500.0, 300.0), (t.GetProperty("response_time_ms").GetDouble(), t.GetProperty("time_to_first_token_ms").GetDouble()));
        // Before supplies tokens_used_before (900) and token_cap (2000); the frame supplies
        // total_tokens (300) and tokens_remaining_after (800).
        Assert.Equal((300, 900, 800, 2000, false), (t.GetProperty("total_tokens").GetInt32(), t.GetProperty("tokens_used_before").GetInt32(),
            t.GetProperty("tokens_remaining_after").GetInt32(), t.GetProperty("token_cap").GetInt32(), t.GetProperty("over_cap").GetBoolean()));
    }
}
