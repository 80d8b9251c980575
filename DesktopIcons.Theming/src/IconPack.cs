using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopIcons.Core;

namespace DesktopIcons.Theming;

/// <summary>
/// An icon library downloaded by the user rather than embedded in the app
/// (licensing, and its size). The index is the title and slug values of the
/// JSON, compiled once and lowercased; names are matched loosely since a filename viewport
/// title or a package name rarely matches a brand title exactly.
/// </summary>
public sealed partial class IconPack
{
    // (executable basename, Simple Icons slug): the ones where guessing from the words is
    // hopeless. Added after the catalogue with the same priority as an alias.
    private static readonly (string Exe, string Slug)[] CommonExecutables =
    [
        ("chrome", "googlechrome"), ("msedge", "microsoftedge"),
        ("firefox", "firefoxbrowser"), ("code", "visualstudiocode"), ("vscode", "visualstudiocode"),
        ("obs64", "obsstudio"), ("obs", "obsstudio"), ("vlc", "vlcmediaplayer"),
        ("gimp2", "gimp"), ("idea64", "intellijidea"), ("pycharm64", "pycharm"),
        ("rider64", "rider"), ("webstorm64", "webstorm"), ("clion64", "clion"),
        ("studio64", "androidstudio"), ("devenv", "visualstudio"),
        ("winword", "microsoftword"), ("excel", "microsoftexcel"), ("powerpnt", "microsoftpowerpoint"),
        ("onenote", "microsoftonenote"), ("outlook", "microsoftoutlook"),
        ("ms-teams", "microsoftteams"), ("teams", "microsoftteams"),
        ("epicgameslauncher", "epicgames"), ("battlenet", "battledotnet"),
        ("ubisoftconnect", "ubisoft"), ("eadesktop", "ea"),
        ("whatsapp", "whatsapp"), ("telegram", "telegram"),
        ("githubdesktop", "github"), ("blender", "blender"), ("unity hub", "unity"),
        ("unityhub", "unity"), ("notepadplusplus", "notepadplusplus"),
        ("notepad++", "notepadplusplus"), ("7zfm", "7zip"), ("winrar", "winrar"),
        ("qbittorrent", "qbittorrent"), ("audacity", "audacity"), ("krita", "krita"),
        ("inkscape", "inkscape"), ("brave", "brave"), ("opera", "opera"),
    ];

    // Words that repeat through brand titles ("Google Chrome", "Slack for Windows",
    // "Spotify Premium", "Visual Studio Code") are stripped from the end of the matching
    // key so the executable, which is usually just the brand name, can still hit.
    private static readonly HashSet<string> Filler = new(StringComparer.Ordinal)
    {
        "browser", "app", "application", "desktop", "launcher", "client", "beta",
        "preview", "insiders", "x64", "x86", "64bit", "32bit", "bit", "setup",
        "portable", "stable", "nightly", "canary", "edition",
    };
    /// <summary>
    /// Keys are Key() forms, lowercase words run together, e.g. "Google Chrome" -&gt;
    /// "googlechrome". Priority 0 is an exact title, 1 an alias or common executable, 2 a
    /// filler-stripped title.
    /// </summary>
    private readonly Dictionary<string, Entry> _index = new(StringComparer.Ordinal);
    private readonly string _iconFolder;

    /// <summary>Where the pack is on disk (a child folder holding icons/ and data/).</summary>
    public string Folder { get; }

    /// <summary>The number of icons in the catalogue.</summary>
    public int Count { get; }

    /// <summary>
    /// Throws when the JSON file is missing or a record lacks title or hex; TryLoad lets that
    /// propagate.
    /// </summary>
    private IconPack(string folder)
    {
        Folder = folder;
        _iconFolder = Path.Combine(folder, "icons");
        // data/simple-icons.json holds the records either keyed "icons" or as the array itself
        using var doc = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(folder, "data", "simple-icons.json")));
        var icons = (doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("icons"));
        foreach (var e in icons.EnumerateArray())
        {
            var title = e.GetProperty("title").GetString()!;
            var slug = e.TryGetProperty("slug", out var s) ? s.GetString()! : Slugify(title);
            var hex = e.GetProperty("hex").GetString()!;
            // Count is records, not keys: aliases add keys and collisions drop them.
            Count++;
            Add(Key(title), new(title, slug, hex, 0));
            // "Firefox Browser" gives "firefox" here; when stripping changes nothing the key
            // equals the title key and Add keeps the priority 0 entry.
            Add(Key(StripFiller(title)), new(title, slug, hex, 2)); // the stripped title yields to exact titles and aliases
            // aliases: other names the product goes by (aka, localized names, old names)
            if (e.TryGetProperty("aliases", out var a))
            {
                if (a.TryGetProperty("aka", out var aka))
                    foreach (var n in aka.EnumerateArray()) Add(Key(n.GetString()), new(title, slug, hex, 1));
                if (a.TryGetProperty("loc", out var loc)) // object of locale -> name
                    foreach (var p in loc.EnumerateObject()) Add(Key(p.Value.GetString()), new(title, slug, hex, 1));
                if (a.TryGetProperty("old", out var old))
                    foreach (var n in old.EnumerateArray()) Add(Key(n.GetString()), new(title, slug, hex, 1));
            }
        }
        // map the common executable names onto the entry for their slug, when it exists
        foreach (var (exe, slug) in CommonExecutables)
        {
            // Any entry with the slug will do, since all of them share title and hex.
            var hit = _index.Values.FirstOrDefault(e => e.Slug == slug);
            if (hit is not null) Add(exe, hit with { Priority = 1 });
        }
    }

    private void Add(string key, Entry entry)
    {
        if (key.Length < 2) return; // single letters and empties would match anything
        // Equal priorities keep the first added, so earlier catalogue records win ties.
        if (!_index.TryGetValue(key, out var existing) || entry.Priority < existing.Priority)
            _index[key] = entry; // on collisions the lower priority number wins
    }

    /// <summary>
    /// The installed pack, or null when none is installed.
    /// </summary>
    public static IconPack? TryLoad(IconPackStore? store = null, IconPackInfo? info = null)
    {
        store ??= new();
        info ??= IconPackCatalog.SimpleIcons;
        if (!store.IsInstalled(info)) return null;
        return new(store.FolderOf(info));
    }

    /// <summary>A pack in an explicit folder (tests and imports).</summary>
    public static IconPack LoadFrom(string folder) => new(folder);

    /// <summary>The first icon any candidate matches, trying each by its whole word key first and then with filler stripped.</summary>
    public PackIcon? Match(IEnumerable<string> candidates)
    {
        // Candidates are tried in the caller's order and the first hit wins, even if a later
        // candidate would hit at a better priority.
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            foreach (var key in new[] { Key(candidate), Key(StripFiller(candidate)) }.Distinct())
            {
                // Only keys of three or more characters are looked up here. A hit whose icon file
                // is missing or has no path still ends the search with null.
                if (key.Length >= 3 && _index.TryGetValue(key, out var entry)) return Load(entry);
            }
        }
        return null; // nothing recognisable; the caller keeps its icon
    }

    /// <summary>The icon for a slug, or null (used by the searchable picker).</summary>
    public PackIcon? BySlug(string slug) =>
        _index.Values.FirstOrDefault(x => x.Slug == slug) is { } e ? Load(e) : null;

    /// <summary>Every icon, each slug once, for the picker.</summary>
    public IEnumerable<PackIcon> All() =>
        _index.Values.DistinctBy(e => e.Slug).Select(Load).OfType<PackIcon>();

    private PackIcon? Load(Entry e)
    {
        var file = Path.Combine(_iconFolder, e.Slug + ".svg");
        if (!File.Exists(file)) return null;
        var svg = File.ReadAllText(file);
        // only the first path of the file is taken
        var d = PathRegex().Match(svg);
        return d.Success
            ? new(e.Title, e.Slug, Rgb.Parse(e.Hex), d.Groups[1].Value)
            : null;
    }

    private sealed record Entry(string Title, string Slug, string Hex, int Priority);

    /// <summary>The title with no brand to it ("for windows", "for pc", trailing "browser"/"app"), lowercased and accent-folded.</summary>
    internal static string StripFiller(string s)
    {
        // "Slack for Windows" -> "slack", "Visual Studio Code Insiders" -> "visual studio code",
        // "Photoshop 2024" -> "photoshop". The last word is never removed, and the "for" pair
        // needs three words.
        var w = Words(s).ToList();
        // "for windows|pc" is two words that together carry no brand
        if (w.Count >= 3 && w[^2] == "for" && w[^1] is "windows" or "pc") w.RemoveRange(w.Count - 2, 2);
        while (w.Count > 1 && (Filler.Contains(w[^1]) || VersionRegex().IsMatch(w[^1]))) w.RemoveAt(w.Count - 1);
        return string.Join(' ', w);
    }

    internal static string Key(string s) => string.Concat(Words(s)); // one word for matching purposes

    private static IEnumerable<string> Words(string s)
    {
        // "&" becomes "and", "+" becomes "plus" and a dot before a letter becomes the word
        // "dot"; everything else that is not a letter or digit separates words.
        s = DotWordRegex().Replace(s.Replace("&", " and ").Replace("+", "plus"), " dot ");
        // FormD splits "é" into "e" plus a combining mark, which the loop drops, so "Café" keys as
        // "cafe".
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; // accents fold away
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string Slugify(string title) => Key(title); // the fallback when a product carries no slug

    [GeneratedRegex("<path[^>]*\\sd=\"([^\"]+)\"")]
    private static partial Regex PathRegex();

    /// <summary>
    /// Matches whole lowercased words such as "2", "v10" or "11a".
    /// </summary>
    [GeneratedRegex("^v?\\d+[a-z]?$")]
    private static partial Regex VersionRegex();

    // "Node.js", "Next.js", "Vue.js": a dot followed by a letter
    // (lookahead so a sentence's full stop before a space does not match)
    [GeneratedRegex("\\.(?=[A-Za-z])")]
    private static partial Regex DotWordRegex();
}
