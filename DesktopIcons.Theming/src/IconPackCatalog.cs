namespace DesktopIcons.Theming;

/// <summary>One downloadable icon library: where it comes from and how to trust the bytes.</summary>
/// <param name="Id">A stable id used for the on-disk folder; never shown.</param>
public sealed record IconPackInfo(
    string Id,
    string Title,
    string Version,
    string Url,
    long Size,
    string Sha512Base64,
    string License);

/// <summary>The icon libraries the app knows, all fetched rather than bundled.</summary>
public static class IconPackCatalog
{
    /// <summary>
    /// Simple Icons: brand marks as single-path SVGs with their published hex colors, CC0,
    /// fetched once at a fixed version and checked against its SHA-512; extraction accepts
    /// only icons/*.svg, data/*.json and the license and package files, and only under the
    /// install folder. DESKICONS_WEB_ROOT, when set, stands in for the registry's host.
    /// </summary>
    public static readonly IconPackInfo SimpleIcons = new(
        Id: "simple-icons",
        Title: "Simple Icons",
        Version: "16.39.0",
        Url: $"{Environment.GetEnvironmentVariable("DESKICONS_WEB_ROOT") ?? "https://registry.npmjs.org"}/simple-icons/-/simple-icons-16.39.0.tgz",
        Size: 6524551,
        Sha512Base64: "LHSABBcOUtTnBTclT0cNigYQkcYrJQONMD3E3FTIfkg3i2BOH7y8U8dYJapwxODMLgK5QRNlmKGzLZF1gLE6mQ==",
        License: "CC0-1.0");

    /// <summary>The packs offered (one for now).</summary>
    public static IReadOnlyList<IconPackInfo> All { get; } = [SimpleIcons];
}
