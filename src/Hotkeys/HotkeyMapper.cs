using Garrotix.Configuration;

namespace Garrotix.Hotkeys;

/// <summary>
/// Maps server hotkey combos onto the Windows shape: the server combo's key is kept
/// and registered as Ctrl+Shift+Alt+&lt;key&gt;. Actions without a parseable server combo
/// fall back to the bootstrap (config.json) default.
/// </summary>
public static class HotkeyMapper
{
    /// <summary>
    /// This list covers macOS glyphs and words as well, so a server combo such as "⌘+⇧+K" yields
    /// the key "K".
    /// </summary>
    private static readonly HashSet<string> Modifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "ctrl", "control", "⌃", "option", "opt", "alt", "⌥", "cmd", "command", "⌘",
        "win", "windows", "meta", "shift", "⇧",
    };

    /// <summary>
    /// Per action: a parseable server combo wins; otherwise the bootstrap local default;
    /// actions with neither are omitted.
    /// </summary>
    public static Dictionary<string, string> ToWindowsCombos(IReadOnlyDictionary<string, string>? serverHotkeys,
        IReadOnlyDictionary<string, string> bootstrap)
    {
        var result = new Dictionary<string, string>();

        foreach (var action in HotkeyConfig.Actions)
        {
            string? combo = null;
            // The server's modifiers are discarded; only its key is kept, so "Cmd+Shift+K" becomes
            // "Ctrl+Shift+Alt+K".
            if (serverHotkeys != null && serverHotkeys.TryGetValue(action, out var serverRaw))
            {
                var key = ExtractKey(serverRaw);
                if (key != null)
                {
                    var candidate = "Ctrl+Shift+Alt+" + key;
                    // A key that ComboParser cannot map, such as "F13", falls through to the
                    // bootstrap default.
                    if (ComboParser.TryParse(candidate, out _, out _)) combo = candidate;
                }
            }
            // Server absent or unparseable: bootstrap local default.
            combo ??= bootstrap.TryGetValue(action, out var local) ? local : null;
            // Actions with neither a server combo nor a bootstrap combo are left out of the map
            // entirely, so RegisterCombos logs them as absent.
            if (combo != null) result[action] = combo;
        }

        return result;
    }

    /// <summary>Key token of a combo string: the last part that is not a modifier word
    /// or glyph; null when there is none.</summary>
    internal static string? ExtractKey(string? combo)
    {
        if (string.IsNullOrWhiteSpace(combo)) return null;
        var parts = combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The scan runs from the end, so the last non-modifier part is chosen.
        for (var i = parts.Length - 1; i >= 0; i--)
        {
            if (!Modifiers.Contains(parts[i]))
                return parts[i];
        }
        return null;
    }

}
