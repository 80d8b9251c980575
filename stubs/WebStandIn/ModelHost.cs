// Hugging Face's file host: /{owner}/{name}/resolve/main/{path} from Folder/owner/name/path.
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DesktopIcons.Stubs;

/// <summary>Answers a model file the way the real host answers a large (LFS) one: a redirect that
/// carries the file's SHA-256 in X-Linked-Etag, then the bytes at the redirect's target, so the
/// downloader's checksum path is the one that runs.</summary>
static class ModelHost
{
    static readonly Regex Resolve = new(@"^/(?<repo>[^/]+/[^/]+)/resolve/main/(?<path>.+)$");

    /// <summary>Where the redirect sends the client; the rest of the path names the same file.</summary>
    const string Blobs = "/_blobs/";

    public static bool TryServe(WebStandIn server, HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var match = Resolve.Match(path);
        var relative = match.Success ? $"{match.Groups["repo"].Value}/{match.Groups["path"].Value}"
            : path.StartsWith(Blobs, StringComparison.Ordinal) ? path[Blobs.Length..] : null;
        if (relative is null) return false;
        var file = Path.Combine(server.Folder, Uri.UnescapeDataString(relative));
        if (!File.Exists(file)) return false;

        if (match.Success)
        {
            using var stream = File.OpenRead(file);
            ctx.Response.StatusCode = (int)HttpStatusCode.Found;
            ctx.Response.Headers["X-Linked-Etag"] = $"\"{Convert.ToHexStringLower(SHA256.HashData(stream))}\"";
            ctx.Response.RedirectLocation = server.Root + Blobs + relative;
            return true;
        }
        using (var bytes = File.OpenRead(file))
        {
            ctx.Response.ContentLength64 = bytes.Length;
            bytes.CopyTo(ctx.Response.OutputStream);
        }
        return true;
    }
}
