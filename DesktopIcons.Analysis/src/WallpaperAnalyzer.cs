using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>
/// Turns the screen (the wallpaper rendered at its fit) into a scene analysis: a clutter cost
/// field, a subject cost field (high where the attention is), and the shelves and arcs the
/// wallpaper offers as paths for icons. Everything is computed at a reduced resolution and
/// scaled at the end.
/// </summary>
public static class WallpaperAnalyzer
{
    /// <summary>
    /// Only the exact value "1" turns on the console trace.
    /// </summary>
    private static readonly bool Debug = Environment.GetEnvironmentVariable("DESKICONS_DEBUG") == "1";

    /// <summary>
    /// Subject words: a labelled region only counts as a subject if its label names one of these.
    /// Adding a word here is the way to extend the labelled checks to a new thing.
    /// </summary>
    private static readonly HashSet<string> SubjectWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "person", "people", "man", "woman", "boy", "girl", "child", "baby", "human", "face", "character",
        "animal", "cat", "dog", "bird", "horse", "fox", "wolf", "deer", "bear", "lion", "tiger", "rabbit",
        "owl", "eagle", "fish", "butterfly", "dragon", "dinosaur", "toy", "doll", "robot", "astronaut",
        "car", "motorcycle", "bicycle", "airplane", "aircraft", "helicopter", "ship", "boat", "train",
    };

    private static readonly string[] SurfaceWords = ["shelf", "table", "desk", "counter"];

    /// <summary>DESKICONS_DEBUG_DIR=/some/dir writes each intermediate map there as a PNG.</summary>
    private static readonly string? DebugDir = Environment.GetEnvironmentVariable("DESKICONS_DEBUG_DIR");

    /// <param name="wallpaper">The picture, in original pixels.</param>
    /// <param name="fit">How that picture is fitted to the screen.</param>
    /// <param name="screen">Full screen size in pixels.</param>
    /// <param name="workArea">Usable desktop rectangle in screen pixels.</param>
    /// <param name="metrics">The icon grid.</param>
    public static SceneAnalysis Analyze(Mat wallpaper, WallpaperFit fit, Size screen, Rect workArea, IconMetrics metrics, AnalyzerOptions? options = null)
    {
        var o = options ?? new AnalyzerOptions();
        // OpenCV's global random generator is given a fixed seed, so any randomised OpenCV step
        // gives the same result on every run.
        Cv2.SetTheRNG(24301);

        var screenBgr = WallpaperSource.RenderToScreen(wallpaper, screen, fit);

        // Never above 1, so small screens are not upscaled. With WorkWidth 960, a 2560×1440 screen
        // gives scale 0.375 and a 960×540 work image.
        var scale = Math.Min(1.0, (double)o.WorkWidth / screen.Width);
        var work = new Size((int)Math.Round(screen.Width * scale), (int)Math.Round(screen.Height * scale));

        using var small = new Mat();
        Cv2.Resize(screenBgr, small, work, 0, 0, InterpolationFlags.Area);

        using var gray = new Mat();
        Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
        using var blurred = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(3, 3), 0);

        using var edges = new Mat();
        Cv2.Canny(blurred, edges, 60, 160);

        // Half the smaller cell side in work pixels, at least 5, forced odd for the box and
        // ellipse kernels. For example, a cell of 75×100 at scale 0.5 gives 18, which becomes 19.
        var win = Math.Max(5, (int)(Math.Min(metrics.CellWidth, metrics.CellHeight) * scale / 2)) | 1;

        // Structure the paths are drawn from: level shelves and circular arcs, rasterised into a
        // mask that keeps them out of the subject. Tilted lines are only searched when the vision
        // models can later confirm them as surfaces.
        o.Progress?.Invoke(AnalysisStage.Structure);
        using var structure = new Mat(work, MatType.CV_8UC1, Scalar.All(0));
        var anchorPool = new List<(PathAnchor Anchor, bool Closed)>();
        anchorPool.AddRange(DetectShelves(blurred, edges, scale, screen, metrics,
            minTiltDeg: 0, o.ShelfMaxTiltDeg, structure, win, "shelf").Select(a => (a, false)));
        using var tiltedStructure = new Mat(work, MatType.CV_8UC1, Scalar.All(0));
        // Only runs with vision models, since only labels can confirm a tilted line. The lower
        // bound ShelfMaxTiltDeg leaves out the level lines already found.
        var tilted = o.Vision == null ? [] : DetectShelves(blurred, edges, scale, screen, metrics,
            o.ShelfMaxTiltDeg, o.PerspectiveMaxTiltDeg, tiltedStructure, win, "tilted");
        var arcCircles = new List<SceneCircle>();
        // Arcs are marked Closed, which makes SplitRuns treat them as closed loops.
        anchorPool.AddRange(DetectArcs(blurred, edges, scale, metrics, structure, win, arcCircles)
            .Select(a => (a, true)));

        // Clutter: local edge density and contrast, plus bright areas.
        using var clutter = ComputeClutter(gray, edges, win);

        var notes = new List<string>();
        if (o.Vision != null) o.Progress?.Invoke(AnalysisStage.Depth);
        using var foregroundPrior = o.Vision == null
            ? null
            : ForegroundFromDepth(o.Vision, small, win, notes);
        if (o.Vision != null) o.Progress?.Invoke(AnalysisStage.Description);
        var description = o.Vision == null ? null : DescribeScene(o.Vision, small, notes);

        // Only labelled regions whose label names a subject count as one.
        var named = description?.Objects.Where(r => IsSubjectLabel(r.Label)).ToList() ?? [];

        // A line in perspective counts only where the labels show it lies on a shelf, table or
        // desk; confirmed lines join the anchors and are drawn into the structure mask.
        if (tilted.Count > 0)
        {
            // Without a description, which happens when labelling failed or was unavailable, no
            // tilted line is confirmed.
            var confirmed = description == null
                ? []
                : tilted.Where(a => OnLabelledSurface(a, description, scale, screen, metrics, strict: true)).ToList();
            foreach (var a in confirmed)
            {
                anchorPool.Add((a with { Score = a.Score * 1.1, Description = a.Description + " (labelled surface in perspective)" }, false));
                // Points hold icon centres. Subtracting the centre for a surface at y = 0 brings
                // them back toward the surface line before they are scaled to work pixels.
                var edgePts = a.Points.Select(p => new Point((int)(p.X * scale),
                    (int)((p.Y - metrics.CenterYForSurface(0)) * scale))).ToArray();
                Cv2.Polylines(structure, [edgePts], false, Scalar.All(255), 4 * win);
            }
            notes.Add($"labels: {confirmed.Count} of {tilted.Count} tilted line(s) confirmed as a shelf, table or desk in perspective");
        }

        o.Progress?.Invoke(AnalysisStage.Subject);
        // Must run after the tilted lines are confirmed, because their bands in the structure mask
        // are what keep them out of the subject.
        var (subjectMap, boxes) = ComputeSubject(small, clutter, structure, win, foregroundPrior, o.Vision, named, notes);
        try
        {
            var clutterField = CostField.FromMat(clutter, scale);
            var subjectField = CostField.FromMat(subjectMap, scale);
            var scene = new SceneAnalysis
            {
                Screen = screen,
                WorkArea = workArea,
                Metrics = metrics,
                ScreenImage = screenBgr,
                Clutter = clutterField,
                Subject = subjectField,
                SubjectBoxes = boxes.Select(b => ScaleRect(b, 1 / scale)).ToList(),
                Anchors = [],
                Circles = arcCircles,
                Foreground = foregroundPrior == null ? null : CostField.FromMat(foregroundPrior, scale),
                Caption = string.IsNullOrWhiteSpace(description?.Caption) ? null : description.Caption,
            };

            // For a shelf, clutter is measured over the icon alone (cell top to icon bottom).
            Rect2f MarkRect(Point2f p, string kind)
            {
                var cell = metrics.CellAt(p);
                // Tilted lines also carry kind "shelf", so they are measured over the icon alone
                // as well.
                return kind == "shelf"
                    ? new Rect2f(cell.X, cell.Y, cell.Width, metrics.IconTop + metrics.IconPixels)
                    : cell;
            }

            o.Progress?.Invoke(AnalysisStage.Anchors);
            scene.Notes.AddRange(notes);
            foreach (var (anchor, closed) in anchorPool)
            {
                // A point is feasible only if its cell lies inside the work area, its mark is
                // quiet enough and its cell is clear enough of the subject.
                bool Feasible(Point2f p)
                {
                    var r = metrics.CellAt(p);
                    return scene.IsInsideWorkArea(r)
                        && clutterField.Mean(MarkRect(p, anchor.Kind)) <= o.PathMaxClutter
                        && subjectField.Mean(r) <= o.PathMaxSubject;
                }
                var runs = SplitRuns(anchor.Points, closed: closed, Feasible, minLength: 2 * scene.Metrics.CellWidth);
                if (Debug)
                {
                    var middle = anchor.Points[anchor.Points.Count / 2];
                    var mid = scene.Metrics.CellAt(middle);
                    Console.Error.WriteLine($"[runs] {anchor.Id}: {runs.Count} runs; mid cell clutter={clutterField.Mean(mid):F2} " +
                        $"subject={subjectField.Mean(mid):F2} inside={scene.IsInsideWorkArea(mid)}");
                }
                var index = 0;
                foreach (var run in runs)
                {
                    var runLength = PathLength(run);
                    // A run of six cell widths or more keeps the anchor's full score, and shorter
                    // runs fall toward half. A run of three cells gives 0.5 + 0.5 × 0.5 = 0.75 of
                    // the score.
                    var score = anchor.Score * (0.5 + 0.5 * Math.Min(1, runLength / (6.0 * scene.Metrics.CellWidth)));
                    var id = runs.Count == 1 ? anchor.Id : $"{anchor.Id}{(char)('a' + index)}";
                    scene.Anchors.Add(anchor with { Id = id, Points = run, Score = score });
                    index++;
                }
            }
            // Confirmation runs after splitting, so each run is judged on its own against the
            // boxes.
            if (description != null)
                ConfirmShelves(scene, description, scale, scene.Notes);
            scene.Anchors.Sort((a, b) => b.Score.CompareTo(a.Score));

            return scene;
        }
        finally
        {
            subjectMap?.Dispose();
        }
    }

    /// <summary>Labels arrive as English phrases ("old brown shelf", "a shelf"); match the words.</summary>
    internal static bool IsSubjectLabel(string label) =>
        label.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries).Any(SubjectWords.Contains);

    /// <summary>
    /// Labels the scene and drops boxes that cover most of the picture (such a box describes the
    /// scene, not a thing in it).
    /// </summary>
    private static SceneDescription? DescribeScene(IVisionModels vision, Mat bgr, List<string> notes)
    {
        SceneDescription? described;
        try { described = vision.Describe(bgr, SurfaceWords); }
        catch (Exception e) { notes.Add($"labels: failed ({e.Message})"); return null; }
        if (described == null) return null;
        var total = (double)bgr.Width * bgr.Height;
        // Drops boxes covering 80% or more of the work image.
        described = described with
        {
            Objects = described.Objects.Where(r => r.Box.Width * r.Box.Height < 0.8 * total).ToList(),
            Phrases = described.Phrases.Where(r => r.Box.Width * r.Box.Height < 0.8 * total).ToList(),
        };
        if (described.Caption.Length > 0) notes.Add($"labels: \"{described.Caption}\"");
        if (described.Objects.Count > 0) notes.Add($"labels: found {string.Join(", ", described.Objects.Select(r => r.Label).Distinct())}");
        return described;
    }

    /// <summary>Boxes the description labels as something to stand on, back in screen pixels.</summary>
    private static List<Rect> SurfaceBoxes(SceneDescription d, double scale, Size screen)
    {
        // A box covering a quarter of the screen or more is scenery, not a surface.
        var screenArea = (double)screen.Width * screen.Height;
        return d.Phrases.Concat(d.Objects)
            .Where(r => SurfaceWords.Any(w => r.Label.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Select(r => ScaleRect(r.Box, 1 / scale))
            .Where(b => b.Width * b.Height < 0.25 * screenArea)
            .ToList();
    }

    /// <summary>
    /// True if the line lies on a labelled surface's box (give or take half a cell vertically):
    /// at least half of its points in some box normally, or — under <paramref name="strict"/>
    /// (a tilted line) — at least 65% of them in one box, spread over at least half its width.
    /// </summary>
    private static bool OnLabelledSurface(PathAnchor a, SceneDescription d, double scale, Size screen, IconMetrics m, bool strict = false)
    {
        var boxes = SurfaceBoxes(d, scale, screen);
        var pad = m.CellHeight / 2;
        bool Holds(Point2f p, Rect b) => p.X >= b.X && p.X <= b.Right && p.Y >= b.Y - pad && p.Y <= b.Bottom + pad;
        // Non-strict: at least half the points fall in any of the boxes.
        if (!strict) return a.Points.Count(p => boxes.Any(b => Holds(p, b))) >= 0.5 * a.Points.Count;
        foreach (var b in boxes)
        {
            var under = a.Points.Where(p => Holds(p, b)).ToList();
            if (under.Count >= 0.65 * a.Points.Count &&
                under.Max(p => p.X) - under.Min(p => p.X) + m.CellWidth >= 0.5 * b.Width)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Boosts the level shelf runs that lie on a surface the labels name (see
    /// <see cref="OnLabelledSurface"/>).
    /// </summary>
    private static void ConfirmShelves(SceneAnalysis scene, SceneDescription d, double scale, List<string> notes)
    {
        var boxes = SurfaceBoxes(d, scale, scene.Screen);
        // Shelves already confirmed in perspective are recognised only by the word "perspective"
        // that Analyze appends to their description. Changing that text there lets them be boosted
        // twice.
        var shelves = scene.Anchors.Count(a => a.Kind == "shelf" && !a.Description.Contains("perspective"));
        if (boxes.Count == 0 || shelves == 0) return;
        var confirmed = 0;
        for (var i = 0; i < scene.Anchors.Count; i++)
        {
            var a = scene.Anchors[i];
            if (a.Kind != "shelf" || a.Description.Contains("perspective") ||
                !OnLabelledSurface(a, d, scale, scene.Screen, scene.Metrics)) continue;
            scene.Anchors[i] = a with { Score = a.Score * 1.15, Description = a.Description + " (labelled shelf)" };
            confirmed++;
        }
        notes.Add($"labels: {confirmed} of {shelves} shelf run(s) confirmed as shelves");
    }

    private static Mat ComputeClutter(Mat gray, Mat edges, int win)
    {
        var kernel = new Size(win, win);

        using var edgeF = new Mat();
        // Edges and grey are scaled to 0..1 so the density and the standard deviation share a
        // scale before weighting.
        edges.ConvertTo(edgeF, MatType.CV_32F, 1.0 / 255);
        using var edgeDensity = new Mat();
        Cv2.Blur(edgeF, edgeDensity, kernel);

        using var grayF = new Mat();
        gray.ConvertTo(grayF, MatType.CV_32F, 1.0 / 255);
        using var mean = new Mat();
        Cv2.Blur(grayF, mean, kernel);
        using var mean2 = new Mat();
        Cv2.Blur(grayF.Mul(grayF).ToMat(), mean2, kernel);
        using var var_ = (mean2 - mean.Mul(mean).ToMat()).ToMat();
        // E[x²] − E[x]² can come out slightly negative from float rounding, and Sqrt of a negative
        // value gives NaN, so it is clamped to 0 first.
        Cv2.Max(var_, 0, var_);
        using var contrast = new Mat();
        Cv2.Sqrt(var_, contrast);

        // Typical background: a flat wallpaper has near-zero edge density and low contrast.
        NormalizeByPercentile(edgeDensity, 0.95, floor: 0.08);
        NormalizeByPercentile(contrast, 0.95, floor: 0.1);

        var clutter = new Mat();
        Cv2.AddWeighted(edgeDensity, 0.6, contrast, 0.4, 0, clutter);

        // Bright areas count as clutter too: local brightness above both an absolute floor and
        // the picture's median plus a margin is added to the map.
        mean.GetArray(out float[] values);
        Array.Sort(values);
        // The threshold is the median local brightness plus 0.15, but never under 0.62. A median
        // of 0.4 gives 0.62, and a median of 0.7 gives 0.85.
        var level = Math.Max(0.62, values[values.Length / 2] + 0.15);

        using var bright = new Mat();
        Cv2.Subtract(mean, level, bright);
        // Multiplying by 4 means brightness 0.25 above the level adds a full 1 of clutter. Min at
        // the end then caps the sum at 1.
        bright.ConvertTo(bright, MatType.CV_32F, 4);
        Cv2.Max(bright, 0, bright);
        Cv2.Add(clutter, bright, clutter);
        Cv2.Min(clutter, 1, clutter);
        return clutter;
    }

    /// <summary>
    /// A monocular depth cue: what stands out from each row's typical depth is foreground.
    /// Returns a 0..1 map, or null when the model is missing, its output is flat, or nothing
    /// (or too much of the picture) stands out.
    /// </summary>
    private static Mat? ForegroundFromDepth(IVisionModels vision, Mat bgr, int win, List<string> notes)
    {
        Mat depth;
        try { depth = vision.EstimateDepth(bgr); }
        catch (Exception e) { notes.Add($"depth: failed ({e.Message})"); return null; }
        if (depth == null) { notes.Add("depth: model not available"); return null; }
        using (depth)
        {
            depth.GetArray(out float[] raw);
            var sorted = (float[])raw.Clone();
            Array.Sort(sorted);
            // The 2nd and 98th percentiles set the stretch, so a few extreme depth values cannot
            // flatten it.
            var lo = sorted[(int)(sorted.Length * 0.02)];
            var hi = sorted[(int)(sorted.Length * 0.98)];
            if (hi - lo <= 1e-6f) { notes.Add("depth: flat output, ignored"); return null; }

            var (w, h) = (depth.Width, depth.Height);
            var range = hi - lo;
            var values = new float[raw.Length];
            for (var i = 0; i < values.Length; i++)
                values[i] = Math.Clamp((raw[i] - lo) / range, 0, 1);

            // Each row's median depth is the backdrop at that height; what rises above it stands out.
            var background = new float[h];
            var scratch = new float[w];
            for (var y = 0; y < h; y++)
            {
                Array.Copy(values, (long)y * w, scratch, 0, w);
                Array.Sort(scratch);
                background[y] = scratch[w / 2];
            }
            using var bg = new Mat(h, 1, MatType.CV_32F);
            bg.SetArray(background);
            // A Size of (1, win) blurs down the column, so the backdrop changes smoothly from row
            // to row.
            Cv2.Blur(bg, bg, new Size(1, win | 1));
            bg.GetArray(out background);
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    values[y * w + x] = Math.Max(0, values[y * w + x] - background[y]);

            var map = new Mat(h, w, MatType.CV_32F);
            map.SetArray(values);
            Cv2.Blur(map, map, new Size(win / 2 | 1, win / 2 | 1));
            map.GetArray(out float[] smooth);

            // The relief is scaled so that 30% to 100% of its 99th percentile maps to 0..1; a
            // relief that hardly rises at all is no cue.
            Array.Sort(smooth);
            var peak = smooth[(int)(smooth.Length * 0.99)];
            if (peak < 0.15) { notes.Add("depth: nothing stands out from the backdrop, ignored"); map.Dispose(); return null; }
            // Maps v to (v/peak − 0.3)/0.7, then clamps to 0..1. With peak 0.5, a relief of 0.15
            // (30%) becomes 0, 0.325 becomes 0.5 and 0.5 becomes 1.
            map.ConvertTo(map, MatType.CV_32F, 1 / (0.7 * peak), -0.3 / 0.7);
            Cv2.Max(map, 0, map);
            Cv2.Min(map, 1, map);

            // Invisible blobs are removed before coverage is measured, so they count toward
            // neither limit.
            var removedBlobs = DropInvisibleBlobs(bgr, map, win);
            if (removedBlobs > 0)
                notes.Add($"depth: ignored {removedBlobs} region(s) that look the same as their surroundings");

            using var keep = new Mat();
            Cv2.Threshold(map, keep, 0.5, 1, ThresholdTypes.Binary);
            var coverage = (double)Cv2.CountNonZero(keep) / (w * h);
            if (coverage == 0) { notes.Add("depth: nothing visible stands out from the backdrop, ignored"); map.Dispose(); return null; }
            // Coverage is the fraction above 0.5. None at all, or more than 60%, gives no usable
            // cue.
            if (coverage > 0.6) { notes.Add($"depth: {coverage:P0} of the picture reads as foreground — not a subject, ignored"); map.Dispose(); return null; }
            DebugDump("depth-foreground", map);
            notes.Add($"depth: foreground cue used ({coverage:P0} of the screen stands out)");
            return map;
        }
    }

    /// <summary>
    /// Drops foreground blobs whose mean Lab colour is within a few units of the ring around
    /// them: a region that looks the same as its surroundings is not a subject to keep icons off.
    /// Returns the number of blobs removed.
    /// </summary>
    private static int DropInvisibleBlobs(Mat bgr, Mat fg, int win)
    {
        using var bgrF = new Mat();
        bgr.ConvertTo(bgrF, MatType.CV_32FC3, 1.0 / 255);
        using var lab = new Mat(); Cv2.CvtColor(bgrF, lab, ColorConversionCodes.BGR2Lab);
        using var binary = new Mat();
        Cv2.Threshold(fg, binary, 0.5, 255, ThresholdTypes.Binary);
        // A threshold on a float map stays float, and ConnectedComponents needs 8-bit input.
        binary.ConvertTo(binary, MatType.CV_8U, 1);
        using var labels = new Mat(); using var stats = new Mat(); using var cents = new Mat();
        var count = Cv2.ConnectedComponentsWithStats(binary, labels, stats, cents, PixelConnectivity.Connectivity8);
        var ring = Math.Max(5, 2 * win) | 1;
        using var ringKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(ring, ring));
        var removed = 0;
        for (var i = 1; i < count; i++)
        {
            // Blobs under 20 px are left as they are.
            if (stats.At<int>(i, 4) < 20) continue;
            using var blob = new Mat();
            Cv2.Compare(labels, i, blob, CmpTypes.EQ); // CV_8U 0/255 mask
            using var around = new Mat();
            Cv2.Dilate(blob, around, ringKernel);
            using var ringMask = new Mat();
            Cv2.Subtract(around, blob, ringMask);
            // A blob whose ring is empty has no surroundings to compare with, so it is kept.
            if (Cv2.CountNonZero(ringMask) == 0) continue;
            // Lab from a float image has L in 0..100, so the distance is the plain Lab colour
            // difference. Under 4, the blob looks like its ring.
            var labIn = Cv2.Mean(lab, blob); var labOut = Cv2.Mean(lab, ringMask);
            var deltaE = Math.Sqrt(Math.Pow(labIn.Val0 - labOut.Val0, 2) + Math.Pow(labIn.Val1 - labOut.Val1, 2) + Math.Pow(labIn.Val2 - labOut.Val2, 2));
            // The histogram distance is computed for the trace only, not for the decision.
            if (Debug) Console.Error.WriteLine($"[depth] blob {i}: ΔE vs surroundings {deltaE:F1}, colour-mix distance {ColourHistogramDistance(lab, blob, ringMask):F2}");
            if (deltaE >= 4) continue;
            using var floodMask = new Mat();
            // Clears the blob plus two ring widths, so the blob's halo goes with it.
            Cv2.Dilate(around, floodMask, ringKernel);
            fg.SetTo(Scalar.All(0), floodMask);
            removed++;
        }
        return removed;
    }

    /// <summary>Chi-squared distance between the Lab colour histograms under two masks.</summary>
    private static double ColourHistogramDistance(Mat lab, Mat maskA, Mat maskB)
    {
        var channels = new[] { 0, 1, 2 };
        var bins = new[] { 8, 8, 8 };
        var ranges = new[] { new Rangef(0, 100), new Rangef(-128, 128), new Rangef(-128, 128) };
        using var histA = new Mat(); using var histB = new Mat();
        Cv2.CalcHist(new[] { lab }, channels, maskA, histA, 3, bins, ranges);
        Cv2.CalcHist(new[] { lab }, channels, maskB, histB, 3, bins, ranges);
        return Cv2.CompareHist(histA, histB, HistCompMethods.Chisqr);
    }

    private static (Mat Subject, List<Rect> Boxes) ComputeSubject(Mat bgr, Mat clutter, Mat structure, int win, Mat? foreground, IVisionModels? vision, List<LabelledRegion> named, List<string> notes)
    {
        using var bgrF = new Mat();
        bgr.ConvertTo(bgrF, MatType.CV_32FC3, 1.0 / 255);
        using var lab = new Mat();
        Cv2.CvtColor(bgrF, lab, ColorConversionCodes.BGR2Lab);
        Cv2.GaussianBlur(lab, lab, new Size(5, 5), 0);

        var mean = Cv2.Mean(lab);
        using var dev = new Mat();
        Cv2.Subtract(lab, mean, dev);
        var channels = Cv2.Split(dev);
        using var magnitude = new Mat();
        Cv2.Magnitude(channels[0], channels[1], magnitude);
        Cv2.Magnitude(magnitude, channels[2], magnitude);
        foreach (var c in channels) c.Dispose();

        // The floor of 1 Lab unit stops a near-uniform picture's colour spread from being
        // stretched to 1.
        NormalizeByPercentile(magnitude, 0.99, 1);

        using var busyClutter = new Mat();
        // Clutter is averaged over three windows, so only wide busy areas weigh on the subject.
        Cv2.Blur(clutter, busyClutter, new Size(win * 3, win * 3));
        NormalizeByPercentile(busyClutter, 0.99, 0.2);

        using var subject = new Mat();
        Cv2.AddWeighted(magnitude, 0.4, busyClutter, 0.6, 0, subject);
        Cv2.Min(subject, 1, subject);

        // If the depth model agrees something stands out of the backdrop, trust its outline
        // over literal "saliency" — a figure against a flat background is often the *flattest*
        // thing internally yet obviously the point of the image.
        if (foreground != null)
        {
            using var merged = new Mat();
            Cv2.Max(magnitude, busyClutter, merged);
            Cv2.Min(merged, 1, merged);
            using var floor = new Mat();
            // The prior is scaled by 0.2 + 0.8 × the stronger cue. Foreground at 1 with no cue
            // still gives 0.2, and with a cue of 0.5 it gives 0.6.
            merged.ConvertTo(floor, MatType.CV_32F, 0.8, 0.2);
            using var prior = foreground.Mul(floor).ToMat();
            Cv2.Max(subject, prior, subject);
        }

        // Structure is cleared before thresholding, so shelves and arcs never form subject blobs.
        subject.SetTo(Scalar.All(0), structure); // shelves and arcs are paths, not subjects

        // Otsu splits the cue at its natural gap, but never below 140 of 255: a low split on a
        // flat picture would box noise.
        using var u8 = new Mat();
        subject.ConvertTo(u8, MatType.CV_8U, 255);
        using var mask = new Mat();
        // Threshold returns the level Otsu chose.
        if (Cv2.Threshold(u8, mask, 0, 255, ThresholdTypes.Otsu) < 140)
            Cv2.Threshold(u8, mask, 140, 255, ThresholdTypes.Binary);
        using var closeKernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(win, win));
        // Opening removes specks smaller than the kernel. Two closings then bridge gaps between
        // nearby parts.
        Cv2.MorphologyEx(mask, mask, MorphTypes.Open, closeKernel);
        Cv2.MorphologyEx(mask, mask, MorphTypes.Close, closeKernel, iterations: 2);
        Cv2.FindContours(mask, out var outline, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        // Filling the outer contours closes holes inside each blob.
        Cv2.DrawContours(mask, outline, -1, Scalar.All(255), -1);

        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        var count = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids, PixelConnectivity.Connectivity8);
        var total = mask.Width * mask.Height;

        var keep = new List<(int Id, Rect Box, int Area)>();
        for (var i = 1; i < count; i++)
        {
            var area = stats.At<int>(i, 4);
            // Blobs under 2% of the work image are dropped; at 960×540 that is 10368 px.
            if (area < total * 0.02) continue;
            var box = new Rect(stats.At<int>(i, 0), stats.At<int>(i, 1), stats.At<int>(i, 2), stats.At<int>(i, 3));
            keep.Add((i, box, area));
        }
        // Only the three largest remain. Their label ids stay valid for refinement.
        keep = keep.OrderByDescending(k => k.Area).Take(3).ToList();

        var map = new Mat(mask.Size(), MatType.CV_32F, Scalar.All(0));
        using var blob = new Mat();
        foreach (var k in keep)
        {
            Cv2.Compare(labels, k.Id, blob, CmpTypes.EQ);
            map.SetTo(Scalar.All(1), blob);
        }
        var boxes = keep.Select(k => k.Box).ToList();
        if (Debug || DebugDir != null) DebugDump("subject-classic", map);

        if (vision != null)
        {
            // The segmenter tightens the classic blobs and outlines named subjects the classic
            // cues missed.
            if (keep.Count > 0 || named.Count > 0)
            {
                IPromptSegmenter? segmenter = null;
                try
                {
                    segmenter = vision.Segment(bgr);
                    if (segmenter == null) notes.Add("segmentation: model not available");
                }
                catch (Exception e) { notes.Add($"segmentation: failed ({e.Message})"); }
                using (segmenter)
                {
                    // Refinement goes before named subjects, so the coverage test there sees the
                    // tightened map.
                    if (segmenter != null && keep.Count > 0) RefineWithSegmentation(segmenter, labels, keep, structure, map, boxes, notes);
                    // Also runs with no segmenter, falling back to filled ellipses.
                    if (named.Count > 0) AddNamedSubjects(bgr, segmenter, named, structure, map, boxes, notes);
                }
            }
        }

        // Grows every subject by the window as a margin.
        Cv2.Dilate(map, map, closeKernel);
        return (map, boxes);
    }

    /// <summary>Each of the three largest named regions that the subject does not already cover
    /// becomes a subject of its own, outlined by the segmenter around a prompt at its centre, or
    /// drawn as a filled ellipse inside its box where there is no usable outline.</summary>
    private static void AddNamedSubjects(Mat bgr, IPromptSegmenter? segmenter, List<LabelledRegion> named, Mat structure, Mat mask, List<Rect> boxes, List<string> notes)
    {
        var added = new List<string>();
        foreach (var r in named.OrderByDescending(r => r.Box.Width * r.Box.Height).Take(3))
        {
            // Named boxes are in work pixels, the same as the mask.
            var clip = r.Box.Intersect(new Rect(0, 0, bgr.Width, bgr.Height));
            if (clip.Width < 4 || clip.Height < 4) continue;
            using (var covered = new Mat(mask, clip))
                if (Cv2.Mean(covered).Val0 >= 0.5) continue;
            using var shape = new Mat(bgr.Size(), MatType.CV_8U, Scalar.All(0));
            var used = false;
            if (segmenter != null)
            {
                (Mat Mask, float Score)? outline = null;
                try { outline = segmenter.Segment(clip, [new Point(clip.X + clip.Width / 2, clip.Y + clip.Height / 2)], []); }
                catch (Exception e) { notes.Add($"segmentation: prompt failed ({e.Message})"); }
                if (outline is (var m, var score))
                {
                    using (m)
                    {
                        // An outline that mostly spills out of its box, or fills little of it,
                        // is not the named thing.
                        CleanOutline(m);
                        var area = Cv2.CountNonZero(m);
                        using var inBox = new Mat(m, clip);
                        var coversItsBox = Cv2.CountNonZero(inBox);
                        // The outline must score at least 0.6, lie 80% inside its box, and fill at
                        // least 15% of it.
                        if (score >= 0.6 && coversItsBox >= 0.8 * area && area >= 0.15 * clip.Width * clip.Height)
                        {
                            m.CopyTo(shape);
                            used = true;
                        }
                    }
                }
            }
            if (!used)
                Cv2.Ellipse(shape, new RotatedRect(new Point2f(clip.X + clip.Width / 2f, clip.Y + clip.Height / 2f),
                    new Size2f(clip.Width, clip.Height), 0), Scalar.All(255), -1);
            // If the structure mask swallows the whole shape, nothing is added.
            shape.SetTo(Scalar.All(0), structure);
            if (Cv2.CountNonZero(shape) == 0) continue;
            mask.SetTo(Scalar.All(1), shape);
            boxes.Add(Cv2.BoundingRect(shape));
            added.Add(r.Label + (used ? "" : " (box)"));
        }
        notes.Add(added.Count > 0
            ? $"labels: added subject(s) the classic cues missed: {string.Join(", ", added)}"
            : $"labels: {string.Join(", ", named.Select(r => r.Label).Distinct())} already covered by the subject");
        if (added.Count > 0) DebugDump("subject-named", mask);
    }

    /// <summary>
    /// Prompts the segmenter at the deepest point of each classic blob, within the blob's box
    /// padded by 3% of the map, and takes its outline instead of the blob when it scores well,
    /// covers at least half the blob, lies mostly on it and is of comparable size; otherwise
    /// the classic blob stands.
    /// </summary>
    private static void RefineWithSegmentation(IPromptSegmenter segmenter, Mat labels, List<(int Id, Rect Box, int Area)> keep, Mat structure, Mat mask, List<Rect> boxes, List<string> notes)
    {
        var accepted = 0;
        var bounds = new Rect(0, 0, mask.Width, mask.Height);
        for (var i = 0; i < keep.Count; i++)
        {
            var (id, box, area) = keep[i];
            using var shape = new Mat();
            Cv2.Compare(labels, id, shape, CmpTypes.EQ);
            using var dist = new Mat();
            Cv2.DistanceTransform(shape, dist, DistanceTypes.L2, DistanceTransformMasks.Mask5);
            // The maximum of the distance transform is the point farthest from the blob's border.
            // The prompt therefore lies inside the blob even when the blob is concave or
            // ring-shaped.
            Cv2.MinMaxLoc(dist, out _, out _, out _, out var prompt);

            // The pad is 3% of the longer side; 960 wide gives 28 px.
            var pad = (int)(0.03 * Math.Max(mask.Width, mask.Height));
            var region = new Rect(box.X - pad, box.Y - pad, box.Width + 2 * pad, box.Height + 2 * pad).Intersect(bounds);
            (Mat Mask, float Score)? segmented = null;
            try { segmented = segmenter.Segment(region, [new Point(prompt.X, prompt.Y)], []); }
            catch (Exception e) { notes.Add($"segmentation: prompt failed ({e.Message})"); return; }
            if (segmented is not (var refined, var score)) continue;
            using (refined)
            {
                refined.SetTo(Scalar.All(0), structure); // shelves and arcs are not subjects
                // The outline is cleaned to its main parts before it is judged.
                CleanOutline(refined);
                var refinedArea = Cv2.CountNonZero(refined);
                using var overlap = new Mat(); Cv2.BitwiseAnd(refined, shape, overlap);
                var coversBlob = Cv2.CountNonZero(overlap);
                // The outline must score at least 0.6, cover half the blob, and lie at least 40%
                // on it. Its area must be between 0.3 and 2.5 times the blob's; for a blob of 1000
                // px, that means 300 to 2500 px.
                var accept = score >= 0.6 && coversBlob >= 0.5 * area && coversBlob >= 0.4 * refinedArea
                    && refinedArea >= 0.3 * area && refinedArea <= 2.5 * area;
                if (Debug)
                    Console.Error.WriteLine($"[sam] blob {i}: score={score:F2} area={refinedArea}/{area} " +
                        $"covers blob {(double)coversBlob / area:P0}, on blob {(refinedArea > 0 ? (double)coversBlob / refinedArea : 0):P0} -> {(accept ? "use" : "keep blob")}");
                if (!accept) continue;
                mask.SetTo(Scalar.All(0), shape);
                mask.SetTo(Scalar.All(1), refined);
                // boxes[i] matches keep[i] only because ComputeSubject builds boxes from keep in
                // the same order, before any named subjects are appended.
                boxes[i] = Cv2.BoundingRect(refined);
                accepted++;
            }
        }
        notes.Add($"segmentation: tightened {accepted} of {keep.Count} subject outline(s)");
        if (accepted > 0) DebugDump("subject-refined", mask);
    }

    /// <summary>Redraws the mask as its filled outer contours, keeping each part at least a
    /// twentieth the area of the largest: speckle goes and holes are filled, while a subject's
    /// separate parts stay together.</summary>
    private static void CleanOutline(Mat outline)
    {
        Cv2.FindContours(outline, out var loose, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        if (loose.Length == 0) return;
        var areas = loose.Select(c => Cv2.ContourArea(c)).ToArray();
        // Parts under 5% of the largest part's area are dropped.
        var keep = loose.Where((_, i) => areas[i] >= 0.05 * areas.Max()).ToArray();
        outline.SetTo(Scalar.All(0));
        Cv2.DrawContours(outline, keep, -1, Scalar.All(255), -1);
    }
    /// <summary>$DESKICONS_DEBUG_DIR=/somewhere writes the named map there, for seeing what the
    /// analysis is running on.</summary>
    private static void DebugDump(string name, Mat map)
    {
        if (DebugDir == null) return;
        Directory.CreateDirectory(DebugDir);
        using var image = new Mat();
        map.ConvertTo(image, MatType.CV_8U, 255); // also turns a 0/1 mask into 0/255 instead of black
        image.ImWrite(Path.Combine(DebugDir, name + ".png"));
    }
    #region Detection mechanics

    /// <summary>Finds shelves: runs of edge segments within the tilt range, merged into bands
    /// wide enough to hold icons. <paramref name="idPrefix"/> names the anchors.</summary>
    /// <param name="blurred">Grey, blurred work image.</param>
    /// <param name="scale">Work/screen scale; the anchors come back in screen pixels.</param>
    /// <param name="screen">Screen size, for scoring a shelf's width.</param>
    private static List<PathAnchor> DetectShelves(Mat blurred, Mat edges, double scale, Size screen, IconMetrics m, double minTiltDeg, double maxTiltDeg, Mat structure, int win, string idPrefix)
    {
        double maxSlope = Math.Tan(maxTiltDeg * Math.PI / 180), minSlope = Math.Tan(minTiltDeg * Math.PI / 180);
        var w = edges.Width;
        // Segments must span at least 8% of the work width.
        var minLength = w * 0.08;

        // An angle step of π/720 is 0.25°.
        var probabilistic = Cv2.HoughLinesP(edges, 1, Math.PI / 720, threshold: 50, minLineLength: minLength, maxLineGap: 10);
        // The lower bound applies only to tilted searches, and is strict there, so a tilted search
        // never returns a level line.
        bool InTiltRange(double slope) => Math.Abs(slope) <= maxSlope && (minTiltDeg <= 0 || Math.Abs(slope) > minSlope);
        var segs = probabilistic
            .Where(s => Math.Abs(s.P2.X - s.P1.X) > 0 && InTiltRange((double)(s.P2.Y - s.P1.Y) / (s.P2.X - s.P1.X)))
            .Select(s => s.P1.X <= s.P2.X
                ? new Seg(s.P1.X, s.P1.Y, s.P2.X, s.P2.Y)
                : new Seg(s.P2.X, s.P2.Y, s.P1.X, s.P1.Y))
            .ToList();

        // Level searches also scan rows directly, which finds horizontal edges that Hough breaks
        // into pieces; tilted searches rely on Hough alone.
        if (minTiltDeg <= 0)
            segs.AddRange(ScanHorizontalEdges(blurred, minLength).Select(s => new Seg(s.Item1, s.Item3, s.Item2, s.Item3)));

        // Segments on the image border are frame, not shelf.
        var runs = segs.Where(s => s.YMid > 3 && s.YMid < edges.Height - 4).OrderBy(s => s.YMid).ToList();
        if (Debug) foreach (var r in runs) Console.Error.WriteLine($"[seg] y={r.Y0:F0}..{r.Y1:F0} x {r.X0}-{r.X1}");
        // Segments in the same band that overlap in x (or nearly) are the same shelf, even where
        // something broke its edge apart. The band is about a third of a cell high, so shelves
        // stacked close together stay apart.
        var mergeDy = Math.Max(4, Math.Max(22, 0.35 * m.CellHeight) * scale);
        var gapX = w * 0.03; // gaps up to 3% of the width don't split a shelf
        var clusters = new List<ShelfCluster>();
        foreach (var s in runs)
        {
            // Greedy, in y order: a segment joins the first cluster whose top line at the
            // segment's middle lies no more than mergeDy above it and that overlaps in x.
            var c = clusters.FirstOrDefault(c => s.YMid - c.TopAt(s.XMid) <= mergeDy && c.OverlapsX(s.X0, s.X1, gapX));
            if (c == null) clusters.Add(new ShelfCluster([s]));
            else c.Segs.Add(s);
        }
        bool grew;
        // Merges one pair at a time and restarts after each RemoveAt, because removing an entry
        // shifts the indices. Merging stops when a full pass finds no pair that overlaps in x and
        // has tops within mergeDy.
        do
        {
            grew = false;
            for (var i = 0; i < clusters.Count && !grew; i++)
                for (var j = i + 1; j < clusters.Count && !grew; j++)
                {
                    var shelf = clusters[i];
                    var other = clusters[j];
                    if (!shelf.OverlapsX(other.X0, other.X1, gapX)) continue;
                    // Tops are compared at the middle of the shared x range.
                    var overlapX = (Math.Max(shelf.X0, other.X0) + Math.Min(shelf.X1, other.X1)) / 2;
                    if (Math.Abs(shelf.TopAt(overlapX) - other.TopAt(overlapX)) > mergeDy) continue;
                    shelf.Segs.AddRange(other.Segs);
                    clusters.RemoveAt(j);
                    grew = true;
                }
        } while (grew);

        var result = new List<PathAnchor>();
        var n = 0;
        // Widest first, so shelf-1 is the widest.
        foreach (var c in clusters.OrderByDescending(c => c.X1 - c.X0))
        {
            var x0 = (float)(c.X0 / scale);
            var x1 = (float)(c.X1 / scale);
            var width = x1 - x0;
            if (width < 2.2 * m.CellWidth) continue; // a sliver of a shelf can't hold a row of icons
            // Covered length over span, capped at 1 because overlapping segments can sum past the
            // span.
            var support = Math.Min(1.0, c.Covered / Math.Max(1.0, c.X1 - c.X0));
            float SurfaceYAt(float x) => (float)(c.TopAt(x * scale) / scale);
            if (Debug) Console.Error.WriteLine($"[shelf] y={SurfaceYAt(x0):F0}..{SurfaceYAt(x1):F0} x {x0:F0}-{x1:F0} support={support:P0}");
            var points = new List<Point2f>();
            // Points every 4 screen px, kept half a cell in from each end.
            for (float x = x0 + m.CellWidth / 2f; x <= x1 - m.CellWidth / 2f; x += 4f)
                points.Add(new Point2f(x, m.CenterYForSurface(SurfaceYAt(x))));

            // Scores run from 0.55 to 1. A shelf half the screen wide with full support scores
            // 1.0; a quarter-width shelf with support 0.8 scores 0.55 + 0.45 × 0.5 × 0.8 = 0.73.
            var score = 0.55 + 0.45 * Math.Min(1, width / (0.5 * screen.Width)) * support;
            n++;
            result.Add(new PathAnchor($"{idPrefix}-{n}", "shelf", points, score,
                $"surface at y={SurfaceYAt((x0 + x1) / 2):F0}, x {x0:F0}-{x1:F0}", PathFill.Centre));

            // The shelf band goes into the structure mask, which keeps it out of the subject.
            int SurfaceAt(double x, int dy) => (int)Math.Round(c.TopAt(x)) + dy;
            // The band spans ±2×win about the top line, in work pixels.
            var pts = new Point[4];
            pts[0] = new Point((int)c.X0, SurfaceAt(c.X0, -2 * win));
            pts[1] = new Point((int)c.X1, SurfaceAt(c.X1, -2 * win));
            pts[2] = new Point((int)c.X1, SurfaceAt(c.X1, 2 * win));
            pts[3] = new Point((int)c.X0, SurfaceAt(c.X0, 2 * win));
            Cv2.FillConvexPoly(structure, pts, Scalar.All(255));
        }
        return result;
    }

    /// <summary>
    /// Runs of strong horizontal edges, row by row: a pixel counts where the vertical gradient
    /// is above 60, more than twice the horizontal gradient, and a maximum across its row
    /// neighbours. A run bridges gaps of up to 4 columns and is kept when at least
    /// <paramref name="minLen"/> long.
    /// </summary>
    internal static List<(int X0, int X1, double Y)> ScanHorizontalEdges(Mat blurred, double minLen)
    {
        using var gx = new Mat();
        using var gy = new Mat();
        Cv2.Sobel(blurred, gx, MatType.CV_32F, 1, 0, 3);
        Cv2.Sobel(blurred, gy, MatType.CV_32F, 0, 1, 3);
        gx.GetArray(out float[] dx);
        gy.GetArray(out float[] dy);
        var (w, h) = (blurred.Width, blurred.Height);
        var result = new List<(int, int, double)>();
        // The first and last rows are skipped because each pixel is compared with the rows above
        // and below.
        for (var y = 1; y < h - 1; y++)
        {
            int start = -1, last = -1;
            void Flush() { if (start >= 0 && last - start >= minLen) result.Add((start, last, y)); start = -1; }
            // Looping to x == w flushes a run that reaches the right edge.
            for (var x = 0; x <= w; x++)
            {
                var strong = false;
                if (x < w)
                {
                    var i = y * w + x;
                    var v = Math.Abs(dy[i]);
                    strong = v > 60 && v > 2 * Math.Abs(dx[i]) && v >= Math.Abs(dy[i - w]) && v >= Math.Abs(dy[i + w]);
                }
                // A gap of more than 4 columns closes the run and starts a new one.
                if (strong) { if (start < 0 || x - last > 4) { Flush(); start = x; } last = x; }
                else if (x == w) Flush();
            }
        }
        return result;
    }

    /// <summary>Circles in the structure: chunks of edge contours are fitted with circles, chunks
    /// that agree are grouped and refitted, and a circle is kept when its rim is well supported.
    /// The best two become closed circular paths (which run both ways round) just outside them.</summary>
    private static List<PathAnchor> DetectArcs(Mat gray, Mat edges, double scale, IconMetrics m, Mat structure, int win, List<SceneCircle> found)
    {
        // Radii from 15% of the shorter side to 90% of the longer.
        int minSide = Math.Min(gray.Width, gray.Height), maxSide = Math.Max(gray.Width, gray.Height);
        var minRadius = minSide * 0.15;
        var maxRadius = maxSide * 0.9;
        Cv2.FindContours(edges, out var raw, out _, RetrievalModes.List, ContourApproximationModes.ApproxNone);

        // An edge contour rarely traces a whole circle, so long contours are cut into
        // overlapping 120-point chunks, each fitted on its own; chunks of one circle agree on
        // centre and radius.
        var pieces = new List<(double Cx, double Cy, double R, Point[] Pts)>();
        foreach (var c in raw)
        {
            if (c.Length < 120) continue;
            // 120-point chunks every 40 points overlap by 80. A 200-point contour yields chunks
            // starting at 0, 40 and 80.
            for (var start = 0; start + 120 <= c.Length; start += 40)
            {
                var seg = c[start..(start + 120)];
                var ends = Math.Sqrt(Sq(seg[0].X - seg[^1].X) + Sq(seg[0].Y - seg[^1].Y));
                // Chunks whose ends are under 60 px apart are skipped, since a near-closed loop
                // gives a poor fit.
                if (ends < 60) continue; // mostly closed
                if (!FitCircle(seg, out var cx, out var cy, out var r, out var fitResid)) continue;
                if (r < minRadius || r > maxRadius) continue;
                if (fitResid > 1.2) continue;
                // Skips chunks whose sagitta (bulge over the chord) is under 2.5 px. For example,
                // r = 200 with ends 60 apart gives 200 − √(40000 − 900) ≈ 2.26 px, so the chunk is
                // dropped: its centre and radius would swing on a pixel of noise.
                if (r - Math.Sqrt(Math.Max(0, r * r - ends * ends / 4)) < 2.5) continue; // an arc this flat is unreliable
                pieces.Add((cx, cy, r, seg));
            }
        }

        var used = new bool[pieces.Count];
        var circles = new List<(Point2d C, double R, double Support)>();
        // Seeds are taken largest radius first.
        foreach (var seed in Enumerable.Range(0, pieces.Count).OrderByDescending(i => pieces[i].R))
        {
            if (used[seed]) continue;
            var p = pieces[seed];
            // The same tolerance, 12% of the seed radius, bounds both the radius difference and
            // the centre distance.
            var tol = 0.12 * p.R;
            var group = Enumerable.Range(0, pieces.Count).Where(j => !used[j] &&
                Math.Abs(pieces[j].R - p.R) < tol && Math.Sqrt(Sq(pieces[j].Cx - p.Cx) + Sq(pieces[j].Cy - p.Cy)) < tol).ToList();
            // The group includes the seed itself, so at least one other agreeing chunk is
            // required.
            if (group.Count < 2) continue;
            // Overlapping chunks share points, so Distinct keeps each point from weighing twice in
            // the refit.
            var pts = group.SelectMany(j => pieces[j].Pts).Distinct().ToArray();
            if (!FitCircle(pts, out var cx, out var cy, out var R, out var resid) || resid > 3.0) continue; // chunks of one circle fit together tightly
            // Pieces are marked used only after the joint fit succeeds, so a failed group can
            // still join a later seed.
            foreach (var j in group) used[j] = true;

            var rimAngles = new bool[72];
            foreach (var q in pts)
            {
                if (Math.Abs(Math.Sqrt(Sq(q.X - cx) + Sq(q.Y - cy)) - R) > 3) continue;
                var a = Math.Atan2(q.Y - cy, q.X - cx);
                // The angle in [−π, π] maps to 72 bins of 5°. The % 72 folds a = π back into bin
                // 0.
                rimAngles[(int)((a + Math.PI) / (2 * Math.PI) * 72) % 72] = true;
            }
            // Rim support is measured against the part of the circle that lies on screen.
            var rimCountAbs = 0;
            // Counts only bins whose centre lies on the work image, so a circle running off screen
            // is judged on its visible part.
            for (var s = 0; s < 72; s++)
            {
                var a = (s + 0.5) * 2 * Math.PI / 72 - Math.PI;
                var qx = cx + R * Math.Cos(a); var qy = cy + R * Math.Sin(a);
                if (qx >= 0 && qy >= 0 && qx < gray.Width && qy < gray.Height) rimCountAbs++;
            }
            var rimCount = rimAngles.Count(h => h);
            var rimSupport = rimCountAbs == 0 ? 0 : (double)rimCount / rimCountAbs;
            if (Debug) Console.Error.WriteLine($"[arc] c=({cx:F0},{cy:F0}) r={R:F0} pieces={group.Count} " +
                $"rim {rimCount * 5}° of {rimCountAbs * 5}° visible ({rimSupport:P0}) resid={resid:F1}");
            // A circle is kept if it has at least 4 chunks, 8 rim bins (40°) and a residual of at
            // most 1. Failing that, it is kept if it has at least 10 bins (50°) covering 30% or
            // more of its visible rim.
            if ((group.Count < 4 || rimCount < 8 || resid > 1.0) && (rimCount < 10 || rimSupport < 0.3)) continue;
            circles.Add((new Point2d(cx, cy), R, Math.Max(rimSupport, Math.Min(1, group.Count / 10.0))));
        }

        var result = new List<PathAnchor>();
        var n = 0;
        // Only the two circles with the highest support × radius become paths.
        foreach (var (center, r, support) in circles.OrderByDescending(c => c.Support * c.R).Take(2))
        {
            var center2f = new Point2f((float)(center.X / scale), (float)(center.Y / scale));
            var rf = (float)(r / scale);
            found.Add(new SceneCircle(center2f, rf));
            // The path runs 0.6 cell heights outside the circle, sampled fine enough (chord
            // ≤4px) that it follows the arc.
            var outer = rf + 0.6f * m.CellHeight;
            // Step is in radians, so each chord is about 4 px. An outer radius of 400 gives 0.01
            // rad and about 628 points.
            var step = 4f / outer;
            var points = new List<Point2f>();
            for (var a = -Math.PI; a < Math.PI; a += step)
                points.Add(new Point2f(center2f.X + outer * (float)Math.Cos(a), center2f.Y + outer * (float)Math.Sin(a)));

            // Drawn in work pixels with the unscaled centre and radius, 3×win thick.
            Cv2.Circle(structure, new Point((int)center.X, (int)center.Y), (int)r, Scalar.All(255), thickness: 3 * win);
            n++;
            result.Add(new PathAnchor($"arc-{n}", "arc", points,
                0.7 + 0.3 * Math.Min(1, support * 1.5),
                $"circle centre ({center2f.X:F0},{center2f.Y:F0}) r={rf:F0}, rim evidence {support:P0} of visible", PathFill.Centre));
        }
        return result;
    }

    /// <summary>Algebraic least-squares circle fit; <paramref name="resid"/> is the points' mean
    /// distance from the circle.</summary>
    internal static bool FitCircle(IReadOnlyList<Point> pts, out double cx, out double cy, out double r, out double resid)
    {
        cx = cy = r = resid = 0;
        int n = pts.Count;
        if (n < 3) return false;
        double mx = 0, my = 0;
        foreach (var p in pts) { mx += p.X; my += p.Y; }
        // The sums are taken about the centroid, which keeps the products small and the
        // determinant well conditioned.
        mx /= n; my /= n;
        double a = 0, b = 0, c = 0, d = 0, e = 0, f = 0, gg = 0;
        foreach (var p in pts)
        {
            double x = p.X - mx, y = p.Y - my;
            a += x * x; b += x * y; c += y * y;
            d += x * x * x; e += y * y * y; f += x * y * y; gg += y * x * x;
        }
        var det = a * c - b * b;
        // A near-zero determinant means the points are collinear or all equal, and no circle fits.
        if (Math.Abs(det) < 1e-9) return false;
        var alpha = 0.5 * (d + f);
        var beta = 0.5 * (e + gg);
        var ux = (alpha * c - beta * b) / det;
        var uy = (a * beta - b * alpha) / det;
        cx = ux + mx; cy = uy + my;
        // r² is the centre offset squared plus the mean squared distance of the points from the
        // centroid.
        r = Math.Sqrt(ux * ux + uy * uy + (a + c) / n);
        double s = 0;
        foreach (var p in pts) s += Math.Abs(Math.Sqrt(Sq(p.X - cx) + Sq(p.Y - cy)) - r);
        resid = s / n;
        return true;
    }

    private static double Sq(double v) => v * v;

    /// <summary>
    /// Splits a polyline into the runs over which <paramref name="feasible"/> holds, keeping
    /// those at least <paramref name="minLength"/> long. For a closed path the sequence is first
    /// rotated so it starts on an infeasible point — otherwise a run across the path's start
    /// comes out as two runs.
    /// </summary>
    internal static List<List<Point2f>> SplitRuns(IReadOnlyList<Point2f> pts, bool closed, Func<Point2f, bool> feasible, double minLength)
    {
        var ok = pts.Select(feasible).ToArray();
        var runs = new List<List<Point2f>>();
        if (pts.Count == 0) return runs;
        var start = 0;
        if (closed)
        {
            // A closed path starts at its first infeasible point, so a run crossing index 0 stays
            // in one piece. When every point is feasible, the whole loop is returned as one run
            // before the length filter.
            var cut = Array.IndexOf(ok, false);
            if (cut < 0) { runs.Add([.. pts]); return runs; }
            start = cut;
        }

        List<Point2f>? current = null;
        for (var i = 0; i < pts.Count; i++)
        {
            var j = (start + i) % pts.Count;
            if (ok[j])
                (current ??= []).Add(pts[j]);
            else if (current != null)
            {
                runs.Add(current);
                current = null;
            }
        }
        if (current != null) runs.Add(current);

        return runs.Where(r => PathLength(r) >= minLength).ToList();
    }

    internal static double PathLength(IReadOnlyList<Point2f> pts)
    {
        double length = 0;
        for (var i = 1; i < pts.Count; i++) length += pts[i].DistanceTo(pts[i - 1]);
        return length;
    }

    #endregion

    /// <summary>
    /// Normalizes by the given percentile of the map values (robust to a few extreme pixels).
    /// </summary>
    private static void NormalizeByPercentile(Mat m, double q, double floor)
    {
        m.GetArray(out float[] arr);
        Array.Sort(arr);
        // The index uses (Length − 1) × q, so q = 0.95 of 1000 values picks index 949. The floor
        // keeps a flat map from being stretched, and values above the percentile stay above 1.
        var v = Math.Max(arr[(int)((arr.Length - 1) * q)], floor);
        m.ConvertTo(m, MatType.CV_32F, 1.0 / v);
    }

    private static Rect ScaleRect(Rect r, double s) =>
        new((int)(r.X * s), (int)(r.Y * s), (int)(r.Width * s), (int)(r.Height * s));

    /// <summary>Edge segments merged into one shelf; its top edge is a line at the segments'
    /// length-weighted slope.</summary>
    private sealed class ShelfCluster(List<Seg> segs)
    {
        public List<Seg> Segs { get; } = segs;
        public double X0 => Segs.Min(s => s.X0);
        public double X1 => Segs.Max(s => s.X1);
        public double Covered => Segs.Sum(s => s.Length);
        /// <summary>
        /// Weighted by length; Max keeps the division defined when the cluster has no length.
        /// </summary>
        public double Slope => Segs.Sum(s => s.Slope * s.Length) / Math.Max(1e-6, Covered);
        /// <summary>Top-edge y at <paramref name="x"/>: the highest segment line at the cluster's slope.</summary>
        public double TopAt(double x)
        {
            var slope = Slope;
            // In image coordinates the smallest intercept is the highest line. The top edge is
            // therefore the uppermost segment carried along the shared slope, not an average of
            // the segments.
            return Segs.Min(s => s.YMid - slope * s.XMid) + slope * x;
        }
        /// <summary>True if the x range is within <paramref name="gap"/> of this cluster's span.</summary>
        public bool OverlapsX(double x0, double x1, double gap) => x0 <= X1 + gap && x1 >= X0 - gap;
    }

    /// <summary>An edge segment in work pixels, left end first.</summary>
    private sealed record Seg(double X0, double Y0, double X1, double Y1)
    {
        public double XMid => (X0 + X1) / 2;
        public double YMid => (Y0 + Y1) / 2;
        public double Length => X1 - X0;
        public double Slope => Length > 0 ? (Y1 - Y0) / Length : 0;
    }
}
