using DesktopIcons.Analysis;

namespace DesktopIcons.Theming;

/// <summary>
/// Everything a theme will do, decided before anything is written: the wallpaper and its
/// palette, what each icon gets, and the style the icons are drawn in. Plans are values, so the
/// page can restyle and recolour freely and only DesktopTheme.Apply touches Windows.
/// </summary>
public sealed record ThemePlan(
    string Wallpaper,
    WallpaperFit Fit,
    WallpaperPalette Palette,
    IReadOnlyList<IconChoice> Icons,
    IReadOnlyList<ThemedIcon> Designs,
    ThemeStyle Style,
    IconEffects? Effects)
{
    /// <summary>The style's effects, or the user's own tuning; the same rule as ThemedIcon.Fx.</summary>
    public IconEffects Fx => Effects ?? IconEffects.For(Style);

    /// <summary>
    /// The palette as the effects want it on Windows: DarkWindows asks for dark mode, and
    /// LoudAccent lifts the accent so it doesn't read as muted beside dark windows. A quiet
    /// wallpaper's grey accent is only lifted, never given a hue the picture doesn't have.
    /// </summary>
    public WallpaperPalette StyledPalette
    {
        get
        {
            if (!Fx.LoudAccent && !Fx.DarkWindows) return Palette;
            var lab = Palette.Accent.ToLab();
            var loud = ThemeStyles.Vivid(Palette.Accent, Math.Max(lab.L, 66),
                Palette.Neutral ? lab.Chroma : Math.Max(lab.Chroma, 70));
            return Palette.Customize(Fx.LoudAccent ? loud : null, Fx.DarkWindows ? ThemeMode.Dark : null);
        }
    }

    /// <summary>The accent Windows is given, which is the styled one.</summary>
    public Rgb Accent => StyledPalette.Accent;

    /// <summary>The light or dark mode Windows is given, which is the styled one.</summary>
    public ThemeMode Mode => StyledPalette.Mode;

    /// <summary>
    /// What Windows lists the theme and its cursor scheme under. One name per style, so applying
    /// the same style again replaces its entry rather than adding another.
    /// </summary>
    public string Name => $"DeskIcons {ThemeStyles.Label(Style)}";
}

/// <summary>The parts of a theme the page's checkboxes chose; each one unticked is left as Windows has it.</summary>
public sealed record ThemeChoices
{
    public bool Icons { get; init; }
    public bool Accent { get; init; }
    public bool Mode { get; init; }
    public bool Cursors { get; init; }

    /// <summary>Whether anything beyond the icons is chosen, which is what a .theme file is written for.</summary>
    public bool AnyWindowsSetting => Accent || Mode || Cursors;
}

/// <summary>
/// What applying a theme did: the icon result (null when icons weren't chosen), the .theme
/// file written, and the Windows settings that did not hold.
/// </summary>
public sealed record ThemeReport(ApplyResult? Icons, string? ThemeFile, IReadOnlyList<string> Problems);

/// <summary>What a .theme file built by ThemeFile.Build takes over; anything left unset keeps the current theme's value.</summary>
public sealed class ThemeOptions
{
    /// <summary>Write the palette's accent as the window colour.</summary>
    public bool Accent { get; init; }

    /// <summary>Light or dark for apps and the system; null leaves it.</summary>
    public ThemeMode? Mode { get; init; }

    /// <summary>The cursor files by role; null leaves the cursors.</summary>
    public IReadOnlyDictionary<CursorRole, string>? Cursors { get; set; }
}
