using DesktopIcons.Core;

namespace DesktopIcons.Analysis;

/// <summary>
/// A desktop made from a folder, for the editor's demo mode and the command line's preview: one
/// icon per entry, where a real desktop would hold its shortcuts.
/// </summary>
public static class DemoDesktop
{
    public static IReadOnlyList<DesktopIcon> IconsIn(string folder, IconMetrics metrics)
    {
        // A synthetic grid with the desktop's metrics, so the layout engine treats the
        // icons exactly as it would real ones. Directories lead, as on a real desktop.
        var entries = Directory.EnumerateDirectories(folder)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Concat(Directory.EnumerateFiles(folder).OrderBy(p => p,
                StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Icons fill columns of eight, top to bottom, then move one column right; i / 8 and i % 8
        // are integer division, so i = 10 sits in column 1, row 2, at (2 + CellWidth, 2 + 2 ×
        // CellHeight). Shortcuts (.lnk and .url) are labelled without their extension, and all
        // other files keep it.
        return entries.Select((path, i) => new DesktopIcon(
            Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(path).Equals(".url", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path),
            path, 2 + i / 8 * metrics.CellWidth, 2 + i % 8 * metrics.CellHeight)).ToList();
    }
}
