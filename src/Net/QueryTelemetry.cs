/*
 * Sends one telemetry record per finished query to the backend. Build combines the done frame's
 * usage with the usage state from before the query into a Record. Fire turns that Record into a
 * JSON body and starts PostAsync without waiting for it. PostAsync catches every exception, so a
 * telemetry failure never reaches the caller.
 */
using System.Text.Json;
using Garrotix.Auth;
using Garrotix.Configuration;

namespace Garrotix.Net;

/// Emits the end-of-query /api/telemetry/query record
public sealed class QueryTelemetry
{
    /// <summary>
    /// One client is shared by every telemetry post.
    /// </summary>
    private static readonly HttpClient Http = AppHttp.Create(TimeSpan.FromSeconds(15));

    /// Fire-and-forget.
    public static void Fire(string token, Record r)
    {
        // Without a token no body is built and nothing is sent.
        if (string.IsNullOrEmpty(token)) return;

        // Keys are snake_case, and a null or empty model is sent as "unknown".
        var body = new Dictionary<string, object?>
        {
            ["model_used"] = string.IsNullOrEmpty(r.ModelUsed) ? "unknown" : r.ModelUsed,
            ["used_fallback"] = r.UsedFallback,
            ["prompt_chars"] = r.PromptChars,
            ["has_image"] = r.HasImage,
            ["response_time_ms"] = r.ResponseTimeMs,
            ["time_to_first_token_ms"] = r.TimeToFirstTokenMs,
            ["input_tokens"] = 0,
            ["output_tokens"] = 0,
            ["total_tokens"] = r.TotalTokens,
            ["tokens_used_before"] = r.TokensUsedBefore,
            ["tokens_remaining_after"] = r.TokensRemainingAfter,
            ["token_cap"] = r.TokenCap,
            ["over_cap"] = r.OverCap,
            ["app_version"] = SystemInfo.AppVersion(),
            ["platform"] = "windows",
        };
        // The task is discarded, so Fire returns before the post completes. Because PostAsync
        // catches everything, that task never faults.
        _ = PostAsync(token, JsonSerializer.Serialize(body));
    }

    private static async Task PostAsync(string token, string json)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, AppConfig.Current.BackendUrl + "/api/telemetry/query");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            // The response is only disposed. Its status is never read.
            using var resp = await Http.SendAsync(request);
            // Non-2xx is intentionally ignored.
        }
        catch { /* end-of-query telemetry must never log or surface an error */ }
    }

    /// The record of one finished query: the done frame's usage against the usage before it.
    public static Record Build(string model, string prompt, bool hasImage, double responseTimeMs,
        double timeToFirstTokenMs, QueryUsage usage, Session.UsageState before) =>
        new(model, usage.UsedFallback, prompt.Length, hasImage, responseTimeMs, timeToFirstTokenMs,
            usage.TokensUsed, before.TokensUsed, usage.TokensRemaining, before.TokenCap, usage.OverCap);

    /// <summary>
    /// Build fills these fields by position. TotalTokens comes from the done frame's TokensUsed,
    /// while TokensUsedBefore and TokenCap come from the earlier usage state.
    /// </summary>
    public sealed record Record(
        string ModelUsed,
        bool UsedFallback,
        int PromptChars,
        bool HasImage,
        double ResponseTimeMs,
        double TimeToFirstTokenMs,
        int TotalTokens,
        int TokensUsedBefore,
        int TokensRemainingAfter,
        int TokenCap,
        bool OverCap);
}
