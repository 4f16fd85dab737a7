namespace Garrotix.Net;

/// Live probe for the proxy transport — streaming, error routing, 429 handling. Runs only when
/// the GARROTIX_TEST_TOKEN env var is set (a real bearer token) and skips otherwise. You get a
/// token by signing in, then exporting it using:
///     $env:GARROTIX_TEST_TOKEN  = "<bearer token>"
///     $env:GARROTIX_TEST_MODEL  = "claude-haiku-4-5-20251001"   # optional
internal static class TransportProbe
{
    /// <summary>
    /// This makes real backend calls, so it needs a valid token and consumes that account's usage.
    /// </summary>
    public static async Task RunAsync()
    {
        var token = Environment.GetEnvironmentVariable("GARROTIX_TEST_TOKEN");
        // A missing or empty variable skips the whole probe instead of failing.
        if (string.IsNullOrEmpty(token))
        {
            Diagnostics.Log("probe: GARROTIX_TEST_TOKEN not set — skipping");
            return;
        }
        // The model variable is optional; when unset the listed default model is used.
        var model = Environment.GetEnvironmentVariable("GARROTIX_TEST_MODEL") ?? "claude-haiku-4-5-20251001";
        var svc = new ProxyQueryService();
        var sink = new LoggingSink();

        // 1) Live streaming query. This just sends the user's model and logs whatever
        //    streams back.
        Diagnostics.Log("probe: === streaming query ===");
        await svc.QueryAsync("Count from 1 to 20, each number on its own line. Output only the numbers.", model, null, token, sink);

        // 2) Parser routing — done / error through the sink.
        Diagnostics.Log("probe: === parser routing (synthetic payloads) ===");
        // These payloads exercise SseParser directly, without the network: a chunk, an error,
        // non-JSON, an unknown type and done. The log shows which event type each maps to.
        foreach (var payload in new[]
        {
            "{\"type\":\"chunk\",\"text\":\"hello\"}",
            "{\"type\":\"error\",\"message\":\"Monthly token cap reached...\"}",
            "not-json-heartbeat",
            "{\"type\":\"weird\"}",
            "{\"type\":\"done\",\"tokensUsed\":5,\"tokensRemaining\":10}",
        })
        {
            var ev = SseParser.Parse(payload);
            Diagnostics.Log($"probe parse: '{payload}' -> {ev.GetType().Name}");
        }

        Diagnostics.Log("probe: === 429 classify (synthetic) ===");
        // Has resetInSeconds, so it is expected to classify as RateLimited.
        var rate = ProxyQueryService.Classify429("{\"error\":\"Too many requests\",\"resetInSeconds\":9}", null);
        // No reset value in body or header, so it is expected to classify as CapExceeded with the
        // cap fields filled.
        var over = ProxyQueryService.Classify429("{\"error\":\"Out of credits\",\"tokensRemaining\":0,\"usageWarning90\":true}", null);
        Diagnostics.Log($"classify rate-limit -> {rate.Kind} resetIn={rate.ResetInSeconds}");
        Diagnostics.Log($"classify cap        -> {over.Kind} tokensRemaining={over.TokensRemaining} warn90={over.UsageWarning90}");

        // 3) Rate-limit — 13 rapid probes. Real calls burn tokens.
        Diagnostics.Log("probe: === rate-limit (rapid fire) ===");
        // Thirteen back-to-back calls are meant to exceed the backend's rate limit so the 429 path
        // is hit live; each call runs to completion before the next.
        for (var i = 1; i <= 13; i++)
        {
            Diagnostics.Log($"probe: rapid {i}");
            await svc.QueryAsync("hi", model, null, token, sink);
        }

        Diagnostics.Log("probe: === done ===");
    }

    /// <summary>
    /// One sink is reused by all calls, so the token counter keeps rising across queries rather
    /// than restarting.
    /// </summary>
    private sealed class LoggingSink : IStreamSink
    {
        private int _tokens;
        /// <summary>
        /// Newlines are escaped so each token stays on one log line.
        /// </summary>
        public void OnToken(string text) { _tokens++; Diagnostics.Log($"token[{_tokens}]: {text.Replace("\n", "\\n")}"); }
        public void OnDone(QueryUsage u) =>
            Diagnostics.Log($"DONE used={u.TokensUsed} remaining={u.TokensRemaining} warn75={u.UsageWarning75} " +
                            $"warn90={u.UsageWarning90} fallback={u.UsedFallback} blur={u.BlurResponses} " +
                            $"lifetime={u.LifetimeQueryCount} overCap={u.OverCap}");
        public void OnServerError(ServerError e) =>
            Diagnostics.Log($"SERVER_ERROR kind={e.Kind} resetIn={e.ResetInSeconds} tokensRemaining={e.TokensRemaining} " +
                            $"warn75={e.UsageWarning75} warn90={e.UsageWarning90} msg='{e.Message}'");
        public void OnConnectionError(string m) => Diagnostics.Log("CONNECTION_ERROR " + m);
    }
}
