using System.Diagnostics;
using System.Runtime.InteropServices;
using Garrotix.Configuration;
using Garrotix.Interop;

namespace Garrotix.Interop;

/// <summary>
/// System-tray (notification area) icon with a right-click menu and a left-click
/// toggle. Once the window is hidden the user retains an explicit way to bring it
/// back and to reach Quit. Uses raw Shell_NotifyIcon P/Invoke and window
/// subclassing so it carries no extra WinUI version dependency.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// WM_USER + 1; it only has to stay distinct from other messages this window handles, since the
    /// subclass sees every message.
    /// </summary>
    private const uint WM_TRAYICON = 0x0400 + 1; // callback msg posted by the shell

    private const uint MenuShowHide = 1;
    private const uint MenuAccount = 2;
    private const uint MenuUpgrade = 3;
    private const uint MenuQuit = 4;

    private readonly nint _hwnd;
    /// <summary>
    /// Together with _hwnd this identifies the icon to the shell; NIM_DELETE must send the same
    /// pair.
    /// </summary>
    private readonly uint _id = 1;
    private readonly Action _onToggle;
    private readonly Action _onQuit;
    private readonly NativeMethods.SubclassProc _proc;
    private bool _added;
    private bool _disposed;
    /// <summary>The icon extracted from the executable, destroyed at Dispose; the stock fallback is shared and is not.</summary>
    private nint _extractedIcon;

    public TrayIcon(nint hwnd, string tooltip, Action onToggle, Action onQuit)
    {
        _hwnd = hwnd;
        _onToggle = onToggle;
        _onQuit = onQuit;

        // Kept in a field so the delegate stays reachable while native code holds the callback
        // pointer; a delegate that existed only as a local could be collected and the window would
        // then call into freed code.
        _proc = SubclassProc;
        NativeMethods.SetWindowSubclass(_hwnd, _proc, (nint)SubclassId, nint.Zero);

        Add(tooltip);
    }

    private void Add(string tooltip)
    {
        var nid = new NativeMethods.NOTIFYICONDATA
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
            hWnd = _hwnd,
            uID = _id,
            uFlags = NativeMethods.NIF_MESSAGE | NativeMethods.NIF_ICON | NativeMethods.NIF_TIP,
            uCallbackMessage = WM_TRAYICON,
            hIcon = LoadTrayIcon(),
            szTip = tooltip,
        };
        _added = NativeMethods.Shell_NotifyIconW(NativeMethods.NIM_ADD, ref nid);
        Diagnostics.Log(_added ? "tray: icon added (NIM_ADD ok)" : "tray: NIM_ADD FAILED");
    }

    /// <summary>
    /// Extracts the icon embedded in the application executable. If that fails,
    /// falls back to the stock IDI_APPLICATION icon.
    /// </summary>
    private nint LoadTrayIcon()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                var small = new nint[1];
                var extracted = NativeMethods.ExtractIconExW(exe, 0, null, small, 1);
                if (extracted > 0 && small[0] != nint.Zero) return _extractedIcon = small[0];
            }
        }
        catch
        {
        }
        // Stock icon from a null module; also used when no executable path is available.
        return NativeMethods.LoadIconW(nint.Zero, new nint((int)NativeMethods.IDI_APPLICATION));
    }

    private nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nint id, nint data)
    {
        if (msg == WM_TRAYICON)
        {
            // The low word of lParam carries the mouse event.
            int ev = (int)(lParam.ToInt64() & 0xFFFF);
            if (ev == NativeMethods.WM_LBUTTONUP || ev == NativeMethods.WM_LBUTTONDBLCLK)
            {
                _onToggle();
            }
            else if (ev == NativeMethods.WM_RBUTTONUP || ev == NativeMethods.WM_CONTEXTMENU)
            {
                ShowContextMenu();
            }
        }
        // Every message, including tray callbacks, still goes down the subclass chain so the
        // window keeps its normal behavior.
        return NativeMethods.DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    private void ShowContextMenu()
    {
        var menu = NativeMethods.CreatePopupMenu();
        NativeMethods.AppendMenuW(menu, NativeMethods.MF_STRING, MenuShowHide, "Show / Hide");
        NativeMethods.AppendMenuW(menu, NativeMethods.MF_STRING, MenuAccount, "Account");
        NativeMethods.AppendMenuW(menu, NativeMethods.MF_STRING, MenuUpgrade, "Upgrade");
        NativeMethods.AppendMenuW(menu, NativeMethods.MF_SEPARATOR, 0, null);
        NativeMethods.AppendMenuW(menu, NativeMethods.MF_STRING, MenuQuit, "Quit Garrotix");

        // Required for the popup to dismiss correctly when focus moves away.
        NativeMethods.SetForegroundWindow(_hwnd);
        NativeMethods.GetCursorPos(out var pt);
        int cmd = NativeMethods.TrackPopupMenu(
            menu,
            NativeMethods.TPM_RIGHTBUTTON | NativeMethods.TPM_RETURNCMD,
            pt.X,
            pt.Y,
            0,
            _hwnd,
            nint.Zero);
        // Posting a message after the menu closes lets the next tray click open it again; without
        // it the second right-click can be swallowed.
        NativeMethods.PostMessageW(_hwnd, 0, nint.Zero, nint.Zero);
        // The menu is rebuilt on every right-click, so it is destroyed here each time to avoid
        // leaking a handle per click.
        NativeMethods.DestroyMenu(menu);

        switch ((uint)cmd)
        {
            case MenuShowHide:
                _onToggle();
                break;
            case MenuAccount:
                OpenUrl(AppConfig.Current.BackendUrl + "/account");
                break;
            case MenuUpgrade:
                OpenUrl(AppConfig.Current.BackendUrl + "/account/billing");
                break;
            case MenuQuit:
                _onQuit();
                break;
        }
    }

    public void Remove()
    {
        // Skips NIM_DELETE when NIM_ADD failed or Remove already ran, so calling it twice is
        // harmless.
        if (!_added) return;
        var nid = new NativeMethods.NOTIFYICONDATA
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
            hWnd = _hwnd,
            uID = _id,
        };
        NativeMethods.Shell_NotifyIconW(NativeMethods.NIM_DELETE, ref nid);
        _added = false;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Diagnostics.Log("tray: open url failed " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before cleanup so a second Dispose does nothing, even if cleanup throws.
        _disposed = true;
        Remove();
        // Same proc and ID as in SetWindowSubclass; if either differs the subclass is not removed.
        NativeMethods.RemoveWindowSubclass(_hwnd, _proc, (nint)SubclassId);
        if (_extractedIcon != nint.Zero) NativeMethods.DestroyIcon(_extractedIcon);
    }

    private static readonly nint SubclassId = new nint(3);
}
