/*
 * Runs LocalVisionModels over a ModelStore in a temp folder that TinyModels fills with small ONNX
 * graphs, covering depth estimation, the depth stage inside WallpaperAnalyzer, prompted
 * segmentation and the reporting of models that fail to load. Each test first writes the models it
 * needs and only then constructs LocalVisionModels over the store. It then feeds in a synthetic
 * picture from Picture. xUnit makes a new instance per test, so each test gets its own scratch
 * folder, deleted in Dispose.
 */
using DesktopIcons.Analysis;
using DesktopIcons.Vision;
using OpenCvSharp;

namespace DesktopIcons.Tests.Vision;

/// <summary>The local models over a store of tiny stand-in models, each at its pinned size.</summary>
public sealed class LocalVisionModelsTests : IDisposable
{
    readonly TinyModels.Scratch _dir = new();
    readonly ModelStore _store;

    public LocalVisionModelsTests() => _store = new ModelStore(_dir.Path);

    /// <summary>A bright disc on a dark ground.</summary>
    static Mat Picture(int width = 160, int height = 120)
    {
        // The ground is gray 30 and the disc is filled (thickness -1) at 230, with radius
        // height/4; at the default 160x120 it is centred at (80,60) with radius 30.
        var picture = new Mat(height, width, MatType.CV_8UC3, Scalar.All(30));
        Cv2.Circle(picture, new Point(width / 2, height / 2), height / 4, Scalar.All(230), -1);
        return picture;
    }

    [Fact]
    public void Depth_MapHasThePictureSize()
    {
        TinyModels.Depth(_store);
        using var models = new LocalVisionModels(_store);
        using var picture = Picture();
        using var depth = models.EstimateDepth(picture);
        Assert.NotNull(depth);
        Assert.Equal(picture.Size(), depth.Size());
        // At takes row then column, so (60,80) is the disc centre and (5,5) a ground corner;
        // TinyModels' depth model is the channel mean, so the brighter disc must read higher.
        Assert.True(depth.At<float>(60, 80) > depth.At<float>(5, 5));
    }

    [Fact]
    public void Analyzer_RunsItsDepthStage()
    {
        TinyModels.Depth(_store);
        using var models = new LocalVisionModels(_store);
        using var picture = Picture(320, 200);
        var stages = new List<AnalysisStage>();
        // The screen size and the work area both equal the picture, and Progress gathers every
        // stage the analyzer reports.
        using var scene = WallpaperAnalyzer.Analyze(picture, WallpaperFit.Fill, picture.Size(), new Rect(0, 0, 320, 200),
            IconMetrics.Default, new AnalyzerOptions { Vision = models, Progress = stages.Add });
        Assert.Contains(AnalysisStage.Depth, stages);
        // A depth note without "not available" shows the model actually ran, not just that the
        // stage was entered.
        Assert.Contains(scene.Notes, n => n.StartsWith("depth:") && !n.Contains("not available"));
        Assert.StartsWith("depth on CPU", models.Describe());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Segment_GivesAMaskOfThePictureSize(bool rawImageEncoder)
    {
        // This switches between the padded 1024x1024 encoder and the one taking a raw [h,w,3]
        // image, so both input paths of Segment are tested.
        TinyModels.Sam(_store, rawImageEncoder);
        using var models = new LocalVisionModels(_store);
        using var picture = Picture();
        using var prompter = models.Segment(picture);
        Assert.NotNull(prompter);
        // The prompt is a 60x60 box around the disc plus one point at its centre, with the last
        // list left empty.
        var found = prompter.Segment(new Rect(50, 30, 60, 60), [new Point(80, 60)], []);
        Assert.NotNull(found);
        using var mask = found.Value.Mask;
        Assert.Equal(picture.Size(), mask.Size());
        Assert.Equal(2f, found.Value.Confidence);   // the decoder's mean label: point 1, box corners 2 and 3
    }

    [Theory]
    [InlineData(false, "OnnxRuntimeException")]
    [InlineData(true, "missing inputs point_labels")]
    public void Broken_ModelSkipsItsStageAndSaysWhy(bool decoderLacksLabels, string reason)
    {
        TinyModels.Depth(_store);
        TinyModels.Sam(_store, withLabels: !decoderLacksLabels);
        // Without this line the decoder lacks point_labels; with it the decoder is valid but
        // encoder file 0 is zero bytes at its pinned size, so loading it throws.
        if (!decoderLacksLabels) TinyModels.Broken(_store, ModelCatalog.MobileSam, 0);
        using var models = new LocalVisionModels(_store);
        using var picture = Picture();
        Assert.Null(models.Segment(picture));
        // A second call is what lets the single-error check below show that the failure is
        // remembered.
        Assert.Null(models.Segment(picture));
        using var depth = models.EstimateDepth(picture);
        Assert.NotNull(depth);
        var error = Assert.Single(models.Errors);   // a failed model is not loaded again
        Assert.StartsWith("segmentation load failed", error);
        Assert.Contains(reason, error);
        Assert.StartsWith("depth on CPU", models.Describe());
        // Describe lists only models that loaded, so the failed segmentation is absent while depth
        // stays.
        Assert.DoesNotContain("segmentation on", models.Describe());
    }

    public void Dispose() => _dir.Dispose();
}
