using DesktopIcons.Core.Interop;

namespace DesktopIcons.Core;

/// <summary>
/// One monitor in virtual-desktop coordinates (physical pixels, since the program is per-monitor
/// DPI aware). Scale is the monitor's DPI over 96, so 144 DPI gives 1.5.
/// </summary>
public sealed record MonitorInfo(RECT Bounds, RECT WorkArea, double Scale);

/// <summary>
/// The monitors and the frame the desktop view uses. The view's (0,0) is the top-left of the
/// virtual desktop, which sits left of or above the primary monitor when another monitor does.
/// </summary>
public static class Displays
{
    public static MonitorInfo Primary
    {
        get
        {
            // (0,0) is always on the primary monitor.
            var monitor = Native.MonitorFromPoint(new POINT(0, 0), Native.MONITOR_DEFAULTTOPRIMARY);
            var info = new Native.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.MONITORINFO>() };
            if (!Native.GetMonitorInfo(monitor, ref info)) throw new InvalidOperationException("Cannot read the primary monitor.");
            // An unreadable DPI means the system default of 96.
            var dpi = Native.GetDpiForMonitor(monitor, Native.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 ? dpiX : 96u;
            return new MonitorInfo(info.rcMonitor, info.rcWork, dpi / 96.0);
        }
    }

    /// <summary>Top-left of the virtual desktop, in screen coordinates.</summary>
    public static POINT VirtualOrigin =>
        new(Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN), Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN));

    /// <summary>
    /// Screen to view: the exact inverse of the shift <c>DesktopContext.CenterOf</c> applies.
    /// </summary>
    public static POINT ScreenToView(POINT screen)
    {
        var origin = VirtualOrigin;
        return new POINT(screen.X - origin.X, screen.Y - origin.Y);
    }
}
