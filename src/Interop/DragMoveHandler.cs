using System.Runtime.InteropServices;

namespace Garrotix.Interop;

/// Frameless-window drag and resize via a Win32 subclass rather than XAML pointer events.
///
///   * WM_GETMINMAXINFO — answered directly to enforce the card's minimum track size.
///   * WM_WINDOWPOSCHANGING / WM_WINDOWPOSCHANGED — reported as position changes.
///   * WM_EXITSIZEMOVE — reported as the end of a drag.
///
/// The subclass is removed with Dispose when the window closes.
public sealed class DragMoveHandler : IDisposable
{
    /// <summary>
    /// These message values are declared locally, while the other messages come from NativeMethods.
    /// </summary>
    private const uint WM_WINDOWPOSCHANGING = 0x0046;
    private const uint WM_WINDOWPOSCHANGED = 0x0047;

    /// <summary>
    /// Subclass id 2 together with the callback identifies this subclass; reusing an id and
    /// callback pair on the same window would replace it.
    /// </summary>
    private static readonly nint SubclassId = new(2);   // distinct from other subclasses

    private readonly nint _hwnd;
    private readonly Func<(int Width, int Height)> _minSizePhysical;
    private readonly Action _onMoveEnded;
    private readonly Action _onPosChanged;
    private readonly NativeMethods.SubclassProc _proc;
    private bool _disposed;

    public DragMoveHandler(nint hwnd,
        Func<(int Width, int Height)> minSizePhysical,
        Action onMoveEnded,
        Action onPosChanged)
    {
        _hwnd = hwnd;
        _minSizePhysical = minSizePhysical;
        _onMoveEnded = onMoveEnded;
        _onPosChanged = onPosChanged;
        // The delegate is kept in a field so the GC cannot collect it while native code still
        // calls it; removal also needs this same instance.
        _proc = Proc;
        NativeMethods.SetWindowSubclass(_hwnd, _proc, SubclassId, 0);
    }

    private nint Proc(nint hWnd, uint msg, nint wParam, nint lParam, nint id, nint data)
    {
        switch (msg)
        {
            case NativeMethods.WM_GETMINMAXINFO:
                var mmi = Marshal.PtrToStructure<NativeMethods.MINMAXINFO>(lParam);
                // The callback runs on every min/max query, so the minimum size follows current
                // scaling; it must return physical pixels.
                var (minW, minH) = _minSizePhysical();
                mmi.ptMinTrackSize = new NativeMethods.POINT { X = minW, Y = minH };
                Marshal.StructureToPtr(mmi, lParam, false);
                // Returning 0 without calling DefSubclassProc makes this answer final, so later
                // handlers cannot override the minimum.
                return 0;
            case NativeMethods.WM_EXITSIZEMOVE:
                _onMoveEnded();
                break;
            // Both messages are reported and then still passed on, so default processing for
            // position changes is kept.
            case WM_WINDOWPOSCHANGING or WM_WINDOWPOSCHANGED:
                _onPosChanged();
                break;
        }
        return NativeMethods.DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // Guards against a second RemoveWindowSubclass when Dispose is called more than once.
        if (_disposed) return;
        _disposed = true;
        NativeMethods.RemoveWindowSubclass(_hwnd, _proc, SubclassId);
    }
}
