using DesktopIcons.Analysis;
using DesktopIcons.Core;
using Microsoft.Win32;

using System.IO.Compression;

#pragma warning disable CA1416   // registry and process APIs are Windows by design; auto doesn't reliably see through several calls
namespace DesktopIcons.Theming;

/// <summary>
/// The whole of Themes: plan it, then write it all at once — every icon, the
/// wallpaper, and optionally the window colour, cursors, and light-or-dark. The
/// page applies what its checkboxes chose, so each thing is genuinely a choice:
/// untick one and it's left exactly as Windows has it.
/// </summary>
public static class DesktopTheme
{
    /// <summary>Where DesktopIcons keeps its own state — cursor sets, themes it wrote.</summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DesktopIcons");
    /// <summary>Plan a theme from the current icons and a wallpaper. No side effects: nothing is written.</summary>
    public static ThemePlan Prepare(
        IEnumerable<DesktopIcon> icons, string wallpaper, WallpaperFit fit,
        IconPack pack, IconApplier applier, ThemeStyle style = ThemeStyle.Classic)
    {
        var palette = WallpaperPalette.FromFile(wallpaper);
        return Prepare(icons, wallpaper, fit, palette, pack, applier, style);
    }

    /// <summary>Plan from an already-built palette (e.g. a colour picked by eye).</summary>
    public static ThemePlan Prepare(
        IEnumerable<DesktopIcon> icons, string wallpaper, WallpaperFit fit, WallpaperPalette palette,
        IconPack pack, IconApplier applier, ThemeStyle style = ThemeStyle.Classic)
    {
        var items = DesktopItem.Read(icons);
        var chosen = IconPlanner.Plan(items, pack);
        // Each icon is designed from its original artwork, so every pass restyles
        // the icon rather than re-tinting the last one.
        var designs = IconThemer.Design(chosen, palette, applier.OriginalArt, style);
        // A new plan starts with no effect tuning. Nudges come only through WithEffects.
        return new ThemePlan(wallpaper, fit, palette, chosen, designs, style, null);
    }

    /// <summary>
    /// Restyle a plan for another style, clearing any effect tuning. Every icon is
    /// designed from its original artwork, so no image is ever tinted twice. The
    /// scene's colour and picks don't change; only how the icons are drawn.
    /// </summary>
    public static ThemePlan Restyle(ThemePlan plan, ThemeStyle style) => plan with
    {
        Style = style,
        Effects = null,
        Designs = plan.Designs.Select(d => d with { Style = style, Effects = null }).ToList(),
    };

    /// <summary>
    /// Apply the fine icon controls to a plan. A preset delegates to Restyle, which
    /// clears a nudge on the way: the preset is the whole statement, and a knob left
    /// over from the last one must not survive it.
    /// </summary>
    public static ThemePlan WithEffects(ThemePlan plan, IconEffects effects)
    {
        var fx = effects?.Clamped();
        // A preset replaces the whole tuning through Restyle. A nudge keeps the plan's style and
        // stamps the clamped effects on every design. Null effects leave fx null, which clears any
        // earlier nudge.
        return fx?.Preset is { } preset
            ? Restyle(plan, preset)
            : plan with
            {
                Effects = fx,
                Designs = plan.Designs.Select(d => d with { Style = plan.Style, Effects = fx }).ToList(),
            };
    }

    /// <summary>
    /// Re-decide everything from the original artwork against a chosen colour and
    /// style. Clears the nudges, then applies any tuning handed in: a preset clears
    /// it, a nudge keeps it. Exactly one design pass, always derived from the
    /// original art — which is what keeps a repeated recolour from tinting the same
    /// image twice.
    /// </summary>
    public static ThemePlan Recolor(ThemePlan plan, WallpaperPalette palette, ThemeStyle style,
        IconApplier applier, IconEffects effects = null)
        => WithEffects(plan with
        {
            Palette = palette,
            Style = style,
            Effects = null,
            Designs = IconThemer.Design(plan.Icons, palette, applier.OriginalArt, style),
        }, effects);

    /// <summary>
    /// File → Save Theme Pack: one self-contained theme pack bundling the wallpaper —
    /// a cabinet of the .theme file and the image it names, built with Windows'
    /// own makecab tool. The wallpaper is written as a JPEG whatever its source format.
    /// </summary>
    public static void ExportThemePack(ThemePlan plan, string name, string outFile)
    {
        // A fresh GUID-named folder per export means two exports never share files, and the
        // finally block can delete it wholesale.
        var scratch = Path.Combine(Path.GetTempPath(), "deskicons-pack-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            var wallpaper = Path.Combine(scratch, "wallpaper.jpg");
            using (var img = WallpaperSource.Load(plan.Wallpaper))   // any format in, the .theme format out
                OpenCvSharp.Cv2.ImWrite(wallpaper, img, [new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.JpegQuality, 92)]);
            var safe = ThemeFile.SafeName(name);
            var themeFile = Path.Combine(scratch, safe + ".theme");
            // This path must agree with the cabinet layout below, which puts the image at
            // DesktopBackground\wallpaper.jpg. Renaming either side leaves the theme naming a file
            // the pack doesn't contain.
            var text = ThemeFile.Build(name, @"%ThemeDir%DesktopBackground\wallpaper.jpg", plan.Fit,
                plan.StyledPalette, new ThemeOptions { Accent = true, Mode = plan.Mode }, null);
            File.WriteAllText(themeFile, text, System.Text.Encoding.Unicode);

            var cab = Path.Combine(scratch, "out.cab");
            var ddf = Path.Combine(scratch, "pack.ddf");
            // Order matters here. The .theme line comes before DestinationDir is set, so it lands
            // at the cabinet root, and only the wallpaper goes under DesktopBackground.
            // MaxDiskSize=0 lifts the size limit so everything fits in one out.cab. The nul report
            // and inf names stop makecab writing those side files. Paths are quoted because the
            // temp folder may contain spaces.
            File.WriteAllLines(ddf, [
                ".OPTION EXPLICIT",
                ".Set CabinetNameTemplate=out.cab",
                ".Set DiskDirectoryTemplate=\"" + scratch + "\"",
                ".Set Cabinet=on",
                ".Set Compress=on",
                ".Set MaxDiskSize=0",
                ".Set RptFileName=nul",
                ".Set InfFileName=nul",
                $"\"{themeFile}\" \"{safe}.theme\"",
                ".Set DestinationDir=DesktopBackground",
                "\"" + wallpaper + "\" \"wallpaper.jpg\"",
            ]);
            var makecab = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "makecab.exe"),
                "/F \"" + ddf + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = scratch,
                RedirectStandardOutput = true,
            };
            using (var p = System.Diagnostics.Process.Start(makecab)!)
            {
                // Standard output is redirected, so it is drained before waiting. Otherwise
                // makecab could block on a full pipe and WaitForExit would never return.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Both checks are needed: a zero exit code alone doesn't prove the cabinet named
                // in the directive file was produced.
                if (p.ExitCode != 0 || !File.Exists(cab)) throw new IOException(
                    "Windows' cabinet tool could not build the theme pack.");
            }
            // The copy has to happen before the finally block deletes the scratch folder. An
            // existing file at outFile is replaced.
            File.Copy(cab, outFile, overwrite: true);
        }
        finally
        {
            try { Directory.Delete(scratch, recursive: true); }
            catch (IOException) { /* leaving a temp folder behind is the worst of it */ }
        }
    }

    /// <summary>The colours written into the cursor scheme — the scene tuned for a pointer.</summary>
    public static (Rgb Body, Rgb Outline) CursorColors(ThemePlan plan) => CursorSet.ColorsFor(plan.StyledPalette);

    /// <summary>
    /// Apply the chosen parts of a theme and say what changed: the icon result, the
    /// .theme file written, and what the Windows settings reported back.
    /// </summary>
    public static ThemeReport Apply(ThemePlan plan, ThemeChoices choices, IconApplier applier, bool includeShared = false)
    {
        // Icons is null when icons weren't chosen, and that differs from a pass that changed
        // nothing.
        var icons = choices.Icons ? applier.Apply(plan.Designs, includeShared) : null;
        // With no Windows setting chosen, no cursors are written and no .theme file is saved. The
        // report carries only the icon result.
        if (!choices.AnyWindowsSetting) return new ThemeReport(icons, null, Array.Empty<string>());

        // Cursors live in a folder of their own per colour, so switching back needs no
        // re-render — and the set Windows is CURRENTLY using isn't in ours, so the
        // cleanup below can't delete it out from under the registry.
        IReadOnlyDictionary<CursorRole, string> cursors = null;
        string cursorFolder = null;
        if (choices.Cursors)
        {
            var (body, outline) = CursorColors(plan);
            // One folder per cursor kind and colour pair, for example
            // "<kind>-<bodyhex>-<outlinehex>". Applying the same colours again reuses that folder
            // instead of adding another.
            cursorFolder = Path.Combine(DataFolder, "cursors",
                $"{plan.Fx.Cursor.ToString().ToLowerInvariant()}-{body.Hex}-{outline.Hex}");
            cursors = CursorSet.Write(cursorFolder, body, outline, plan.Fx.Cursor);
        }
        var broadcast = WindowsLook.Apply(new WindowsLook.Look(
            choices.Accent ? plan.Accent : null,
            choices.Mode ? plan.Mode : null,
            cursors is null ? null : cursors.ToDictionary(c => c.Key.ToString(),
                c => c.Value), plan.Name));
        // Other cursor sets are pruned only when a cursor folder was written and the settings call
        // returned an empty list. The folder just written is always kept, so the scheme that was
        // just set still has its files.
        if (cursorFolder is not null && broadcast.Count == 0) RemoveCursorSets(keep: cursorFolder);

        // Save a .theme file naming what was applied, so it can be picked again later.
        var themeText = BuildThemeFile(plan, choices, cursors);
        var themeFile = ThemeFile.Save(plan.Name, themeText);
        return new ThemeReport(icons, themeFile, broadcast);
    }

    /// <summary>
    /// The .theme text for a plan with the selected Windows settings. The wallpaper
    /// is written as a stable installed path rather than the plan's own.
    /// </summary>
    public static string BuildThemeFile(ThemePlan plan, ThemeChoices choices,
        IReadOnlyDictionary<CursorRole, string> cursors)
    {
        // The theme names the installed copy rather than the plan's path, which may be temporary
        // or later moved.
        var wallpaper = StableWallpaper(plan.Wallpaper);
        var options = new ThemeOptions { Accent = choices.Accent, Mode = choices.Mode ? plan.Mode : null };
        options.Cursors = cursors;
        // Start from the theme Windows currently has, so what this doesn't own survives.
        var currentThemePath = ThemeFile.CurrentThemePath();
        // With no current theme, Build gets null and starts from nothing.
        string current = currentThemePath is null ? null : File.ReadAllText(currentThemePath);
        return ThemeFile.Build(plan.Name, wallpaper, plan.Fit, plan.StyledPalette, options, current);
    }

    /// <summary>
    /// Revert the scene: every icon goes back to how it was recorded, and the
    /// Windows settings the theme changed are restored. When they were, the
    /// cursor sets no longer in use are removed.
    /// </summary>
    public static (ApplyResult Icons, bool Restored) Restore(IconApplier applier, bool includeShared = false)
    {
        var icons = applier.RestoreAll(includeShared);
        var restored = WindowsLook.Restore();
        // Cursor sets are cleared only once the Windows settings were actually restored. Even
        // then, the set the registry still points at is kept.
        if (restored) RemoveCursorSets(keep: null, unlessInUse: true);
        return (icons, restored);
    }

    /// <summary>Delete cursor colour folders no scheme points at any more — each is a folder of animated
    /// cursor bitmaps, so leaving every colour the user ever tried would grow without limit.</summary>
    private static void RemoveCursorSets(string keep, bool unlessInUse = false)
    {
        var folder = Path.Combine(DataFolder, "cursors");
        // Nothing has been written yet, so there is nothing to remove.
        if (!Directory.Exists(folder)) return;
        // The set the registry's Arrow cursor points at now is left alone, so
        // Windows never loses the cursors it is currently using.
        string inUse = null;
        if (unlessInUse)
        {
            using var cursorsKey = Registry.CurrentUser.OpenSubKey("Control Panel\\Cursors");
            var arrow = cursorsKey?.GetValue("Arrow") as string;
            // The Arrow value may hold environment variables, so they are expanded before its
            // folder is taken. A missing key or empty value protects nothing beyond keep.
            inUse = arrow is { Length: > 0 }
                ? Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(arrow))
                : null;
        }
        // Subfolders come back as full paths under the same root that keep was built from, so a
        // plain comparison matches. The comparison ignores case because Windows paths do.
        foreach (var sub in Directory.GetDirectories(folder))
            if ((keep is null || !sub.Equals(keep, StringComparison.OrdinalIgnoreCase))
                && (inUse is null || !sub.Equals(inUse, StringComparison.OrdinalIgnoreCase)))
                try { Directory.Delete(sub, recursive: true); }
                catch (IOException) { /* in use, or never written — leave it */ }
                catch (UnauthorizedAccessException) { }
    }

    private static string StableWallpaper(string path) => WallpaperSource.Install(path);
}

/// <summary>
/// What a desktop icon was before a theme touched it — the record a restore puts
/// back. <see cref="ParsingName"/> identifies the item.
/// </summary>
public sealed record OriginalIcon
{
    /// <summary>The item's parsing name — its stable identity.</summary>
    public required string ParsingName { get; init; }

    /// <summary>The item's kind.</summary>
    public required ItemKind Kind { get; init; }

    /// <summary>The icon source file (empty, not <c>null</c>, when unset).</summary>
    public string IconFile { get; init; } = "";
    public int IconIndex { get; init; }

    /// <summary>The icon source of an Internet shortcut.</summary>
    public string UrlIconFile { get; init; }
    public string UrlIconIndex { get; init; }

    /// <summary>The icon's own desktop.ini text (<c>null</c> when it had none).</summary>
    public string DesktopIni { get; init; }
    /// <summary>The desktop.ini's own attribute bits.</summary>
    public FileAttributes? DesktopIniAttributes { get; init; }
    /// <summary>The item's own attribute bits.</summary>
    public FileAttributes? FolderAttributes { get; init; }

    /// <summary>The item's registry values as the user had them.</summary>
    public Dictionary<string, string> Registry { get; init; }
    /// <summary>Whether the icon's own registry key already existed before the theme.</summary>
    public bool RegistryKeyExisted { get; init; }

    /// <summary>The item's state before the pass, serialised and kept opaque.</summary>
    public string Snapshot { get; init; }
}

/// <summary>What <see cref="IconApplier.Apply"/> changed, and which items it
/// couldn't change, with the reason for each.</summary>
public sealed record ApplyResult(int Changed, IReadOnlyList<(string Path, string Reason)> NotChanged);
