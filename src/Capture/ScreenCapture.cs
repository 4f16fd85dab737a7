using System.Runtime.InteropServices;
using Garrotix.Interop;

namespace Garrotix.Capture;

/// <summary>
/// Captures the monitor a window stands on with a GDI copy of the screen. The overlay and its
/// reply window keep themselves out of it (WDA_EXCLUDEFROMCAPTURE).
/// </summary>
public static class ScreenCapture
{
    public static CapturedFrame? CaptureMonitorOf(IntPtr hwnd)
    {
        var info = new NativeMethods.MONITORINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        if (!NativeMethods.GetMonitorInfoW(NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST), ref info))
            return null;
        var r = info.rcMonitor;
        int w = r.Right - r.Left, h = r.Bottom - r.Top;
        var screen = NativeMethods.GetDC(IntPtr.Zero);
        var mem = NativeMethods.CreateCompatibleDC(screen);
        var bmp = NativeMethods.CreateCompatibleBitmap(screen, w, h);
        var old = NativeMethods.SelectObject(mem, bmp);
        try
        {
            if (!NativeMethods.BitBlt(mem, 0, 0, w, h, screen, r.Left, r.Top, NativeMethods.SRCCOPY)) return null;
            NativeMethods.SelectObject(mem, old);
            // A negative height asks for top-down rows; 32 bits per pixel is BGRA.
            var header = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32,
            };
            var pixels = new byte[w * h * 4];
            return NativeMethods.GetDIBits(mem, bmp, 0, (uint)h, pixels, ref header, 0) == h
                ? new CapturedFrame(pixels, w, h) : null;
        }
        finally
        {
            NativeMethods.SelectObject(mem, old);
            NativeMethods.DeleteObject(bmp);
            NativeMethods.DeleteDC(mem);
            NativeMethods.ReleaseDC(IntPtr.Zero, screen);
        }
    }
}
