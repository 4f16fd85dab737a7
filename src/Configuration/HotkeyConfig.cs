using System.IO;
using System.Text.Json.Serialization;

namespace Garrotix.Configuration;

/// <summary>
/// Bootstrap hotkeys from the bundled config.json, loaded from the app's own folder.
/// </summary>
public sealed class HotkeyConfig
{
    /// <summary>App actions, in registration-id order. Unparseable or colliding entries are excluded from activeHotkeys.</summary>
    public static readonly string[] Actions = { "capture", "clear", "toggle", "opacity_up", "opacity_down", "capture_stage" };

    /// <summary>
    /// The keys of this map are the action names listed in Actions; names not listed there are
    /// never registered.
    /// </summary>
    [JsonPropertyName("hotkeys")]
    public Dictionary<string, string> Hotkeys { get; init; } = new();

    public static HotkeyConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        if (!File.Exists(path))
        {
            Diagnostics.Log($"config.json not found at {path} - no hotkeys will register");
            return new HotkeyConfig();
        }

        try
        {
            var json = File.ReadAllText(path);
            // Deserialize returns null for a JSON "null" document, which is why the ?? fallback is
            // needed.
            return System.Text.Json.JsonSerializer.Deserialize<HotkeyConfig>(
                       json,
                       new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new HotkeyConfig();
        }
        catch (Exception ex)
        {
            // Parse errors are logged and swallowed, so startup continues with no hotkeys instead
            // of failing.
            Diagnostics.Log($"config.json parse failed: {ex.Message} - no hotkeys will register");
            return new HotkeyConfig();
        }
    }
}
