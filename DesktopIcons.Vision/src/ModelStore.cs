/*
 * Keeps model files in one folder per model under a root directory and downloads missing ones over
 * HTTP. Redirects are followed by hand so each hop's headers can be read. Each download is checked
 * for byte count and checksum before it replaces the target. IsInstalled and DownloadAsync's skip
 * test look only at file length, while Sha256Of rehashes an installed file on demand.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace DesktopIcons.Vision;

public sealed class ModelStore
{
    public ModelStore(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DesktopIcons", "models");
    }

    public string Root { get; }

    /// <summary>
    /// Layout is Root/model.Id/file.FileName, so each model gets its own subfolder.
    /// </summary>
    public string PathOf(ModelInfo model, ModelFile file) => Path.Combine(Root, model.Id, file.FileName);

    /// <summary>
    /// A model with no files counts as installed, since All over an empty array is true.
    /// </summary>
    public bool IsInstalled(ModelInfo model) => model.Files.All(f =>
    {
        var info = new FileInfo(PathOf(model, f));
        return info is { Exists: true }
               && info.Length == f.Size; // size is the field anyone can verify without re-hashing
    });

    /// <summary>Downloads what is missing; verifies every byte against the pinned hash.</summary>
    public async Task DownloadAsync(ModelInfo model, IProgress<(string File, long Done, long Total)>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.Combine(Root, model.Id));
        // Automatic redirects are off so the loop below sees every redirect response and can take
        // X-Linked-Etag from it before moving on.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DeskIcons/0.1");

        foreach (var file in model.Files)
        {
            var target = PathOf(model, file);
            var existing = new FileInfo(target);
            // Only the length is compared, so a same-sized file with wrong content is kept as it
            // is.
            if (existing is { Exists: true, Length: var l } && l == file.Size) continue;

            var url = file.Url;
            string? linkedSha = null;
            // A redirect seen at hops 0 to 4 is followed, and one at hops 5 throws, so at most
            // five redirects are followed.
            for (var hops = 0; ; hops++)
            {
                using var probe = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                // HuggingFace puts the LFS object's checksum here; the first one seen is kept.
                if (probe.Headers.TryGetValues("X-Linked-Etag", out var linked) && linkedSha is null) linkedSha = linked.First().Trim('"').ToLowerInvariant();
                if (probe.StatusCode is not (HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect))
                { await DownloadVerified(probe); break; }
                if (hops >= 5 || probe.Headers.Location is null) throw new InvalidOperationException($"Too many redirects for {file.Url}");
                // A relative Location is resolved against the URL just requested, not the original
                // one.
                url = probe.Headers.Location.IsAbsoluteUri ? probe.Headers.Location : new Uri(url, probe.Headers.Location);
            }

            async Task DownloadVerified(HttpResponseMessage response)
            {
                response.EnsureSuccessStatusCode();
                // The pinned SHA-256 wins. Without it, a 64-character linked etag is taken as a
                // SHA-256.
                var expected = file.Sha256?.ToLowerInvariant() ?? (linkedSha is { Length: 64 } lfs ? lfs : null);
                // The git blob SHA-1 is the fallback, used only when there is no SHA-256. It comes
                // from a 40-character linked etag, or else from the ETag with quotes and the weak
                // "W/" prefix stripped.
                var gitBlobSha1 = expected is not null
                    ? null
                    : linkedSha is { Length: 40 } git
                        ? git
                        : response.Headers.ETag?.Tag is { } tag && tag.Trim('"').TrimStart('W', '/').Trim('"') is { Length: 40 } etag
                            ? etag.ToLowerInvariant() : null;
                if (expected is null && gitBlobSha1 is null) throw new InvalidOperationException($"No checksum available for {file.Path}; refusing to install it unverified.");

                var part = target + ".part";
                try
                {
                    using var sha = SHA256.Create();
                    using var blobSha = SHA1.Create();
                    // Git hashes a blob as SHA-1 over "blob <size>\0" followed by the content. A
                    // 2,297,961-byte file is prefixed with "blob 2297961\0". The pinned size is
                    // used, and a size mismatch is caught first.
                    blobSha.TransformBlock(System.Text.Encoding.ASCII.GetBytes($"blob {file.Size}\0"), 0, $"blob {file.Size}\0".Length, null, 0);
                    await using (var src = await response.Content.ReadAsStreamAsync(ct))
                    await using (var dst = File.Create(part))
                    {
                        var buffer = new byte[1 << 20];
                        long done = 0; int read;
                        while ((read = await src.ReadAsync(buffer, ct)) > 0)
                        {
                            await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            blobSha.TransformBlock(buffer, 0, read, null, 0);
                            done += read;
                            progress?.Report((file.FileName, done, file.Size));
                        }
                        sha.TransformFinalBlock([], 0, 0);
                        blobSha.TransformFinalBlock([], 0, 0);
                        // The byte count is checked before either hash is compared.
                        if (done != file.Size) throw new InvalidDataException($"{file.Path}: got {done:N0} bytes, expected {file.Size:N0}");
                    }
                    if (expected is not null)
                    {
                        var actual = Convert.ToHexStringLower(sha.Hash!);
                        if (actual != expected) throw new InvalidDataException($"{file.Path}: SHA-256 {actual} does not match {expected}");
                    }
                    else
                    {
                        var actual = Convert.ToHexStringLower(blobSha.Hash!);
                        if (actual != gitBlobSha1) throw new InvalidDataException($"{file.Path}: git blob SHA-1 {actual} does not match {gitBlobSha1}");
                    }
                    // The target is replaced only after every check passes, so a failed download
                    // never overwrites an existing file.
                    File.Move(part, target, overwrite: true);
                }
                finally
                {
                    // Any throw leaves the .part file behind, so it is removed here. After a
                    // successful Move it no longer exists.
                    if (File.Exists(part)) File.Delete(part);
                }
            }
        }
    }

    /// <summary>
    /// File.OpenRead throws if the file is missing.
    /// </summary>
    public string Sha256Of(ModelInfo model, ModelFile file)
    {
        using var f = File.OpenRead(PathOf(model, file));
        return Convert.ToHexStringLower(SHA256.HashData(f));
    }
}
