namespace Garrotix.Hotkeys;

// Parses a combo string into Win32 RegisterHotKey modifier flags + virtual-key code
// so the registrar is unit-testable without Win32.
// Tokens are separated by '+', modifiers first, key last; at least one modifier is required.
internal static class ComboParser
{
    /// <summary>
    /// These are the Win32 RegisterHotKey modifier bits, and each modifier token sets exactly one
    /// of them.
    /// </summary>
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;

    public static bool TryParse(string? combo, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(combo)) return false;

        var parts = combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A combo needs at least a modifier and a key, so "H" alone or "Ctrl" alone fails here.
        if (parts.Length < 2) return false; // a single key never registers global

        // Every part before the last one must be a modifier, so "Ctrl+H+Shift" fails because "H"
        // is not a modifier.
        for (var i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= MOD_CONTROL; break;
                case "alt": modifiers |= MOD_ALT; break;
                case "shift": modifiers |= MOD_SHIFT; break;
                case "win" or "windows": modifiers |= MOD_WIN; break;
                default: return false; // unrecognized modifier token
            }
        }
        // The modifiers != 0 check is defensive, since the loop either sets a bit or returns
        // false.
        return TryParseKey(parts[^1], out vk) && modifiers != 0;
    }

    /// <summary>
    /// Whether two combos register the same keys: "Shift+Ctrl+h" and "Ctrl+Shift+H" do. Combos
    /// that do not parse are compared as text, ignoring case.
    /// </summary>
    public static bool Same(string? a, string? b)
    {
        if (TryParse(a, out var ma, out var ka) && TryParse(b, out var mb, out var kb)) return ma == mb && ka == kb;
        return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // Maps key tokens to Win32 virtual-key codes. The bracket keys accept both
    // "rbracket"/"lbracket" and the literal "]"/"[".
    private static bool TryParseKey(string key, out uint vk)
    {
        vk = 0;
        if (string.IsNullOrEmpty(key)) return false;

        // Single alphanumeric keys map to their ASCII/VK codes (VK_A=0x41 ... VK_Z=0x5A,
        // VK_0=0x30 ... VK_9=0x39 - Win32 VK codes equal the uppercase ASCII values).
        if (key.Length == 1)
        {
            // Lower-case input is normalized first, so "h" and "H" both produce 0x48.
            var c = char.ToUpperInvariant(key[0]);
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                vk = c;
                return true;
            }
        }

        vk = key.ToLowerInvariant() switch
        {
            "rbracket" or "]" => 0xDD, // VK_OEM_6 - US keyboard ']'
            "lbracket" or "[" => 0xDB, // VK_OEM_4 - US keyboard '['
            "space" => 0x20,           // VK_SPACE
            "up" => 0x26,              // VK_UP
            "down" => 0x28,            // VK_DOWN
            "left" => 0x25,            // VK_LEFT
            "right" => 0x27,           // VK_RIGHT
            "enter" or "return" => 0x0D,
            "escape" or "esc" => 0x1B, // VK_ESCAPE
            "tab" => 0x09,
            "backspace" => 0x08,
            "delete" or "del" => 0x2E,
            "home" => 0x24,
            "end" => 0x23,
            "pgup" or "pageup" => 0x21,
            "pgdn" or "pagedown" => 0x22,
            "f1" => 0x70, "f2" => 0x71, "f3" => 0x72, "f4" => 0x73, // VK_F1..VK_F4
            "f5" => 0x74, "f6" => 0x75, "f7" => 0x76, "f8" => 0x77, // VK_F5..VK_F8
            "f9" => 0x78, "f10" => 0x79, "f11" => 0x7A, "f12" => 0x7B,
            _ => 0,
        };
        // A 0 from the switch means the token is unknown, because no accepted key maps to code 0.
        return vk != 0;
    }
}
