namespace DesktopIcons.Vision;

using DesktopIcons.Analysis;
using OpenCvSharp;
using System.Diagnostics;

/// <summary>The on-device <see cref="IVisionModels"/>: whichever models are installed, loaded lazily.
/// A model that is not installed contributes nothing.</summary>
public sealed class LocalVisionModels(ModelStore? store = null) : IVisionModels, IDisposable
{
    private readonly ModelStore _store = store ?? new ModelStore(null);
    private DepthAnything? _depth; private bool _depthTried;
    private MobileSam? _sam; private bool _samTried;
    private Florence2? _florence; private bool _florenceTried;

    /// <summary>Every failure a model ran into, captured rather than swallowed, so a caller that got
    /// nothing back can say why.</summary>
    public List<string> Errors { get; } = [];

    /// <summary>Milliseconds spent in each stage since construction, so a slow stage is named rather than
    /// the whole pass merely "taking longer".</summary>
    public Dictionary<string, long> Timings { get; } = [];

    /// <summary>Keep each model resident between pictures rather than loading it again for every one,
    /// at the cost of holding its memory for the whole session.</summary>
    public bool KeepLoaded { get; init; }

    /// <summary>True once the depth model is installed.</summary>
    public bool HasDepth => _store.IsInstalled(ModelCatalog.Depth);
    /// <summary>True once the segmentation model is installed.</summary>
    public bool HasSegmentation => _store.IsInstalled(ModelCatalog.MobileSam);
    /// <summary>True once the description model is installed.</summary>
    public bool HasDescription => _store.IsInstalled(ModelCatalog.Florence2);
    /// <summary>True once something is installed - the pass is then worth running at all.</summary>
    public bool HasAny => HasDepth || HasSegmentation || HasDescription;

    private readonly Dictionary<string, string> _devices = new();

    /// <summary>What ran, for the record - "depth on CUDA, segmentation on CPU". Devices are recorded as
    /// each model loads, so this is only complete once everything has run.</summary>
    public string Describe()
    {
        var ran = _devices.Select(d => $"{d.Key} on {d.Value}").ToList();
        if (ran.Count == 0)
            return "no AI models loaded";
        return string.Join(", ", ran) + " (" + string.Join(", ", Timings.Select(t => $"{t.Key} {t.Value} ms")) + ")";
    }

    /// <summary>Time one stage into <see cref="Timings"/> - on success and on failure alike, because a stage
    /// that threw still took that long.</summary>
    private T? Try<T>(string stage, Func<T> action) where T : class
    {
        var watch = Stopwatch.StartNew();
        // A failure is recorded in Errors and turned into null, so callers cannot tell "not
        // installed" from "failed" without reading Errors.
        try          { return action(); }
        catch (Exception e) { Errors.Add($"{stage} failed: {e.GetType().Name}: {e.Message}"); return null; }
        finally      { Timings[stage] = Timings.GetValueOrDefault(stage) + watch.ElapsedMilliseconds; }
    }

    /// <summary>Monocular depth from the depth model, or null when it is not installed or failed.</summary>
    public Mat? EstimateDepth(Mat bgr)
    {
        // The tried flag stops a missing or failed model from being loaded again for every
        // picture. It is cleared only after a successful run with KeepLoaded off, so that case
        // loads afresh next time.
        if (!_depthTried)
        {
            _depthTried = true;
            if (HasDepth) Try("depth load", () => _depth = new(_store.PathOf(ModelCatalog.Depth, ModelCatalog.Depth.Files[0])));
            if (_depth is not null) _devices["depth"] = _depth.Device;
        }
        if (_depth is null)
            return null;
        // The finally releases the model even when the run failed. Resetting the flag lets the
        // next picture load it again.
        try             { return Try("depth run", () => _depth.Estimate(bgr)); }
        finally         { if (!KeepLoaded) { _depth.Dispose(); _depth = null; _depthTried = false; } }
    }

    /// <summary>Mobile SAM - the encoder runs here, prompts are answered from the result.</summary>
    public IPromptSegmenter? Segment(Mat bgr)
    {
        if (!_samTried)
        {
            _samTried = true;
            var model = ModelCatalog.MobileSam;
            // Files are passed in the order the constructor takes them: encoder first, then
            // decoder.
            if (HasSegmentation) Try("segmentation load", () => _sam = new(_store.PathOf(model, model.Files[0]), _store.PathOf(model, model.Files[1])));
            if (_sam is not null) _devices["segmentation"] = _sam.Device;
        }
        // Unlike depth and labels, segmentation is never released after a call, whatever
        // KeepLoaded says. The returned prompter runs this model's decoder for every later prompt.
        return _sam is null ? null : Try("segmentation encode", () => _sam.Encode(bgr));
    }

    /// <summary>Florence-2 in three generations: a caption, object detection over the whole picture, and -
    /// when phrases are given - grounding of those phrases.</summary>
    public SceneDescription? Describe(Mat bgr, IReadOnlyList<string> phrases)
    {
        if (!_florenceTried)
        {
            _florenceTried = true;
            var m = ModelCatalog.Florence2;
            if (HasDescription) Try("labels load", () => _florence = new(_store.PathOf(m, m.Files[0]), _store.PathOf(m, m.Files[1]), _store.PathOf(m, m.Files[2]), _store.PathOf(m, m.Files[3]), _store.PathOf(m, m.Files[4])));
            if (_florence is not null) _devices["labels"] = _florence.Device;
        }
        if (_florence is null)
            return null;

        var florence = _florence;               // narrowed for the lambdas below, which don't carry nullability
        // The finally also runs on the early return when encoding fails, so the model is released
        // on every path.
        try
        {
            var image = Try("labels encode", () => florence.Encode(bgr));
            if (image is null)
                return null;
            return Try("labels generate", () =>
            {
                // The caption first.
                var description = florence.Generate(image, Florence2.Caption, 40).Trim();

                // Object detection over the whole picture.
                var regions = Florence2.ParseRegions(florence.Generate(image, Florence2.ObjectDetection, 256), bgr.Size());

                // Grounding, only when there are phrases to find.
                var found = phrases.Count == 0
                    ? new List<LabelledRegion>()
                    : Florence2.ParseRegions(florence.Generate(image, Florence2.PhraseGrounding(
                        string.Join(" ", phrases.Select(p => p.TrimEnd('.') + "."))), 256), bgr.Size());

                return new SceneDescription(description, regions, found);
            });
        }
        finally { if (!KeepLoaded) { florence.Dispose(); _florence = null; _florenceTried = false; } }
    }

    /// <summary>Release the loaded models.</summary>
    public void Dispose()
    {
        // With KeepLoaded off, depth and labels are already null after their runs, so only
        // resident models are released here.
        _depth?.Dispose();
        _sam?.Dispose();
        _florence?.Dispose();
    }
}
