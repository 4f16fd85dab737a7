/*
 * Registers global hotkeys for a fixed list of actions on one window and turns the WM_HOTKEY
 * messages that window receives into action callbacks. The constructor subclasses the window so
 * that SubclassProc sees every message. RegisterCombos walks HotkeyConfig.Actions, parses each
 * combo and registers it under a 1-based id taken from its position, recording successes in _byId
 * and _active. Reapply re-registers only when the requested map differs from the last one, while
 * ApplyCombos and Suspend always act. HandleHotkey maps an id back to its action, drops repeats
 * within 250 ms, then calls the callback; Dispose unregisters everything and removes the subclass.
 */
using System.Runtime.InteropServices;
using Garrotix.Configuration;
using Garrotix.Interop;

namespace Garrotix.Hotkeys;

/// <summary>
/// Global hotkeys via RegisterHotKey on the main window HWND. WM_HOTKEY (0x0312)
/// arrives through a subclass proc (SetWindowSubclass + DefSubclassProc passthrough).
/// Parse or registration failure excludes the entry from activeHotkeys.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const uint MOD_NOREPEAT = 0x4000;
    private const long DebounceMs = 250;
    private const int ErrorHotkeyAlreadyRegistered = 1409;

    private readonly IntPtr _hwnd;
    /// <summary>
    /// The delegate is kept in a field so it stays reachable while native code holds it as the
    /// subclass callback; a collected delegate could not be called back.
    /// </summary>
    private readonly NativeMethods.SubclassProc _subclassProc;
    private readonly IntPtr _subclassId = (IntPtr)1;
    private readonly Action<string> _onAction;
    private readonly Dictionary<int, HotkeyBinding> _byId = new();
    private readonly Dictionary<string, string> _active = new();
    private readonly Dictionary<int, long> _lastFire = new();
    /// <summary>
    /// Holds the map as passed in, including entries that failed to parse or register, so Reapply
    /// compares against what was asked for, not what is active.
    /// </summary>
    private Dictionary<string, string> _requested = new(); // last requested map, for unchanged-skip
    private bool _disposed;

    public IReadOnlyDictionary<string, string> ActiveHotkeys => _active;

    public HotkeyManager(IntPtr hwnd, Action<string> onAction)
    {
        _hwnd = hwnd;
        _onAction = onAction;
        _subclassProc = SubclassProc;
        if (!NativeMethods.SetWindowSubclass(_hwnd, _subclassProc, _subclassId, IntPtr.Zero))
        {
            Diagnostics.Log($"WARN SetWindowSubclass failed err={Marshal.GetLastWin32Error()} - hotkeys will not fire");
        }
    }

    public void RegisterAll(HotkeyConfig config) => RegisterCombos(config.Hotkeys);

    /// <summary>
    /// Idempotent re-register: an unchanged map is skipped, so a periodic config refresh
    /// costs nothing unless the combos changed. Returns true when the map was re-registered.
    /// </summary>
    public bool Reapply(IReadOnlyDictionary<string, string> combos)
    {
        // Values are compared ordinally, so "ctrl+h" against "Ctrl+H" counts as a change and
        // forces a full re-register.
        if (CombosEqual(combos, _requested))
        {
            Diagnostics.Log("hotkeys unchanged - skip re-register");
            return false;
        }
        UnregisterAll();
        RegisterCombos(combos);
        return true;
    }

    /// <summary>Drops all of this registrar's Win32 registrations.</summary>
    public void Suspend() => UnregisterAll();

    /// <summary>
    /// Clear + re-register at once, without the unchanged-skip of <see cref="Reapply"/>.
    /// </summary>
    public void ApplyCombos(IReadOnlyDictionary<string, string> combos)
    {
        UnregisterAll();
        RegisterCombos(combos);
    }

    private static bool CombosEqual(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
    {
        if (a.Count != b.Count) return false;
        foreach (var kv in a)
            if (!b.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
        return true;
    }

    private void UnregisterAll()
    {
        foreach (var id in _byId.Keys)
        {
            NativeMethods.UnregisterHotKey(_hwnd, id);
        }
        _byId.Clear();
        _active.Clear();
        // Clearing _lastFire also resets debouncing, so the first press after a re-register always
        // fires.
        _lastFire.Clear();
    }

    private void RegisterCombos(IReadOnlyDictionary<string, string> combos)
    {
        // The copy is taken before registering, so failed entries still count as requested and
        // reapplying the same map will not retry them.
        _requested = new Dictionary<string, string>(combos);
        var nextId = 1;
        // Fixed action keys; ids follow their order.
        foreach (var action in HotkeyConfig.Actions)
        {
            // The id advances before any skip, so each action keeps a stable id: "capture" is 1
            // and "capture_stage" is 6 even when earlier actions are skipped.
            var id = nextId++;
            if (!combos.TryGetValue(action, out var combo) || string.IsNullOrWhiteSpace(combo))
            {
                Diagnostics.Log($"hotkey '{action}' absent from config - skipped");
                continue;
            }
            if (!ComboParser.TryParse(combo, out var modifiers, out var vk))
            {
                Diagnostics.Log($"hotkey '{action}' combo '{combo}' unparseable - skipped");
                continue;
            }

            // MOD_NOREPEAT keeps a held key combination from sending repeated WM_HOTKEY messages.
            if (!NativeMethods.RegisterHotKey(_hwnd, id, modifiers | MOD_NOREPEAT, vk))
            {
                var err = Marshal.GetLastWin32Error();
                // Log only.
                var why = err == ErrorHotkeyAlreadyRegistered ? "COLLISION (already owned)" : "failed";
                Diagnostics.Log($"WARN hotkey {why} action='{action}' combo='{combo}' err={err} - excluded from activeHotkeys");
                continue;
            }

            // activeHotkeys: only registered-and-parsed actions appear.
            _byId[id] = new HotkeyBinding(id, action, combo);
            _active[action] = combo;
            Diagnostics.Log($"hotkey registered action='{action}' combo='{combo}' id={id}");
        }
        Diagnostics.Log($"activeHotkeys ({_active.Count}/{HotkeyConfig.Actions.Length}): " +
                        string.Join(", ", _active.Select(kv => $"{kv.Key}={kv.Value}")));
    }

    private IntPtr SubclassProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData)
    {
        if (msg == 0x0312) // WM_HOTKEY
        {
            HandleHotkey(wParam.ToInt32());
        }
        // Every message, WM_HOTKEY included, is passed on so the window's normal handling still
        // runs.
        return NativeMethods.DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    private void HandleHotkey(int id)
    {
        if (!_byId.TryGetValue(id, out var binding)) return;

        var now = Environment.TickCount64;
        // With a fire at tick 1000, a press at 1200 (200 ms later) is dropped and one at 1300 is
        // accepted; dropped presses do not update _lastFire, so the gap is measured from the last
        // accepted press.
        if (_lastFire.TryGetValue(id, out var last) && now - last < DebounceMs)
        {
            Diagnostics.Log($"hotkey debounced action='{binding.Action}' id={id}");
            return;
        }
        _lastFire[id] = now;

        Diagnostics.Log($"hotkey fired id={id} action='{binding.Action}'");
        _onAction(binding.Action);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        foreach (var id in _byId.Keys)
        {
            NativeMethods.UnregisterHotKey(_hwnd, id);
        }
        NativeMethods.RemoveWindowSubclass(_hwnd, _subclassProc, _subclassId);
        _byId.Clear();
        _active.Clear();
    }
}

public readonly record struct HotkeyBinding(int Id, string Action, string Combo);
