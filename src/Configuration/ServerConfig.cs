using System.Text.Json;

namespace Garrotix.Configuration;

/// <summary>
/// The server config fields the client applies. Tolerant: an Undefined element (the Google path)
/// or a missing or mistyped field leaves the value null.
/// </summary>
public sealed record ServerConfig(
    string? Model,
    string? DefaultPrompt,
    int? HeartbeatIntervalSeconds,
    string? DefaultModel,
    IReadOnlyDictionary<string, string>? Hotkeys)
{
    public static ServerConfig Parse(JsonElement config)
    {
        if (config.ValueKind != JsonValueKind.Object) return new ServerConfig(null, null, null, null, null);
        Dictionary<string, string>? hotkeys = null;
        if (config.TryGetProperty("hotkeys", out var h) && h.ValueKind == JsonValueKind.Object)
        {
            hotkeys = new Dictionary<string, string>();
            foreach (var p in h.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) hotkeys[p.Name] = p.Value.GetString()!;
        }
        return new ServerConfig(
            Str(config, "model"),
            Str(config, "defaultPrompt"),
            config.TryGetProperty("heartbeatIntervalSeconds", out var hb) && hb.ValueKind == JsonValueKind.Number
                && hb.TryGetInt32(out var s) ? s : null,
            Str(config, "defaultModel"),
            hotkeys);
    }

    /// <summary>Blank strings count as absent, so the bootstrap defaults fill them.</summary>
    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString() : null;
}
