using System.IO;
using System.Text.Json;

namespace Garrotix.Configuration;

/// <summary>
/// Immutable app config loaded on first use. Layers: built-in default, then
/// appsettings.json, then appsettings.Local.json; environment variables win last.
/// </summary>
public sealed class AppConfig
{
    public string BackendUrl { get; init; } = "https://service.example";

    /// <summary>
    /// Marketing/info site, configured independently of the backend URL.
    /// </summary>
    public string MarketingUrl { get; init; } = "https://service.example";

    private static AppConfig? _current;
    /// <summary>
    /// The config is loaded once per process; file or environment changes made later are not seen
    /// until a restart.
    /// </summary>
    public static AppConfig Current => _current ??= Load();

    private static AppConfig Load()
    {
        var c = new AppConfig();
        var backend = c.BackendUrl;
        var marketing = c.MarketingUrl;
        var source = "built-in default";

        // Layered JSON: code default → appsettings.json → appsettings.Local.json.
        // For each file, every present key is applied (BackendUrl and MarketingUrl
        // independently) — source only names BackendUrl.
        foreach (var (fileName, label) in new[] { ("appsettings.json", "appsettings.json"), ("appsettings.Local.json", "appsettings.Local.json") })
        {
            var path = Path.Combine(AppContext.BaseDirectory, fileName);
            // A missing layer file is skipped and the earlier values stay.
            if (!File.Exists(path)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // Empty or whitespace-only values do not override, so "" in the Local file keeps
                // the value from appsettings.json.
                if (TryGetStringCI(doc.RootElement, nameof(BackendUrl), out var b) && !string.IsNullOrWhiteSpace(b))
                { backend = b.Trim(); source = label; }
                if (TryGetStringCI(doc.RootElement, nameof(MarketingUrl), out var mkt) && !string.IsNullOrWhiteSpace(mkt))
                    marketing = mkt.Trim();
            }
            catch { /* malformed file: leave the accumulated value from earlier layers */ }
        }

        // Env vars win: GARROTIX_BACKEND_URL for the backend,
        // GARROTIX_MARKETING_URL for the marketing site (independent of each other).
        var backendEnv = Environment.GetEnvironmentVariable("GARROTIX_BACKEND_URL");
        var marketingEnv = Environment.GetEnvironmentVariable("GARROTIX_MARKETING_URL");
        // Only BackendUrl updates the source, so the log does not show where MarketingUrl came
        // from.
        if (!string.IsNullOrWhiteSpace(backendEnv)) { backend = backendEnv.Trim(); source = "env GARROTIX_BACKEND_URL"; }
        if (!string.IsNullOrWhiteSpace(marketingEnv)) { marketing = marketingEnv.Trim(); }

        Diagnostics.Log($"config: BackendUrl={backend} (source={source})");
        return new AppConfig { BackendUrl = backend, MarketingUrl = marketing };
    }

    private static bool TryGetStringCI(JsonElement obj, string name, out string? value)
    {
        value = null;
        if (obj.ValueKind != JsonValueKind.Object) return false;
        foreach (var prop in obj.EnumerateObject())
        {
            // Name matching ignores case, and a non-string value such as a number is treated as
            // absent.
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase) &&
                prop.Value.ValueKind == JsonValueKind.String)
            { value = prop.Value.GetString(); return true; }
        }
        return false;
    }
}
