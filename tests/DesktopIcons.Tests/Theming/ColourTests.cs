/*
 * Checks the colour maths and wallpaper palette extraction. It covers Rgb to Lab round trips, Lab
 * values, contrast ratios, hex parsing and clamping of colours sRGB cannot show. It also covers
 * how ThemeStyles.Shade and Vivid keep a hue. PaletteTests draws a small synthetic wallpaper,
 * which CustomThemeTests reuses. With it, the tests check that WallpaperPalette.FromFile, Build,
 * Customize and KMeans produce a mode, glyph colour, accent and distinct tile colours that the
 * glyph can be read on.
 */
using DesktopIcons.Theming;
using OpenCvSharp;

namespace DesktopIcons.Tests.Theming;

public class ColourTests
{
    [Fact]
    public void Colours_RoundTripThroughLab_MeasureContrast_AndParseBothForms()
    {
        // The fixed seed repeats the same 500 colours on every run. Exact equality means
        // converting to Lab and back must recover each byte after rounding.
        var random = new Random(7);
        for (var i = 0; i < 500; i++)
        {
            var c = new Rgb((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
            Assert.Equal(c, Rgb.FromLab(c.ToLab()));
        }
        // Pure sRGB red is about L 53.24, a 80.1, b 67.2 in CIELAB. Chroma is sqrt(80.1² + 67.2²)
        // ≈ 104.55 and hue is atan2(67.2, 80.1) ≈ 40 degrees.
        var red = new Rgb(255, 0, 0).ToLab();
        Assert.Equal(53.24, red.L, 0.05);
        Assert.Equal(104.55, red.Chroma, 0.05);
        Assert.Equal(40.0, red.Hue, 0.1);

        Rgb black = new(0, 0, 0), white = new(255, 255, 255);
        // Contrast is checked in both argument orders, so the lighter colour must be put on top.
        // For white on black this gives (1 + 0.05) / (0 + 0.05) = 21.
        Assert.Equal(21, Rgb.Contrast(black, white), 3);
        Assert.Equal(21, Rgb.Contrast(white, black), 3);
        // For 0x77 grey: 119/255 linearises to about 0.1845, and (1.05) / (0.1845 + 0.05) ≈ 4.48.
        Assert.Equal(4.48, Rgb.Contrast(new Rgb(0x77, 0x77, 0x77), white), 2);

        // Parsing accepts the '#' prefix or no prefix, in either letter case. ToString writes it
        // back upper case with '#', and Hex writes it without '#'.
        var parsed = Rgb.Parse("#1A2B3C");
        Assert.Equal(parsed, Rgb.Parse("1a2b3c"));
        Assert.Equal("#1A2B3C", parsed.ToString());
        Assert.Equal("1A2B3C", parsed.Hex);
        Assert.Equal(parsed, Rgb.Parse(parsed.ToString()));
    }

    /// <summary>
    /// Each row breaks the single accepted form, which is an optional '#' followed by exactly six
    /// hex digits. The rows cover empty text, five digits, a non-hex letter, seven digits, a
    /// doubled '#' and a leading space.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("#12345")]
    [InlineData("12345G")]
    [InlineData("#1234567")]
    [InlineData("##12345")]
    [InlineData(" 123456")]
    public void Parse_RefusesAnythingButSixHexDigits(string text) =>
        Assert.Throws<FormatException>(() => Rgb.Parse(text));

    /// <summary>
    /// Only rows with L at or above 100 or at or below 0 have an expected colour. The out-of-gamut
    /// chroma row and the NaN row, where both comparisons are false, only require FromLab to return
    /// without throwing.
    /// </summary>
    [Theory]
    [InlineData(50, 200, -200)]
    [InlineData(120, 0, 0)]
    [InlineData(-10, 0, 0)]
    [InlineData(double.NaN, 0, 0)]
    public void FromLab_ClampsWhatSrgbCannotShow(double l, double a, double b)
    {
        var c = Rgb.FromLab(new Lab(l, a, b));
        if (l >= 100) Assert.Equal(new Rgb(255, 255, 255), c);
        if (l <= 0) Assert.Equal(new Rgb(0, 0, 0), c);
    }

    [Fact]
    public void ShadeAndVivid_KeepTheHue()
    {
        // A muted blue, so a shade 20 darker still sits inside sRGB.
        var accent = new Rgb(70, 110, 150);
        // The hue is taken once from the original, so each derived colour is compared against the
        // same angle.
        var hue = accent.ToLab().Hue;
        // Shade by +20 must raise Lab lightness by 20 within 0.8. Shade by −20 must keep the hue
        // within 3 degrees.
        Assert.Equal(accent.ToLab().L + 20, ThemeStyles.Shade(accent, 20).ToLab().L, 0.8);
        Assert.Equal(hue, ThemeStyles.Shade(accent, -20).ToLab().Hue, 3.0);
        // Vivid must land at the requested L of 60 and keep the hue. The third argument is not
        // checked here.
        var vivid = ThemeStyles.Vivid(accent, 60, 40).ToLab();
        Assert.Equal(60, vivid.L, 0.8);
        Assert.Equal(hue, vivid.Hue, 3.0);
        // Distance is Euclidean in Lab: (0, 3, 4) against the origin is sqrt(9 + 16) = 5.
        Assert.Equal(5, Lab.Distance(new Lab(0, 3, 4), new Lab(0, 0, 0)), 9);
    }
}

/// <summary>
/// Palette extraction tests. DrawWallpaper is internal so CustomThemeTests can build a palette from
/// the same image.
/// </summary>
public class PaletteTests
{
    /// <summary>A dark navy wallpaper with a large orange block and a thin green band.</summary>
    internal static string DrawWallpaper(string folder)
    {
        // OpenCV scalars are in BGR order. The background is RGB(20, 40, 90) navy and fills about
        // 71% of the 240×160 image. The orange RGB(240, 140, 30) block is 110×70, about 20%. The
        // green RGB(40, 180, 60) band is 240×14, about 9%.
        using var img = new Mat(160, 240, MatType.CV_8UC3, new Scalar(90, 40, 20));
        Cv2.Rectangle(img, new Rect(20, 20, 110, 70), new Scalar(30, 140, 240), -1);
        Cv2.Rectangle(img, new Rect(0, 130, 240, 14), new Scalar(60, 180, 40), -1);
        var path = Path.Combine(folder, "wall.png");
        Cv2.ImWrite(path, img);
        return path;
    }

    [Fact]
    public void FromFile_GivesSwatchesAReadableAccentTileAModeAndDistinctTiles()
    {
        // A fresh temp folder holds the PNG and is removed in finally, even when an assertion
        // fails.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var palette = WallpaperPalette.FromFile(DrawWallpaper(dir));

            // Swatch shares must sum to 1 within 6 decimals.
            Assert.InRange(palette.Swatches.Count, 3, 6);
            Assert.Equal(1, palette.Swatches.Sum(s => s.Share), 6);
            // The mostly navy wallpaper must give dark mode, white glyphs and a non-neutral
            // palette.
            Assert.Equal(ThemeMode.Dark, palette.Mode);
            Assert.Equal(new Rgb(255, 255, 255), palette.Glyph);
            Assert.False(palette.Neutral);
            // The orange block is the vivid hero: the accent keeps its hue.
            Assert.InRange(palette.Accent.ToLab().Hue, 40, 80);
            // Only the first tile is checked against the glyph's contrast floor of 3.2. The loop
            // then requires every pair of tiles to be more than 8 apart in Lab.
            Assert.True(Rgb.Contrast(palette.TileColors[0], palette.Glyph) >= 3.2);
            Assert.InRange(palette.TileColors.Count, 3, 4);
            foreach (var a in palette.TileColors)
                Assert.All(palette.TileColors.Where(b => b != a), b => Assert.True(Lab.Distance(a.ToLab(), b.ToLab()) > 8));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// The two rows pin the mode boundary. A mean lightness of 57.9 gives dark and 58.0 gives
    /// light.
    /// </summary>
    [Theory]
    [InlineData(57.9, ThemeMode.Dark)]
    [InlineData(58.0, ThemeMode.Light)]
    public void Build_PicksTheModeByMeanLightness(double meanL, ThemeMode mode)
    {
        var swatch = new Rgb(200, 60, 60);
        // A single swatch with the whole share of 1 is enough input for Build. Every tile must
        // still clear contrast 3.2 against the glyph.
        var palette = WallpaperPalette.Build([new Swatch(swatch, swatch.ToLab(), 1)], meanL);
        Assert.Equal(mode, palette.Mode);
        Assert.All(palette.TileColors, t => Assert.True(Rgb.Contrast(t, palette.Glyph) >= 3.2));
    }

    [Fact]
    public void Build_KeepsAGreyWallpaperGrey_AndCustomizeRefitsForTheNewMode()
    {
        // A nearly grey colour marks the palette neutral, and its accent stays below chroma 12.
        var grey = new Rgb(128, 128, 130);
        var palette = WallpaperPalette.Build([new Swatch(grey, grey.ToLab(), 1)], 55);
        Assert.True(palette.Neutral);
        Assert.True(palette.Accent.ToLab().Chroma < 12);

        // Customize takes an explicit accent and mode. The picked colour is kept exactly, the
        // palette stops being neutral, and light mode switches to the dark glyph RGB(24, 24, 28).
        var pick = new Rgb(220, 40, 120);
        var light = palette.Customize(pick, ThemeMode.Light);
        Assert.False(light.Neutral);
        Assert.Equal(pick, light.Accent);
        Assert.Equal(new Rgb(24, 24, 28), light.Glyph);
        Assert.True(Rgb.Contrast(light.TileColors[0], light.Glyph) >= 3.2);
    }

    [Fact]
    public void KMeans_OnOneColour_StopsSeedingAndReturnsOneSwatch()
    {
        var lab = new Rgb(10, 200, 90).ToLab();
        // Fifty identical points with six clusters requested must yield one swatch holding the
        // whole share. No duplicate or empty clusters may appear.
        var swatch = Assert.Single(WallpaperPalette.KMeans(Enumerable.Repeat(lab, 50).ToList(), 6));
        Assert.Equal(1, swatch.Share);
    }
}
