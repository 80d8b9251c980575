/*
 * Applies rendered icons to desktop shortcuts, internet shortcuts, folders and per-user
 * system-folder entries, and can put every original back. Before an item is first changed,
 * Remember records its original icon settings in a JSON store under Root; that store is saved
 * again after every change so undo data is on disk before anything is written. Apply renders each
 * icon into a per-run set folder, writes it into the item, and queues shared shortcuts that need
 * elevation for one batch through SharedShortcuts.Run. RestoreAll walks the remembered records,
 * writes each original back and drops each record that succeeds. IsOurs tells the code's own icon
 * paths apart from real originals, so they are never mistaken for the item's art.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DesktopIcons.Theming;

/// <summary>Saves per-file icons, remembers the originals, and puts them back on demand.</summary>
public sealed class IconApplier
{
    /// <summary>
    /// Base folder for the store, the PNG snapshots and the per-run set folders; IsOurs treats any
    /// path under it as one of this class's icons.
    /// </summary>
    public string Root { get; }
    private string StoreFile => Path.Combine(Root, "originals.json");
    /// <summary>
    /// Keyed by shell parsing name, case-insensitively. A key is present exactly while the item
    /// carries a change that has not been restored, and its record is written only once, so
    /// applying again never replaces the true original.
    /// </summary>
    private readonly Dictionary<string, OriginalIcon> _originals;

    public IconApplier(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "DesktopIcons", "icons");
        Directory.CreateDirectory(Root);
        // When no store file exists yet, the dictionary starts empty with the same
        // case-insensitive comparer.
        _originals = File.Exists(StoreFile)
            ? JsonSerializer.Deserialize<List<OriginalIcon>>(File.ReadAllText(StoreFile))!
                            .ToDictionary(o => o.ParsingName, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, OriginalIcon>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether there's anything to undo.</summary>
    public bool HasChanges => _originals.Count > 0;

    /// <summary>
    /// The item's own art as it was before an icon was applied: the remembered
    /// snapshot when there is one, else what the item itself points at, else
    /// its shell icon.
    /// </summary>
    public BitmapSource? OriginalArt(DesktopItem item)
    {
        // The snapshot wins because once an icon is applied, the item points at our file, and
        // reading it live would return our own art.
        if (_originals.TryGetValue(item.Icon.ParsingName, out var o)
            && o.Snapshot is not null && File.Exists(o.Snapshot))
            return Load(o.Snapshot);

        BitmapSource? art = null;
        switch (item.Kind)
        {
            case ItemKind.Shortcut:
            case ItemKind.WebShortcut:
                // Our own icon file is skipped here, so an already themed shortcut falls through
                // to the art of its target.
                if (!string.IsNullOrEmpty(item.IconFile) && !IsOurs(item.IconFile))
                    art = ShellIcons.FromLocation(item.IconFile!, item.IconIndex, 256);
                if (art is null && item.Target is not null && File.Exists(item.Target))
                    art = ShellIcons.FromLocation(item.Target, 0, 256);   // whatever it launches
                break;
            // An empty value name reads the key's default value; the pattern only matches when
            // SystemIconLocation returns a location.
            case ItemKind.SystemItem when item.Clsid is not null && SystemIconLocation(item.Clsid, "") is var (loc, idx):
                art = ShellIcons.FromLocation(loc, idx, 256);
                break;
        }
        // The item's shell icon is the last resort, unless the item already points at ours.
        if (art is null && !IsOurs(item.IconFile))
            art = ShellIcons.Get(item.Icon.ParsingName, 256, true);
        // Whatever source produced the art, it goes through ShellIcons.Trim before being returned.
        return art is null ? null : ShellIcons.Trim(art);
    }

    public ApplyResult Apply(IReadOnlyList<ThemedIcon> icons, bool includeShared = false)
    {
        // Each run writes into a fresh folder, so every applied icon gets a path no earlier run
        // used. Older runs' folders are deleted at the end, once every remembered item carries an
        // icon from this run.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The stamp is a sortable name to the second, so set folders order by run.
        var sets = Path.Combine(Root, "sets", stamp);
        Directory.CreateDirectory(sets);
        // Only a path here; the folder is created later, and only if some shared shortcut is
        // queued.
        var sharedSets = Path.Combine(SharedShortcuts.IconRoot, "sets", stamp);
        int saved = 0;
        var skipped = new List<(string, string)>();
        bool elevated = IsElevated;
        var sharedChanges = new List<SharedShortcuts.Change>();
        // Maps each queued link path to its display name, so failures from the batch can be
        // reported by item name, with the file name as fallback.
        var sharedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Parsing names that now carry an icon from this run; pruning of older sets depends on it
        // covering every remembered item.
        var applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in icons)
        {
            var item = t.Choice.Item;
            if (item.Shared && !elevated)
            {
                // Without elevation, only plain shortcuts are queued, and only when includeShared
                // is set; every other shared item is reported and left alone.
                if (!includeShared || item.Kind != ItemKind.Shortcut)
                {
                    skipped.Add((item.Name, "shared shortcut: needs administrator rights"));
                    continue;
                }
                try
                {
                    // The original is recorded before the icon is rendered, so restore data exists
                    // even for a change the batch applies later.
                    Remember(item, t);
                    Directory.CreateDirectory(sharedSets);
                    var sharedIco = Path.Combine(sharedSets, FileNameFor(item) + ".ico");
                    File.WriteAllBytes(sharedIco, IconRenderer.RenderIco(t.Art, t.Tile, t.Glyph, t.Fx));
                    // The change is only queued here; nothing touches the link until
                    // SharedShortcuts.Run below.
                    sharedChanges.Add(new SharedShortcuts.Change(item.FilePath, sharedIco, 0));
                    sharedNames[item.FilePath] = item.Name;
                    continue;
                }
                catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                { skipped.Add((item.Name, e.Message)); continue; }
            }
            try
            {
                // Recording comes first, so the original is captured before the item is modified
                // in any way.
                Remember(item, t);
                var ico = Path.Combine(sets, FileNameFor(item) + ".ico");
                File.WriteAllBytes(ico, IconRenderer.RenderIco(t.Art, t.Tile, t.Glyph, t.Fx));
                switch (item.Kind)
                {
                    case ItemKind.Shortcut:
                        ShellLink.SetIcon(item.FilePath, ico, 0);
                        break;
                    case ItemKind.WebShortcut:
                        UrlFile.Set(item.FilePath, new() { ["IconFile"] = ico, ["IconIndex"] = "0" });
                        break;
                    case ItemKind.Folder:
                        SetFolderIcon(item.FilePath, ico);
                        break;
                    case ItemKind.SystemItem:
                        // The empty name is the key's default value, in the usual "path,index"
                        // form with index 0.
                        var values = new Dictionary<string, string?> { [""] = ico + ",0" };
                        // For the Recycle Bin, each state gets its own file, rendered over that
                        // state's own art (current, remembered or machine default), so Empty and
                        // Full keep their look under the same tile, glyph and effects; when a
                        // state has no art, the chosen art is used.
                        if (item.Clsid!.Equals(RecycleBin, StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var state in new[] { "Empty", "Full" })
                            {
                                var baked = SystemIconLocation(item.Clsid!, state) is var (loc, idx)
                                    ? ShellIcons.FromLocation(loc, idx, 256) : null;
                                var stateIco = Path.Combine(sets, FileNameFor(item) + "-" + state + ".ico");
                                File.WriteAllBytes(stateIco, IconRenderer.RenderIco(
                                    baked is null ? t.Art : new IconArt.Picture(ShellIcons.Trim(baked)),
                                    t.Tile, t.Glyph, t.Fx));
                                values[state] = stateIco + ",0";
                            }
                            // The default value then points at the Empty rendering.
                            values[""] = values["Empty"];
                        }
                        SetRegistry(item.Clsid!, values);
                        break;
                    default:
                        // Nothing is changed, so the original just remembered is dropped again.
                        if (_originals.Remove(item.Icon.ParsingName, out var unchanged) && unchanged.Snapshot is not null)
                            File.Delete(unchanged.Snapshot);
                        skipped.Add((item.Name, "Windows has no per-item icon for this"));
                        continue;
                }
                // Only items that were really changed are notified, marked applied and counted.
                Notify(item);
                applied.Add(item.Icon.ParsingName);
                saved++;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or COMException)
            {
                // Access errors get a short fixed message; other failures pass their own message
                // through.
                skipped.Add((item.Name, e is UnauthorizedAccessException ? "not allowed to change this file" : e.Message));
            }
        }
        // Once at least one shared change succeeds and every remembered item carries an icon from
        // this run, older shared sets are pruned. If none succeeded, originals are dropped for links
        // that still don't carry our icon, so restore won't try to undo a change that never happened.
        if (sharedChanges.Count > 0)
        {
            // Every queued shared change runs in one batch; each path in Done is counted,
            // refreshed and marked applied, and failures are reported under the item's name.
            var r = SharedShortcuts.Run(sharedChanges);
            saved += r.Done.Count;
            foreach (var link in r.Done) Notify(link);
            skipped.AddRange(r.Failed.Select(f =>
                (sharedNames.GetValueOrDefault(f.Path, Path.GetFileNameWithoutExtension(f.Path)), f.Reason)));
            applied.UnionWith(r.Done);
            // Older shared sets are deleted only if all remembered items now carry this run's
            // icons.
            if (r.Done.Count > 0) { if (_originals.Keys.All(applied.Contains)) RemoveOldSets(Path.Combine(SharedShortcuts.IconRoot, "sets"), sharedSets); }
            else ForgetUnchanged(r.Failed.Select(f => f.Path));
        }
        // The store is written once more after the batch and any forgetting, so the file matches
        // the dictionary.
        Save();
        // Items this run did not change still point into the older sets, which are then kept.
        if (_originals.Keys.All(applied.Contains)) RemoveOldSets(Path.Combine(Root, "sets"), sets);
        // A broad association-changed notice asks the shell to refresh icons, including system
        // folders that get no per-item notice.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);
        return new ApplyResult(saved, skipped);
    }

    /// <summary>Shared shortcuts that currently carry one of our icons and are remembered here.</summary>
    public int SharedChanges => _originals.Values.Count(o =>
        o.Kind == ItemKind.Shortcut && SharedShortcuts.IsSharedShortcut(o.ParsingName) && IsOurs(CurrentIcon(o.ParsingName)));

    /// <summary>
    /// A missing link yields null, which IsOurs treats as not ours.
    /// </summary>
    private string? CurrentIcon(string lnk)
        => File.Exists(lnk) ? ShellLink.Read(lnk).IconFile : null;

    /// <summary>
    /// A link that already carries our icon from an earlier run keeps its record, because that
    /// older change is still in place and must stay restorable.
    /// </summary>
    private void ForgetUnchanged(IEnumerable<string> links)
    {
        foreach (var link in links)
        {
            if (!_originals.TryGetValue(link, out var o) || IsOurs(CurrentIcon(link))) continue;
            _originals.Remove(link);
            if (o.Snapshot is not null && File.Exists(o.Snapshot)) File.Delete(o.Snapshot);
        }
    }

    /// <summary>
    /// Non-elevated shared shortcuts go into one batch (or are reported as failures); every other
    /// record is restored in place, and the whole store is saved once at the end.
    /// </summary>
    public ApplyResult RestoreAll(bool includeShared = false)
    {
        int restored = 0;
        var failed = new List<(string, string)>();
        bool elevated = IsElevated;
        var shared = new List<SharedShortcuts.Change>();
        // Iterates over a copy because records are removed from the dictionary inside the loop.
        foreach (var o in _originals.Values.ToList())
        {
            if (o.Kind == ItemKind.Shortcut && !elevated && SharedShortcuts.IsSharedShortcut(o.ParsingName))
            {
                // The batch restores the remembered icon file and index of the link.
                if (includeShared) shared.Add(new SharedShortcuts.Change(o.ParsingName, o.IconFile, o.IconIndex));
                else failed.Add((Path.GetFileNameWithoutExtension(o.ParsingName),
                                 "shared shortcut: needs administrator rights"));
                continue;
            }
            try
            {
                // A file or folder that no longer exists matches no case; its record is still
                // dropped and counted as restored.
                switch (o.Kind)
                {
                    case ItemKind.Shortcut when File.Exists(o.ParsingName):
                        ShellLink.SetIcon(o.ParsingName, o.IconFile, o.IconIndex);
                        break;
                    case ItemKind.WebShortcut when File.Exists(o.ParsingName):
                        UrlFile.Set(o.ParsingName, new() { ["IconFile"] = o.UrlIconFile, ["IconIndex"] = o.UrlIconIndex });
                        break;
                    case ItemKind.Folder when Directory.Exists(o.ParsingName):
                        RestoreFolder(o);
                        break;
                    case ItemKind.SystemItem:
                        RestoreRegistry(o);
                        break;
                }
                _originals.Remove(o.ParsingName);
                if (o.Snapshot is not null && File.Exists(o.Snapshot)) File.Delete(o.Snapshot);
                // System items are covered by the association-changed notice at the end instead.
                if (o.Kind != ItemKind.SystemItem) Notify(o.ParsingName);
                restored++;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or COMException)
            { failed.Add((Path.GetFileNameWithoutExtension(o.ParsingName), e.Message)); }
        }
        if (shared.Count > 0)
        {
            var r = SharedShortcuts.Run(shared);
            foreach (var link in r.Done)
            {
                var o = _originals[link]; _originals.Remove(link);
                if (o.Snapshot is not null && File.Exists(o.Snapshot)) File.Delete(o.Snapshot);
                Notify(link);
                restored++;
            }
            failed.AddRange(r.Failed.Select(f => (Path.GetFileNameWithoutExtension(f.Path), f.Reason)));
        }
        Save();
        // Only when nothing is left to restore are all set folders removed, with none kept.
        if (_originals.Count == 0)
        {
            RemoveOldSets(Path.Combine(Root, "sets"), null);
            RemoveOldSets(Path.Combine(SharedShortcuts.IconRoot, "sets"), null);
        }
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);
        return new ApplyResult(restored, failed);
    }

    /// <summary>
    /// Returns at once for an item already remembered. A PNG snapshot of the applied picture art is
    /// stored under "originals" and later returned by OriginalArt.
    /// </summary>
    private void Remember(DesktopItem item, ThemedIcon t)
    {
        if (_originals.ContainsKey(item.Icon.ParsingName)) return;

        string? snapshot = null;
        if (t.Art is IconArt.Picture p)
        {
            Directory.CreateDirectory(Path.Combine(Root, "originals"));
            snapshot = Path.Combine(Root, "originals", FileNameFor(item) + ".png");
            File.WriteAllBytes(snapshot, IcoFile.Png(p.Image));
        }

        var orig = new OriginalIcon { ParsingName = item.Icon.ParsingName, Kind = item.Kind, Snapshot = snapshot };
        switch (item.Kind)
        {
            case ItemKind.Shortcut:
                orig = orig with { IconFile = item.IconFile, IconIndex = item.IconIndex };
                break;
            case ItemKind.WebShortcut:
                // Keys the file lacks are recorded as null and passed back as such on restore.
                var url = UrlFile.Read(item.FilePath);
                orig = orig with { UrlIconFile = url.GetValueOrDefault("IconFile"), UrlIconIndex = url.GetValueOrDefault("IconIndex") };
                break;
            case ItemKind.Folder:
                // A null DesktopIni means the file was absent, and RestoreFolder then deletes the
                // one created by Apply; the folder's attributes are recorded because applying adds
                // ReadOnly.
                var ini = Path.Combine(item.FilePath, "desktop.ini");
                orig = orig with
                {
                    DesktopIni = File.Exists(ini) ? File.ReadAllText(ini) : null,
                    DesktopIniAttributes = File.Exists(ini) ? File.GetAttributes(ini) : null,
                    FolderAttributes = File.GetAttributes(item.FilePath),
                };
                break;
            case ItemKind.SystemItem:
                // The record notes whether the per-user key existed and keeps the default, Empty
                // and Full values, with null for any that were absent.
                using (var key = Registry.CurrentUser.OpenSubKey(UserClsidKey(item.Clsid!)))
                    orig = orig with
                    {
                        RegistryKeyExisted = key is not null,
                        Registry = new[] { "", "Empty", "Full" }
                                   .ToDictionary(n => n, n => key?.GetValue(n) as string),
                    };
                break;
        }
        _originals[item.Icon.ParsingName] = orig;
        Save();
    }

    private static void SetFolderIcon(string folder, string ico)
    {
        var ini = Path.Combine(folder, "desktop.ini");
        var lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new List<string>();
        int sec = lines.FindIndex(l => l.Trim().Equals("[.ShellClassInfo]", StringComparison.OrdinalIgnoreCase));
        // A missing section is inserted at the top of the file.
        if (sec < 0) { lines.Insert(0, "[.ShellClassInfo]"); sec = 0; }
        int end = lines.FindIndex(sec + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        // The count end - sec - 1 limits the search to the section body, so an IconResource line
        // in another section is ignored.
        int i = lines.FindIndex(sec + 1, end - sec - 1, l => l.TrimStart().StartsWith("IconResource=", StringComparison.OrdinalIgnoreCase));
        if (i >= 0) lines[i] = "IconResource=" + ico + ",0"; else lines.Insert(sec + 1, "IconResource=" + ico + ",0");

        // Cleared first so the Hidden and System flags set below don't block the rewrite.
        if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
        File.WriteAllLines(ini, lines, System.Text.Encoding.Unicode);
        File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
        // The shell only reads desktop.ini for a folder marked ReadOnly or System, so ReadOnly is
        // added to the folder.
        File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.ReadOnly);
    }

    private static void RestoreFolder(OriginalIcon o)
    {
        var ini = Path.Combine(o.ParsingName, "desktop.ini");
        if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
        if (o.DesktopIni is null) { if (File.Exists(ini)) File.Delete(ini); }
        else { File.WriteAllText(ini, o.DesktopIni, System.Text.Encoding.Unicode);
               File.SetAttributes(ini, o.DesktopIniAttributes ?? (FileAttributes.Hidden | FileAttributes.System)); }
        // Folder attributes go back last, which also clears ReadOnly when the folder did not have
        // it before.
        if (o.FolderAttributes is { } f) File.SetAttributes(o.ParsingName, f);
    }

    /// <summary>
    /// A per-user override of the CLSID's DefaultIcon, read ahead of the machine-wide entry under
    /// HKEY_CLASSES_ROOT.
    /// </summary>
    private static string UserClsidKey(string clsid) => @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\" + clsid + @"\DefaultIcon";

    private static void SetRegistry(string clsid, Dictionary<string, string?> values)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UserClsidKey(clsid))!;
        foreach (var (name, value) in values)
            if (value is not null) key.SetValue(name, value, RegistryValueKind.ExpandString);
    }

    private static void RestoreRegistry(OriginalIcon o)
    {
        // A parsing name such as "::{645FF040-5081-101B-9F08-00AA002F954E}" loses its "::" and
        // anything after a backslash, leaving just the CLSID.
        var clsid = o.ParsingName[2..].Split('\\')[0];
        if (!o.RegistryKeyExisted)
        {
            // If the key did not exist before, the DefaultIcon key created by Apply is removed
            // whole.
            Registry.CurrentUser.DeleteSubKeyTree(UserClsidKey(clsid), throwOnMissingSubKey: false);
            return;
        }
        using var key = Registry.CurrentUser.CreateSubKey(UserClsidKey(clsid))!;
        foreach (var (name, value) in o.Registry ?? new())
        {
            // A null value was absent before applying, so it is deleted rather than written.
            if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
            else key.SetValue(name, value, RegistryValueKind.ExpandString);
        }
    }

    /// <summary>
    /// Where a system folder's icon comes from: what is registered for this user,
    /// unless that is missing or ours, in which case the remembered original, or
    /// failing that the machine-wide default.  Null when there is none.
    /// </summary>
    private (string Loc, int Index)? SystemIconLocation(string clsid, string value)
    {
        // The user's value is taken first; if it is missing or points at our file, the remembered
        // value is used, then the machine default.
        string? raw;
        using (var key = Registry.CurrentUser.OpenSubKey(UserClsidKey(clsid)))
            raw = key?.GetValue(value) as string;
        if (raw is null || IsOurs(raw.Split(',')[0]))
        {
            if (_originals.TryGetValue("::" + clsid, out var o)
                && o.Registry?.GetValueOrDefault(value) is { } remembered)
                raw = remembered;
            else
                using (var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\DefaultIcon"))
                    raw = key?.GetValue(value) as string;
        }
        if (string.IsNullOrWhiteSpace(raw)) return null;
        int comma = raw.LastIndexOf(',');
        // The last comma splits path from index: "C:\a\b.dll,-55" gives ("C:\a\b.dll", -55). With
        // no comma, a leading comma or a non-numeric suffix, the whole string is the path with
        // index 0.
        return comma > 0 && int.TryParse(raw[(comma + 1)..], out var idx) ? (raw[..comma], idx) : (raw, 0);
    }

    /// <summary>Clears out earlier runs' sets, leaving the folder of the current one.</summary>
    private static void RemoveOldSets(string sets, string? keep)
    {
        // Paths are compared in full form; folders that can't be deleted are left in place for a
        // later pass.
        if (!Directory.Exists(sets)) return;
        foreach (var dir in Directory.GetDirectories(sets))
            if (keep is null || !Path.GetFullPath(dir).Equals(Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The whole store is rewritten from the dictionary each time.
    /// </summary>
    private void Save() => File.WriteAllText(StoreFile, JsonSerializer.Serialize(
        _originals.Values.ToList(), new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// OnLoad caching reads the whole file during EndInit so it isn't held open, and Freeze makes
    /// the image usable from other threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource Load(string png)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(png);
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static string FileNameFor(DesktopItem item)
    {
        // Example: "My App!" becomes "My-App-" and is trimmed to "My-App", then cut to 40
        // characters.
        var name = new string(item.Name.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        if (name.Length > 40) name = name[..40];
        // The first 8 hex digits of a SHA-1 of the lowercased parsing name keep names that clean
        // up alike apart, and give the same item the same file name in every run, matching the
        // case-insensitive dictionary keys.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(item.Icon.ParsingName.ToLowerInvariant()))).Substring(0, 8);
        return name + "-" + hash;
    }

    /// <summary>Whether a location is ours: under this user's root, or under the machine-wide
    /// folder shared shortcuts get their icons from.</summary>
    private bool IsOurs(string? iconFile)
    {
        if (string.IsNullOrEmpty(iconFile)) return false;
        // Quotes are trimmed and environment variables expanded before the full path is compared
        // by prefix.
        var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(iconFile.Trim('"')));
        return full.StartsWith(Root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(SharedShortcuts.IconRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The Recycle Bin's own CLSID - it carries a second icon for the full state.</summary>
    private const string RecycleBin = "{645FF040-5081-101B-9F08-00AA002F954E}";

    /// <summary>True when this process is already elevated - so the shared folders are writable.</summary>
    public static bool IsElevated
    {
        get
        {
            // Reports membership in the token actually held, so an administrator running without
            // elevation under UAC reads false.
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    private static void Notify(DesktopItem item) => Notify(item.Icon.ParsingName);

    private static void Notify(string parsingName)
    {
        // Names starting with "::" are shell namespace items, not file paths, so there is nothing
        // to notify by path.
        if (parsingName.StartsWith("::", StringComparison.Ordinal)) return;
        // The path flag expects a pointer to a UTF-16 string, so the name is copied to unmanaged
        // memory and freed even if the call throws.
        var path = Marshal.StringToHGlobalUni(parsingName);
        try { SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, path, 0); }
        finally { Marshal.FreeHGlobal(path); }
    }

    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const int SHCNF_IDLIST = 0;
    private const int SHCNF_PATHW = 5;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);
}
