using System.Diagnostics;
using DesktopIcons.Core;

namespace DesktopIcons.Theming;

/// <summary>A desktop icon together with the things it's allowed to look like.</summary>
public sealed record DesktopItem(
    DesktopIcon Icon,
    ItemKind Kind,
    string? FilePath,             // what it points at on disk (the .lnk/.url itself for shortcuts)
    string? Target,               // what a shortcut resolves to
    string? Url,
    string IconFile, int IconIndex, // where a shortcut gets its icon
    string? Clsid,                // the object behind a system icon (This PC, Recycle Bin, ...)
    bool Shared)                  // the all-users desktop, as opposed to Desktop\
{
    public string Name => Icon.Name;

    /// <summary>Strings a wallpaper's text might be about this item.</summary>
    public IEnumerable<string> Candidates()
    {
        yield return Name;
        if (Target is { } t && File.Exists(t))
        {
            FileVersionInfo? v = null;
            try { v = FileVersionInfo.GetVersionInfo(t); } catch (FileNotFoundException) { } // vanished as we looked
            // ProductName and FileDescription may be null, so this can yield null strings.
            yield return v?.ProductName;
            yield return v?.FileDescription;
            yield return Path.GetFileNameWithoutExtension(t);
        }
        if (Url is not null && Uri.TryCreate(Url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https")
        {
            var parts = u.Host.Split('.');
            if (parts.Length >= 2) yield return parts[^2]; // "wikipedia" from en.wikipedia.org
        }
    }

    public static IReadOnlyList<DesktopItem> Read(IEnumerable<DesktopIcon> icons)
        => icons.Select(Read).ToList();

    public static DesktopItem Read(DesktopIcon icon)
    {
        var p = icon.ParsingName;
        // The trailing separator keeps a sibling folder whose name merely starts the same from
        // counting as shared.
        var shared = p.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + "\\",
                                  StringComparison.OrdinalIgnoreCase);
        // Shell object names start "::". The Clsid is the text up to the first backslash, so
        // "::{X}\Y" gives "{X}".
        if (p.StartsWith("::{", StringComparison.Ordinal))
            return new(icon, ItemKind.SystemItem, null, null, null, "", 0, p[2..].Split('\\')[0], false);
        // Folders are tested before extensions, so a folder named "a.lnk" stays a Folder.
        if (Directory.Exists(p))
            return new(icon, ItemKind.Folder, p, null, null, "", 0, null, shared);
        var ext = Path.GetExtension(p).ToLowerInvariant();
        if (ext == ".lnk" && File.Exists(p))
        {
            var (target, iconFile, idx) = ShellLink.Read(p);
            return new(icon, ItemKind.Shortcut, p, target, null, iconFile, idx, null, shared);
        }
        if (ext == ".url" && File.Exists(p))
        {
            var e = UrlFile.Read(p);
            e.TryGetValue("URL", out var url);
            e.TryGetValue("IconFile", out var iconFile);
            // A missing or non-numeric IconIndex falls back to 0.
            var idx = e.TryGetValue("IconIndex", out var raw) && int.TryParse(raw, out var i) ? i : 0;
            return new(icon, ItemKind.WebShortcut, p, null, url, iconFile ?? "", idx, null, shared);
        }
        // Anything else, including a path that no longer exists, is a File targeting itself.
        return new(icon, ItemKind.File, p, p, null, "", 0, null, shared);
    }
}
