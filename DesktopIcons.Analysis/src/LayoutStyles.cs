using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>
/// Turns measured scene features (circles, subject, clutter) into guide shapes the icons
/// follow — the "theme generator". <see cref="LayoutStyle.Auto"/> yields no generated paths
/// here; the other styles generate a specific treatment on demand (e.g. an orbit ring around
/// the planet, a wave across the screen).
///
/// Each builder returns one or more <see cref="PathAnchor"/> candidates: points inside the
/// WORK AREA that are free of the subject.
/// </summary>
public static class LayoutStyles
{
    public static string Label(LayoutStyle s) => s switch
    {
        LayoutStyle.Auto => "Auto",
        LayoutStyle.Orbit => "Orbit ring",
        LayoutStyle.Halo => "Halo",
        LayoutStyle.Spiral => "Spiral",
        LayoutStyle.Starfield => "Starfield",
        LayoutStyle.Wave => "Wave",
        _ => s.ToString()
    };

    public static string Describe(LayoutStyle s) => s switch
    {
        LayoutStyle.Auto => "Shelves, rims and calm open space, picked from the picture",
        LayoutStyle.Orbit => "A tilted ring around the planet: in front of it below, behind it above",
        LayoutStyle.Halo => "Round rings hugging the planet or subject",
        LayoutStyle.Spiral => "A spiral arm winding out from the planet or subject",
        LayoutStyle.Starfield => "Icons scattered loosely over calm areas, like stars",
        LayoutStyle.Wave => "Gentle waves across the screen",
        _ => ""
    };

    // ── Focus: the picture's main circular feature, else its subject, else the centre ──

    /// <summary>The focal point a generated style orbits around.</summary>
    public sealed record Focus(Point2f Center, float Radius, string What);

    public static Focus FindFocus(SceneAnalysis scene)
    {
        if (scene.Circles.Count > 0)
        {
            // Only the first listed circle is used.
            var c = scene.Circles[0];
            return new Focus(c.Center, c.Radius, "planet");
        }
        if (scene.SubjectBoxes.Count > 0)
        {
            var b = scene.SubjectBoxes.MaxBy(r => r.Width * r.Height);
            // Effective radius of the subject's bounding box, padded a little.
            float r = (float)(0.5 * Math.Sqrt((double)b.Width * b.Height) * 1.10);
            return new Focus(new Point2f(b.X + b.Width / 2f, b.Y + b.Height / 2f), r, "subject");
        }
        var wa = scene.WorkArea;
        return new Focus(new Point2f(wa.X + wa.Width / 2f, wa.Y + wa.Height / 2f),
            0.16f * Math.Min(wa.Width, wa.Height), "centre");
    }

    /// <summary>Build candidate paths for <paramref name="style"/>.</summary>
    public static List<PathAnchor> Build(SceneAnalysis scene, LayoutStyle style, int icons)
        => style switch
        {
            LayoutStyle.Orbit => Orbit(scene, icons),
            LayoutStyle.Halo => Halo(scene, icons),
            LayoutStyle.Spiral => Spiral(scene),
            LayoutStyle.Starfield => Starfield(scene),
            LayoutStyle.Wave => Wave(scene, icons),
            _ => new List<PathAnchor>()
        };

    // A point is usable when its cell is in the work area and clear of the subject.
    const double MaxSubject = 0.10;

    static bool Free(SceneAnalysis scene, Point2f p)
    {
        var cell = scene.Metrics.CellAt(p);                 // the icon's footprint when it lands here
        return scene.IsInsideWorkArea(cell) && scene.Subject.Mean(cell) <= MaxSubject;
    }

    static float Dist(Point2f a, Point2f b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // How many more cells a candidate really supplies beyond the ring(s) already made (they
    // overlap, so each icon only places once).
    static int Capacity(IconMetrics m, IEnumerable<Point2f> pts, List<Rect2f>? taken = null)
    {
        // A supplied list is filled in place, so cells counted for one ring are not counted again
        // for the next.
        var used = taken ?? new List<Rect2f>();
        var n = 0;
        foreach (var p in pts)
        {
            var cell = m.CellAt(p);
            if (used.Any(r => r.IntersectsWith(cell))) continue;
            used.Add(cell);
            n++;
        }
        return n;
    }

    // ── Orbit: a tilted elliptical ring around the planet, front of it below, back above ──

    static List<PathAnchor> Orbit(SceneAnalysis scene, int icons)
    {
        var f = FindFocus(scene);
        var m = scene.Metrics;
        // Keep the ring clear of the planet even when its detected radius is tiny.
        float pr = Math.Max(f.Radius, 1.2f * m.CellWidth);

        // One ring swept all the way around at a given semi-axes (a,b) and tilt (degrees).
        static List<Point2f> Ring(SceneAnalysis scene, IconMetrics m, Focus f, float a, float b, float tiltDeg)
        {
            float t = tiltDeg * MathF.PI / 180f; float cos = MathF.Cos(t), sin = MathF.Sin(t);
            var list = new List<Point2f>();
            // Step the angle so neighbouring points sit about 3 px apart along the wide axis
            // (a·step = 3); with a = 300 that is 0.01 rad, about 628 samples per ring.
            float step = 3f / a;
            for (float ang = 0; ang < MathF.PI * 2; ang += step)
            {
                float ex = a * MathF.Cos(ang), ey = b * MathF.Sin(ang);
                var p = new Point2f(f.Center.X + ex * cos - ey * sin, f.Center.Y + ex * sin + ey * cos);
                // The planet draws over the ring's back half, so keep the back out of the
                // planet's disc instead of piling icons behind it.
                bool behind = ang > MathF.PI;
                bool inTheDisc = Dist(p, f.Center) < f.Radius + 0.35f * m.CellHeight;
                if (behind && inTheDisc) continue;
                if (!scene.IsInsideWorkArea(m.CellAt(p))) continue;
                // In front of a planet's disc the ring may cross it; elsewhere it needs a free spot.
                if (!(inTheDisc && f.What == "planet") && !Free(scene, p)) continue;
                list.Add(p);
            }
            return list;
        }

        // Stacked rings, each a touch bigger — an orbital field. Add rings until they hold
        // enough icons (at most four).
        List<PathAnchor> Rings(float tilt)
        {
            var result = new List<PathAnchor>();
            var taken = new List<Rect2f>();
            int capacity = 0;
            // Wide horizontal radius, flatter vertical one; both grow by the same step per ring.
            float ax0 = Math.Max(2.3f * pr, pr + 2.5f * m.CellWidth);
            float bx0 = Math.Max(0.42f * pr, 0.9f * m.CellHeight);
            float stepR = 1.1f * m.CellHeight;
            // At most four rings. An icon count of zero or less yields none.
            for (int k = 0; k < 4 && capacity < icons; k++)
            {
                float a = ax0 + k * stepR, b = bx0 + k * stepR;
                var ring = Ring(scene, m, f, a, b, tilt);
                capacity += Capacity(m, ring, taken);
                if (ring.Count < 8) continue;
                result.Add(new PathAnchor($"orbit-{k + 1}", "orbit", ring,
                    1.0 - 0.1 * k, $"orbit ring {k + 1} around the {f.What}",
                    Fill: PathFill.Spread));   // even pitch all round the ring
            }
            return result;
        }

        // A fresh list per call, so each tilt's rings are judged on their own.
        int Cap(List<PathAnchor> rs) => Capacity(m, rs.SelectMany(cy => cy.Points));

        // Either tilt: leaning one way or the other. Use whichever nests clearly more cells;
        // otherwise the first tilt is kept.
        var lean = Rings(-24);
        var counterLean = Rings(24);
        int capLean = Cap(lean), capCounterLean = Cap(counterLean);
        // The second tilt wins only with more than 15% extra capacity; against 40 cells it needs
        // at least 47.
        return capCounterLean > capLean * 1.15 ? counterLean : lean;
    }

    // ── Halo: concentric round rings hugging the planet / subject ──

    static List<PathAnchor> Halo(SceneAnalysis scene, int icons)
    {
        var f = FindFocus(scene);
        var m = scene.Metrics;
        var result = new List<PathAnchor>();
        var taken = new List<Rect2f>();
        int capacity = 0;
        float gap = 0.62f * m.CellHeight, stepR = 1.05f * m.CellHeight;
        for (int k = 0; k < 5 && capacity < icons; k++)
        {
            float r = f.Radius + gap + k * stepR;
            var pts = new List<Point2f>();
            // Here r·step = 3 px keeps samples about 3 px apart on every ring; with r = 150 that
            // is 0.02 rad, about 314 samples.
            float step = 3f / r;
            // Start at the top of the focus and sweep one full turn, clockwise on screen.
            for (float ang = -MathF.PI / 2; ang < MathF.PI * 1.5f; ang += step)
            {
                var p = new Point2f(f.Center.X + r * MathF.Cos(ang), f.Center.Y + r * MathF.Sin(ang));
                if (Free(scene, p)) pts.Add(p);
            }
            capacity += Capacity(m, pts, taken);
            if (pts.Count < 8) continue;
            result.Add(new PathAnchor($"halo-{k + 1}", "halo", pts,
                1.0 - 0.1 * k, $"ring {k + 1} around the {f.What}", Fill: PathFill.SpreadLoop));
        }
        return result;
    }

    // ── Spiral: an arm winding out from the centre ──

    static List<PathAnchor> Spiral(SceneAnalysis scene)
    {
        var f = FindFocus(scene);
        var m = scene.Metrics;
        var wa = scene.WorkArea;
        float diag = MathF.Sqrt(wa.Width * (float)wa.Width + wa.Height * (float)wa.Height);
        float r0 = f.Radius + 0.6f * m.CellHeight;
        float growth = 1.1f * m.CellHeight;      // radius gained per full turn
        var pts = new List<Point2f>();
        // The angle step shrinks as the radius grows, so the points stay about 3 px apart along
        // the arm.
        for (float th = 0; ; th += 3f / (r0 + growth * th / (MathF.PI * 2)))
        {
            float r = r0 + growth * th / (MathF.PI * 2);
            // The loop only ends here: once the radius passes the work-area diagonal (about 2184
            // for 1920×1040), the arm stops.
            if (r > diag) break;
            // The same quarter-turn offset starts the arm straight above the focus.
            float ang = th - MathF.PI / 2;
            var p = new Point2f(f.Center.X + r * MathF.Cos(ang), f.Center.Y + r * MathF.Sin(ang));
            if (Free(scene, p)) pts.Add(p);
        }
        return pts.Count >= 8 ? new() { new PathAnchor("spiral-1", "spiral", pts, 1.0,
            "spiral out from the " + f.What, Fill: PathFill.Centre) } : new() { };
    }

    // ── Starfield: icons scattered over the calmest areas, lightly jittered ──

    static List<PathAnchor> Starfield(SceneAnalysis scene)
    {
        var m = scene.Metrics;
        var wa = scene.WorkArea;
        // A scatter wants generous gaps — never let dense anti-aliased clutter pass as a star spot.
        const double MaxClutter = 0.50;
        float pitchX = 1.45f * m.CellWidth, pitchY = 1.30f * m.CellHeight;
        var columns = new List<List<Point2f>>();          // one entry per stagger column
        int ci = 0;
        for (float x = wa.X + m.CellWidth * 0.6f; x < wa.Right - m.CellWidth * 0.5f; x += pitchX, ci++)
        {
            var col = new List<Point2f>();
            int r = 0;
            // Odd columns drop half a pitch, so neighbouring columns interleave.
            float y0 = wa.Y + m.CellHeight * 0.55f + (ci % 2 == 1 ? pitchY / 2 : 0);
            for (float y = y0; y < wa.Bottom - m.CellHeight * 0.5f; y += pitchY, r++)
            {
                // a little jitter so the field doesn't read as a rigid grid
                float jx = (Hash(ci, r, 1) - 0.5f) * 0.44f * (pitchX - m.CellWidth + 0.3f * m.CellWidth);
                float jy = (Hash(ci, r, 2) - 0.5f) * 0.44f * (pitchY - m.CellHeight + 0.3f * m.CellHeight);
                var p = new Point2f(x + jx, y + jy);
                if (!Free(scene, p)) continue;
                if (scene.Clutter.Mean(m.CellAt(p)) > MaxClutter) continue;   // a star needs a clear spot
                col.Add(p);
            }
            // Reverse after filtering, so only kept points change order.
            if (ci % 2 == 1) col.Reverse();               // odd columns run bottom→top
            columns.Add(col);
        }
        // Order the scatter column by column, alternating direction (a boustrophedon): walk down
        // column 1, back up column 2, …
        var pts = columns.SelectMany(c => c).ToList();
        // A scatter needs only two points, while the other styles need eight per path.
        return pts.Count >= 2 ? new() { new PathAnchor("stars-1", "stars", pts, 1.0, "scattered over the calm areas",
            Fill: PathFill.Spread) } : new() { };
    }

    // Tiny deterministic hash → 0..1 (so the layout doesn't shimmer between runs).
    static float Hash(int a, int b, int c)
    {
        // Unchecked, so the multiplications wrap on overflow even in a checked build.
        unchecked
        {
            int h = a * 73856093 ^ b * 19349663 ^ c * 83492791;
            // An unsigned shift, so the sign bit is not copied into the high bits.
            h = (h ^ (h >>> 13)) * 0x5bd1e995;
            h = (h ^ (h >>> 15));
            // Keeping 24 bits fits float's mantissa exactly, giving values in [0, 1).
            return ((uint)h & 0xffffff) / (float)0x1000000;
        }
    }

    // ── Wave: gentle bands of icons across the screen ──

    static List<PathAnchor> Wave(SceneAnalysis scene, int icons)
    {
        var m = scene.Metrics;
        var wa = scene.WorkArea;
        float amp = 0.08f * wa.Height;
        float length = 0.55f * wa.Width;
        // Every candidate row, best first, and we keep the FIRST rows that are usable AND well
        // separated: a line is skipped when it crowds a band already taken.
        float lo = wa.Y + amp + m.CellHeight / 2, hi = wa.Bottom - amp - m.CellHeight / 2;
        var cand = new List<(float Y, List<Point2f> Pts)>();
        // Candidate rows lie a quarter cell height apart; the spacing check below thins them.
        for (float y = lo; y <= hi; y += m.CellHeight / 4f)
        {
            var pts = new List<Point2f>();
            for (float x = wa.X + m.CellWidth / 2f; x <= wa.Right - m.CellWidth / 2f; x += 3f)
            {
                // One full wave per 55% of the width; with a height of 1040 the amplitude is about
                // 83 px.
                var p = new Point2f(x, y + amp * MathF.Sin(MathF.PI * 2 * (x - wa.X) / length));
                if (Free(scene, p)) pts.Add(p);
            }
            cand.Add((y, pts));
        }
        if (cand.Count == 0) return new();
        var result = new List<PathAnchor>();
        // Lines must be both usable (8 points of clear glass) and separated by about an icon-height,
        // which keeps every band uncrowded.
        var taken = new List<Rect2f>();
        int capacity = 0;
        var usedRows = new List<float>();
        // The sort is stable, so rows with equal counts stay in top-to-bottom order.
        foreach (var (y, pts) in cand.OrderByDescending(c => c.Pts.Count))
        {
            if (capacity >= icons) break;
            if (result.Count >= 6) break;                        // a handful of bands is plenty
            if (pts.Count < 8) continue;
            // Bands must be at least 1.08 cell heights apart.
            if (usedRows.Any(u => Math.Abs(u - y) < 1.08f * m.CellHeight)) continue;   // too close to a band
            usedRows.Add(y);
            capacity += Capacity(m, pts, taken);
            // Scores drop 0.05 per band: 1.0 down to 0.75 for the sixth.
            result.Add(new PathAnchor($"wave-{result.Count + 1}", "wave", pts,
                1.0 - 0.05 * result.Count, $"wave across the screen at y={y:F0}",
                Fill: PathFill.Spread));
        }
        return result;
    }
}
