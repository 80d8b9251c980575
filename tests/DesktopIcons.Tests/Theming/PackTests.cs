/*
 * Checks the icon pack pipeline. IconPackStore.DownloadAsync fetches a gzipped tarball from a
 * loopback HttpListener, verifies its SHA-512 and installs only the pack's own files. The tests
 * then load that folder with IconPack.LoadFrom and check how Match turns loose names into slugs.
 * IconPlanner.Plan must pick an action for each kind of desktop item, with and without a pack.
 * Files is the one source for the pack written to disk, the tarball served over HTTP and the
 * expected installed listing.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DesktopIcons.Core;
using DesktopIcons.Theming;

namespace DesktopIcons.Tests.Theming;

public class PackTests
{
    /// <summary>
    /// One minimal SVG, a single 24×24 square path, serves as every icon.
    /// </summary>
    const string Svg = "<svg viewBox=\"0 0 24 24\"><title>x</title><path d=\"M0 0h24v24H0z\"/></svg>";

    /// <summary>The files of a three-icon pack, as npm lays them out minus the package/ prefix.</summary>
    static readonly Dictionary<string, string> Files = new()
    {
        ["package.json"] = "{}",
        ["LICENSE.md"] = "CC0",
        ["data/simple-icons.json"] = """
            {"icons": [
              {"title": "Firefox Browser", "hex": "FF7139", "slug": "firefoxbrowser"},
              {"title": "Google Chrome", "hex": "4285F4"},
              {"title": "Visual Studio Code", "hex": "007ACC", "slug": "visualstudiocode", "aliases": {"aka": ["VS Code"]}}
            ]}
            """,
        ["icons/firefoxbrowser.svg"] = Svg,
        ["icons/googlechrome.svg"] = Svg,
        ["icons/visualstudiocode.svg"] = Svg,
    };

    /// <summary>
    /// Creates each file's parent folders before writing, then loads the folder as a pack. The
    /// Chrome entry has no slug, yet tests expect "googlechrome", so the slug must come from the
    /// title.
    /// </summary>
    internal static IconPack WritePack(string folder)
    {
        foreach (var (name, text) in Files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.WriteAllText(Path.Combine(folder, name), text);
        }
        return IconPack.LoadFrom(folder);
    }

    /// <summary>
    /// Puts every pack file under npm's "package/" prefix, then adds entries that installation must
    /// leave out. These are a script, a nested SVG, a path that climbs out with "..", and a
    /// symbolic link pointing outside.
    /// </summary>
    static byte[] Tarball()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed. The inner
        // using block ends before ToArray, so the tar footer and gzip trailer are flushed first.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gz, TarEntryFormat.Pax))
        {
            void Add(string name, string text) => tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name)
                { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
            foreach (var (name, text) in Files) Add("package/" + name, text);
            Add("package/index.js", "evil()");
            Add("package/icons/nested/deep.svg", Svg);
            Add("package/data/../../escaped.json", "{}");
            tar.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, "package/icons/link.svg") { LinkName = "/etc/passwd" });
        }
        return ms.ToArray();
    }

    /// <summary>Serves the same bytes for any path on a loopback port until disposed.</summary>
    static (string Url, HttpListener Server) Serve(byte[] body)
    {
        // Binding port 0 makes the OS pick a free port, which is read and released so HttpListener
        // can take an explicit prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The loop ignores the request path and answers every request with the same body. It ends
        // when closing the listener makes GetContextAsync throw.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                try
                {
                    var ctx = await server.GetContextAsync();
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            }
        });
        return ($"http://127.0.0.1:{port}/simple-icons.tgz", server);
    }

    [Fact]
    public async Task DownloadAsync_InstallsOnlyTheAllowedFiles_AndAWrongHashLeavesNothing()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var body = Tarball();
        var (url, server) = Serve(body);
        try
        {
            var store = new IconPackStore(root);
            // The size and the base64 SHA-512 are computed from the exact bytes served, so the
            // first download must verify.
            var info = new IconPackInfo("test-icons", "Test icons", "1.0.0", url, body.Length,
                Convert.ToBase64String(SHA512.HashData(body)), "CC0-1.0");
            await store.DownloadAsync(info);

            var folder = store.FolderOf(info);
            Assert.True(store.IsInstalled(info));
            // Installed paths are made relative with forward slashes and sorted. They must equal
            // the pack files plus a ".complete" marker and nothing from the extra tar entries.
            var installed = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).Order().ToList();
            Assert.Equal(Files.Keys.Append(".complete").Order(), installed);
            // The "package/data/../../escaped.json" entry must not have been written outside the
            // pack folder.
            Assert.False(File.Exists(Path.Combine(root, "test-icons", "escaped.json")));

            var pack = IconPack.LoadFrom(folder);
            Assert.Equal(3, pack.Count);
            // Matching checks a single word, a lower-case partial name and an alias. The alias
            // match returns the colour parsed from its "007ACC" hex.
            Assert.Equal("firefoxbrowser", pack.Match(["Firefox"])?.Slug);
            Assert.Equal("googlechrome", pack.Match(["chrome"])?.Slug);
            Assert.Equal(new Rgb(0x00, 0x7A, 0xCC), pack.Match(["VS Code"])?.Color);

            // A new version gives a separate folder, and the hash does not match the body. The
            // failed download must throw InvalidDataException and leave no folder, no install flag
            // and no ".part" file.
            var wrong = info with { Version = "2.0.0", Sha512Base64 = Convert.ToBase64String(new byte[64]) };
            await Assert.ThrowsAsync<InvalidDataException>(() => store.DownloadAsync(wrong));
            Assert.False(Directory.Exists(store.FolderOf(wrong)));
            Assert.False(store.IsInstalled(wrong));
            Assert.Empty(Directory.GetFiles(root, "*.part"));
        }
        finally
        {
            // Closing the listener ends the serving loop before the folder is deleted.
            server.Close();
            Directory.Delete(root, true);
        }
    }

    [Theory]
    [InlineData("Google Chrome", "googlechrome")]        // exact title
    [InlineData("Slack for Windows", null)]               // stripped to a brand the pack doesn't have
    [InlineData("Firefox Browser Nightly", "firefoxbrowser")] // filler stripped
    [InlineData("Visual Studio Code Insiders 2", "visualstudiocode")]
    [InlineData("vs-code", "visualstudiocode")]           // alias, punctuation folded
    [InlineData("x", null)]                               // too short to key on
    public void Match_KeysLooselyButNeverGuesses(string candidate, string? slug)
    {
        // Writes a fresh pack for each row and matches a single candidate against it.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try { Assert.Equal(slug, WritePack(dir).Match([candidate])?.Slug); }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// System items get a "::" plus CLSID path and also carry the CLSID. Every other item gets a
    /// plain path under a desktop folder.
    /// </summary>
    static DesktopItem Item(ItemKind kind, string name, string? clsid = null, string? url = null) =>
        new(new DesktopIcon(name, clsid is null ? @"C:\Users\me\Desktop\" + name : "::" + clsid, 0, 0),
            kind, null, null, url, "", 0, clsid, false);

    [Fact]
    public void Plan_GivesEachKindItsAction_WithAndWithoutAPack()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            DesktopItem[] items =
            [
                Item(ItemKind.Shortcut, "Firefox"),
                Item(ItemKind.Shortcut, "My Tool"),
                Item(ItemKind.WebShortcut, "Docs", url: "https://code.visualstudio.com/"),
                Item(ItemKind.WebShortcut, "VS Code"),
                Item(ItemKind.Folder, "Chrome"),
                Item(ItemKind.SystemItem, "Google Chrome", clsid: "{20d04fe0-3aea-1069-a2d8-08002b30309d}"),
                Item(ItemKind.SystemItem, "Gallery", clsid: "{E88865EA-0E1C-4E20-9AA6-EDCD0212C87C}"),
                Item(ItemKind.File, "firefox.txt"),
            ];

            // With a pack, only the app shortcut and the web shortcut named like a pack icon get
            // PackGlyph. A URL pointing to a known product does not, nor does a folder or system
            // item whose name matches. The folder always gets FolderGlyph, one system item is
            // restyled, and the other system item and the plain file are skipped.
            var withPack = IconPlanner.Plan(items, WritePack(dir));
            Assert.Equal(
                [IconAction.PackGlyph, IconAction.Restyle, IconAction.Restyle, IconAction.PackGlyph,
                 IconAction.FolderGlyph, IconAction.Restyle, IconAction.Skip, IconAction.Skip],
                withPack.Select(c => c.Action));
            Assert.Equal("firefoxbrowser", withPack[0].Glyph?.Slug);
            Assert.Equal("visualstudiocode", withPack[3].Glyph?.Slug);

            // Without a pack, every PackGlyph becomes Restyle and no choice carries a glyph. All
            // other actions stay the same.
            var without = IconPlanner.Plan(items, null);
            Assert.Equal(
                [IconAction.Restyle, IconAction.Restyle, IconAction.Restyle, IconAction.Restyle,
                 IconAction.FolderGlyph, IconAction.Restyle, IconAction.Skip, IconAction.Skip],
                without.Select(c => c.Action));
            Assert.All(without, c => Assert.Null(c.Glyph));
        }
        finally { Directory.Delete(dir, true); }
    }
}
