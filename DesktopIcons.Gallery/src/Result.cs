/*
 * Holds the data passed between wallpaper search providers and their callers: a query with minimum
 * size and aspect limits, a page of results with a flag for further pages, and each result's
 * metadata. Each result builds its credit line and licence notice from its own fields. Its
 * lower-cased image URL, without the query string, serves as the key for matching the same picture
 * across providers.
 */
namespace DesktopIcons.Gallery;

public sealed record WallpaperResult
{
    public required string Source       { get; init; }
    public required string Id           { get; init; }
    public required string Title        { get; init; }
    public string Creator { get; init; }
    public required string License      { get; init; }
    public string LicenseUrl { get; init; }
    public required string PageUrl      { get; init; }
    public required string ThumbnailUrl { get; init; }
    public required string ImageUrl     { get; init; }
    public int Width  { get; init; }
    public int Height { get; init; }
    public long FileSize { get; init; }

    /// <summary>
    /// Returns 0 when Height is zero or negative, so no division by zero occurs; for example,
    /// 3840×2160 gives about 1.78.
    /// </summary>
    public double Aspect => Height <= 0 ? 0 : (double)Width / Height;

    /// <summary>
    /// The comparison ignores case and checks only the prefix, so "cc by-sa 4.0" also counts.
    /// </summary>
    public bool NeedsCredit =>
        License.StartsWith("CC BY", StringComparison.OrdinalIgnoreCase);

    public string Credit =>
        $"\"{Title}\"{(string.IsNullOrWhiteSpace(Creator) ? "" : " by " + Creator)} · {License} · {Source}";

    /// <summary>The licence notice text for a wallpaper.</summary>
    public string CreditFile()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Title:   {Title}");
        if (!string.IsNullOrWhiteSpace(Creator)) sb.AppendLine($"Author:  {Creator}");
        // The licence URL is added in parentheses only when it is not null.
        sb.AppendLine($"Licence: {License}{(LicenseUrl == null ? "" : " (" + LicenseUrl + ")")}");
        sb.AppendLine($"Source:  {PageUrl}");
        sb.AppendLine($"Found with DeskIcons via {Source}.");
        if (NeedsCredit)
            sb.AppendLine("This licence asks you to credit the author if you share or publish the picture.");
        return sb.ToString();
    }

    /// <summary>For de-duplicating across providers: same picture usually shares a URL.</summary>
    public string Key => NormaliseUrl(ImageUrl);

    internal static string NormaliseUrl(string url)
    {
        var q = url.IndexOf('?');
        var path = q < 0 ? url : url[..q];
        return Uri.UnescapeDataString(path).ToLowerInvariant();
    }

    internal static string PlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Tags become a space rather than nothing so the words on either side stay apart. Decoding
        // comes after stripping, so an encoded "&lt;" stays as text.
        var noTags = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", " ");
        var decoded = System.Net.WebUtility.HtmlDecode(noTags);
        return System.Text.RegularExpressions.Regex.Replace(decoded, @"\s+", " ").Trim();
    }
}

public sealed record WallpaperQuery(
    string Text,
    int MinWidth = 1920, int MinHeight = 1080,
    double MinAspect = 1.2)
{
    public string? Kind { get; init; }
    /// <summary>
    /// Unlike the positional limits, this upper bound can be changed only through an object
    /// initializer.
    /// </summary>
    public double MaxAspect { get; init; } = 2.5;
}

public sealed record WallpaperPage(IReadOnlyList<WallpaperResult> Results, bool HasMore);

public interface IWallpaperProvider
{
    string Name { get; }
    Task<WallpaperPage> SearchAsync(WallpaperQuery query, int page, CancellationToken ct = default);
}
