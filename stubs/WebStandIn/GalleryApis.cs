// The picture searches of Wikimedia Commons (/w/api.php), Openverse (/v1/images/) and NASA's
// image library (/search), and the pictures they link to, from Folder/gallery: commons/ holds
// Commons' files, flickr/ the rest of Openverse's (which also indexes commons/), nasa/ NASA's.
// A search finds the files whose names hold every word; a library whose folder is missing
// answers 500, as a service that is down would.
using System.Buffers.Binary;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DesktopIcons.Stubs;

/// <summary>Answers each search in the shape its service does, with the pictures' real sizes,
/// so the gallery's reading of those shapes is what gets tested.</summary>
static class GalleryApis
{
    static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static bool TryServe(WebStandIn server, HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        var answer = ctx.Request.Url!.AbsolutePath switch
        {
            "/w/api.php" => Commons(server, q),
            "/v1/images/" => Openverse(server, q),
            "/search" => Nasa(server, q),
            _ => null,
        };
        if (answer is not null)
        {
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(answer, Options));
            return true;
        }
        var parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var file = parts switch
        {
            ["wikipedia", "commons", var name] => Path.Combine(Library(server, "commons"), name),
            ["wikipedia", "commons", "thumb", var name, _] => Path.Combine(Library(server, "commons"), name),
            ["flickr", var name] => Path.Combine(Library(server, "flickr"), name),
            ["image", var id, _] => Directory.GetFiles(Library(server, "nasa")).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == id),
            ["v1", "images", var id, "thumb"] => Find(server, "commons", "").Concat(Find(server, "flickr", "")).FirstOrDefault(f => Id(f).ToString() == id),
            _ => null,
        };
        if (file is null || !File.Exists(file)) return false;
        ctx.Response.ContentType = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        ctx.Response.OutputStream.Write(File.ReadAllBytes(file));
        return true;
    }

    /// <summary>MediaWiki's generator=search with prop=imageinfo, formatversion=2.</summary>
    static object Commons(WebStandIn server, NameValueCollection q)
    {
        var found = Find(server, "commons", q["gsrsearch"]);
        int offset = int.Parse(q["gsroffset"] ?? "0"), limit = int.Parse(q["gsrlimit"] ?? "10");
        var pages = found.Skip(offset).Take(limit).Select((f, i) =>
        {
            var bytes = File.ReadAllBytes(f);
            var (width, height) = SizeOf(bytes);
            var name = Uri.EscapeDataString(Path.GetFileName(f));
            return new
            {
                pageid = Id(f).GetHashCode() & int.MaxValue, ns = 6, title = "File:" + Path.GetFileName(f), index = offset + i + 1,
                imageinfo = new[]
                {
                    new
                    {
                        size = bytes.Length, width, height,
                        thumburl = $"{server.Root}/wikipedia/commons/thumb/{name}/640px-{name}",
                        url = $"{server.Root}/wikipedia/commons/{name}",
                        descriptionurl = $"{server.Root}/wiki/File:{name}",
                        extmetadata = new
                        {
                            Artist = new { value = "<a href=\"//commons.wikimedia.org/wiki/User:Stand-in\">Stand-in</a>" },
                            LicenseShortName = new { value = "CC BY-SA 4.0" },
                            LicenseUrl = new { value = "https://creativecommons.org/licenses/by-sa/4.0" },
                            ObjectName = new { value = Path.GetFileNameWithoutExtension(f) },
                        },
                    },
                },
            };
        }).ToList();
        return new
        {
            batchcomplete = true,
            @continue = offset + limit < found.Count ? new { gsroffset = offset + limit, @continue = "gsroffset||" } : null,
            query = pages.Count > 0 ? new { pages } : null,
        };
    }

    /// <summary>Openverse's /v1/images/: Commons' files keep their Commons URL, as in the real index.</summary>
    static object Openverse(WebStandIn server, NameValueCollection q)
    {
        var found = Find(server, "commons", q["q"]).Concat(Find(server, "flickr", q["q"])).ToList();
        int page = int.Parse(q["page"] ?? "1"), size = int.Parse(q["page_size"] ?? "20");
        var results = found.Skip((page - 1) * size).Take(size).Select(f =>
        {
            var bytes = File.ReadAllBytes(f);
            var (width, height) = SizeOf(bytes);
            var name = Uri.EscapeDataString(Path.GetFileName(f));
            var commons = Path.GetFileName(Path.GetDirectoryName(f)) == "commons";
            return new
            {
                id = Id(f).ToString(), title = Path.GetFileNameWithoutExtension(f),
                foreign_landing_url = commons ? $"{server.Root}/wiki/File:{name}" : $"{server.Root}/flickr/photos/{name}",
                url = commons ? $"{server.Root}/wikipedia/commons/{name}" : $"{server.Root}/flickr/{name}",
                creator = "Stand-in", license = commons ? "by-sa" : "by", license_version = commons ? "4.0" : "2.0",
                license_url = commons ? "https://creativecommons.org/licenses/by-sa/4.0/" : "https://creativecommons.org/licenses/by/2.0/",
                provider = commons ? "wikimedia" : "flickr", filesize = bytes.Length, width, height,
                thumbnail = $"{server.Root}/v1/images/{Id(f)}/thumb/",
            };
        }).ToList();
        return new { result_count = found.Count, page_count = (found.Count + size - 1) / size, page_size = size, page, results };
    }

    /// <summary>NASA's /search: no sizes, a preview link per item, and a "next" link while more remain.</summary>
    static object Nasa(WebStandIn server, NameValueCollection q)
    {
        var found = Find(server, "nasa", q["q"]);
        int page = int.Parse(q["page"] ?? "1"), size = int.Parse(q["page_size"] ?? "100");
        var items = found.Skip((page - 1) * size).Take(size).Select(f =>
        {
            var id = Path.GetFileNameWithoutExtension(f);
            var folder = $"{server.Root}/image/{Uri.EscapeDataString(id)}/";
            return new
            {
                href = folder + "collection.json",
                data = new[] { new { nasa_id = id, title = id, media_type = "image", center = "JSC", photographer = "Stand-in" } },
                links = new[] { new { href = $"{folder}{Uri.EscapeDataString(id)}~thumb.jpg", rel = "preview", render = "image" } },
            };
        }).ToList();
        var links = page * size < found.Count
            ? new[] { new { rel = "next", prompt = "Next", href = $"{server.Root}/search?q={Uri.EscapeDataString(q["q"] ?? "")}&page={page + 1}&page_size={size}" } }
            : [];
        return new { collection = new { version = "1.0", items, metadata = new { total_hits = found.Count }, links } };
    }

    static string Library(WebStandIn server, string name) => Path.Combine(server.Folder, "gallery", name);

    /// <summary>The files of one library whose names hold every word, in name order; search
    /// keywords such as filetype:bitmap are not words.</summary>
    static List<string> Find(WebStandIn server, string library, string? words)
    {
        var wanted = Regex.Split((words ?? "").ToLowerInvariant(), @"\s+").Where(w => w.Length > 0 && !w.Contains(':')).ToList();
        return [.. Directory.GetFiles(Library(server, library))
            .Where(f => wanted.All(Path.GetFileNameWithoutExtension(f).ToLowerInvariant().Contains))
            .Order(StringComparer.Ordinal)];
    }

    /// <summary>A stable id per file, shaped like Openverse's UUIDs.</summary>
    static Guid Id(string file) => new(MD5.HashData(Encoding.UTF8.GetBytes(file)));

    /// <summary>Width and height from a PNG's IHDR or a JPEG's start-of-frame segment.</summary>
    static (int Width, int Height) SizeOf(byte[] b)
    {
        if (b[0] == 0x89) return (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        for (var i = 2; ; i += 2 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2)))
            if (b[i + 1] is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                return (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
    }
}
