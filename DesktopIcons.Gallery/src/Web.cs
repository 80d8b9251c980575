namespace DesktopIcons.Gallery;

/// <summary>What the providers share for reaching the picture libraries.</summary>
internal static class Web
{
    /// <summary>One client for every search: the libraries ask callers to name themselves.</summary>
    public static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DeskIcons/0.1");
        return http;
    }

    /// <summary>
    /// The public host, or DESKICONS_WEB_ROOT when set, so that runs and tests can be pointed at a
    /// stand-in serving the same paths.
    /// </summary>
    public static string Root(string publicHost) =>
        Environment.GetEnvironmentVariable("DESKICONS_WEB_ROOT")?.TrimEnd('/') ?? publicHost;
}
