using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace DesktopIcons.Gallery;

/// <summary>
/// Openverse's image search, which gathers openly licensed pictures from Flickr, Wikimedia and
/// many museums; pictures it shares with Commons come back under the same URL.
/// </summary>
internal sealed class OpenverseProvider : IWallpaperProvider
{
    // Anonymous callers may ask for at most 20 a page.
    const int PageSize = 20;

    public string Name => "Openverse";

    public async Task<WallpaperPage> SearchAsync(WallpaperQuery query, int page, CancellationToken ct = default)
    {
        var url = $"{Web.Root("https://api.openverse.org")}/v1/images/?q={Uri.EscapeDataString(query.Text)}&page={page}&page_size={PageSize}";
        var json = await Web.Http.GetFromJsonAsync<JsonNode>(url, ct);
        var results = new List<WallpaperResult>();
        foreach (var r in json?["results"]?.AsArray() ?? [])
        {
            var image = (string)r!["url"]!;
            results.Add(new WallpaperResult
            {
                Source = Name,
                Id = (string)r["id"]!,
                Title = WallpaperResult.PlainText((string?)r["title"] ?? "Untitled"),
                Creator = WallpaperResult.PlainText((string?)r["creator"] ?? ""),
                License = LicenseName((string)r["license"]!, (string?)r["license_version"]),
                LicenseUrl = (string?)r["license_url"],
                PageUrl = (string?)r["foreign_landing_url"] ?? image,
                ThumbnailUrl = (string?)r["thumbnail"] ?? image,
                ImageUrl = image,
                Width = (int?)r["width"] ?? 0,
                Height = (int?)r["height"] ?? 0,
                FileSize = (long?)r["filesize"] ?? 0,
            });
        }
        return new WallpaperPage(results, page < ((int?)json?["page_count"] ?? 0));
    }

    /// <summary>
    /// Openverse names licences by code ("by-sa", "cc0", "pdm"); the gallery shows the names
    /// people know, which is also what WallpaperResult.NeedsCredit reads.
    /// </summary>
    static string LicenseName(string code, string? version) => code switch
    {
        "cc0" => "CC0",
        "pdm" => "Public Domain Mark",
        _ => "CC " + code.ToUpperInvariant(),
    } + (string.IsNullOrEmpty(version) ? "" : " " + version);
}
