using Garrotix.Configuration;
using Garrotix.Hotkeys;
using Windows.System;
using Xunit;

namespace Garrotix.Tests;

public class HotkeyTests
{
    /// <summary>
    /// Modifier bits follow RegisterHotKey: Alt 0x1, Ctrl 0x2, Shift 0x4, Win 0x8. So
    /// Ctrl+Shift+Alt is 2|4|1 = 7. The key is the Win32 virtual-key code, e.g. 0xDD for "]".
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+Alt+Space", 0x7u, 0x20u)]
    [InlineData("ctrl + h", 0x2u, 0x48u)]
    [InlineData("Win+Alt+]", 0x9u, 0xDDu)]
    [InlineData("Control+lbracket", 0x2u, 0xDBu)]
    [InlineData("Shift+F12", 0x4u, 0x7Bu)]
    [InlineData("Alt+7", 0x1u, 0x37u)]
    public void ComboParser_reads_modifiers_and_key(string combo, uint mods, uint vk)
    {
        Assert.True(ComboParser.TryParse(combo, out var m, out var v));
        Assert.Equal((mods, vk), (m, v));
    }

    /// <summary>
    /// Rejected: no modifier, no key, a key before a modifier, an unknown modifier name, a key
    /// beyond F12, or a multi-letter key name.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("H")]
    [InlineData("Ctrl")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+H+Shift")]
    [InlineData("Cmd+H")]
    [InlineData("Ctrl+F13")]
    [InlineData("Ctrl+HH")]
    public void ComboParser_refuses_malformed_combos(string? combo)
        => Assert.False(ComboParser.TryParse(combo, out _, out _));

    [Fact]
    public void Recorded_keys_build_combos_the_parser_reads_back()
    {
        // KeyToken gives the spelling the parser accepts, or null for keys it cannot read back,
        // such as F13.
        Assert.Equal("]", ComboFormatter.KeyToken((VirtualKey)0xDD));
        Assert.Equal("[", ComboFormatter.KeyToken((VirtualKey)0xDB));
        Assert.Null(ComboFormatter.KeyToken(VirtualKey.F13));
        Assert.True(ComboFormatter.IsModifier(VirtualKey.RightControl));
        // A combo with modifiers but no key is not built.
        Assert.Null(ComboFormatter.Build(true, false, false, false, null));
        var combo = ComboFormatter.Build(true, true, true, true, ComboFormatter.KeyToken((VirtualKey)0xDB));
        // Modifiers always come out in Ctrl, Alt, Shift, Win order whatever was held; all four
        // make 0xF.
        Assert.Equal("Ctrl+Alt+Shift+Win+[", combo);
        Assert.True(ComboParser.TryParse(combo, out var m, out var vk));
        Assert.Equal((0xFu, 0xDBu), (m, vk));
        // Display reorders modifiers to Ctrl Alt Shift, separates with spaces and shows arrows as
        // glyphs. A lone "+" is left as is.
        Assert.Equal("Ctrl Alt Shift ↑", ComboFormatter.Display("Shift+Alt+ctrl+up"));
        Assert.Equal("+", ComboFormatter.Display("+"));
    }

    [Fact]
    public void Mapper_keeps_the_server_key_under_windows_modifiers_and_falls_back_to_bootstrap()
    {
        // Only the key survives from a server combo; the result uses Ctrl+Shift+Alt. Unknown
        // action names are dropped.
        var server = new Dictionary<string, string>
        {
            ["capture"] = "⌘+⇧+K",
            ["toggle"] = "Cmd+Option+F13",          // no parseable key -> bootstrap
            ["clear"] = "⌘+⇧",                       // modifiers only -> bootstrap
            ["not_an_action"] = "Cmd+X",
        };
        var bootstrap = new Dictionary<string, string>
        {
            ["toggle"] = "Ctrl+Shift+Alt+H",
            ["clear"] = "Ctrl+Shift+Alt+C",
            ["opacity_up"] = "Ctrl+Shift+Alt+]",
        };
        var combos = HotkeyMapper.ToWindowsCombos(server, bootstrap);
        Assert.Equal(new Dictionary<string, string>
        {
            ["capture"] = "Ctrl+Shift+Alt+K",
            ["toggle"] = "Ctrl+Shift+Alt+H",
            ["clear"] = "Ctrl+Shift+Alt+C",
            ["opacity_up"] = "Ctrl+Shift+Alt+]",
        }, combos);
        // With no server map the bootstrap map is returned unchanged.
        Assert.Equal(bootstrap, HotkeyMapper.ToWindowsCombos(null, bootstrap));
    }

    [Fact]
    public void Store_merges_overrides_onto_the_baseline_and_persists_them()
    {
        // HotkeyStore state persists between tests, so start from nothing.
        HotkeyStore.ClearAll();
        HotkeyStore.SetBaseline(new Dictionary<string, string> { ["capture"] = "Ctrl+Shift+Alt+Space", ["toggle"] = "Ctrl+Shift+Alt+H" });
        HotkeyStore.SetOverride("capture", "Ctrl+Alt+Q");
        HotkeyStore.SetOverride("clear", "Ctrl+Alt+C");            // not in the baseline

        Assert.Equal("Ctrl+Alt+Q", HotkeyStore.Effective()["capture"]);
        // An override for an action missing from the baseline is stored but never effective.
        Assert.False(HotkeyStore.Effective().ContainsKey("clear"));
        Assert.Null(HotkeyStore.EffectiveFor("clear"));
        Assert.True(HotkeyStore.IsOverridden("clear"));
        Assert.Equal("Ctrl+Shift+Alt+H", HotkeyStore.EffectiveFor("toggle"));
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garrotix", "local-settings.json");
        // Guards against writing to a real user's settings file.
        Assert.StartsWith(TestBackend.Root, file);
        var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal("Ctrl+Alt+Q", saved.GetProperty("HotkeyOverrides").GetProperty("capture").GetString());

        HotkeyStore.RemoveOverride("capture");
        HotkeyStore.RemoveOverride("clear");
        // Removing the last override leaves null rather than an empty map.
        Assert.Null(LocalSettings.Current.HotkeyOverrides);
        Assert.Equal("Ctrl+Shift+Alt+Space", HotkeyStore.EffectiveFor("capture"));
    }
}

public class ComboSameTests
{
    /// <summary>
    /// Parseable combos compare by modifiers and key, so order, case and aliases don't matter.
    /// Unparseable ones such as "Cmd+X" compare as trimmed, case-insensitive text.
    /// </summary>
    [Theory]
    [InlineData("Shift+Ctrl+h", "Ctrl+Shift+H", true)]
    [InlineData("windows+l", "Win+L", true)]
    [InlineData("Ctrl+]", "Control+rbracket", true)]
    [InlineData("Ctrl+H", "Alt+H", false)]
    [InlineData("Ctrl+H", "Ctrl+J", false)]
    [InlineData("Cmd+X", " cmd+x", true)]
    [InlineData("Cmd+X", "Ctrl+X", false)]
    public void Combos_are_the_same_when_they_register_the_same_keys(string a, string b, bool same)
        => Assert.Equal(same, ComboParser.Same(a, b));
}
