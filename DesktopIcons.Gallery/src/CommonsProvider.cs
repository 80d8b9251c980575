using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace DesktopIcons.Gallery;

/// <summary>
/// Wikimedia Commons through the MediaWiki API: a search over File: pages, with each file's
/// size, links and licence asked for in the same request.
/// </summary>
internal sealed class CommonsProvider : IWallpaperProvider
{
    const int PageSize = 20;

    public string Name => "Wikimedia Commons";

    public async Task<WallpaperPage> SearchAsync(WallpaperQuery query, int page, CancellationToken ct = default)
    {
        // filetype:bitmap keeps out the drawings, PDFs and videos that are File: pages too.
        var url = $"{Web.Root("https://commons.wikimedia.org")}/w/api.php?action=query&format=json&formatversion=2"
                  + $"&generator=search&gsrnamespace=6&gsrsearch={Uri.EscapeDataString(query.Text + " filetype:bitmap")}"
                  + $"&gsrlimit={PageSize}&gsroffset={(page - 1) * PageSize}"
                  + "&prop=imageinfo&iiprop=url|size|extmetadata&iiurlwidth=640"
                  + "&iiextmetadatafilter=Artist|LicenseShortName|LicenseUrl|ObjectName";
        var json = await Web.Http.GetFromJsonAsync<JsonNode>(url, ct);
        // The API answers a bad request with 200 and an error object.
        if (json?["error"] is { } error) throw new HttpRequestException((string?)error["info"]);

        var results = new List<WallpaperResult>();
        // Pages come in no set order; index is the search's rank.
        foreach (var p in (json?["query"]?["pages"]?.AsArray() ?? []).OrderBy(p => (int?)p!["index"]))
        {
            if (p!["imageinfo"]?[0] is not { } info) continue;
            var meta = info["extmetadata"];
            var title = ((string?)p["title"] ?? "").Replace("File:", "");
            results.Add(new WallpaperResult
            {
                Source = Name,
                Id = p["pageid"]!.ToString(),
                Title = WallpaperResult.PlainText((string?)meta?["ObjectName"]?["value"] ?? Path.GetFileNameWithoutExtension(title)),
                Creator = WallpaperResult.PlainText((string?)meta?["Artist"]?["value"] ?? ""),
                License = WallpaperResult.PlainText((string?)meta?["LicenseShortName"]?["value"] ?? ""),
                LicenseUrl = (string?)meta?["LicenseUrl"]?["value"],
                PageUrl = (string)info["descriptionurl"]!,
                ThumbnailUrl = (string?)info["thumburl"] ?? (string)info["url"]!,
                ImageUrl = (string)info["url"]!,
                Width = (int?)info["width"] ?? 0,
                Height = (int?)info["height"] ?? 0,
                FileSize = (long?)info["size"] ?? 0,
            });
        }
        return new WallpaperPage(results, json?["continue"]?["gsroffset"] is not null);
    }
}
