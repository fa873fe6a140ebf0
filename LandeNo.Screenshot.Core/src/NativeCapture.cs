/*
 * Reads monitor and window geometry from Win32 and copies screen pixels into frozen WPF bitmaps.
 * Monitors lists each monitor's full rectangle, and DesktopBounds takes the bounding box of those
 * rectangles. Windows clips each visible, non-minimized, uncloaked top-level window to that box.
 * Capture copies a region of the screen device context in screen pixel coordinates. Crop cuts a
 * selection out of a bitmap captured over DesktopBounds by shifting the selection by that box's
 * origin.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace LandeNo.Screenshot.Core;

public static class NativeCapture
{
    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sx, int sy, uint rop);

    public static IReadOnlyList<PixelRect> Monitors()
    {
        var result = new List<PixelRect>();
        // The callback returns true to keep enumerating. A monitor whose GetMonitorInfo call fails
        // is skipped, and the method throws only if enumeration itself fails or no monitor was
        // collected.
        if (!EnumDisplayMonitors(0, 0, (monitor, _, ref _, _) =>
        {
            // GetMonitorInfo requires Size to hold the structure size before the call.
            var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref info)) result.Add(info.Monitor.Pixels);
            return true;
        }, 0) || result.Count == 0)
            throw new InvalidOperationException("没有可用的显示器。");
        return result;
    }

    public static PixelRect DesktopBounds()
    {
        var monitors = Monitors();
        var left = monitors.Min(r => r.X);
        var top = monitors.Min(r => r.Y);
        // Example: monitors at (0,0,1920,1080) and (-1280,0,1280,1024) give left -1280, top 0,
        // width 1920-(-1280)=3200 and height 1080. Areas that no monitor covers lie inside the box
        // too.
        return new(left, top, monitors.Max(r => r.Right) - left, monitors.Max(r => r.Bottom) - top);
    }

    public static IReadOnlyList<VisibleWindow> Windows(nint excluded = 0)
    {
        var result = new List<VisibleWindow>();
        var desktop = DesktopBounds();
        EnumWindows((hwnd, _) =>
        {
            if (hwnd == excluded || !IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
            // A successful query (return 0) with a nonzero cloaked value skips the window; a
            // failed query keeps it.
            if (DwmGetInt(hwnd, 14, out var cloaked, 4) == 0 && cloaked != 0) return true;
            // A nonzero return means the DWM query failed, so GetWindowRect is tried instead. The
            // window is skipped only if both fail.
            if (DwmGetWindowAttribute(hwnd, 9, out var rect, Marshal.SizeOf<RECT>()) != 0 && !GetWindowRect(hwnd, out rect)) return true;
            var bounds = rect.Pixels.Intersect(desktop);
            // Windows whose clipped area is one pixel or less in either dimension are dropped.
            if (bounds.Width > 1 && bounds.Height > 1) result.Add(new(hwnd, bounds));
            return true;
        }, 0);
        return result;
    }

    public static BitmapSource Capture(PixelRect region)
    {
        // The product is taken as long so that large widths and heights cannot overflow int before
        // the 40,000,000-pixel check.
        if (region.Width < 1 || region.Height < 1 || (long)region.Width * region.Height > 40_000_000)
            throw new ArgumentOutOfRangeException(nameof(region), "截图不能超过 4000 万像素。");
        nint screen = nint.Zero, source = nint.Zero, target = nint.Zero, old = nint.Zero;
        try
        {
            // The device context for window 0 covers the whole screen, so region.X and region.Y
            // are screen coordinates and may be negative.
            screen = GetDC(0);
            // The parameterless Win32Exception picks up the last Win32 error, which these imports
            // record through SetLastError.
            if (screen == 0) throw new System.ComponentModel.Win32Exception();
            source = CreateCompatibleDC(screen);
            target = CreateCompatibleBitmap(screen, region.Width, region.Height);
            if (source == 0 || target == 0) throw new System.ComponentModel.Win32Exception();
            old = SelectObject(source, target);
            if (!BitBlt(source, 0, 0, region.Width, region.Height, screen, region.X, region.Y, 0x00CC0020 | 0x40000000))
                throw new System.ComponentModel.Win32Exception();
            var bitmap = Imaging.CreateBitmapSourceFromHBitmap(target, 0, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            // The original object is selected back before the bitmap is deleted, because GDI
            // should not delete an object that is still selected into a DC. After that, the memory
            // DC and then the screen DC are released.
            if (old != 0) SelectObject(source, old);
            if (target != 0) DeleteObject(target);
            if (source != 0) DeleteDC(source);
            if (screen != 0) ReleaseDC(0, screen);
        }
    }

    public static BitmapSource Crop(BitmapSource desktop, PixelRect desktopBounds, PixelRect selection)
    {
        var local = selection.Intersect(desktopBounds);
        if (local.Width < 1 || local.Height < 1) throw new ArgumentException("选择区域为空。");
        // Translates screen coordinates to bitmap coordinates: with desktopBounds at X=-1280, a
        // selection at X=-100 starts at column 1180.
        var result = new CroppedBitmap(desktop, new(local.X - desktopBounds.X, local.Y - desktopBounds.Y, local.Width, local.Height));
        result.Freeze();
        return result;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowCallback callback, nint data);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorCallback callback, nint data);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, uint attribute, out RECT value, int size);

    /// <summary>
    /// A second binding of the same entry point, with an int out value, for attributes read as a
    /// single integer.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetInt(nint hwnd, uint attribute, out int value, int size);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetPhysicalCursorPos(out POINT point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetProcessDpiAwarenessContext(nint context);

    [DllImport("dwmapi.dll")]
    public static extern int DwmFlush();

    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Converts edge coordinates to origin plus size: Left 10 and Right 110 give width 100.
        /// </summary>
        public PixelRect Pixels => new(Left, Top, Right - Left, Bottom - Top);
    }
    public struct POINT { public int X, Y; }
    private delegate bool MonitorCallback(nint monitor, nint dc, ref RECT rect, nint data);
    private delegate bool WindowCallback(nint hwnd, nint data);
    private struct MONITORINFO { public int Size; public RECT Monitor, Work; public uint Flags; }
}
