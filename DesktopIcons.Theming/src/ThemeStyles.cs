namespace DesktopIcons.Theming;

/// <summary>
/// The names the page shows for each theme style, and the colour sums the styles share: the
/// shades of Windows' accent palette and the bright, saturated tones of neon and punk.
/// </summary>
public static partial class ThemeStyles
{
    public static string Label(ThemeStyle s) => s switch
    {
        ThemeStyle.Classic => "Classic",
        ThemeStyle.Neon => "Neon",
        ThemeStyle.Pixel => "Pixel",
        ThemeStyle.Punk => "Punk",
        _ => s.ToString()
    };

    public static string Describe(ThemeStyle s) => s switch
    {
        ThemeStyle.Classic => "Soft rounded tiles in the wallpaper's own colours",
        ThemeStyle.Neon => "Glowing outlines on dark glass, dark windows and a brighter accent",
        ThemeStyle.Pixel => "Chamfered, bevelled tiles on a chunky pixel grid",
        ThemeStyle.Punk => "Tilted halftone stickers with thick ink outlines and hard shadows",
        _ => ""
    };

    /// <summary>
    /// The colour moved by this many L* units, lighter when positive, with its hue and chroma
    /// kept, so Windows' lighter and darker accent shades still read as the same colour.
    /// </summary>
    public static Rgb Shade(Rgb c, int lightness)
    {
        var lab = c.ToLab();
        return Rgb.FromLab(lab with { L = Math.Clamp(lab.L + lightness, 0, 100) });
    }

    /// <summary>
    /// The colour's hue at a chosen lightness and chroma: the lit tube of a neon cursor, the
    /// poster fill of a punk one. Out-of-gamut results are clamped by FromLab.
    /// </summary>
    public static Rgb Vivid(Rgb c, double lightness, double chroma) =>
        Rgb.FromLab(Lab.FromLch(lightness, chroma, c.ToLab().Hue));
}
