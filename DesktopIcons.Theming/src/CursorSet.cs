/*
 * Draws mouse pointers with WPF and packs them into cursor files. Write walks every CursorRole:
 * Wait and AppStarting go through Ani, which renders 12 phase-stepped frames, each a multi-size
 * .cur packed by AniFile; every other role goes through Cur, which renders each size with Render
 * and hands the images and hotspots to CurFile. Render draws on a 32-unit design grid scaled to
 * the target pixel size, and the style picks colors, pen widths and the shadow pass. The Pixel
 * style calls Render again at a smaller size with the default style and passes the result to
 * ThemeStyles.Pixelate. ColorsFor derives the fill and outline pair from a wallpaper palette.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopIcons.Theming;

/// <summary>
/// Mouse pointers emitted as real .cur/.ani files, plus in-memory renders for a
/// preview.
/// </summary>
public static class CursorSet
{
    /// <summary>
    /// Each static .cur written by Write holds one image for each of these sizes; animated frames
    /// use AnimatedSizes instead.
    /// </summary>
    public static readonly int[] Sizes = [32, 48, 64, 96, 128];
    private static readonly int[] AnimatedSizes = [32, 48, 64, 96];
    /// <summary>
    /// Frame i is drawn at phase i/12, so phase runs from 0 to 11/12 and never reaches 1, which
    /// would draw the same picture as phase 0.
    /// </summary>
    private const int Frames = 12;

    //   geometry is authored on a 32px design grid
    private static readonly Geometry ArrowGeo = Freeze(Geometry.Parse(
        "M2 2v21.5l5.6-5.2 3.7 8.6 3.6-1.6-3.7-8.4H19z"));
    /// <summary>
    /// Path geometries are parsed and frozen once, then shared by every render.
    /// </summary>
    private static readonly Geometry HandGeo = Freeze(Geometry.Parse(
        "M10 4.5a2 2 0 0 1 4 0V14a2 2 0 0 1 4 0v1a2 2 0 0 1 4 0v1a2 2 0 0 1 4 0v6.5" +
        "c0 4.2-3 7-7 7h-2.5c-2.6 0-4.3-1.1-5.8-3.2L5.6 21.6a2 2 0 0 1 3-2.6L10 20.6z"));

    /// <summary>Writes the full set, returns role → path on disk.</summary>
    public static Dictionary<CursorRole, string> Write(
        string folder, Rgb fill, Rgb outline, ThemeStyle style = ThemeStyle.Classic)
    {
        Directory.CreateDirectory(folder);
        var paths = new Dictionary<CursorRole, string>();
        foreach (CursorRole role in Enum.GetValues<CursorRole>())
        {
            // Only these two roles are animated; the file name is the enum name plus extension,
            // for example Arrow.cur or Wait.ani.
            var ani = role is CursorRole.Wait or CursorRole.AppStarting;
            var path = Path.Combine(folder, role + (ani ? ".ani" : ".cur"));
            // Static cursors are always rendered at phase 0.
            File.WriteAllBytes(path, ani
                ? Ani(role, fill, outline, style)
                : Cur(role, fill, outline, 0, style: style));
            paths[role] = path;
        }
        return paths;
    }

    public static byte[] Cur(
        CursorRole role, Rgb fill, Rgb outline, double phase,
        int[]? sizes = null, ThemeStyle style = ThemeStyle.Classic) =>
        CurFile.Write((sizes ?? Sizes)
            .Select(s => Render(role, fill, outline, s, phase, style)));

    /// <summary>
    /// Each frame is a complete .cur holding every animated size. A rate of 4 jiffies per frame
    /// gives 48 jiffies per 12-frame loop.
    /// </summary>
    private static byte[] Ani(CursorRole role, Rgb fill, Rgb outline, ThemeStyle style) =>
        AniFile.Write([.. Enumerable
            .Range(0, Frames)
            .Select(i => Cur(role, fill, outline, i / (double)Frames,
                AnimatedSizes, style))], 4);

    /// <summary>One frame of a cursor, for preview and for the cur encoder.</summary>
    public static (BitmapSource Image, Point Hotspot) Render(
        CursorRole role, Rgb fill, Rgb outline, int size, double phase = 0,
        ThemeStyle style = ThemeStyle.Classic)
    {
        if (style == ThemeStyle.Pixel)
        {
            // Art is half the target size with a floor of 16: size 32 gives 16 and k = 2. An Arrow
            // hotspot of (2,2) becomes (1,1) at 16 px, then (2,2) again after scaling by k.
            int art = Math.Max(16, size / 2);
            // This inner call uses the default Classic style, so it cannot recurse into the Pixel
            // branch again.
            var (low, lowHot) = Render(role, fill, outline, art, phase);
            double k = size / (double)art;
            // The extra palette color is chosen to stand out from the outline: dark when the
            // outline's luminance is above 0.5, otherwise white.
            var ink = outline.Luminance > 0.5 ? new Rgb(16, 16, 20) : new Rgb(255, 255, 255);
            return (ThemeStyles.Pixelate(low, size, 6, [fill, outline, ink]),
                new Point(Math.Round(lowHot.X * k), Math.Round(lowHot.Y * k)));
        }

        // Scale from the 32-unit grid to pixels, e.g. 1.5 for size 48. Pen widths below are in
        // grid units and are scaled by it.
        double s = size / 32.0;
        bool neon = style == ThemeStyle.Neon;
        bool punk = style == ThemeStyle.Punk;
        var tube = ThemeStyles.Vivid(fill, 76, 55);
        // The shade colors the outline pen and the Badge glyph.
        var shade = neon ? tube : punk ? new Rgb(14, 12, 12) : outline;
        SolidColorBrush fillBrush = new(neon ? Color.FromArgb(235, 14, 14, 22)
            : IconRenderer.ToColor(punk ? ThemeStyles.Vivid(fill, 66, 60) : fill));
        SolidColorBrush lineBrush = new(IconRenderer.ToColor(shade));
        Pen pen = new(lineBrush, neon ? 1.5 : punk ? 1.9 : 1.4)
        {
            LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        };
        // The edge pen is wider than the outline and is drawn beneath it, so it shows as a halo.
        // In Classic it is the opposite of the outline's lightness.
        var edgeColor = neon ? Color.FromArgb(110, tube.R, tube.G, tube.B)
            : punk ? Color.FromArgb(255, 250, 248, 240)
            : outline.Luminance > 0.5
                ? Color.FromArgb(230, 16, 16, 20)
                : Color.FromArgb(230, 255, 255, 255);
        Pen edge = new(new SolidColorBrush(edgeColor), neon ? 4.4 : punk ? 4.2 : 3.0)
        {
            LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        };
        //   hot spots live on the 32px design grid and are scaled with the art.
        var hotSpot = new Point(16, 16);

        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(s, s));
            // Draw order sets the layering: shadow, then the edge halo, then the fill with its
            // outline on top.
            void Prep(Geometry base_, bool shadow = true)
            {
                if (shadow && neon)
                {
                    dc.DrawGeometry(null, new Pen(new SolidColorBrush(
                        Color.FromArgb(45, tube.R, tube.G, tube.B)), 7.5)
                    { LineJoin = PenLineJoin.Round }, base_);
                }
                else if (shadow && punk)
                {
                    // The offset is pushed and popped around the shadow alone, so the shape itself
                    // stays in place.
                    dc.PushTransform(new TranslateTransform(1.7, 1.9));
                    SolidColorBrush graphite = new(Color.FromRgb(14, 12, 12));
                    dc.DrawGeometry(graphite, new Pen(graphite, 4.2)
                    { LineJoin = PenLineJoin.Round }, base_);
                    dc.Pop();
                }
                else if (shadow)
                {
                    dc.PushTransform(new TranslateTransform(0.8, 1.2));
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                        new Pen(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 2.2),
                        base_);
                    dc.Pop();
                }
                dc.DrawGeometry(null, edge, base_);
                dc.DrawGeometry(fillBrush, pen, base_);
            }

            // Roles that do not set hotSpot keep the grid center (16,16).
            switch (role)
            {
                case CursorRole.Arrow:
                    Prep(ArrowGeo);
                    hotSpot = new Point(2, 2);
                    break;
                case CursorRole.Help:
                    Prep(ArrowGeo);
                    hotSpot = new Point(2, 2);
                    // Drawn after the arrow, so the badge lies over its lower right.
                    Badge(dc, new Point(22, 21), fillBrush, pen, edge, "?", shade);
                    break;
                case CursorRole.AppStarting:
                    Prep(ArrowGeo);
                    hotSpot = new Point(2, 2);
                    Spinner(dc, new Point(23, 23), 6.5, phase, fillBrush, lineBrush, edge.Brush);
                    break;
                case CursorRole.Wait:
                    // Wait calls no Prep: only the spinner is drawn, with its own halo and no
                    // shadow.
                    Spinner(dc, new Point(16, 16), 11, phase, fillBrush, lineBrush, edge.Brush);
                    break;
                case CursorRole.Crosshair:
                    Prep(Geometry.Parse(
                        "M15 3h2v10h-2z M15 19h2v10h-2z M3 15h10v2H3z M19 15h10v2H19z"));
                    break;
                case CursorRole.IBeam:
                    Prep(Geometry.Parse(
                        "M11 4h4l1 1 1-1h4v2.2h-3.4v19.6H21V28h-4l-1-1-1 1h-4v-2.2h3.4V6.2H11z"));
                    break;
                case CursorRole.NWPen:
                    Prep(Geometry.Parse(
                        "M3 3l3.5 9.5L22 28l6-6L12.5 6.5z M6.5 12.5L12.5 6.5"));
                    hotSpot = new Point(3, 3);
                    break;
                case CursorRole.No:
                    // Ring of outer radius 12 minus inner 8.4 leaves a 3.6-unit band; the bar is
                    // rotated -45 degrees about the center and joined to it.
                    Geometry slash = new RectangleGeometry(new Rect(14.3, 5, 3.4, 22))
                    {
                        Transform = new RotateTransform(-45, 16, 16)
                    };
                    Prep(Geometry.Combine(Geometry.Combine(
                        new EllipseGeometry(new Point(16, 16), 12, 12),
                        new EllipseGeometry(new Point(16, 16), 8.4, 8.4),
                        GeometryCombineMode.Exclude, null),
                        slash, GeometryCombineMode.Union, null));
                    break;
                case CursorRole.SizeNS:
                    Prep(DoubleArrow(0));
                    break;
                case CursorRole.SizeWE:
                    Prep(DoubleArrow(90));
                    break;
                case CursorRole.SizeNWSE:
                    Prep(DoubleArrow(-45));
                    break;
                case CursorRole.SizeNESW:
                    Prep(DoubleArrow(45));
                    break;
                case CursorRole.SizeAll:
                    Prep(Geometry.Combine(DoubleArrow(0), DoubleArrow(90),
                        GeometryCombineMode.Union, null));
                    break;
                case CursorRole.UpArrow:
                    Prep(Geometry.Parse(
                        "M16 3l7 9h-4.5v16h-5V12H9z"));
                    hotSpot = new Point(16, 3);
                    break;
                case CursorRole.Hand:
                    Prep(HandGeo);
                    hotSpot = new Point(12, 2);
                    break;
                case CursorRole.Pin:
                    Prep(ArrowGeo);
                    hotSpot = new Point(2, 2);
                    // The second Prep draws the pin, shadow included, over the arrow. Path markup
                    // without F1 uses the even-odd rule, so the small inner circle is a hole.
                    Prep(Geometry.Parse(
                        "M23 13a5.5 5.5 0 0 1 5.5 5.5c0 4-5.5 10-5.5 10s-5.5-6-5.5-10A5.5 5.5 0 0 1 23 13z" +
                        " M23 16.3a2.2 2.2 0 1 0 0.01 0z"));
                    break;
                case CursorRole.Person:
                    Prep(ArrowGeo);
                    hotSpot = new Point(2, 2);
                    Prep(Geometry.Parse(
                        "M23 13.5a3.3 3.3 0 1 1-0.01 0z M16.5 29c0-4.2 2.9-7 6.5-7s6.5 2.8 6.5 7z"));
                    break;
            }
            dc.Pop();
        }
        // 96 DPI makes one grid unit equal s pixels; the bitmap is frozen so it cannot change
        // after it is returned.
        RenderTargetBitmap bmp = new(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        // Hotspot scales with the art and is rounded: Hand (12,2) at size 48 gives (18,3).
        return (bmp, new Point(Math.Round(hotSpot.X * s), Math.Round(hotSpot.Y * s)));

    }

    /// <summary>
    /// A vertical two-headed arrow spanning y 2 to 30, rotated about the grid center: 90 gives the
    /// horizontal form, ±45 the diagonals.
    /// </summary>
    private static Geometry DoubleArrow(double angle)
    {
        Geometry g = Geometry.Parse(
            "M16 2l7 8h-4.5v12H23l-7 8-7-8h4.5V10H9z").Clone();
        g.Transform = new RotateTransform(angle, 16, 16);
        return g;
    }

    /// <summary>
    /// A track ring with a halo behind it, then a moving arc. The start turns 360 degrees per phase
    /// cycle and the sweep swings between 70 and 150 degrees: phase 0 gives start 0 and sweep 110,
    /// phase 0.25 gives start 90 and sweep 150.
    /// </summary>
    private static void Spinner(
        DrawingContext dc, Point c, double r, double phase, Brush fill, Brush line, Brush edge)
    {
        dc.DrawEllipse(null, new Pen(edge, r * 0.55 + 2.4), c, r, r);
        dc.DrawEllipse(null, new Pen(line, r * 0.55), c, r, r);
        // With y pointing down, increasing degrees move clockwise on screen, matching the arc's
        // sweep direction.
        double start = phase * 360, sweep = 110 + 40 * Math.Sin(phase * Math.PI * 2);
        static Point At(Point p, double r, double deg) => new(
            p.X + r * Math.Cos(deg * Math.PI / 180), p.Y + r * Math.Sin(deg * Math.PI / 180));
        PathFigure fig = new() { StartPoint = At(c, r, start) };
        fig.Segments.Add(new ArcSegment(At(c, r, start + sweep), new Size(r, r), 0,
            sweep > 180, SweepDirection.Clockwise, true));
        dc.DrawGeometry(null, new Pen(fill, r * 0.34) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            new PathGeometry([fig]));
    }

    /// <summary>
    /// A 6.5-unit disc with halo, with the glyph centered by its measured width and height at 10
    /// units bold.
    /// </summary>
    private static void Badge(
        DrawingContext dc, Point c, Brush fill, Pen pen, Pen edge, string text, Rgb ink)
    {
        dc.DrawEllipse(null, edge, c, 6.5, 6.5);
        dc.DrawEllipse(fill, pen, c, 6.5, 6.5);
        FormattedText t = new(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal,
                FontWeights.Bold, FontStretches.Normal),
            10, new SolidColorBrush(IconRenderer.ToColor(ink)), 1);
        dc.DrawText(t, new Point(c.X - t.Width / 2, c.Y - t.Height / 2));
    }

    /// <summary>
    /// Returns the same instance, so it can wrap a static initializer.
    /// </summary>
    private static Geometry Freeze(Geometry g) { g.Freeze(); return g; }

    //   ------------------------------------------------------------ color

    /// <summary>
    /// Cursor colors follow the wallpaper, not the icon frame: the accent for
    /// chrome, whichever of dark/light reads against it for the outline. The accent
    /// is replaced by the other of dark/light if the pair would not clear contrast.
    /// </summary>
    public static (Rgb Fill, Rgb Outline) ColorsFor(WallpaperPalette p)
    {
        Rgb dark = new(20, 20, 24), light = new(255, 255, 255);
        Rgb fill = p.Accent;
        // The outline is whichever of dark or light has more contrast with the accent, and a tie
        // goes to dark.
        Rgb outline = Rgb.Contrast(fill, dark) >= Rgb.Contrast(fill, light) ? dark : light;
        // If even the better outline falls below 3, the accent is dropped and the fill becomes the
        // other extreme, leaving a dark and white pair.
        if (Rgb.Contrast(fill, outline) < 3)
        {
            fill = outline == dark ? light : dark;
        }
        return (fill, outline);
    }
}
