/*
 * Gives the Win32 point and rectangle layouts and the user32, shcore and ole32 calls Core makes:
 * finding a monitor and its DPI, reading the virtual screen's origin, setting the wallpaper, and
 * freeing COM task memory. The struct fields are sequential, so their order must match Win32's.
 */
using System.Runtime.InteropServices;

namespace DesktopIcons.Core.Interop;

/// <summary>A point as Win32 lays it out, in physical pixels.</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct POINT(int X, int Y);

/// <summary>A rectangle as Win32 lays it out: right and bottom are exclusive.</summary>
[StructLayout(LayoutKind.Sequential)]
public record struct RECT(int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// Right and Bottom are exclusive, so a plain difference is the size: RECT(0, 0, 1920, 1080) is
    /// 1920 by 1080.
    /// </summary>
    public readonly int Width => Right - Left;
    public readonly int Height => Bottom - Top;
}

/// <summary>The Win32 calls Core makes, and their constants.</summary>
static class Native
{
    public const uint MONITOR_DEFAULTTOPRIMARY = 1;
    public const int MDT_EFFECTIVE_DPI = 0;
    public const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77;
    public const uint SPI_SETDESKWALLPAPER = 0x14, SPIF_UPDATEINIFILE = 1, SPIF_SENDCHANGE = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Must hold the struct's size before GetMonitorInfo is called, as Displays.Primary sets
        /// it.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    /// <summary>
    /// Returns an HRESULT; Displays counts only 0 as success and falls back to 96 DPI otherwise.
    /// </summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    /// <summary>
    /// SetLastError lets the Win32Exception thrown in WallpaperSetting.Apply carry the failure's
    /// code.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SystemParametersInfo(uint action, uint param, string value, uint winIni);

    /// <summary>
    /// Frees the PIDLs and display-name strings the shell allocates, which the caller owns.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern void CoTaskMemFree(IntPtr pv);
}
