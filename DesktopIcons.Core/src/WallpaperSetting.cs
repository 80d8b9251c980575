using DesktopIcons.Core.Interop;
using Microsoft.Win32;

namespace DesktopIcons.Core;

/// <summary>
/// The wallpaper as Windows keeps it under HKCU\Control Panel\Desktop. Style and Tile are the
/// registry's own strings: "10","0" is Fill without tiling, as WallpaperSource.Current reads it.
/// </summary>
public sealed record WallpaperSetting(string Path, string Style, string Tile)
{
    const string DesktopKey = @"Control Panel\Desktop";

    public static WallpaperSetting Current()
    {
        using var key = Registry.CurrentUser.OpenSubKey(DesktopKey) ?? throw new InvalidOperationException("Cannot read wallpaper settings.");
        return new WallpaperSetting(key.GetValue("WallPaper") as string ?? "",
            key.GetValue("WallpaperStyle") as string ?? "10",
            key.GetValue("TileWallpaper") as string ?? "0");
    }

    /// <summary>
    /// Style and tiling go in first, since Windows reads them when the picture is set; setting the
    /// picture writes WallPaper itself and tells every window.
    /// </summary>
    public void Apply()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(DesktopKey))
        {
            key.SetValue("WallpaperStyle", Style);
            key.SetValue("TileWallpaper", Tile);
        }
        if (!Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, Path, Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE))
            throw new System.ComponentModel.Win32Exception();
    }
}
