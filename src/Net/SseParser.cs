using System.Text.Json;

namespace Garrotix.Net;

/// <summary>
/// Converts a JSON SSE data frame from the rotation proxy's stream into a <see cref="ProxyEvent"/>.
///
/// <para>The parser works on the dispatched text of one SSE event (the concatenated
/// <c>data:</c> lines, per WHATWG SSE rules — the caller joins multi-line frames with
/// newline before calling <see cref="Parse"/>).</para>
/// </summary>
public static class SseParser
{
    /// <summary>
    /// Parse one dispatched SSE data frame into a <see cref="ProxyEvent"/>.
    /// </summary>
    /// <param name="dataJson">
    /// The JSON text carried in the event's <c>data:</c> line(s), already joined.
    /// Whitespace-only or empty input yields <see cref="ProxyEvent.Unknown"/>.
    /// </param>
    /// <returns>
    /// A typed event: <see cref="ProxyEvent.Chunk"/> for text deltas,
    /// <see cref="ProxyEvent.Error"/> for proxy error frames,
    /// <see cref="ProxyEvent.Done"/> for the terminal usage frame, or
    /// <see cref="ProxyEvent.Unknown"/> for anything absent or unrecognised.
    /// </returns>
    public static ProxyEvent Parse(string dataJson)
    {
        if (string.IsNullOrWhiteSpace(dataJson))
        {
            return new ProxyEvent.Unknown("empty");
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(dataJson);
            // Clone copies the root out of the document, which is disposed at the end of this
            // block; without it, reading root afterwards would touch a disposed document.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return new ProxyEvent.Unknown("non-json");
        }

        // Arrays and bare values such as 42 or "x" land here as well.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("type", out var typeEl))
        {
            return new ProxyEvent.Unknown("no-type");
        }

        switch (typeEl.GetString())
        {
            case "chunk":
                // A chunk without a string text still produces a Chunk, with empty text, rather
                // than Unknown.
                return new ProxyEvent.Chunk(GetString(root, "text") ?? string.Empty);

            case "error":
                // Every error frame maps to ServerMessage; reset time, remaining tokens and warning
                // flags are never read from the frame.
                return new ProxyEvent.Error(new ServerError(
                    ServerErrorKind.ServerMessage,
                    GetString(root, "message") ?? "The server reported an error.",
                    ResetInSeconds: null,
                    TokensRemaining: null,
                    UsageWarning75: false,
                    UsageWarning90: false));

            case "done":
                // Either spelling of the key counts, and one true value is enough, so a frame
                // carrying both keys with different values still reports over-cap.
                var overCap = GetBool(root, "overCap") || GetBool(root, "over_cap");
                return new ProxyEvent.Done(new QueryUsage(
                    TokensUsed: GetInt(root, "tokensUsed") ?? 0,
                    TokensRemaining: GetInt(root, "tokensRemaining") ?? 0,
                    UsageWarning75: GetBool(root, "usageWarning75"),
                    UsageWarning90: GetBool(root, "usageWarning90"),
                    UsedFallback: GetBool(root, "usedFallback"),
                    BlurResponses: GetBool(root, "blurResponses"),
                    LifetimeQueryCount: GetInt(root, "lifetimeQueryCount") ?? 0,
                    OverCap: overCap));

            default:
                return new ProxyEvent.Unknown("type=" + typeEl.GetString());
        }
    }

    private static string? GetString(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// A number that is fractional or outside the int range yields null, so a value like 3.5 or
    /// 3000000000 becomes 0 in the usage record.
    /// </summary>
    private static int? GetInt(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt32(out var n)
            ? n
            : null;

    /// <summary>
    /// Only a JSON literal true counts; "true" as a string, 1, null or a missing key all read as
    /// false.
    /// </summary>
    private static bool GetBool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
