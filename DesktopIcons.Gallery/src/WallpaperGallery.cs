namespace DesktopIcons.Gallery;

/// <summary>One search of one source: the words that source is asked.</summary>
public sealed record WallpaperFeed(string Source, string Query);

/// <summary>
/// A subject to browse, such as "Cats & Dogs", with the searches that find it on each source
/// that has it. A class, so a control's Tag can be read back with <c>as</c>.
/// </summary>
public sealed class WallpaperCategory(string group, string name, IReadOnlyList<WallpaperFeed> feeds)
{
    public string Group { get; } = group;
    public string Name { get; } = name;
    public IReadOnlyList<WallpaperFeed> Feeds { get; } = feeds;
}

/// <summary>
/// Searches openly licensed picture libraries side by side, a page of each at a time, keeping
/// only pictures big enough and shaped right for the screen.
/// </summary>
public sealed class WallpaperGallery
{
    const string Commons = "Wikimedia Commons", Openverse = "Openverse", Nasa = "NASA";

    static readonly IWallpaperProvider[] Providers = [new CommonsProvider(), new OpenverseProvider(), new NasaProvider()];

    public static IReadOnlyList<string> AllSources { get; } = [.. Providers.Select(p => p.Name)];

    /// <summary>Typed words go to every source: each holds pictures the others don't.</summary>
    public static IReadOnlyList<string> DefaultSources => AllSources;

    /// <summary>
    /// The subjects offered before anything is typed, by tab. Space is NASA's; the rest are
    /// searched where photographers share their work.
    /// </summary>
    public static IReadOnlyList<WallpaperCategory> Categories { get; } =
    [
        new("Nature", "Mountains", [new(Commons, "mountain landscape"), new(Openverse, "mountains")]),
        new("Nature", "Forests", [new(Commons, "forest"), new(Openverse, "forest")]),
        new("Nature", "Beaches", [new(Commons, "beach"), new(Openverse, "beach")]),
        new("Animals", "Cats & Dogs", [new(Commons, "cat"), new(Commons, "dog"), new(Openverse, "cat"), new(Openverse, "dog")]),
        new("Animals", "Birds", [new(Commons, "bird"), new(Openverse, "bird")]),
        new("Animals", "Wildlife", [new(Commons, "wildlife"), new(Openverse, "wildlife")]),
        new("Space", "Earth from orbit", [new(Nasa, "earth from space"), new(Commons, "earth from space")]),
        new("Space", "Nebulae", [new(Nasa, "nebula"), new(Commons, "nebula")]),
        new("Space", "The Moon", [new(Nasa, "moon"), new(Commons, "moon surface")]),
        new("Cities", "Skylines", [new(Commons, "skyline"), new(Openverse, "city skyline")]),
        new("Cities", "Bridges", [new(Commons, "bridge"), new(Openverse, "bridge")]),
        new("Cities", "Night streets", [new(Commons, "street night"), new(Openverse, "street night")]),
    ];

    public Search Start(WallpaperQuery query, IReadOnlyList<WallpaperFeed> feeds) =>
        new(query, [.. feeds.Select(f => new Search.Feed(f, Providers.First(p => p.Name == f.Source)))]);

    /// <summary>
    /// One running search over several feeds. Each call to NextAsync takes the next page of every
    /// feed that has more, so sources fill in together rather than one after another.
    /// </summary>
    public sealed class Search
    {
        internal sealed class Feed(WallpaperFeed what, IWallpaperProvider provider)
        {
            public WallpaperFeed What { get; } = what;
            public IWallpaperProvider Provider { get; } = provider;
            public int Page { get; set; }
            public bool Done { get; set; }
        }

        private readonly WallpaperQuery _query;
        private readonly IReadOnlyList<Feed> _feeds;
        // Keys already handed out, so a picture two libraries share is shown once.
        private readonly HashSet<string> _seen = [];
        private readonly List<string> _problems = [];

        internal Search(WallpaperQuery query, IReadOnlyList<Feed> feeds)
        {
            _query = query;
            _feeds = feeds;
        }

        public bool HasMore => _feeds.Any(f => !f.Done);

        /// <summary>A source that failed, and why; its feed stops while the others go on.</summary>
        public IReadOnlyList<string> Problems => _problems;

        /// <summary>
        /// May be empty while HasMore is still true, when a whole page was too small or already
        /// seen. Only cancellation is thrown.
        /// </summary>
        public async Task<IReadOnlyList<WallpaperResult>> NextAsync(CancellationToken ct)
        {
            var pages = await Task.WhenAll(_feeds.Where(f => !f.Done).Select(f => NextPageAsync(f, ct)));
            return [.. pages.SelectMany(p => p).Where(Fits).Where(r => _seen.Add(r.Key))];
        }

        private async Task<IReadOnlyList<WallpaperResult>> NextPageAsync(Feed feed, CancellationToken ct)
        {
            try
            {
                var page = await feed.Provider.SearchAsync(_query with { Text = feed.What.Query }, ++feed.Page, ct);
                feed.Done = !page.HasMore;
                return page.Results;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                feed.Done = true;
                lock (_problems) _problems.Add($"{feed.What.Source}: {ex.Message}");
                return [];
            }
        }

        /// <summary>
        /// A size of 0 is unknown (NASA's search tells none), so only a known size can rule a
        /// picture out.
        /// </summary>
        private bool Fits(WallpaperResult r) =>
            r is { Width: 0, Height: 0 }
            || (r.Width >= _query.MinWidth && r.Height >= _query.MinHeight
                && r.Aspect >= _query.MinAspect && r.Aspect <= _query.MaxAspect);
    }
}
