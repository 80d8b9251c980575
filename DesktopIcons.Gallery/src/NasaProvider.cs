using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace DesktopIcons.Gallery;

/// <summary>
/// NASA's Image and Video Library. Its search tells no picture's size, so these results keep
/// Width and Height at 0 and the gallery lets them through unmeasured.
/// </summary>
internal sealed class NasaProvider : IWallpaperProvider
{
    const int PageSize = 20;

    public string Name => "NASA";

    public async Task<WallpaperPage> SearchAsync(WallpaperQuery query, int page, CancellationToken ct = default)
    {
        var url = $"{Web.Root("https://images-api.nasa.gov")}/search?q={Uri.EscapeDataString(query.Text)}&media_type=image&page={page}&page_size={PageSize}";
        var json = await Web.Http.GetFromJsonAsync<JsonNode>(url, ct);
        var collection = json?["collection"];
        var results = new List<WallpaperResult>();
        foreach (var item in collection?["items"]?.AsArray() ?? [])
        {
            var data = item!["data"]?[0];
            var preview = (string?)item["links"]?.AsArray().FirstOrDefault(l => (string?)l!["rel"] == "preview")?["href"];
            if (data is null || preview is null) continue;
            var id = (string)data["nasa_id"]!;
            results.Add(new WallpaperResult
            {
                Source = Name,
                Id = id,
                Title = WallpaperResult.PlainText((string?)data["title"] ?? id),
                Creator = WallpaperResult.PlainText((string?)data["photographer"] ?? (string?)data["secondary_creator"] ?? "NASA"),
                // NASA's own pictures carry no copyright; it asks only to be named as the source.
                License = "Public domain",
                LicenseUrl = "https://www.nasa.gov/nasa-brand-center/images-and-media/",
                PageUrl = $"https://images.nasa.gov/details/{Uri.EscapeDataString(id)}",
                ThumbnailUrl = preview,
                // Every rendition sits beside the preview: ~thumb, ~small, ~medium, ~large, ~orig.
                ImageUrl = preview.Replace("~thumb.", "~orig."),
            });
        }
        var next = collection?["links"]?.AsArray().Any(l => (string?)l!["rel"] == "next") ?? false;
        return new WallpaperPage(results, next);
    }
}
