using Garrotix.Configuration;

namespace Garrotix.Hotkeys;

/// <summary>
/// Hotkey configuration for the settings UI: the baseline (HotkeyMapper output — the
/// same resolution the registrar uses) plus the per-action overrides in LocalSettings.
/// Registration is not this type's concern: the caller reapplies the effective
/// combos after each mutation.
/// </summary>
public static class HotkeyStore
{
    private static IReadOnlyDictionary<string, string> _baseline = new Dictionary<string, string>();

    /// <summary>
    /// The baseline is copied so later changes to the caller's dictionary do not leak into it.
    /// </summary>
    public static void SetBaseline(IReadOnlyDictionary<string, string> baseline) =>
        _baseline = new Dictionary<string, string>(baseline);

    public static IReadOnlyDictionary<string, string> Baseline => _baseline;

    /// <summary>Current user overrides (action -> combo), persisted in LocalSettings.</summary>
    public static IReadOnlyDictionary<string, string> Overrides =>
        LocalSettings.Current.HotkeyOverrides ?? new Dictionary<string, string>();

    /// <summary>Baseline merged with overrides (only for actions present in the baseline).</summary>
    public static IReadOnlyDictionary<string, string> Effective()
    {
        var merged = new Dictionary<string, string>(_baseline);
        foreach (var kv in Overrides)
            if (_baseline.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
        return merged;
    }

    public static string? BaselineFor(string action) =>
        _baseline.TryGetValue(action, out var v) ? v : null;

    public static string? EffectiveFor(string action) =>
        Overrides.TryGetValue(action, out var o) && _baseline.ContainsKey(action) ? o : BaselineFor(action);

    /// <summary>
    /// This reports stored overrides even when the baseline lacks the action, so it can return true
    /// while EffectiveFor returns the baseline value.
    /// </summary>
    public static bool IsOverridden(string action) => Overrides.ContainsKey(action);

    public static void SetOverride(string action, string combo)
    {
        var o = new Dictionary<string, string>(Overrides) { [action] = combo };
        LocalSettings.Current.HotkeyOverrides = o;
        LocalSettings.Current.Save();
    }

    public static void RemoveOverride(string action)
    {
        var o = new Dictionary<string, string>(Overrides);
        if (o.Remove(action))
        {
            // An empty override map is stored as null, so an emptied map and no map are persisted
            // the same way.
            LocalSettings.Current.HotkeyOverrides = o.Count > 0 ? o : null;
            LocalSettings.Current.Save();
        }
    }

    public static void ClearAll()
    {
        if (LocalSettings.Current.HotkeyOverrides != null)
        {
            LocalSettings.Current.HotkeyOverrides = null;
            LocalSettings.Current.Save();
        }
    }
}
