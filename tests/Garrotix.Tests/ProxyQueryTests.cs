using System.Text.Json;
using Garrotix.Net;
using Xunit;

namespace Garrotix.Tests;

/// <summary>Records what a query hands its sink.</summary>
internal sealed class RecordingSink : IStreamSink
{
    /// <summary>
    /// Only the last done or error is kept.
    /// </summary>
    public readonly List<string> Tokens = new();
    public QueryUsage? Done;
    public ServerError? ServerError;
    public string? ConnectionError;
    public void OnToken(string text) => Tokens.Add(text);
    public void OnDone(QueryUsage usage) => Done = usage;
    public void OnServerError(ServerError error) => ServerError = error;
    public void OnConnectionError(string message) => ConnectionError = message;
}

public class SseParserTests
{
    [Fact]
    public void Frames_map_to_their_events()
    {
        Assert.Equal(new ProxyEvent.Chunk("hi"), SseParser.Parse("{\"type\":\"chunk\",\"text\":\"hi\"}"));
        // A chunk without text yields an empty chunk.
        Assert.Equal(new ProxyEvent.Chunk(""), SseParser.Parse("{\"type\":\"chunk\"}"));

        var err = Assert.IsType<ProxyEvent.Error>(SseParser.Parse("{\"type\":\"error\",\"message\":\"boom\"}"));
        Assert.Equal(new ServerError(ServerErrorKind.ServerMessage, "boom"), err.ServerError);
        var fallback = Assert.IsType<ProxyEvent.Error>(SseParser.Parse("{\"type\":\"error\"}"));
        Assert.Equal("The server reported an error.", fallback.ServerError.Message);

        var done = Assert.IsType<ProxyEvent.Done>(SseParser.Parse(
            "{\"type\":\"done\",\"tokensUsed\":12,\"tokensRemaining\":3.5,\"usageWarning90\":true,\"over_cap\":true,\"usedFallback\":\"true\"}"));
        // 3.5 is not an integer, so remaining reads 0. "true" as a string leaves UsedFallback
        // false; over_cap sets OverCap.
        Assert.Equal(new QueryUsage(12, 0, false, true, false, false, 0, true), done.Usage);
    }

    [Theory]
    [InlineData("", "empty")]
    [InlineData("not json", "non-json")]
    [InlineData("[1,2]", "no-type")]
    [InlineData("{\"text\":\"x\"}", "no-type")]
    [InlineData("{\"type\":\"weird\"}", "type=weird")]
    public void Unrecognised_frames_are_unknown(string frame, string reason)
        => Assert.Equal(new ProxyEvent.Unknown(reason), SseParser.Parse(frame));
}

public class ProxyQueryServiceTests
{
    /// <summary>
    /// Uses a fresh key as the bearer token and returns the JSON body the service sent, for
    /// checking the request.
    /// </summary>
    private static async Task<(RecordingSink sink, JsonElement request)> Query(
        Func<System.Net.HttpListenerContext, Task> answer, string? image = null)
    {
        var key = TestBackend.NewKey();
        JsonElement request = default;
        TestBackend.On(key, async (ctx, body) =>
        {
            request = JsonDocument.Parse(body).RootElement.Clone();
            await answer(ctx);
        });
        var sink = new RecordingSink();
        await new ProxyQueryService().QueryAsync("what is this?", "model-a", image, key, sink);
        return (sink, request);
    }

    private static Func<System.Net.HttpListenerContext, Task> Sse(string text)
        => ctx => TestBackend.Write(ctx, 200, text, "text/event-stream");

    [Fact]
    public async Task Streams_chunks_across_heartbeats_and_multiline_data_until_done()
    {
        // Comment lines and event: lines are ignored. Consecutive data: lines join into one JSON
        // frame. Frames after done are not delivered.
        var (sink, request) = await Query(Sse(
            ": heartbeat\n\n" +
            "data: {\"type\":\"chunk\",\"text\":\"Hel\"}\n\n" +
            ": heartbeat\n" +
            "event: message\n" +
            "data: {\"type\":\"chunk\",\n" +
            "data: \"text\":\"lo\"}\n\n" +
            "data: {\"type\":\"done\",\"tokensUsed\":40,\"tokensRemaining\":960}\n\n" +
            "data: {\"type\":\"chunk\",\"text\":\"after done\"}\n\n"), image: "AAAA");

        Assert.Equal(new[] { "Hel", "lo" }, sink.Tokens);
        Assert.Equal(40, sink.Done!.TokensUsed);
        Assert.Equal(960, sink.Done.TokensRemaining);
        Assert.Null(sink.ConnectionError);
        Assert.Equal("what is this?", request.GetProperty("prompt").GetString());
        Assert.Equal("model-a", request.GetProperty("model").GetString());
        Assert.Equal("AAAA", request.GetProperty("imageBase64").GetString());
    }

    [Fact]
    public async Task A_last_event_without_a_trailing_blank_line_is_still_dispatched()
    {
        // The final frame is dispatched at end of stream even without its blank line. An error
        // frame does not end the stream.
        var (sink, request) = await Query(Sse(
            "data: {\"type\":\"error\",\"message\":\"slow down\"}\n\n" +
            "data: {\"type\":\"done\",\"tokensUsed\":1}"));
        Assert.Equal(ServerErrorKind.ServerMessage, sink.ServerError!.Kind);
        Assert.Equal(1, sink.Done!.TokensUsed);
        // Without an image the field is omitted entirely.
        Assert.False(request.TryGetProperty("imageBase64", out _));
    }

    /// <summary>
    /// A reset time in the body wins over the x-ratelimit-reset header. The header is used when the
    /// body lacks one or is not JSON. The body with tokensRemaining 0 counts as the cap being
    /// reached.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"Too many\",\"resetInSeconds\":9}", "30", ServerErrorKind.RateLimited, 9)]
    [InlineData("{\"error\":\"Too many\"}", "30", ServerErrorKind.RateLimited, 30)]
    [InlineData("<html>busy</html>", "12", ServerErrorKind.RateLimited, 12)]
    [InlineData("{\"error\":\"Out of credits\",\"tokensRemaining\":0,\"usageWarning75\":true,\"usageWarning90\":true}", null, ServerErrorKind.CapExceeded, null)]
    public async Task A_429_is_classified_by_its_shape(string body, string? resetHeader, ServerErrorKind kind, int? reset)
    {
        var headers = resetHeader is null ? Array.Empty<(string, string)>() : new[] { ("x-ratelimit-reset", resetHeader) };
        var (sink, _) = await Query(ctx => TestBackend.Write(ctx, 429, body, "application/json", headers));
        var e = sink.ServerError!;
        Assert.Equal(kind, e.Kind);
        Assert.Equal(reset, e.ResetInSeconds);
        if (kind == ServerErrorKind.CapExceeded)
        {
            Assert.Equal("Out of credits", e.Message);
            Assert.Equal(0, e.TokensRemaining);
            Assert.True(e.UsageWarning75 && e.UsageWarning90);
        }
        // A 429 never reports done.
        Assert.Null(sink.Done);
    }

    /// <summary>
    /// Only 401 gets its own wording; other statuses report just the code.
    /// </summary>
    [Theory]
    [InlineData(401, "session expired (HTTP 401)")]
    [InlineData(403, "HTTP 403")]
    [InlineData(502, "HTTP 502")]
    public async Task Other_failures_are_connection_errors(int status, string message)
    {
        var (sink, _) = await Query(ctx => TestBackend.Write(ctx, status, "{}"));
        Assert.Equal(message, sink.ConnectionError);
        Assert.Null(sink.ServerError);
    }
}
