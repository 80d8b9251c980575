/*
 * Checks IconEffects and how DesktopTheme applies it. Clamped must bound the numbers, reset
 * non-finite ones and map unknown enum values back to their zero member. Preset is worked out by
 * comparing values against the named presets. WithEffects and Restyle either switch a plan to a
 * preset, clearing its custom effects, or stamp one custom effects object on every design.
 * StyledPalette adjusts the accent and mode for loud styles. The Plan and Palette helpers build a
 * one-icon plan over a chosen palette.
 */
using DesktopIcons.Analysis;
using DesktopIcons.Core;
using DesktopIcons.Theming;

namespace DesktopIcons.Tests.Theming;

public class EffectsTests
{
    /// <summary>
    /// Corner is kept within 0 to 0.5. NaN and infinity are not clamped but reset to 0.24.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, 0.24)]
    [InlineData(double.PositiveInfinity, 0.24)]
    [InlineData(0.9, 0.5)]
    [InlineData(-3, 0)]
    [InlineData(0.3, 0.3)]
    public void Clamped_ClampsFiniteValuesAndResetsTheRest(double corner, double expected) =>
        Assert.Equal(expected, new IconEffects { Corner = corner }.Clamped().Corner);

    /// <summary>
    /// Pixels below zero become 0, which turns the effect off. 5 is raised to 12 and 100 is lowered
    /// to 48, while 20 is kept.
    /// </summary>
    [Theory]
    [InlineData(-1, 0)]
    [InlineData(5, 12)]
    [InlineData(20, 20)]
    [InlineData(100, 48)]
    public void Clamped_KeepsPixelsOffOrOnTheSupportedGrid(int pixels, int expected) =>
        Assert.Equal(expected, new IconEffects { Pixels = pixels }.Clamped().Pixels);

    [Fact]
    public void Clamped_ReadsUnknownEnumValuesAsTheirZeroMember()
    {
        // Shadow None and Fill Soft are the values an out-of-range 9 falls back to. A valid Ink is
        // kept and a negative Tilt becomes 0.
        var fx = new IconEffects { Shadow = (ShadowKind)9, Fill = (TileFill)9, Ink = GlyphInk.Contrast, Tilt = -4 }.Clamped();
        Assert.Equal(ShadowKind.None, fx.Shadow);
        Assert.Equal(TileFill.Soft, fx.Fill);
        Assert.Equal(GlyphInk.Contrast, fx.Ink);
        Assert.Equal(0, fx.Tilt);
    }

    [Fact]
    public void Preset_IsDerivedFromTheValues()
    {
        // Preset compares values, not references. A copy of Neon made with 'with {}' still reports
        // Neon, and one changed field gives null. For returns the shared preset instances and
        // falls back to Classic for an unknown style.
        Assert.Equal(ThemeStyle.Classic, new IconEffects().Preset);
        Assert.Equal(ThemeStyle.Neon, (IconEffects.Neon with { }).Preset);
        Assert.Equal(ThemeStyle.Punk, IconEffects.Punk.Clamped().Preset);
        Assert.Null((IconEffects.Neon with { Glow = 0.5 }).Preset);
        Assert.Same(IconEffects.Pixel, IconEffects.For(ThemeStyle.Pixel));
        Assert.Same(IconEffects.Classic, IconEffects.For((ThemeStyle)42));
    }

    /// <summary>
    /// Builds a plan with one restyled shortcut whose design carries the given style and no custom
    /// effects.
    /// </summary>
    static ThemePlan Plan(ThemeStyle style, WallpaperPalette palette)
    {
        var item = new DesktopItem(new DesktopIcon("App", @"C:\d\App.lnk", 0, 0), ItemKind.Shortcut, null, null, null, "", 0, null, false);
        var choice = new IconChoice(item, IconAction.Restyle, null, null);
        var design = new ThemedIcon(choice, new IconArt.Glyph("M0 0h24v24H0z"), new Rgb(1, 2, 3), new Rgb(255, 255, 255), style);
        return new ThemePlan("w.jpg", WallpaperFit.Fill, palette, [choice], [design], style, null);
    }

    /// <summary>
    /// A light-mode palette with mean lightness 70, the accent as its only tile and a dark glyph.
    /// </summary>
    static WallpaperPalette Palette(Rgb accent, bool neutral = false) =>
        new([], accent, ThemeMode.Light, 70, [accent], new Rgb(24, 24, 28), neutral);

    [Fact]
    public void WithEffects_APresetRestylesAndANudgeIsStampedOnEveryDesign()
    {
        var plan = Plan(ThemeStyle.Classic, Palette(new Rgb(200, 90, 40)));

        // Effects equal to a preset switch the plan's style and clear Effects on the plan and on
        // every design.
        var pixel = DesktopTheme.WithEffects(plan, IconEffects.Pixel with { });
        Assert.Equal(ThemeStyle.Pixel, pixel.Style);
        Assert.Null(pixel.Effects);
        Assert.All(pixel.Designs, d => Assert.Equal((ThemeStyle.Pixel, (IconEffects?)null), (d.Style, d.Effects)));

        // Glow 7 is clamped to 1. Because the values no longer match a preset, the style stays
        // Pixel and every design shares the plan's Effects instance.
        var nudged = DesktopTheme.WithEffects(pixel, IconEffects.Pixel with { Glow = 7 });
        Assert.Equal(ThemeStyle.Pixel, nudged.Style);
        Assert.Equal(1, nudged.Fx.Glow);
        Assert.All(nudged.Designs, d => Assert.Same(nudged.Effects, d.Effects));
        Assert.Equal(1, nudged.Designs[0].Fx.Glow);

        // Restyling drops the custom effects again, so designs read the shared Neon preset through
        // Fx.
        var back = DesktopTheme.Restyle(nudged, ThemeStyle.Neon);
        Assert.Null(back.Effects);
        Assert.Same(IconEffects.Neon, back.Designs[0].Fx);
    }

    [Fact]
    public void StyledPalette_FollowsDarkWindowsAndLoudAccent()
    {
        // Under Classic, StyledPalette returns the palette object itself and the theme name is
        // "DeskIcons Classic". Neon forces dark mode and raises accent chroma by more than 20,
        // keeping the hue within 5 degrees.
        var accent = new Rgb(150, 110, 90);
        var classic = Plan(ThemeStyle.Classic, Palette(accent));
        Assert.Same(classic.Palette, classic.StyledPalette);
        Assert.Equal((accent, ThemeMode.Light), (classic.Accent, classic.Mode));
        Assert.Equal("DeskIcons Classic", classic.Name);

        var neon = DesktopTheme.Restyle(classic, ThemeStyle.Neon);
        Assert.Equal(ThemeMode.Dark, neon.Mode);
        Assert.True(neon.Accent.ToLab().Chroma > accent.ToLab().Chroma + 20);
        Assert.Equal(accent.ToLab().Hue, neon.Accent.ToLab().Hue, 5.0);

        var grey = new Rgb(120, 120, 122);
        // A neutral palette restyled to Punk stays light and grey. The accent gains more than 10
        // in lightness but stays below chroma 12.
        var quiet = DesktopTheme.Restyle(Plan(ThemeStyle.Classic, Palette(grey, neutral: true)), ThemeStyle.Punk);
        Assert.Equal(ThemeMode.Light, quiet.Mode);
        Assert.True(quiet.Accent.ToLab().L > grey.ToLab().L + 10);
        Assert.True(quiet.Accent.ToLab().Chroma < 12);
    }
}
