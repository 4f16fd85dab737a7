using System.Net;
using System.Net.Http;
using Garrotix.Auth;
using Garrotix.Configuration;
using Garrotix.Pipeline;

namespace Garrotix.Net;

/// Streams a query through the backend proxy. The caller's bearer token authenticates the
/// request.
public sealed class ProxyQueryService
{
    /// Overall budget for a whole query — connect, all heartbeats, and `done`. 120s.
    private const int OverallTimeoutSeconds = 120;
    /// <summary>
    /// Timeout is infinite on the shared client so only the linked 120s token bounds a query; a
    /// client-level timeout would cut off long streams regardless of heartbeats.
    /// </summary>
    private static readonly HttpClient Http = AppHttp.Create(Timeout.InfiniteTimeSpan);

    public async Task QueryAsync(string prompt, string model, string? imageBase64,
        string token, IStreamSink sink, CancellationToken caller = default, PipelineTimer? timer = null)
    {
        // The client asks for the user's chosen model.
        var body = new Dictionary<string, object?> { ["prompt"] = prompt };
        // An empty or null model is omitted from the body rather than sent as an empty value.
        if (!string.IsNullOrEmpty(model)) body["model"] = model;
        if (imageBase64 is not null) body["imageBase64"] = imageBase64;
        var json = System.Text.Json.JsonSerializer.Serialize(body);

        // Linking the caller's token lets the catch below tell a user cancel (caller cancelled)
        // from the overall timeout (only cts cancelled).
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(caller);
        // The budget covers connect, headers and the whole stream, not each read; a steady trickle
        // of heartbeats still ends at 120s.
        cts.CancelAfter(TimeSpan.FromSeconds(OverallTimeoutSeconds));

        using var request = new HttpRequestMessage(HttpMethod.Post, AppConfig.Current.BackendUrl + "/api/proxy/query");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd("text/event-stream");
        request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        HttpResponseMessage? response = null;
        var completed = false;

        try
        {
            timer?.Mark("request-sent", null);
            // ResponseHeadersRead so the body streams instead of buffering whole.
            response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            // 429 is checked before the generic failure branch so it reaches the sink as a
            // ServerError with reset or cap details instead of a plain HTTP code.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var b = await response.Content.ReadAsStringAsync(cts.Token);
                sink.OnServerError(Parse429(b, response));
                return;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only 401 is reported as an expired session; 403 and other non-2xx codes fall
                // through to the generic message.
                sink.OnConnectionError("session expired (HTTP 401)");
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                sink.OnConnectionError($"HTTP {(int)response.StatusCode}");
                return;
            }

            var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            await using (stream)
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                var data = new System.Text.StringBuilder();   // joined data lines of one event
                var firstChunkMarked = false;

                // Lines are joined into one event until a blank line, so a payload split across
                // several data lines is parsed once as a whole.
                while (await reader.ReadLineAsync(cts.Token) is { } line)
                {
                    if (line.Length == 0)                      // blank line = event boundary
                    {
                        if (data.Length > 0)
                        {
                            var ev = SseParser.Parse(data.ToString());
                            data.Clear();
                            // Only the first Chunk is marked; errors or unknown events arriving
                            // earlier do not count as first token.
                            if (!firstChunkMarked && ev is ProxyEvent.Chunk)
                            {
                                firstChunkMarked = true;
                                timer?.Mark("first-chunk", null);
                            }
                            // completed is set before the break so a cancellation raised while
                            // unwinding is treated as a normal end, not a timeout.
                            if (Route(ev, sink)) { timer?.Mark("done", null); completed = true; break; }   // done
                        }
                        continue;
                    }
                    // Lines starting with ':' are SSE comments used as heartbeats; they keep the
                    // stream alive but never reach the parser.
                    if (line[0] == ':') continue;              // comment / heartbeat

                    // Other fields such as event: or id: are ignored; only data lines contribute
                    // to the payload.
                    if (line.StartsWith("data:", StringComparison.Ordinal))
                        data.Append(line.AsSpan(5).TrimStart());
                }

                // A stream that ends without a trailing blank line still has its last event
                // dispatched here.
                if (!completed && data.Length > 0 && Route(SseParser.Parse(data.ToString()), sink))
                    completed = true;
            }
        }
        catch (OperationCanceledException) when (completed || caller.IsCancellationRequested)
        {
            // Normal end, or the user cancelled — not an error.
        }
        catch (OperationCanceledException)
        {
            // Our own timer fired before done arrived. 120s cap.
            sink.OnConnectionError($"timeout after {OverallTimeoutSeconds}s (no done)");
        }
        catch (Exception ex)
        {
            sink.OnConnectionError(ex.Message);
        }
        finally
        {
            // Cancelling in finally also fires on the success and early-return paths; it is
            // harmless there because the linked source is disposed right after.
            cts.Cancel();              // releases a blocked ReadLineAsync
            response?.Dispose();
            request.Dispose();
        }
    }

    /// Dispatches one parsed event to the sink. Returns true when the query is finished
    /// (done) and the stream should stop.
    private static bool Route(ProxyEvent ev, IStreamSink sink)
    {
        switch (ev)
        {
            case ProxyEvent.Chunk c:
                sink.OnToken(c.Text);
                return false;
            // A server error event does not stop the stream; reading continues until done, end of
            // stream or timeout.
            case ProxyEvent.Error e:
                sink.OnServerError(e.ServerError);
                return false;
            case ProxyEvent.Done d:
                sink.OnDone(d.Usage);
                return true;
            default:
                return false;
        }
    }

    /// A 429 is over-cap or rate-limited — share the body parse with the stream path.
    private static ServerError Parse429(string body, HttpResponseMessage response)
    {
        int? headerReset = null;
        // A missing or non-integer header leaves headerReset null; only the first header value is
        // considered.
        if (response.Headers.TryGetValues("x-ratelimit-reset", out var values)
            && int.TryParse(values.FirstOrDefault(), out var h)) headerReset = h;
        return Classify429(body, headerReset);
    }

    /// Parses a backend 429 body into a ServerError.
    /// Two shapes share 429: `{error, resetInSeconds}` is rate-limited; `{error, tokensRemaining}`
    /// (and the usageWarning flags) is an over-cap response.
    internal static ServerError Classify429(string body, int? resetHeader)
    {
        string? error = null;
        int? resetInSeconds = null, tokensRemaining = null;
        bool warn75 = false, warn90 = false;

        try
        {
            // A non-JSON body throws JsonException, which is swallowed, so an HTML or empty 429
            // still classifies with all fields defaulted.
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var o = doc.RootElement;
            error = Str(o, "error");
            resetInSeconds = Int(o, "resetInSeconds");
            tokensRemaining = Int(o, "tokensRemaining");
            warn75 = Bool(o, "usageWarning75");
            warn90 = Bool(o, "usageWarning90");
        }
        catch (System.Text.Json.JsonException) { }

        // A reset in the body wins over the header. Any reset value at all makes it RateLimited;
        // otherwise CapExceeded, e.g. body {"tokensRemaining":0} with no header gives CapExceeded
        // with TokensRemaining 0.
        var reset = resetInSeconds ?? resetHeader;
        return reset is { } r
            ? new ServerError(ServerErrorKind.RateLimited, error, ResetInSeconds: r)
            : new ServerError(ServerErrorKind.CapExceeded, error,
                TokensRemaining: tokensRemaining, UsageWarning75: warn75, UsageWarning90: warn90);
    }

    private static string? Str(System.Text.Json.JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Non-numeric values and numbers outside Int32 range (or with a fraction) read as null rather
    /// than throwing.
    /// </summary>
    private static int? Int(System.Text.Json.JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
           && v.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// Only a JSON true counts; "true" as a string, 1 or a missing key all read as false.
    /// </summary>
    private static bool Bool(System.Text.Json.JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;
}
