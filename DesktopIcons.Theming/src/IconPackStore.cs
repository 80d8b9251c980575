using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace DesktopIcons.Theming;

/// <summary>
/// Downloads an icon pack over https from a fixed version and verifies the published
/// SHA-512 before anything is extracted; extraction is path-checked (no traversal
/// out of the store, no drive or share paths) and only the pack's data and icons
/// folders are taken from the archive.
/// </summary>
public sealed class IconPackStore
{
    /// <param name="root">The directory packs live under; null uses the default in the local app data folder.</param>
    public IconPackStore(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopIcons", "iconpacks");
    }

    /// <summary>The root directory packs are stored in.</summary>
    public string Root { get; }

    /// <summary>Where the pack folder sits under the root (id, then version).</summary>
    public string FolderOf(IconPackInfo pack) => Path.Combine(Root, pack.Id, pack.Version);

    /// <summary>The marker file whose presence means the pack has been fully extracted and verified.</summary>
    private static string Marker(string folder) => Path.Combine(folder, ".complete");

    /// <summary>True when the pack has been downloaded, hash-checked and fully extracted.</summary>
    public bool IsInstalled(IconPackInfo pack) => File.Exists(Marker(FolderOf(pack)));

    /// <summary>
    /// Download and verify the pack; progress reports bytes of the archive read.
    /// </summary>
    public async Task DownloadAsync(IconPackInfo pack, IProgress<(long done, long total)>? progress = null, CancellationToken ct = default)
    {
        // The marker is written last, so a run that stopped mid-extraction is redone in full.
        if (IsInstalled(pack)) return;
        var folder = FolderOf(pack);
        Directory.CreateDirectory(Root);
        var archive = Path.Combine(Root, pack.Id + "-" + pack.Version + ".tgz.part");
        try
        {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DeskIcons/0.1");
        // Headers-only so the body streams to disk and into the hash instead of being buffered
        // whole.
        using var response = await http.GetAsync(pack.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var sha = SHA512.Create();
        await using (var src = await response.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(archive))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                sha.TransformBlock(buffer, 0, read, null, 0);
                done += read;
                // With the published 6524551 bytes this stops past 13049102; the total reported is
                // the published size, not the server's.
                if (done > pack.Size * 2) throw new InvalidDataException("Download is much larger than expected; stopped.");
                progress?.Report((done, pack.Size));
            }
            // Hash is only set after the final block.
            sha.TransformFinalBlock([], 0, 0);
            var got = Convert.ToBase64String(sha.Hash!);
            if (got != pack.Sha512Base64) throw new InvalidDataException($"{pack.Title}: SHA-512 {got} does not match the published {pack.Sha512Base64}");
        }
        // Both streams are disposed by now, so Extract reads a flushed file, and a hash mismatch
        // has already thrown. Leftovers of an earlier partial run are wiped first.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        Extract(archive, folder);
        File.WriteAllText(Marker(folder), pack.Sha512Base64);
        }
        finally
        {
            // Runs on success, failure and cancellation alike.
            if (File.Exists(archive)) File.Delete(archive); // a 6.5 MB leftover per abort otherwise
        }
    }

    internal static void Extract(string tgz, string folder)
    {
        // The trailing separator stops a sibling folder such as "16.39.0x" from passing the prefix
        // check.
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        using var fs = File.OpenRead(tgz);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var tar = new TarReader(gz);
        while (tar.GetNextEntry() is { } entry)
        {
            // Directories and symbolic or hard links are skipped, so only file contents are
            // written.
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) continue;
            if (entry.DataStream is null) continue;
            var name = entry.Name.Replace('\\', '/');
            // npm tarballs put every file under package/.
            if (name.StartsWith("package/", StringComparison.Ordinal)) name = name["package/".Length..];
            // only what the pipeline needs: top-level icons, data files, license and package manifest
            var take = (name.StartsWith("icons/", StringComparison.Ordinal) && name.EndsWith(".svg", StringComparison.Ordinal) && name.Count(c => c == '/') == 1)
                || (name.StartsWith("data/", StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal))
                || name is "LICENSE.md" or "package.json";
            if (!take) continue;
            // the resolved path must stay inside the install folder
            var dest = Path.GetFullPath(Path.Combine(folder, name));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // traversal
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // A repeated entry name overwrites the file; the later one wins.
            using var o = File.Create(dest);
            entry.DataStream.CopyTo(o);
        }
    }
}
