using System.IO;
using System.Text.Json;

namespace Garrotix.Configuration;

/// <summary>
/// Locally readable defaults (model, default prompt) from the bundled config.json,
/// used when the server config omits them. Missing file or keys fall back to defaults.
/// </summary>
public sealed class BootstrapConfig
{
    public string Model { get; init; } = "claude-haiku-4-5-20251001";
    public string DefaultPrompt { get; init; } = "Summarize what is on the screen in a few terse bullet points.";

    public static BootstrapConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        if (!File.Exists(path)) return new BootstrapConfig();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            return new BootstrapConfig
            {
                Model = GetString(root, "model") ?? new BootstrapConfig().Model,
                DefaultPrompt = GetString(root, "defaultPrompt") ?? new BootstrapConfig().DefaultPrompt,
            };
        }
        catch
        {
            // A malformed file falls back to all defaults, not to partial values.
            return new BootstrapConfig();
        }
    }

    private static string? GetString(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
