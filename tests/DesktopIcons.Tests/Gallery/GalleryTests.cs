/*
 * Runs wallpaper searches against local picture libraries. Libraries draws pictures into folders
 * under a temp directory, serves them through WebStandIn and points DESKICONS_WEB_ROOT at that
 * server. Each test drains a WallpaperGallery.Search by calling NextAsync until HasMore is false.
 * Because the variable is process-wide, both test classes sit in the "web" collection, so xUnit
 * runs them one at a time. Dispose clears the variable before stopping the server and deleting the
 * folder.
 */
using DesktopIcons.Gallery;
using DesktopIcons.Stubs;
using OpenCvSharp;

namespace DesktopIcons.Tests.Gallery;

/// <summary>
/// Picture libraries in a temp folder, drawn here, served by the stand-in that DESKICONS_WEB_ROOT
/// points at: commons/ for Commons (and Openverse), flickr/ for Openverse, nasa/ for NASA.
/// </summary>
sealed class Libraries : IDisposable
{
    /// <summary>
    /// The 320 by 180 here matches the minimum that every non-NASA result is checked against below.
    /// </summary>
    public static readonly WallpaperQuery Query = new("", 320, 180);

    readonly string _folder = Directory.CreateTempSubdirectory("gallery").FullName;
    readonly WebStandIn _server;

    public Libraries(params string[] libraries)
    {
        // Only the named libraries get a folder; a library left out has none, which the NASA feed
        // reports as a problem below.
        foreach (var library in libraries) Directory.CreateDirectory(Path.Combine(_folder, "gallery", library));
        _server = WebStandIn.Start(_folder);
        Environment.SetEnvironmentVariable("DESKICONS_WEB_ROOT", _server.Root);
    }

    /// <summary>A width x height picture, PNG or JPEG by the name's extension.</summary>
    public Libraries Add(string library, string name, int width, int height)
    {
        using var m = new Mat(height, width, MatType.CV_8UC3, new Scalar(30, 90, 160));
        // Each picture is blue with a white disc whose radius is a third of the shorter side; Add
        // returns this so calls chain.
        Cv2.Circle(m, new Point(width / 2, height / 2), Math.Min(width, height) / 3, Scalar.White, -1);
        Cv2.ImWrite(Path.Combine(_folder, "gallery", library, name), m);
        return this;
    }

    public static async Task<List<WallpaperResult>> All(WallpaperGallery.Search search)
    {
        var all = new List<WallpaperResult>();
        while (search.HasMore) all.AddRange(await search.NextAsync(default));
        return all;
    }

    /// <summary>
    /// Builds one feed of the same words for each default source.
    /// </summary>
    public static WallpaperGallery.Search Words(string words) =>
        new WallpaperGallery().Start(Query, [.. WallpaperGallery.DefaultSources.Select(s => new WallpaperFeed(s, words))]);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DESKICONS_WEB_ROOT", null);
        _server.Dispose();
        Directory.Delete(_folder, true);
    }
}

[Collection("web")]
public class GalleryJobsTests
{
    [Fact]
    public async Task SearchByWords_PagesThroughAllThreeSources()
    {
        using var libs = new Libraries("commons", "flickr", "nasa");
        // 25 on Commons makes two pages of 20; Openverse finds those too, plus its own.
        for (var i = 0; i < 25; i++) libs.Add("commons", $"cat {i:00}.png", 400, 225);
        libs.Add("commons", "cat tiny.png", 160, 90).Add("flickr", "cat.jpg", 480, 270).Add("flickr", "dog.jpg", 480, 270)
            .Add("nasa", "cat nebula.png", 64, 64);

        var search = Libraries.Words("cat");
        var results = await Libraries.All(search);

        Assert.False(search.HasMore);
        Assert.Empty(search.Problems);
        // The 27 results are the 25 Commons cats, Openverse's cat.jpg and NASA's 64 by 64 nebula.
        // The tiny cat is under 320 wide, dog.jpg does not match, and Openverse's copies of
        // Commons pictures are dropped as duplicates.
        Assert.Equal(27, results.Count);
        Assert.Equal(results.Count, results.Select(r => r.Key).Distinct().Count());
        Assert.Equal(WallpaperGallery.AllSources.Order(), results.Select(r => r.Source).Distinct().Order());
        Assert.All(results.Where(r => r.Source != "NASA"), r => Assert.True(r.Width >= 320 && r.Height >= 180));
        var commons = results.First(r => r.Source == "Wikimedia Commons");
        // Commons pictures carry CC BY-SA 4.0 and need credit; the one Openverse result is the
        // flickr picture, under CC BY 2.0.
        Assert.Equal(("Stand-in", "CC BY-SA 4.0", true), (commons.Creator, commons.License, commons.NeedsCredit));
        Assert.Equal("CC BY 2.0", results.Single(r => r.Source == "Openverse").License);
        // Each picture and thumbnail link leads to the picture's bytes.
        using var http = new HttpClient();
        // One result per source is enough to show each link serves bytes.
        foreach (var r in results.DistinctBy(r => r.Source))
        {
            Assert.NotEmpty(await http.GetByteArrayAsync(r.ImageUrl));
            Assert.NotEmpty(await http.GetByteArrayAsync(r.ThumbnailUrl));
        }
    }

    [Theory]
    [InlineData("Cats & Dogs")]
    [InlineData("Nebulae")]
    public async Task SearchCategory_AsksOnlyTheSourcesItNames(string name)
    {
        using var libs = new Libraries("commons", "flickr", "nasa");
        foreach (var library in new[] { "commons", "flickr", "nasa" })
            libs.Add(library, "cat.png", 400, 225).Add(library, "dog.png", 400, 225).Add(library, "nebula.png", 400, 225);
        var category = WallpaperGallery.Categories.Single(c => c.Name == name);

        var results = await Libraries.All(new WallpaperGallery().Start(Libraries.Query, category.Feeds));

        // Only the sources the category's feeds name appear among the results.
        Assert.Equal(category.Feeds.Select(f => f.Source).Distinct().Order(), results.Select(r => r.Source).Distinct().Order());
    }

    [Fact]
    public async Task FailingSource_IsAProblem_AndTheOthersStillAnswer()
    {
        // No nasa/ folder: NASA's stand-in answers 500.
        using var libs = new Libraries("commons", "flickr").Add("commons", "moon.png", 400, 225).Add("flickr", "moon.jpg", 400, 225);

        var search = Libraries.Words("moon");
        var results = await Libraries.All(search);

        // There is exactly one problem, prefixed with the failing source's name.
        Assert.StartsWith("NASA: ", Assert.Single(search.Problems));
        Assert.Equal(["Openverse", "Wikimedia Commons"], results.Select(r => r.Source).Order());
    }
}

[Collection("web")]
public class GalleryRulesTests
{
    /// <summary>
    /// Aspect is width over height: 500 by 200 is 2.5 and kept, 900 by 300 is 3 and dropped, and
    /// 400 by 400 is 1. 300 by 200 has aspect 1.5 but is under 320 wide.
    /// </summary>
    [Theory]
    [InlineData("commons", 400, 225, true)]
    [InlineData("commons", 500, 200, true)] // exactly MaxAspect 2.5
    [InlineData("flickr", 400, 400, false)] // square, under MinAspect 1.2
    [InlineData("commons", 900, 300, false)] // 3:1, over MaxAspect
    [InlineData("flickr", 300, 200, false)] // narrower than MinWidth
    [InlineData("nasa", 100, 100, true)] // NASA tells no size, so none rules it out
    public async Task SizeAndAspectLimits(string library, int width, int height, bool kept)
    {
        using var libs = new Libraries("commons", "flickr", "nasa").Add(library, "pic.png", width, height);
        Assert.Equal(kept ? 1 : 0, (await Libraries.All(Libraries.Words("pic"))).Count);
    }

    [Fact]
    public async Task APageOfMisfits_ComesBackEmpty_WhileMoreRemain()
    {
        using var libs = new Libraries("commons", "flickr", "nasa");
        // Twenty 200 by 100 pictures fill the first page of 20 and all fail the size limit, so
        // that page comes back empty while sea 99 waits on the second.
        for (var i = 0; i < 20; i++) libs.Add("commons", $"sea {i:00}.png", 200, 100);
        libs.Add("commons", "sea 99.png", 400, 225);
        var search = new WallpaperGallery().Start(Libraries.Query, [new WallpaperFeed("Wikimedia Commons", "sea")]);

        Assert.Empty(await search.NextAsync(default));
        Assert.True(search.HasMore);
        Assert.Single(await search.NextAsync(default));
        Assert.False(search.HasMore);
    }

    [Fact]
    public async Task PictureSharedByLibraries_ComesOnce_FromTheFirstFeed()
    {
        // Commons' cat-and-dog is found by all four feeds of the category: Commons and Openverse, cat and dog.
        using var libs = new Libraries("commons", "flickr", "nasa").Add("commons", "cat and dog.png", 400, 225).Add("flickr", "dog.jpg", 400, 225);
        var category = WallpaperGallery.Categories.Single(c => c.Name == "Cats & Dogs");

        var results = await Libraries.All(new WallpaperGallery().Start(Libraries.Query, category.Feeds));

        // Four feeds find the cat-and-dog picture, but it comes once, from Commons, the first
        // feed; Openverse adds only the flickr dog.
        Assert.Equal([("cat and dog", "Wikimedia Commons"), ("dog", "Openverse")], results.Select(r => (r.Title, r.Source)).Order());
    }

    [Fact]
    public async Task Cancelling_Throws_AndIsNoProblem()
    {
        using var libs = new Libraries("commons", "flickr", "nasa").Add("commons", "owl.png", 400, 225);
        var search = Libraries.Words("owl");

        // A token already cancelled makes NextAsync throw, and the cancellation is not recorded
        // among the problems.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => search.NextAsync(new CancellationToken(true)));
        Assert.Empty(search.Problems);
    }
}
