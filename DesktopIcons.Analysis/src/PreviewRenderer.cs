/*
 * Builds two preview images from a scene analysis, each drawn on a clone of the screenshot so the
 * analysis image is left untouched and the returned Mat belongs to the caller. RenderAnalysis
 * turns the clutter field into an 8-bit heat map, colours it, stretches it to screen size and
 * blends it in, then outlines subject boxes and labelled anchor paths. RenderPlan draws paths
 * thinner and unlabelled, then for each placement tints the icon square, outlines its cell and
 * writes a shortened ASCII name below it. Text is drawn twice, a thicker black copy offset by one
 * pixel under the coloured one, so it stays readable on any background.
 */
using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>Renders the analysis artefacts: clutter heat‑map blended over the screenshot,
/// path overlays and the final icon placements. All output coordinates are full‑resolution screen pixels.</summary>
public static class PreviewRenderer
{
    private static readonly Scalar Shelf = new(80, 220, 80);
    private static readonly Scalar Arc = new(255, 220, 0);
    private static readonly Scalar SubjectColor = new(60, 60, 255);
    private static readonly Scalar Grid = new(255, 170, 120);

    public static Mat RenderAnalysis(SceneAnalysis scene)
    {
        Mat img = scene.ScreenImage.Clone();
        CostField f = scene.Clutter;
        using Mat heat = new(f.Height, f.Width, MatType.CV_8UC1);
        for (int y = 0; y < f.Height; y ++)
            for (int x = 0; x < f.Width; x ++)
                heat.Set(y, x, (byte)(Math.Clamp(f.Values[y * f.Width + x], 0f, 1f) * 255));
        using Mat colour = new(), full = new();
        Cv2.ApplyColorMap(heat, colour, ColormapTypes.Inferno);
        Cv2.Resize(colour, full, img.Size(), 0, 0, InterpolationFlags.Linear);
        // Result is 55% screenshot and 45% heat map, written back into img.
        Cv2.AddWeighted(img, 0.55, full, 0.45, 0, img);

        DrawSubject(img, scene);
        DrawAnchors(img, scene.Anchors, labels: true);
        return img;
    }

    public static Mat RenderPlan(SceneAnalysis scene, LayoutPlan plan)
    {
        Mat img = scene.ScreenImage.Clone();
        // Auto layouts show the scene's detected anchors; other styles show the plan's own paths.
        DrawAnchors(img, plan.Style == LayoutStyle.Auto ? scene.Anchors : plan.Paths, labels: false, thickness: 1);
        DrawSubject(img, scene, 1);
        IconMetrics m = scene.Metrics;
        foreach (Placement p in plan.Placements)
        {
            Scalar colour = p.Anchor.StartsWith("shelf") ? Shelf : p.Anchor is "grid" or "gap" ? Grid : Arc;
            Rect2f c = m.CellAt(p.Center);
            // With default metrics and a centre y of 500, the cell top is 435 and IconTop is 3, so
            // the icon square starts at 438.
            Rect iconRect = new((int)(p.Center.X - m.IconPixels / 2f), (int)(c.Y + m.IconTop), m.IconPixels, m.IconPixels);
            using Mat roi = new(img, Clip(iconRect, img.Size()));
            using (Mat overlay = new(roi.Size(), roi.Type(), colour))
                Cv2.AddWeighted(roi, 0.35, overlay, 0.65, 0, roi);
            Cv2.Rectangle(img, ToRect(c), colour, 1);
            string label = Ascii(p.Icon.Name);
            // Longer names become 12 characters plus "~", 13 in all.
            if (label.Length > 13) label = label[..12] + "~";
            Size ts = Cv2.GetTextSize(label, HersheyFonts.HersheySimplex, 0.38, 1, out _);
            Point o = new((int)(p.Center.X - ts.Width / 2f), iconRect.Bottom + 16);
            Cv2.PutText(img, label, o + new Point(1, 1), HersheyFonts.HersheySimplex, 0.38, Scalar.Black, 2, LineTypes.AntiAlias);
            Cv2.PutText(img, label, o, HersheyFonts.HersheySimplex, 0.38, Scalar.White, 1, LineTypes.AntiAlias);
        }
        if (plan.Unplaced.Count > 0)
            Banner(img, $"{plan.Unplaced.Count} icons did not fit", new Point(20, img.Height - 20));
        return img;
    }

    private static void DrawSubject(Mat img, SceneAnalysis scene, int thickness = 2)
    {
        foreach (Rect r in scene.SubjectBoxes)
        {
            Cv2.Rectangle(img, r, SubjectColor, thickness);
            // The subject label appears only at the thicker analysis-view outline.
            if (thickness > 1) Banner(img, "subject", new Point(r.X + 6, r.Y + 22), SubjectColor);
        }
    }

    private static void DrawAnchors(Mat img, IEnumerable<PathAnchor> anchors, bool labels, int thickness = 3)
    {
        foreach (PathAnchor a in anchors)
        {
            Scalar colour = a.Kind == "shelf" ? Shelf : Arc;
            Point[] pts = a.Points.Select(p => new Point((int)p.X, (int)p.Y)).ToArray();
            Cv2.Polylines(img, [pts], false, colour, thickness, LineTypes.AntiAlias);
            if (labels) Banner(img, $"{a.Id} {a.Score:F2}", pts[pts.Length / 2] + new Point(-30, -10), colour);
        }
    }

    private static void Banner(Mat img, string text, Point org, Scalar? colour = null)
    {
        Cv2.PutText(img, text, org + new Point(1, 1), HersheyFonts.HersheySimplex, 0.6, Scalar.Black, 3, LineTypes.AntiAlias);
        Cv2.PutText(img, text, org, HersheyFonts.HersheySimplex, 0.6, colour ?? Scalar.White, 1, LineTypes.AntiAlias);
    }

    private static Rect ToRect(Rect2f r) => new((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);

    private static Rect Clip(Rect r, Size s)
    {
        int x0 = Math.Clamp(r.X, 0, s.Width - 1), y0 = Math.Clamp(r.Y, 0, s.Height - 1);
        // Each side is at least one pixel, so a rectangle wholly off-screen still yields a 1×1
        // region at the nearest edge.
        int x1 = Math.Clamp(r.Right, x0 + 1, s.Width), y1 = Math.Clamp(r.Bottom, y0 + 1, s.Height);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    private static string Ascii(string s)
    {
        System.Text.StringBuilder sb = new(s.Length);
        // FormD splits accented letters into base plus combining mark, so "é" keeps "e";
        // characters with no ASCII base are dropped entirely.
        string decomposed = s.Normalize(System.Text.NormalizationForm.FormD);
        for (int i = 0; i < decomposed.Length; i ++)
            if (decomposed[i] < 128) sb.Append(decomposed[i]);
        return sb.ToString();
    }
}
