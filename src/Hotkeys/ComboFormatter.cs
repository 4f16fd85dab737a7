using Windows.System;

namespace Garrotix.Hotkeys;

/// <summary>
/// Pure conversion from a captured modifier set + key token to the "+"-separated
/// combo string that <see cref="ComboParser"/> reads.
/// Used by the settings capture UI; kept P/Invoke-free and UI-free so it is unit-testable.
/// </summary>
public static class ComboFormatter
{
    /// <summary>
    /// Both the generic and the left/right variants are listed because key events can report either
    /// form, and a captured modifier must never become the key token.
    /// </summary>
    public static bool IsModifier(VirtualKey k) =>
        k is VirtualKey.Control or VirtualKey.Menu or VirtualKey.Shift
            or VirtualKey.LeftWindows or VirtualKey.RightWindows
            or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.LeftShift or VirtualKey.RightShift;

    /// <summary>Combo string, e.g. "Ctrl+Alt+Shift+H". Returns null when keyToken is empty.</summary>
    public static string? Build(bool ctrl, bool alt, bool shift, bool win, string? keyToken)
    {
        // Without a non-modifier key there is no combo ComboParser would accept, so null tells the
        // capture UI to keep waiting.
        if (string.IsNullOrEmpty(keyToken)) return null;
        var parts = new List<string>();
        // The modifiers are emitted in a fixed order, so the same captured set always yields the
        // same string and the unchanged-skip comparison in HotkeyManager sees no change.
        if (ctrl) parts.Add("Ctrl");
        if (alt) parts.Add("Alt");
        if (shift) parts.Add("Shift");
        if (win) parts.Add("Win");
        parts.Add(keyToken);
        return string.Join("+", parts);
    }

    /// <summary>
    /// Readable form for DISPLAY only. Parsing and persistence stay on the
    /// "+"-separated tokens; this is a pure presentation translation.
    /// "Ctrl+Shift+Alt+Space" -> "Ctrl Alt Shift Space".
    /// </summary>
    public static string Display(string combo)
    {
        var ctrl = false; var alt = false; var shift = false; var win = false;
        var key = "";
        // Unlike ComboParser, the tokens here are matched by name and not by position, so a
        // malformed combo still renders something readable.
        foreach (var part in combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt" or "option": alt = true; break;
                case "shift": shift = true; break;
                case "windows" or "win": win = true; break;
                // If there are several non-modifier parts, the last one seen wins.
                default: key = DisplayKey(part); break;
            }
        }
        var parts = new List<string>();
        if (ctrl) parts.Add("Ctrl");
        if (alt) parts.Add("Alt");
        if (shift) parts.Add("Shift");
        if (win) parts.Add("Win");
        if (key.Length > 0) parts.Add(key);
        // A combo that yields no recognized part is shown as the raw input instead of an empty
        // label.
        return parts.Count > 0 ? string.Join(" ", parts) : combo;
    }

    /// <summary>
    /// Unlisted tokens are upper-cased, so "f5" renders as "F5" and "[" stays "[".
    /// </summary>
    private static string DisplayKey(string token) => token.ToLowerInvariant() switch
    {
        "space" => "Space",
        "up" => "↑",
        "down" => "↓",
        "left" => "←",
        "right" => "→",
        "enter" => "Enter",
        "tab" => "Tab",
        _ => token.ToUpperInvariant(),
    };

    /// <summary>
    /// Serializable key token (the inverse of <see cref="ComboParser"/>'s key table) for a
    /// non-modifier virtual key, or null when the key has no parseable token (punctuation
    /// beyond the bracket pair, Fn keys beyond F12, media keys).
    /// </summary>
    public static string? KeyToken(VirtualKey k) => k switch
    {
        >= VirtualKey.A and <= VirtualKey.Z => ((char)k).ToString(), // "A".."Z" accepted by parser
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => ((char)k).ToString(),
        (VirtualKey)0xDD => "]",           // VK_OEM_6; "rbracket" also accepted by parser
        (VirtualKey)0xDB => "[",           // VK_OEM_4; "lbracket" also accepted by parser
        VirtualKey.Space => "space",
        VirtualKey.Up => "up",
        VirtualKey.Down => "down",
        VirtualKey.Left => "left",
        VirtualKey.Right => "right",
        VirtualKey.Enter => "enter",
        VirtualKey.Escape => "escape",
        VirtualKey.Tab => "tab",
        VirtualKey.Back => "backspace",
        VirtualKey.Delete => "delete",
        VirtualKey.Home => "home",
        VirtualKey.End => "end",
        VirtualKey.PageUp => "pageup",
        VirtualKey.PageDown => "pagedown",
        VirtualKey.F1 => "f1",
        VirtualKey.F2 => "f2",
        VirtualKey.F3 => "f3",
        VirtualKey.F4 => "f4",
        VirtualKey.F5 => "f5",
        VirtualKey.F6 => "f6",
        VirtualKey.F7 => "f7",
        VirtualKey.F8 => "f8",
        VirtualKey.F9 => "f9",
        VirtualKey.F10 => "f10",
        VirtualKey.F11 => "f11",
        VirtualKey.F12 => "f12",
        _ => null,
    };
}
