/*
 * Packs a theme's style, effects and colours into a zip holding a JSON entry and optional
 * wallpaper and preview images, and reads such zips back with size, version, style and colour
 * checks. From turns a plan into hex strings, and ApplyTo parses them back onto a palette. Save
 * writes a temp file and then moves it into place, while Load validates and normalises what it
 * reads. Library, SaveToLibrary and Import manage a themes folder. SaveToLibrary and Import both
 * reload what they wrote, so callers get the normalised copy with Path set.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using DesktopIcons.Analysis;
using OpenCvSharp;

namespace DesktopIcons.Theming;

/// <summary>A shareable theme - a .dtheme file is a zip holding theme.json plus an optional
/// wallpaper and preview. Everything applied can be recreated, because every value is its own.</summary>
public sealed record CustomTheme
{
    public const string Extension = ".dtheme";
    private const string JsonEntry = "theme.json", WallpaperEntry = "wallpaper.jpg", PreviewEntry = "preview.png";
    /// <summary>
    /// MaxJson is 65,536 bytes and MaxImage is 41,943,040 bytes; the image cap applies to the
    /// wallpaper and the preview alike.
    /// </summary>
    private const long MaxJson = 64 * 1024, MaxImage = 40 * 1024 * 1024;

    public int Version { get; init; } = 1;
    public required string Name { get; init; }
    public string? Author { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ThemeStyle Style { get; init; }
    public IconEffects? Effects { get; init; }
    public required string Accent { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ThemeMode Mode { get; init; }
    public List<string> Tiles { get; init; } = new();
    public required string Glyph { get; init; }
    [JsonIgnore] public byte[]? Wallpaper { get; init; }
    [JsonIgnore] public byte[]? Preview { get; init; }
    /// <summary>Where it was loaded from, if it was.</summary>
    [JsonIgnore] public string? Path { get; init; }

    /// <summary>Captures a plan.</summary>
    public static CustomTheme From(ThemePlan plan, string name, string? author = null) => new()
    {
        Name = Clean(name, "My theme"),
        Author = author is null ? null : Clean(author, ""),
        Style = plan.Style,
        Effects = plan.Effects,
        Accent = plan.Palette.Accent.Hex,
        Mode = plan.Palette.Mode,
        Tiles = plan.Palette.TileColors.Select(t => t.Hex).ToList(),
        Glyph = plan.Palette.Glyph.Hex,
    };

    public WallpaperPalette ApplyTo(WallpaperPalette p)
    {
        // When Tiles is empty, the tile colours come from p.Customize using the stored accent and
        // mode instead; every other field shown is overwritten, and Neutral is always cleared.
        var tiles = Tiles.Select(Rgb.Parse).ToList();
        return p with
        {
            Accent = Rgb.Parse(Accent), Mode = Mode, Glyph = Rgb.Parse(Glyph),
            TileColors = tiles.Count > 0
                ? tiles
                : p.Customize(Rgb.Parse(Accent), Mode).TileColors,
            Neutral = false,
        };
    }

    /// <summary>Writes the .dtheme, with the given wallpaper and preview images - deliberately not
    /// a Wallpaper: a shared theme carries an image and a name, not a local path.</summary>
    public void Save(string path, string? wallpaperFile = null, byte[]? previewPng = null)
    {
        // Building the zip under path + ".tmp" and moving it afterwards leaves any existing file
        // at path untouched if encoding or writing throws partway.
        var tmp = path + ".tmp";
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            using (var j = zip.CreateEntry(JsonEntry).Open())
                JsonSerializer.Serialize(j, this, new JsonSerializerOptions { WriteIndented = true });
            if (wallpaperFile is not null)
            {
                // Whatever format wallpaperFile has, it is decoded and re-encoded as JPEG at
                // quality 92, so the entry always holds JPEG bytes; the result is stored without
                // deflate.
                using var src = WallpaperSource.Load(wallpaperFile);
                Cv2.ImEncode(".jpg", src, out var jpg, new ImageEncodingParam(ImwriteFlags.JpegQuality, 92));
                using var j = zip.CreateEntry(WallpaperEntry, CompressionLevel.NoCompression).Open();
                j.Write(jpg);
            }
            else if (Wallpaper is not null)
            {
                using var j = zip.CreateEntry(WallpaperEntry, CompressionLevel.NoCompression).Open();
                j.Write(Wallpaper);
            }
            // A previewPng argument takes precedence over the Preview this theme already carries.
            if ((previewPng ?? Preview) is { } p)
            {
                using var j = zip.CreateEntry(PreviewEntry, CompressionLevel.NoCompression).Open();
                j.Write(p);
            }
        }
        File.Move(tmp, path, overwrite: true);
    }

    public static CustomTheme Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // The JSON is read through Read with the 64 KiB cap before deserialising; a missing entry
        // or a null result both surface as InvalidDataException.
        var def = JsonSerializer.Deserialize<CustomTheme>(Read(zip.GetEntry(JsonEntry)
                ?? throw new InvalidDataException("Not a theme file: theme.json is missing."), MaxJson))
            ?? throw new InvalidDataException("The theme file is empty.");
        if (def.Version > 1) throw new InvalidDataException("This theme was made by a newer version of the app.");
        if (!Enum.IsDefined(def.Style)) throw new InvalidDataException("Unknown style.");
        // Each tile, the accent and the glyph are passed through Rgb.Parse only for its checking,
        // and the parsed values are discarded; the tile-count limit of 12 is checked after this.
        foreach (var hex in def.Tiles.Append(def.Accent).Append(def.Glyph)) Rgb.Parse(hex); // validate
        if (def.Tiles.Count > 12) throw new InvalidDataException("Too many tile colours.");

        // The JsonIgnore members are filled only here: images come from their entries under the
        // image cap, and Path records where the file was read from.
        return def with
        {
            Effects = def.Effects?.Clamped(),
            Name = Clean(def.Name, "Shared theme"),
            Author = def.Author is null ? null : Clean(def.Author, ""),
            Wallpaper = zip.GetEntry(WallpaperEntry) is { } w ? Read(w, MaxImage) : null,
            Preview = zip.GetEntry(PreviewEntry) is { } pv ? Read(pv, MaxImage) : null,
            Path = path,
        };
    }

    private static byte[] Read(ZipArchiveEntry e, long max)
    {
        // e.Length is the size the archive declares, so the loop re-checks the bytes actually
        // read; a stream can pass up to max plus one 81,920-byte buffer before it throws.
        if (e.Length > max) throw new InvalidDataException($"{e.Name} is too large.");
        using var s = e.Open();
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = s.Read(buf)) > 0)
        {
            ms.Write(buf, 0, n);
            if (ms.Length > max) throw new InvalidDataException($"{e.Name} is too large.");
        }
        return ms.ToArray();
    }

    private static string Clean(string s, string fallback)
    {
        // Control characters are removed rather than replaced, so "  Ocean\tBlue " becomes
        // "OceanBlue"; the result is capped at 60 characters, and an empty result yields the
        // fallback.
        var t = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (t.Length > 60) t = t[..60];
        return t.Length == 0 ? fallback : t;
    }

    /// <summary>The saved-up collection (plus whatever was put there by Import).</summary>
    public static string LibraryFolder => System.IO.Path.Combine(DesktopTheme.DataFolder, "themes");

    public static List<CustomTheme> Library()
    {
        if (!Directory.Exists(LibraryFolder)) return new();
        var all = new List<CustomTheme>();
        // Only top-level files with the theme extension are read; files that fail with the listed
        // exception types are skipped, and the rest are sorted by Name, ignoring case.
        foreach (var f in Directory.GetFiles(LibraryFolder, "*" + Extension))
            try { all.Add(Load(f)); }
            catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or FormatException)
            { } // one bad file mustn't take the whole list down
        return all.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Saves into the library, under a name derived from the theme's name.</summary>
    public CustomTheme SaveToLibrary(string? wallpaperFile = null, byte[]? previewPng = null)
    {
        Directory.CreateDirectory(LibraryFolder);
        // Two themes whose names give the same SafeName share one file, and Save's overwrite
        // replaces the earlier one.
        var path = System.IO.Path.Combine(LibraryFolder, ThemeFile.SafeName(Name) + Extension);
        Save(path, wallpaperFile, previewPng);
        return Load(path);
    }

    /// <summary>Copies a .dtheme into the library, keeping both when the names clash.</summary>
    public static CustomTheme Import(string file)
    {
        var theme = Load(file);
        Directory.CreateDirectory(LibraryFolder);
        var baseName = ThemeFile.SafeName(theme.Name);
        var target = System.IO.Path.Combine(LibraryFolder, baseName + Extension);
        // If "Ocean.dtheme" exists and is not the source itself, the loop tries "Ocean
        // (2).dtheme", "Ocean (3).dtheme" and so on, stopping at the first free name or the
        // source's own path.
        for (var n = 2; File.Exists(target) && !SameFile(target, file); n++)
            target = System.IO.Path.Combine(LibraryFolder, $"{baseName} ({n}){Extension}");
        if (!SameFile(target, file)) File.Copy(file, target, overwrite: true);
        return Load(target);
    }

    /// <summary>Writes the theme's wallpaper to a temp file, installs it through the
    /// one place that knows how, and removes the temp file again.</summary>
    public string? InstallWallpaper()
    {
        if (Wallpaper is null) return null;
        // The temp name is the SafeName with spaces turned into hyphens, and the finally block
        // deletes it whether Install returns or throws.
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), ThemeFile.SafeName(Name).Replace(' ', '-') + ".jpg");
        File.WriteAllBytes(temp, Wallpaper);
        try { return WallpaperSource.Install(temp); }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// This returns false when a does not exist; otherwise it compares the full paths of a and b,
    /// ignoring case.
    /// </summary>
    private static bool SameFile(string a, string b) =>
        File.Exists(a) && System.IO.Path.GetFullPath(a).Equals(System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
