/*
 * Checks ThemeFile, WindowsLook and CustomTheme. Build writes a Windows .theme text that
 * WindowsLook.FromThemeFile must read back. When given an existing theme, Build must keep the
 * sections it does not manage and drop entries that would override its own. AccentPalette spreads
 * an accent into a light-to-dark ramp, and SafeName cleans theme names for use as file names.
 * CustomThemeTests saves and loads .dtheme zip archives, checks imports into the shared library
 * when names clash, and makes Load refuse or clean bad content.
 */
using System.IO.Compression;
using DesktopIcons.Analysis;
using DesktopIcons.Theming;

namespace DesktopIcons.Tests.Theming;

public class ThemeFileTests
{
    /// <summary>
    /// A fixed accent so that reading it back can be compared exactly.
    /// </summary>
    static readonly Rgb Accent = new(0x12, 0x34, 0x56);

    /// <summary>
    /// A dark palette with the accent as its only tile and white glyphs.
    /// </summary>
    static WallpaperPalette Palette(Rgb accent) =>
        new([], accent, ThemeMode.Dark, 30, [accent], new Rgb(255, 255, 255), false);

    [Fact]
    public void Build_IsReadBackByFromThemeFile()
    {
        // Only two cursor roles are set, so the others must come back empty.
        var cursors = new Dictionary<CursorRole, string>
        {
            [CursorRole.Arrow] = @"C:\cursors\Arrow.cur",
            [CursorRole.Wait] = @"C:\cursors\Wait.ani",
        };
        var text = ThemeFile.Build("DeskIcons Neon", @"C:\w\sky.jpg", WallpaperFit.Fit, Palette(Accent),
            new ThemeOptions { Accent = true, Mode = ThemeMode.Dark, Cursors = cursors }, null);

        // The cursor scheme takes the theme name. Cursors holds one entry for every name in
        // CursorNames, with "" for roles left unset.
        var look = WindowsLook.FromThemeFile(text);
        Assert.Equal(Accent, look.Accent);
        Assert.Equal(ThemeMode.Dark, look.Mode);
        Assert.Equal("DeskIcons Neon", look.CursorScheme);
        Assert.Equal(WindowsLook.CursorNames.Length, look.Cursors!.Count);
        Assert.Equal(@"C:\cursors\Wait.ani", look.Cursors["Wait"]);
        Assert.Equal("", look.Cursors["Hand"]);

        // The section and key are looked up in lower case, yet still resolve. Fit must be written
        // as WallpaperStyle "6".
        var ini = ThemeFile.Ini.Parse(text);
        Assert.Equal("DeskIcons Neon", ini.Get("theme", "displayname"));
        Assert.Equal(@"C:\w\sky.jpg", ini.Get(@"Control Panel\Desktop", "Wallpaper"));
        Assert.Equal("6", ini.Get(@"Control Panel\Desktop", "WallpaperStyle"));
        Assert.Equal("RJSPBS", ini.Get("MasterThemeSelector", "MTSM"));
    }

    [Fact]
    public void Build_KeepsWhatItDoesNotOwn_AndDropsWhatWouldOverrideIt()
    {
        const string current = """
            ; written by Windows
            [Theme]
            DisplayName=Old
            ThemeId={1D2A3B4C-0000-0000-0000-000000000000}

            [Sounds]
            SchemeName=Calm

            [VisualStyles]
            Path=C:\custom.msstyles
            ColorizationColor=0XC4AABBCC

            [Control Panel\Cursors]
            Arrow=old.cur
            DefaultValue=Old scheme

            [Slideshow]
            Interval=60000
            """;
        // Build merges into the existing text using default options and Tile fit.
        var text = ThemeFile.Build("New", "w.jpg", WallpaperFit.Tile, Palette(Accent), new ThemeOptions(), current);
        var ini = ThemeFile.Ini.Parse(text);

        // The header comment, the sound scheme and the visual style path survive. ThemeId and the
        // whole Slideshow section are dropped.
        Assert.StartsWith("; written by Windows", text);
        Assert.Equal("Calm", ini.Get("Sounds", "SchemeName"));
        Assert.Equal(@"C:\custom.msstyles", ini.Get("VisualStyles", "Path"));
        Assert.Null(ini.Get("Theme", "ThemeId"));
        Assert.Null(ini.Get("Slideshow", "Interval"));
        Assert.Equal("1", ini.Get(@"Control Panel\Desktop", "TileWallpaper"));
        var look = WindowsLook.FromThemeFile(text);
        // The accent comes from the last six hex digits of ColorizationColor. With default options
        // no mode is written, so Mode reads null and the existing cursors and scheme are kept.
        Assert.Equal(new Rgb(0xAA, 0xBB, 0xCC), look.Accent);
        Assert.Null(look.Mode);
        Assert.Equal("old.cur", look.Cursors!["Arrow"]);
        Assert.Equal("Old scheme", look.CursorScheme);
    }

    [Fact]
    public void AccentPalette_RunsFromLightToDarkAroundTheAccent()
    {
        var accent = new Rgb(40, 120, 200);
        // The accent sits at index 3. Lightness must fall strictly from index 0 through 6. The
        // eighth entry is checked against an exact colour and left out of the ordering loop.
        var palette = WindowsLook.AccentPalette(accent);
        Assert.Equal(8, palette.Length);
        Assert.Equal(accent, palette[3]);
        Assert.Equal(new Rgb(136, 23, 152), palette[7]);
        for (var i = 1; i < 7; i++) Assert.True(palette[i - 1].ToLab().L > palette[i].ToLab().L);
    }

    /// <summary>
    /// Characters Windows refuses in file names, such as / : ? &lt; * &gt;, are dropped, along with
    /// control characters like tab. Surrounding spaces and trailing dots are trimmed, and a name
    /// left empty becomes "Theme".
    /// </summary>
    [Theory]
    [InlineData("AC/DC: Live?", "ACDC Live")]
    [InlineData("Night. ", "Night")]
    [InlineData(" <*> ", "Theme")]
    [InlineData("Tab\there", "Tabhere")]
    public void SafeName_DropsWhatWindowsRefusesInAFileName(string name, string expected) =>
        Assert.Equal(expected, ThemeFile.SafeName(name));
}

public class CustomThemeTests
{
    [Fact]
    public void CustomTheme_SavesLoadsImportsUnderAClashingNameAndLists()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // SaveToLibrary and Import write into the shared library, not the temp folder. A random
        // suffix keeps this run's names apart, and the paths collected in kept are deleted in
        // finally.
        var name = "Test " + Guid.NewGuid().ToString("N")[..8];
        var kept = new List<string>();
        try
        {
            var wallpaper = PaletteTests.DrawWallpaper(dir);
            var palette = WallpaperPalette.FromFile(wallpaper);
            var plan = new ThemePlan(wallpaper, WallpaperFit.Fill, palette, [], [], ThemeStyle.Punk, null);
            // The trailing newline is stripped, since the loaded name must equal the bare name.
            var theme = CustomTheme.From(plan, name + "\n", "Me");

            var file = Path.Combine(dir, "shared.dtheme");
            theme.Save(file, wallpaper, [1, 2, 3]);
            var loaded = CustomTheme.Load(file);
            Assert.Equal(name, loaded.Name);
            Assert.Equal(ThemeStyle.Punk, loaded.Style);
            Assert.Equal(palette.TileColors, loaded.ApplyTo(palette).TileColors);
            Assert.Equal(palette.Accent, loaded.ApplyTo(palette).Accent);
            // The loaded wallpaper starts with the JPEG start marker FF D8, though it was drawn as
            // PNG. Preview bytes come back as saved.
            Assert.Equal([0xFF, 0xD8], loaded.Wallpaper![..2]);
            Assert.Equal([1, 2, 3], loaded.Preview);

            var first = theme.SaveToLibrary(wallpaper);
            kept.Add(first.Path!);
            // The library already holds a theme with this name, so importing the shared file saves
            // it as "<name> (2).dtheme".
            var imported = CustomTheme.Import(file);
            kept.Add(imported.Path!);
            Assert.Equal($"{ThemeFile.SafeName(name)} (2).dtheme", Path.GetFileName(imported.Path));
            // Importing what is already in the library leaves it where it is.
            Assert.Equal(imported.Path, CustomTheme.Import(imported.Path!).Path);
            // Both library copies list under the same display name.
            Assert.Equal(2, CustomTheme.Library().Count(t => t.Name == name));
        }
        finally
        {
            foreach (var f in kept) File.Delete(f);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Each row must be refused: an unsupported version, an unknown style name, a numeric style, an
    /// accent that is not hex, and thirteen tiles. The null row is an archive with no theme.json
    /// entry.
    /// </summary>
    [Theory]
    [InlineData("""{"Version": 2, "Name": "x", "Accent": "112233", "Glyph": "FFFFFF"}""")]
    [InlineData("""{"Name": "x", "Style": "Baroque", "Accent": "112233", "Glyph": "FFFFFF"}""")]
    [InlineData("""{"Name": "x", "Style": 9, "Accent": "112233", "Glyph": "FFFFFF"}""")]
    [InlineData("""{"Name": "x", "Accent": "blue", "Glyph": "FFFFFF"}""")]
    [InlineData("""{"Name": "x", "Accent": "112233", "Glyph": "FFFFFF", "Tiles": ["111111","111111","111111","111111","111111","111111","111111","111111","111111","111111","111111","111111","111111"]}""")]
    [InlineData(null)]
    public void Load_RefusesWhatItCannotTrust(string? json)
    {
        var file = Path.GetTempFileName();
        try
        {
            // GetTempFileName leaves an empty file behind. It is removed so ZipFile.Open in Create
            // mode can make the archive there.
            File.Delete(file);
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
                if (json is not null)
                    using (var w = new StreamWriter(zip.CreateEntry("theme.json").Open())) w.Write(json);
            var e = Record.Exception(() => CustomTheme.Load(file));
            // Any of the three exception types counts as a refusal. The message shows the
            // exception, or "loaded" if Load succeeded.
            Assert.True(e is InvalidDataException or FormatException or System.Text.Json.JsonException, e?.ToString() ?? "loaded");
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Load_CleansNamesAndClampsEffects()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.dtheme");
        try
        {
            new CustomTheme
            {
                // Unusable values are saved so Load must repair them. A name made only of
                // whitespace and control characters becomes "Shared theme" and an 80-character
                // author is cut to 60. Corner 3 is clamped to 0.5 and Pixels 5 is raised to 12.
                // Saving without a wallpaper loads as null.
                Name = "\t\u0007 ", Author = new string('a', 80), Accent = "112233", Glyph = "FFFFFF",
                Effects = new IconEffects { Corner = 3, Pixels = 5 },
            }.Save(file);
            var t = CustomTheme.Load(file);
            Assert.Equal("Shared theme", t.Name);
            Assert.Equal(60, t.Author!.Length);
            Assert.Equal(0.5, t.Effects!.Corner);
            Assert.Equal(12, t.Effects.Pixels);
            Assert.Null(t.Wallpaper);
        }
        finally { Directory.Delete(Path.GetDirectoryName(file)!, true); }
    }
}
