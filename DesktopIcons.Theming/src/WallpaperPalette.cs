using System.Runtime.InteropServices;

using DesktopIcons.Analysis;

using OpenCvSharp;

namespace DesktopIcons.Theming;

/// <summary>
/// The desktop wallpaper reduced to a small set of colours, plus the theme those colours
/// yield: one accent, one set of tile colours that keep the glyphs readable, and
/// whether the wallpaper is light or dark overall.
/// </summary>
/// <remarks>
/// Everything is measured in CIELAB rather than RGB. RGB distance is nowhere near
/// perceived distance — pure red and pure green, which most people read as clearly
/// different, sit at the same distance from pure blue — and RGB lightness is not lightness
/// at all, since it gives yellow nine times the brightness of blue. Picking "the most vivid
/// colour" in RGB reliably picks the brightest one, which on a green wallpaper is whatever
/// has the most green in it. In Lab those three judgements are each a single number:
/// distance is Lab distance, brightness is L*, vividness is C*ab.
/// </remarks>
public sealed record WallpaperPalette(
    IReadOnlyList<Swatch> Swatches,
    Rgb Accent,
    ThemeMode Mode,
    double MeanLightness,
    IReadOnlyList<Rgb> TileColors,
    Rgb Glyph,
    bool Neutral)
{
    /// <summary>
    /// Builds a palette from a wallpaper image.
    /// </summary>
    /// <param name="colours">
    /// How many colours to offer. More than two is the point: on a green wallpaper with a
    /// bit of orange in it, two colours leaves you with one it agrees with and one that
    /// clashes, and nothing in between. Six is enough to find a palette colour near almost
    /// any wallpaper colour.
    /// </param>
    public static WallpaperPalette From(Mat bgr, int colours = 6)
    {
        var points = Sample(bgr);
        var swatches = KMeans(points, colours);
        var meanL = points.Average(p => p.L);

        return Build(swatches, meanL);
    }

    public static WallpaperPalette FromFile(string path)
    {
        using var mat = WallpaperSource.Load(path);
        return From(mat);
    }

    /// <summary>
    /// A copy of this palette with the user's accent and/or mode taking the place of the
    /// wallpaper's, so the preview and the panels can show what a change of either would
    /// actually look like.
    /// </summary>
    public WallpaperPalette Customize(Rgb? accent = null, ThemeMode? mode = null)
    {
        var m = mode ?? Mode;
        var accentInput = accent ?? Accent;

        // The glyph has to be re-derived for the new background, and the tiles refitted
        // against it — otherwise a manual "light" mode would leave the glyphs
        // light-on-light until the next wallpaper change.
        var glyph = m == ThemeMode.Dark ? new Rgb(255, 255, 255) : new Rgb(24, 24, 28);

        // A user accent bypasses the lightness and chroma clamps in Build; only FitForGlyph
        // adjusts it.
        var tileColors = new List<Rgb> { FitForGlyph(accentInput.ToLab(), glyph) };
        // Skip(1) drops the previous accent tile. No accent variations are regenerated, so the
        // tile count can shrink.
        foreach (var tile in TileColors.Skip(1))
        {
            var fitted = FitForGlyph(tile.ToLab(), glyph);
            if (tileColors.All(t => Lab.Distance(t.ToLab(), fitted.ToLab()) > 10.0))
            {
                tileColors.Add(fitted);
            }
        }

        return this with
        {
            Accent = accentInput,
            Mode = m,
            TileColors = tileColors,
            Glyph = glyph,
            // A user accent is a colour by choice, so the palette is no longer neutral.
            Neutral = Neutral && !accent.HasValue,
        };
    }

    // ---- construction ----------------------------------------------------------------

    internal static WallpaperPalette Build(IReadOnlyList<Swatch> swatches, double meanL)
    {
        // Wallpapers whose average L* is below 58 get the dark theme.
        var mode = meanL < 58 ? ThemeMode.Dark : ThemeMode.Light;

        // Rank by how vivid a colour is, weighted by how much of the image it is and by how
        // well its lightness suits a tile (see LightnessFit). Specks below 1.5% don't count.
        var hero = swatches
            .Where(s => s.Share >= 0.015)
            .Select(s => (Swatch: s, Score: s.Lab.Chroma * Math.Pow(s.Share, 0.35) * LightnessFit(s.Lab.L)))
            .MaxBy(t => t.Score).Swatch ?? swatches[0];

        // Below C* 12 the hero is treated as grey. Its chroma is kept as it is, instead of being
        // raised to 30, so a grey wallpaper does not get an invented colour.
        var neutral = hero.Lab.Chroma < 12;
        // For example, a hero at L 85, C 90 becomes an accent at L 70, C 75.
        var lightness = Math.Clamp(hero.Lab.L, 48, 70);
        var chroma = neutral ? hero.Lab.Chroma : Math.Clamp(hero.Lab.Chroma, 30, 75);
        var accent = Rgb.FromLab(Lab.FromLch(lightness, chroma, hero.Lab.Hue));
        var glyph = mode == ThemeMode.Dark ? new Rgb(255, 255, 255) : new Rgb(24, 24, 28);

        var tileColors = new List<Rgb> { FitForGlyph(accent.ToLab(), glyph) };
        // The accent is always the first tile. Other swatches are tried in order of vividness
        // weighted by the square root of their share. Each must be more than 18 from every kept
        // tile, up to four tiles.
        foreach (var swatch in swatches.OrderByDescending(s => s.Lab.Chroma * Math.Sqrt(s.Share)))
        {
            if (tileColors.Count >= 4)
            {
                break;
            }

            var candidate = FitForGlyph(swatch.Lab, glyph);
            if (tileColors.All(t => Lab.Distance(t.ToLab(), candidate.ToLab()) > 18.0))
            {
                tileColors.Add(candidate);
            }
        }

        // Too few distinct colours in the wallpaper: fill up with variations of the accent.
        var accentLab = accent.ToLab();
        var variations = new[]
        {
            (0.0, 0.45),
            (mode == ThemeMode.Dark ? -10.0 : 10.0, 0.8),
            (0.0, 0.2),
        };
        // This runs only when fewer than three tiles survived. It uses a looser spacing of 8,
        // since the variants share the accent's hue.
        foreach (var (lightnessShift, chromaScale) in variations)
        {
            if (tileColors.Count >= 3)
            {
                break;
            }

            var variant = FitForGlyph(
                Lab.FromLch(accentLab.L + lightnessShift, accentLab.Chroma * chromaScale, accentLab.Hue),
                glyph);
            if (tileColors.All(t => Lab.Distance(t.ToLab(), variant.ToLab()) > 8.0))
            {
                tileColors.Add(variant);
            }
        }

        return new WallpaperPalette(swatches, accent, mode, meanL, tileColors, glyph, neutral);
    }

    /// <summary>How usable a lightness is for a tile: very dark and very light colours score low.</summary>
    private static double LightnessFit(double l)
    {
        if (l < 22)
        {
            return 0.25;
        }
        if (l < 35)
        {
            return 0.6;
        }
        if (l > 94)
        {
            return 0.3;
        }
        if (l > 85)
        {
            return 0.75;
        }
        return 1.0;
    }

    /// <summary>
    /// Moves a colour's lightness away from the glyph until the glyph reads on it, keeping
    /// its hue and capping its chroma.
    /// </summary>
    internal static Rgb FitForGlyph(Lab lab, Rgb glyph)
    {
        var darkGlyph = glyph.Luminance < 0.5;
        // A dark glyph needs a light tile (L 68–90); a light glyph needs a dark one (L 38–60).
        // Chroma is capped at 60 either way.
        var l = darkGlyph ? Math.Clamp(lab.L, 68, 90) : Math.Clamp(lab.L, 38, 60);
        var c = Math.Min(lab.Chroma, 60);

        // After 40 steps of 1.5 L*, the colour reached is returned even if it is still below 3.2.
        for (var step = 0; step < 40; step++)
        {
            var candidate = Rgb.FromLab(Lab.FromLch(l, c, lab.Hue));
            if (Rgb.Contrast(candidate, glyph) >= 3.2)
            {
                return candidate;
            }
            l += darkGlyph ? 1.5 : -1.5;
        }

        return Rgb.FromLab(Lab.FromLch(l, c, lab.Hue));
    }

    /// <summary>Scales the image down to about twelve thousand pixels and converts them to Lab.</summary>
    private static List<Lab> Sample(Mat bgr)
    {
        using var small = new Mat();
        // The square root is applied to both sides so that the area ends up near 12000. For
        // 1920×1080, scale ≈ 0.0761, which gives 146×82 = 11,972 pixels. Max(1, …) keeps an empty
        // image from dividing by zero.
        var scale = Math.Sqrt(12000.0 / Math.Max(1, bgr.Width * bgr.Height));
        if (scale < 1)
        {
            var size = new Size(
                Math.Max(1, (int)(bgr.Width * scale)),
                Math.Max(1, (int)(bgr.Height * scale)));
            // Area interpolation averages each block of source pixels, so fine detail is blended
            // into its mean colour instead of being skipped.
            Cv2.Resize(bgr, small, size, 0, 0, InterpolationFlags.Area);
        }
        else
        {
            bgr.CopyTo(small);
        }

        using var colour = small.Channels() switch
        {
            1 => small.CvtColor(ColorConversionCodes.GRAY2BGR),
            4 => small.CvtColor(ColorConversionCodes.BGRA2BGR),
            _ => small.Clone(),
        };

        var width = colour.Width;
        var height = colour.Height;
        var points = new List<Lab>(width * height);
        var row = new byte[width * 3];
        for (var y = 0; y < height; y++)
        {
            // Copying through Ptr(y) one row at a time does not depend on the rows being stored
            // back to back.
            Marshal.Copy(colour.Ptr(y), row, 0, row.Length);
            for (var x = 0; x < width; x++)
            {
                // OpenCV stores the bytes as B, G, R, so they are reversed here.
                points.Add(new Rgb(row[x * 3 + 2], row[x * 3 + 1], row[x * 3]).ToLab());
            }
        }

        return points;
    }

    /// <summary>
    /// K-means in Lab with k-means++ seeding from a fixed seed, so the same wallpaper always
    /// gives the same palette. Swatches come back largest share first.
    /// </summary>
    internal static List<Swatch> KMeans(IReadOnlyList<Lab> points, int k)
    {
        var random = new Random(1234);
        // This keeps seeding from asking for more centres than there are points.
        k = Math.Min(k, points.Count);

        var centres = new List<Lab> { points[random.Next(points.Count)] };
        var distances = new double[points.Count];
        while (centres.Count < k)
        {
            var total = 0.0;
            for (var i = 0; i < points.Count; i++)
            {
                var point = points[i];
                var nearest = centres.Min(c => Sq(point, c));
                distances[i] = nearest;
                total += nearest;
            }

            // All remaining points already coincide with a centre, for example on a single-colour
            // wallpaper. Seeding stops with fewer than k centres.
            if (total <= 1e-9)
            {
                break;
            }

            // This picks a point with probability proportional to its squared distance. The loop
            // stops at the last index, so rounding never runs past the end.
            var pick = random.NextDouble() * total;
            var index = 0;
            for (; index < points.Count - 1; index++)
            {
                pick -= distances[index];
                if (pick <= 0)
                {
                    break;
                }
            }
            centres.Add(points[index]);
        }

        var assignment = new int[points.Count];
        for (var iteration = 0; iteration < 25; iteration++)
        {
            var changed = false;
            for (var p = 0; p < points.Count; p++)
            {
                var best = 0;
                var bestDistance = double.MaxValue;
                for (var c = 0; c < centres.Count; c++)
                {
                    var distance = Sq(points[p], centres[c]);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = c;
                    }
                }

                // Every assignment starts at 0. A first pass that puts everything in cluster 0
                // would report no change, which is why the exit below also requires iteration > 0.
                changed |= assignment[p] != best;
                assignment[p] = best;
            }

            var sums = new double[centres.Count, 4];
            for (var p = 0; p < points.Count; p++)
            {
                var c = assignment[p];
                sums[c, 0] += points[p].L;
                sums[c, 1] += points[p].A;
                sums[c, 2] += points[p].B;
                sums[c, 3] += 1;
            }

            for (var c = 0; c < centres.Count; c++)
            {
                // An empty cluster keeps its previous centre. It gets share 0 and is dropped at
                // the end, so fewer than k swatches can come back.
                if (sums[c, 3] > 0)
                {
                    centres[c] = new Lab(sums[c, 0] / sums[c, 3], sums[c, 1] / sums[c, 3], sums[c, 2] / sums[c, 3]);
                }
            }

            if (!changed && iteration > 0)
            {
                break;
            }
        }

        var counts = new int[centres.Count];
        foreach (var c in assignment)
        {
            counts[c]++;
        }

        return centres
            .Select((c, j) => new Swatch(Rgb.FromLab(c), c, (double)counts[j] / points.Count))
            .Where(s => s.Share > 0)
            .OrderByDescending(s => s.Share)
            .ToList();
    }

    private static double Sq(Lab a, Lab b) =>
        (a.L - b.L) * (a.L - b.L) + (a.A - b.A) * (a.A - b.A) + (a.B - b.B) * (a.B - b.B);
}
