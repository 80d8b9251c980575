/*
 * Checks the layout rules that need no desktop: dragging icons in a LayoutDraft, sampling a
 * CostField, sorting icons into categories, fitting a wallpaper to the screen, installing
 * wallpapers, saving a LayoutSnapshot, and WallpaperAnalyzer's circle fit, run splitting and label
 * test. The file-system tests work in fresh temp folders and delete what they create.
 */
using DesktopIcons.Analysis;
using DesktopIcons.Core;
using OpenCvSharp;

namespace DesktopIcons.Tests.Analysis;

public class LayoutRulesTests
{
    /// <summary>
    /// The clamp asserted below, (-50, 900) to (50, 550) in a 1000 by 600 area, shows the 50 margin
    /// these metrics give.
    /// </summary>
    static readonly IconMetrics M = new(100, 100, 48);

    static LayoutDraft Draft() => new([("a", new Point2f(100, 100)), ("b", new Point2f(300, 100)), ("c", new Point2f(500, 100))],
        M, new Rect(0, 0, 1000, 600));

    [Fact]
    public void Draft_MovesSwapsClampsRefusesAndUndoes()
    {
        var draft = Draft();
        // Move gives an empty string for a plain move, the other icon's name for a swap and null
        // for a refusal.
        Assert.Equal("", draft.Move("a", new Point2f(100, 400)));
        // Landing 10 off c's centre counts as landing on c: b snaps exactly onto c's spot and c
        // moves to b's old one.
        Assert.Equal("c", draft.Move("b", new Point2f(510, 90)));
        Assert.Equal(new Point2f(500, 100), draft.Centres["b"]);
        Assert.Equal(new Point2f(300, 100), draft.Centres["c"]);
        // Dropped past the edge: the centre stays half a cell inside the work area.
        Assert.Equal("", draft.Move("a", new Point2f(-50, 900)));
        Assert.Equal(new Point2f(50, 550), draft.Centres["a"]);
        // Half overlapping another icon without landing on it: refused.
        Assert.Null(draft.Move("a", new Point2f(370, 160)));
        Assert.Null(draft.Move("nobody", new Point2f(10, 10)));
        // Refusals add no edit, and the swap counts as one.
        Assert.Equal(3, draft.Edits);
        while (draft.Undo()) { }
        Assert.Equal(new Point2f(100, 100), draft.Centres["a"]);
        Assert.Equal(new Point2f(300, 100), draft.Centres["b"]);
        Assert.False(draft.CanUndo);
    }

    [Fact]
    public void Draft_SwapRefusedWhenTheVacatedSpotIsTaken()
    {
        // c overlaps a's spot, so b cannot be swapped into it.
        var draft = new LayoutDraft([("a", new Point2f(100, 100)), ("b", new Point2f(400, 100)), ("c", new Point2f(150, 150))],
            M, new Rect(0, 0, 1000, 600));
        Assert.Null(draft.Move("a", new Point2f(400, 100)));
        Assert.False(draft.CanUndo);
    }

    [Fact]
    public void CostField_MeanAndAtAtTheEdges()
    {
        // Two rows of [0, 1], with 0.5 mapping pixels to cells: the 4 by 4 rect spans all four
        // cells (mean 0.5), and the rect from x = 2 spans only the right column (mean 1).
        var field = new CostField([0, 1, 0, 1], 2, 2, 0.5);
        Assert.Equal(0.5, field.Mean(new Rect2f(0, 0, 4, 4)), 6);
        Assert.Equal(1.0, field.Mean(new Rect2f(2, 0, 2, 4)), 6);
        Assert.Equal(1.0, field.Mean(new Rect2f(50, 50, 4, 4)));   // off the field: worst
        // x = 100 clamps to column 1 and y = -100 to row 0, a cell holding 1.
        Assert.Equal(1f, field.At(100, -100));                      // clamps to the nearest edge
    }

    /// <summary>
    /// Paths under C:\nowhere do not exist, so each case rests on the parsing name, its extension
    /// and the display name; "vscode" written as one word falls back to Apps.
    /// </summary>
    [Theory]
    [InlineData("Recycle Bin", "::{645FF040-5081-101B-9F08-00AA002F954E}", IconCategory.System)]
    [InlineData("Report", "C:\\nowhere\\Report.pdf", IconCategory.Documents)]
    [InlineData("Microsoft Edge", "C:\\nowhere\\Microsoft Edge.lnk", IconCategory.Browsers)]
    [InlineData("Steam", "C:\\nowhere\\Steam.url", IconCategory.Games)]
    [InlineData("VS Code", "C:\\nowhere\\VS Code.lnk", IconCategory.DevTools)]
    [InlineData("vscode", "C:\\nowhere\\vscode.lnk", IconCategory.Apps)]
    [InlineData("Notes", "C:\\nowhere\\Notes", IconCategory.Folders)]
    public void Categorize_ByKindThenKeywordThenFallback(string name, string parsing, IconCategory expected) =>
        Assert.Equal(expected, IconCategorizer.Categorize(new DesktopIcon(name, parsing, 0, 0)));

    [Fact]
    public void Categorize_RealFolderBeatsKeyword()
    {
        // The folder's name only starts with "Steam", but because it exists it is Folders, not
        // Games.
        var dir = Directory.CreateTempSubdirectory("Steam").FullName;
        try { Assert.Equal(IconCategory.Folders, IconCategorizer.Categorize(new DesktopIcon("Steam", dir, 0, 0))); }
        finally { Directory.Delete(dir); }
    }

    [Theory]
    [InlineData(WallpaperFit.Fill, 0)]      // 1000x500 on 400x300: scaled to 600x300, sides cropped
    [InlineData(WallpaperFit.Fit, 50)]      // scaled to 400x200: bars above and below
    [InlineData(WallpaperFit.Stretch, 0)]
    [InlineData(WallpaperFit.Center, 0)]
    [InlineData(WallpaperFit.Tile, 0)]
    public void RenderToScreen_EachFit(WallpaperFit fit, int barTop)
    {
        using var picture = new Mat(500, 1000, MatType.CV_8UC3, new Scalar(200, 100, 50));
        using var screen = WallpaperSource.RenderToScreen(picture, new Size(400, 300), fit);
        Assert.Equal(new Size(400, 300), screen.Size());
        // Item0 is the blue byte: 0 at row 25 inside a 50-row Fit bar, otherwise 200 at row 0
        // where the picture reaches the edge.
        Assert.Equal(barTop > 0 ? 0 : 200, screen.At<Vec3b>(barTop / 2, 200).Item0);
        Assert.Equal(200, screen.At<Vec3b>(150, 200).Item0);
    }

    [Fact]
    public void Install_NamesByContentAndReencodesOtherFormats()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var picture = new Mat(20, 30, MatType.CV_8UC3, new Scalar(1, 2, 3));
        var tiff = Path.Combine(dir, "My Photo (1).tiff");
        Cv2.ImWrite(tiff, picture);
        var png = Path.Combine(dir, "same.png");
        Cv2.ImWrite(png, picture);

        // The same TIFF installs to one path; the name loses the spaces and brackets, gains a
        // 12-hex-digit suffix and turns .jpg, while the PNG stays .png.
        var installed = WallpaperSource.Install(tiff);
        var again = WallpaperSource.Install(tiff);
        var other = WallpaperSource.Install(png);
        try
        {
            Assert.Equal(installed, again);
            Assert.Matches(@"MyPhoto1-[0-9a-f]{12}\.jpg$", installed);
            Assert.EndsWith(".png", other);
            using var back = WallpaperSource.Load(installed);
            Assert.Equal(new Size(30, 20), back.Size());
            Assert.Throws<InvalidDataException>(() => WallpaperSource.Decode("not a picture"u8.ToArray()));
        }
        finally
        {
            File.Delete(installed); File.Delete(other); Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void LayoutSnapshot_SavedAndLoadedKeepsEverything()
    {
        var snapshot = new LayoutSnapshot
        {
            Icons = [new DesktopIcon("Notes", @"C:\Users\me\Desktop\Notes", 10, 20), new DesktopIcon("This PC", "::{20D04FE0}", 110, 20)],
            PreviousWallpaper = new WallpaperSetting(@"C:\pics\old.jpg", "10", "0"),
        };
        // The nested folder does not exist yet, so Save has to create it.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nested", "layout.json");
        snapshot.Save(path);
        var loaded = LayoutSnapshot.Load(path);
        Assert.Equal(snapshot.Icons, loaded.Icons);
        Assert.Equal(snapshot.PreviousWallpaper, loaded.PreviousWallpaper);
        Assert.Equal(snapshot.CapturedAt, loaded.CapturedAt);
    }

    [Fact]
    public void FitCircle_FitsARimAndRefusesALine()
    {
        // Twelve points 30 degrees apart at radius 50 around (100, 80), stored as integers, so
        // only rounded values and a residual under 1 are checked.
        var rim = Enumerable.Range(0, 12).Select(i => new Point(100 + 50 * Math.Cos(i * Math.PI / 6), 80 + 50 * Math.Sin(i * Math.PI / 6))).ToList();
        Assert.True(WallpaperAnalyzer.FitCircle(rim, out var cx, out var cy, out var r, out var resid));
        Assert.Equal((100, 80, 50), (Math.Round(cx), Math.Round(cy), Math.Round(r)));
        Assert.True(resid < 1);
        Assert.False(WallpaperAnalyzer.FitCircle([new Point(0, 0), new Point(5, 5), new Point(10, 10)], out _, out _, out _, out _));
    }

    [Fact]
    public void SplitRuns_KeepsFeasibleRunsLongEnough_AndJoinsARunAcrossALoopsStart()
    {
        var line = Enumerable.Range(0, 10).Select(i => new Point2f(i * 10, 0)).ToList();
        // Points 3 and 4 are blocked: 0..2 is 20 long, 5..9 is 40 long.
        var open = WallpaperAnalyzer.SplitRuns(line, closed: false, p => p.X is not (30 or 40), minLength: 30);
        // PathLength of the surviving run is its four 10-long steps.
        Assert.Equal([50f, 60, 70, 80, 90], Assert.Single(open).Select(p => p.X));
        Assert.Equal(40, WallpaperAnalyzer.PathLength(open[0]));
        // On a loop, 7..9 and 0..1 are one run.
        var loop = WallpaperAnalyzer.SplitRuns(line, closed: true, p => p.X is not (20 or 30 or 40 or 50 or 60), minLength: 0);
        // With points 2..6 blocked, 7..9 and 0..1 remain, and they are joined across the loop's
        // start in order from 70.
        Assert.Equal([70f, 80, 90, 0, 10], Assert.Single(loop).Select(p => p.X));
    }

    /// <summary>
    /// The space-separated label matches as whole words; the hyphen- and underscore-joined one does
    /// not.
    /// </summary>
    [Theory]
    [InlineData("a brown dog", true)]
    [InlineData("old-wooden_shelf", false)]
    public void IsSubjectLabel_MatchesWholeWords(string label, bool subject) =>
        Assert.Equal(subject, WallpaperAnalyzer.IsSubjectLabel(label));
}
