using System.Text.Json;

namespace DesktopIcons.Core;

/// <summary>
/// A backup of where every icon sat, and of the wallpaper when the program was about to change
/// it, saved as JSON before anything moves so Restore can put both back.
/// </summary>
public sealed class LayoutSnapshot
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;
    public List<DesktopIcon> Icons { get; init; } = [];
    public WallpaperSetting? PreviousWallpaper { get; set; }

    /// <summary>Backups live beside the models, under the user's local application data.</summary>
    static string BackupFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DesktopIcons", "backups");

    public static LayoutSnapshot Capture(DesktopView view) => new() { Icons = view.GetIcons().ToList() };

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    public static LayoutSnapshot Load(string path) =>
        JsonSerializer.Deserialize<LayoutSnapshot>(File.ReadAllText(path), Json)
        ?? throw new InvalidDataException($"{path} holds no layout.");

    /// <summary>A new file name per capture; the time in it sorts backups oldest first.</summary>
    public static string NewBackupPath() =>
        Path.Combine(BackupFolder, $"layout-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");

    public static string? LatestBackup() =>
        Directory.Exists(BackupFolder)
            ? Directory.EnumerateFiles(BackupFolder, "layout-*.json").Max(StringComparer.Ordinal)
            : null;

    /// <summary>
    /// Puts the icons back where they were and, when one was saved, the wallpaper too. Returns how
    /// many icons moved; icons removed since the capture are skipped by the view.
    /// </summary>
    public int Restore(DesktopView view)
    {
        var moved = view.SetPositions(Icons
            .GroupBy(i => i.ParsingName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => new Interop.POINT(g.First().X, g.First().Y), StringComparer.OrdinalIgnoreCase));
        PreviousWallpaper?.Apply();
        return moved;
    }
}
