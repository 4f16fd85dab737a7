using System.IO;
using System.Text.Json;

namespace Garrotix.Configuration;

/// <summary>
/// Machine-private user preferences, persisted as JSON under LocalApplicationData.
/// </summary>
public sealed class LocalSettings
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garrotix");
    private static readonly string FilePath = Path.Combine(Dir, "local-settings.json");

    /// <summary>
    /// The settings are loaded once during static initialization and shared as a single instance.
    /// </summary>
    public static LocalSettings Current { get; } = Load();

    private static LocalSettings Load()
    {
        try
        {
            // An unreadable or corrupt file yields default settings, and the next Save overwrites
            // it.
            if (File.Exists(FilePath)) return System.Text.Json.JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath)) ?? new LocalSettings();
        }
        catch { /* fall through to defaults */ }
        return new LocalSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The whole object is rewritten on each Save, so every property is persisted together.
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this));
        }
        catch (Exception ex)
        {
            Diagnostics.Log("local-settings save failed: " + ex.Message);
        }
    }

    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public string? PromptOverride { get; set; }
    public double? Opacity { get; set; }
    public bool? KeepAiHistory { get; set; }
    public bool? NewThreadPerSend { get; set; }
    // "light" | "dark" | "system". Null = follow OS theme.
    public string? Appearance { get; set; }
    public bool? KeepPromptAfterSend { get; set; }
    // Selected model id.
    public string? ModelId { get; set; }
    // Per-action user overrides (action → combo string).
    public Dictionary<string, string>? HotkeyOverrides { get; set; }
    // Answer-text color "#RRGGBB". Null = theme default.
    public string? ResponseTextColorHex { get; set; }
}
