using DesktopIcons.Core;

namespace DesktopIcons.Analysis;

/// <summary>
/// Assigns icons to semantic categories using the only signal we actually have: the name, and what
/// kind of item it is.
/// </summary>
public static class IconCategorizer
{
    /// <summary>
    /// Ordered: first match wins. More specific categories precede broader ones. Keywords are
    /// lowercase whole words of the displayed name.
    /// </summary>
    static readonly (IconCategory Category, string[] Keywords)[] Rules =
    [
        (IconCategory.Browsers, ["chrome", "edge", "firefox", "brave", "opera", "vivaldi", "tor browser", "arc", "safari"]),
        (IconCategory.Games, ["steam", "epic games", "gog", "battle.net", "riot", "valorant", "league of legends",
            "minecraft", "roblox", "genshin", "hoyoplay", "honkai", "wuthering", "bluestacks", "geforce now",
            "xbox", "ea app", "ubisoft", "uplay", "pvz", "game", "launcher", "the tower", "playnite", "itch"]),
        (IconCategory.DevTools, ["visual studio", "vs code", "code", "cursor", "unity", "unreal", "godot", "matlab", "kicad",
            "arduino", "ltspice", "docker", "git", "terminal", "powershell", "postman", "jetbrains", "pycharm", "intellij", "android studio",
            "bambu", "cura", "prusa", "jlc", "easeus", "claude", "windsurf"]),
        (IconCategory.Creative, ["photoshop", "illustrator", "premiere", "after effects", "blender", "figma", "gimp", "krita", "capcut", "davinci", "obs", "canva", "acrobat", "affinity"]),
        (IconCategory.Media, ["spotify", "vlc", "itunes", "music", "netflix", "media player", "torrent", "plex", "kodi"]),
        (IconCategory.Communication, ["discord", "telegram", "whatsapp", "slack", "teams", "zoom", "skype", "signal", "outlook", "thunderbird", "messenger", "grammarly", "linkedin"])
    ];

    /// <summary>
    /// Extensions that mean "this is a file you open", not "this is an app you launch".
    /// </summary>
    static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt", ".md", ".doc", ".docx", ".xls", ".xlsx", ".csv", ".ppt", ".pptx", ".odt", ".rtf",
        ".html", ".htm", ".json", ".xml", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".mp4", ".mp3",
        ".zip", ".rar", ".7z", ".3mf", ".gcode", ".stl", ".obj"
    };

    /// <summary>
    /// The checks run in a fixed order: shell items, then folders and documents on disk, then the
    /// keyword rules, then the fallbacks. The disk checks touch the file system on every call.
    /// </summary>
    public static IconCategory Categorize(DesktopIcon icon)
    {
        // System shell folders (Recycle Bin, This PC, network places) have "::" parsing names.
        if (icon.ParsingName.StartsWith("::", StringComparison.Ordinal))
        {
            return IconCategory.System;
        }

        // Only .lnk, .url and .exe count as launchable. Any other extension, or none at all
        // (GetExtension returns ""), is tried as a folder or document first.
        var extension = Path.GetExtension(icon.ParsingName);
        var launchable = extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(".url", StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase);

        // File type first, keyword second: a real folder is a folder, a document is a document.
        // Shortcuts and programs fall through to the keyword rules.
        if (!launchable)
        {
            // A path that does not exist on disk fails both checks here and falls through to the
            // keyword rules.
            if (Directory.Exists(icon.ParsingName))
            {
                return IconCategory.Folders;
            }
            // A listed extension counts as a document even if the file is missing. An unlisted
            // extension counts only if the file exists.
            if (DocumentExtensions.Contains(extension) || File.Exists(icon.ParsingName))
            {
                return IconCategory.Documents;
            }
        }

        // The keywords are lowercase and matched ordinally, so the name must be lowercased first.
        var name = icon.Name.ToLowerInvariant();

        // Rule order decides ties. A name containing both "edge" and "game" as whole words lands
        // in Browsers.
        foreach (var (category, keywords) in Rules)
        {
            if (keywords.Any(k => MatchesWord(name, k)))
            {
                return category;
            }
        }

        // An item that is not launchable, is not found on disk, and matches no keyword still ends
        // up in Folders.
        if (!launchable)
        {
            return IconCategory.Folders;
        }

        return IconCategory.Apps;
    }

    /// <summary>True if <paramref name="keyword"/> appears in <paramref name="text"/> as a whole word —
    /// i.e. not flanked by another letter or digit. Punctuation is fine on either side.
    /// </summary>
    static bool MatchesWord(string text, string keyword)
    {
        // The search restarts one past each hit, so an embedded hit does not hide a later
        // whole-word one. For example, "arcade arc" matches "arc" at index 7.
        for (var i = text.IndexOf(keyword, StringComparison.Ordinal); i >= 0; i = text.IndexOf(keyword, i + 1, StringComparison.Ordinal))
        {
            // "vs code" matches "code", but "vscode" does not, because "s" precedes it.
            var leftOk = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
            var rightEnd = i + keyword.Length;
            var rightOk = rightEnd >= text.Length || !char.IsLetterOrDigit(text[rightEnd]);
            if (leftOk && rightOk)
            {
                return true;
            }
        }
        return false;
    }
}
