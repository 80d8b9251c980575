using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace DesktopIcons.Theming;

/// <summary>
/// Windows' own colours, cursors and light/dark mode.
///
///   SNAPSHOT  the values Windows is using now, for every value we will
///             write. This is what Restore puts back.
///   VERIFY    after the write, read back what the registry actually holds
///             rather than what we asked, and report the values that did
///             not hold.
///
/// Refresh broadcasts the cursor change with SPI_SETCURSORS when cursors
/// were touched, then sends the ImmersiveColorSet and WindowsThemeElement
/// setting-change notifications so running apps repaint.
/// </summary>
public static class WindowsLook
{
    // --- The keys ---------------------------------------------------------------

    private const string Desktop      = @"Control Panel\Desktop";
    private const string Dwm          = @"Software\Microsoft\Windows\DWM";
    private const string Accent       = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent";
    private const string Personalize  = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    /// <summary>
    /// Also the section name FromThemeFile reads from a theme file, so renaming it changes parsing
    /// as well as the registry key.
    /// </summary>
    public const string Cursors     = @"Control Panel\Cursors";
    private const string Schemes      = @"Control Panel\Cursors\Schemes";

    /// <summary>Every role a theme's cursor set can name.</summary>
    public static readonly string[] CursorNames =
    {
        "Arrow", "Help", "AppStarting", "Wait", "Crosshair", "IBeam", "NWPen",
        "No", "SizeNS", "SizeWE", "SizeNWSE", "SizeNESW", "SizeAll", "UpArrow",
        "Hand", "Pin", "Person",
    };

    // --- Snapshot ---------------------------------------------------------------

    /// <summary>Every value Apply may write.</summary>
    private static readonly (string Key, string Name)[] Tracked =
        new[]
        {
            (Desktop,     "AutoColorization"),
            (Dwm,         "AccentColor"),
            (Dwm,         "ColorizationColor"),
            (Dwm,         "ColorizationAfterglow"),
            (Accent,      "AccentPalette"),
            (Accent,      "AccentColorMenu"),
            (Accent,      "StartColorMenu"),
            (Personalize, "AppsUseLightTheme"),
            (Personalize, "SystemUsesLightTheme"),
            (Cursors,     ""),
            (Cursors,     "Scheme Source"),
        }.Concat(CursorNames.Select(n => (Cursors, n))).ToArray();

    public static string SnapshotFile =>
        Path.Combine(DesktopTheme.DataFolder, "before-theme.json");

    /// <summary>
    /// Taken once, before the very first theme - changing themes must not
    /// overwrite it, or Restore goes back one theme rather than to Windows.
    /// A file from a session that crashed is still the right thing to
    /// restore, hence no expiry.
    /// </summary>
    public static void SnapshotOnce()
    {
        // Any existing file wins, even one from an earlier session, so the first pre-theme state
        // is kept until Restore deletes it.
        if (File.Exists(SnapshotFile)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(SnapshotFile)!);
        File.WriteAllText(SnapshotFile,
            JsonSerializer.Serialize(Tracked.Select(t => Read(t.Key, t.Name)).ToList()));
    }

    public static bool HasSnapshot => File.Exists(SnapshotFile);

    // --- Apply ------------------------------------------------------------------

    /// <summary>
    /// The parts of the look this application may change, each independently;
    /// a null part is left alone.
    /// </summary>
    public sealed record Look(
        Rgb? Accent,
        ThemeMode? Mode,
        IReadOnlyDictionary<string, string>? Cursors,
        string? CursorScheme = null);

    /// <summary>Apply, refresh, then read back. The returned list names what did not hold.</summary>
    public static List<string> Apply(Look look)
    {
        // Taken before any write, so on the first call the snapshot holds Windows' values rather
        // than ours.
        SnapshotOnce();
        if (look.Accent is { } accent)
        {
            // AccentColor is opaque ABGR; ColorizationColor the same colour
            // as RGB under an 0xC4 alpha.
            var palette = AccentPalette(accent);
            Write(Desktop, "AutoColorization", 0, RegistryValueKind.DWord);
            // Thirty-two bytes: eight colours as R, G, B, 0.
            Write(Accent, "AccentPalette", palette.SelectMany(c => new[] { c.R, c.G, c.B, (byte)0 }).ToArray(),
                  RegistryValueKind.Binary);
            Write(Accent, "AccentColorMenu", unchecked((int)Abgr(accent)), RegistryValueKind.DWord);
            // palette[4] is the first darker shade (-10), not the accent itself.
            Write(Accent, "StartColorMenu", unchecked((int)Abgr(palette[4])), RegistryValueKind.DWord);
            Write(Dwm, "AccentColor", unchecked((int)Abgr(accent)), RegistryValueKind.DWord);
            // Example: accent (0x12, 0x34, 0x56) gives 0xC4123456 here and 0xFF563412 from Abgr.
            // The unchecked casts keep the bits when the top bit turns the int negative.
            var colorization = unchecked((int)0xC4000000) | (accent.R << 16) | (accent.G << 8) | accent.B;
            Write(Dwm, "ColorizationColor", colorization, RegistryValueKind.DWord);
            Write(Dwm, "ColorizationAfterglow", colorization, RegistryValueKind.DWord);
        }
        if (look.Mode is { } mode)
        {
            // The registry's sense is the reverse of the enum's: Light (0) writes 1, Dark (1)
            // writes 0.
            var light = mode == ThemeMode.Light ? 1 : 0;
            Write(Personalize, "AppsUseLightTheme", light, RegistryValueKind.DWord);
            Write(Personalize, "SystemUsesLightTheme", light, RegistryValueKind.DWord);
        }
        if (look.Cursors is { } cursors)
        {
            // A scheme lists all seventeen roles - blanks included, meaning
            // "the default for this one". The key's default value names the scheme.
            var scheme = look.CursorScheme ?? "DeskIcons";
            // ExpandString keeps paths such as %SystemRoot%\... unexpanded. Roles missing from the
            // dictionary become blanks.
            foreach (var role in CursorNames)
                Write(Cursors, role, cursors.GetValueOrDefault(role) ?? "", RegistryValueKind.ExpandString);
            Write(Cursors, "", scheme, RegistryValueKind.String);
            Write(Cursors, "Scheme Source", 1, RegistryValueKind.DWord);
            // The scheme string uses CursorNames order, so its positions match the per-role values
            // written above.
            Write(Schemes, scheme,
                  string.Join(",", CursorNames.Select(n => cursors.GetValueOrDefault(n) ?? "")),
                  RegistryValueKind.ExpandString);
        }
        // Verify runs after the broadcast, so it reads what Windows holds once apps have been told
        // of the change.
        Refresh(look.Cursors is not null);
        return Verify(look);
    }

    /// <summary>Re-read the keys and name what does not match the look.</summary>
    public static List<string> Verify(Look look)
    {
        var failed = new List<string>();
        if (look.Accent is { } accent)
        {
            // Only the DWM accent value is checked. Number returns null for a missing or non-DWord
            // value, which counts as a failure.
            if (Number(Dwm, "AccentColor") != unchecked((int)Abgr(accent))) failed.Add("accent colour");
        }
        if (look.Mode is { } mode)
        {
            var expected = mode == ThemeMode.Light ? 1 : 0;
            if (Number(Personalize, "AppsUseLightTheme") != expected) failed.Add("light/dark mode");
        }
        if (look.Cursors is { } cursors)
        {
            using var key = Registry.CurrentUser.OpenSubKey(Cursors);
            // Only roles named in the look are compared, raw and case-insensitively. With the key
            // absent, even a blank wanted value mismatches.
            var mismatched = CursorNames.Where(n =>
                cursors.TryGetValue(n, out var want) &&
                !string.Equals(key?.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string,
                               want, StringComparison.OrdinalIgnoreCase)).ToList();
            if (mismatched.Count > 0) failed.Add("cursors");
            // Roles that match can still point at files that are gone.
            else if (cursors.Values.Any(f => f.Length > 0 && !File.Exists(Environment.ExpandEnvironmentVariables(f))))
                failed.Add("cursor files are missing");
        }
        return failed;
    }

    // --- Restore ----------------------------------------------------------------

    /// <summary>
    /// Put every tracked value back exactly as it was, delete what did not
    /// exist, and signal once. Falls back to the oldest theme file backup
    /// only when there is no snapshot at all.
    /// </summary>
    public static bool Restore()
    {
        if (File.Exists(SnapshotFile))
        {
            // A file that deserializes to null restores nothing, yet is still deleted.
            var saved = JsonSerializer.Deserialize<List<SavedValue>>(File.ReadAllText(SnapshotFile)) ?? new();
            foreach (var v in saved) Put(v);
            // Cursors are always broadcast, since the snapshot covers them whether or not a theme
            // changed them.
            Refresh(cursors: true);
            File.Delete(SnapshotFile);
            ThemeFile.ClearBackups();
            return true;
        }
        var backup = ThemeFile.OldestBackup();
        if (backup is not null)
        {
            // Apply takes a new snapshot here because none exists. Deleting it afterwards stops a
            // later Restore returning to this state.
            Apply(FromThemeFile(File.ReadAllText(backup)));
            File.Delete(SnapshotFile);
            ThemeFile.ClearBackups();
            return true;
        }
        return false;
    }

    /// <summary>The Windows side of a saved theme file.</summary>
    public static Look FromThemeFile(string text)
    {
        var ini = ThemeFile.Ini.Parse(text);
        Rgb? accent = null;
        // Only the last six hex digits count. Example: "0XC4123456" gives (0x12, 0x34, 0x56).
        // Shorter or non-hex text leaves the accent alone.
        if (ini.Get("VisualStyles", "ColorizationColor") is { Length: >= 8 } c &&
            uint.TryParse(c[^6..], NumberStyles.HexNumber, null, out var rgb))
            accent = new Rgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        // Case-insensitive, and Enum.TryParse also accepts the numeric form, so "0" means Light.
        ThemeMode? mode = ini.Get("VisualStyles", "AppMode") is { } m && Enum.TryParse<ThemeMode>(m, true, out var parsed)
            ? parsed : null;
        Dictionary<string, string>? cursors = null;
        // Cursors change only if the file names at least one role. Then unnamed roles are blanked.
        if (CursorNames.Any(n => ini.Get(Cursors, n) is not null))
            cursors = CursorNames.ToDictionary(n => n, n => ini.Get(Cursors, n) ?? "");
        // A null scheme name becomes "DeskIcons" in Apply.
        return new Look(accent, mode, cursors, ini.Get(Cursors, "DefaultValue"));
    }

    // --- Accent sums ------------------------------------------------------------

    /// <summary>
    /// Windows' eight-colour accent palette: three lighter shades, the
    /// accent itself, three darker shades, and a fixed last entry.
    /// </summary>
    public static Rgb[] AccentPalette(Rgb accent) => new[]
    {
        ThemeStyles.Shade(accent,  30),
        ThemeStyles.Shade(accent,  20),
        ThemeStyles.Shade(accent,  10),
        accent,
        ThemeStyles.Shade(accent, -10),
        ThemeStyles.Shade(accent, -20),
        ThemeStyles.Shade(accent, -30),
        new Rgb(136, 23, 152),
    };

    /// <summary>The colour as opaque ABGR, the layout the accent keys use.</summary>
    private static uint Abgr(Rgb c) => 0xFF000000u | ((uint)c.B << 16) | ((uint)c.G << 8) | c.R;

    // --- Registry mechanics -----------------------------------------------------

    /// <summary>
    /// One value, kind included, read without expanding environment names.
    /// Binary is kept as a byte[], numbers as a number, the rest as text;
    /// a missing value is recorded with the Unknown kind.
    /// </summary>
    private static SavedValue Read(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        // Read unexpanded so Restore writes back the %...% form, not this machine's paths.
        var value = k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Unknown marks a value that did not exist, so Put deletes it.
        if (value is null) return new SavedValue(key, name, RegistryValueKind.Unknown);
        var kind = k!.GetValueKind(name);
        return kind switch
        {
            RegistryValueKind.DWord or RegistryValueKind.QWord =>
                new SavedValue(key, name, kind, Number: Convert.ToInt64(value)),
            RegistryValueKind.Binary => new SavedValue(key, name, kind, Bytes: (byte[])value),
            _ => new SavedValue(key, name, kind, Text: value.ToString()),
        };
    }

    /// <summary>Restore one value: delete what did not exist, else rewrite with its kind.</summary>
    private static void Put(SavedValue v)
    {
        // CreateSubKey recreates a key removed since the snapshot.
        using var k = Registry.CurrentUser.CreateSubKey(v.Key);
        if (v.Kind == RegistryValueKind.Unknown)
            k.DeleteValue(v.Name, throwOnMissingValue: false);
        else
            k.SetValue(v.Name, v.Kind switch
            {
                RegistryValueKind.DWord => (int)v.Number!.Value,
                RegistryValueKind.QWord => v.Number!.Value,
                RegistryValueKind.Binary => v.Bytes!,
                _ => v.Text ?? "",
            }, v.Kind);
    }

    private static void Write(string key, string name, object value, RegistryValueKind kind)
    {
        using var k = Registry.CurrentUser.CreateSubKey(key);
        k.SetValue(name, value, kind);
    }

    private static int? Number(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name) is int i ? i : null;
    }

    /// <summary>
    /// Cursors alone first (SPI_SETCURSORS, update and send), then the
    /// ImmersiveColorSet and WindowsThemeElement setting-change
    /// notifications, each broadcast with a timeout.
    /// </summary>
    private static void Refresh(bool cursors)
    {
        // SPI_SETCURSORS with SPIF_UPDATEINIFILE | SPIF_SENDCHANGE; see the constants below.
        if (cursors) SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        // WM_SETTINGCHANGE to HWND_BROADCAST with SMTO_ABORTIFHUNG and 2000 ms, so a hung window
        // does not hold this up indefinitely.
        foreach (var topic in new[] { "ImmersiveColorSet", "WindowsThemeElement" })
            SendMessageTimeout(
                HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, topic, SMTO_ABORTIFHUNG, 2000, out _);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, nint vparam, uint winIni);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(
        nint hWnd, uint msg, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    /// <summary>
    /// The Win32 values Refresh passes.
    /// </summary>
    private static readonly nint HWND_BROADCAST = new(0xFFFF);
    private const uint WM_SETTINGCHANGE = 0x001A;
    private const uint SPI_SETCURSORS = 0x0057;
    private const uint SPIF_UPDATEINIFILE = 0x0001;
    private const uint SPIF_SENDCHANGE = 0x0002;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
}
