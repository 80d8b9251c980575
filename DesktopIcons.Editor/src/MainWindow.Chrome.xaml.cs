using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace DesktopIcons.Editor;

/// <summary>
/// The window around the work: a header that keeps to one line at any width, a title bar in
/// the window's own colour, and the ring that shows how many icons found a place.
/// </summary>
public partial class MainWindow
{
    private Path? _placedRing;

    /// <summary>Refits the header and body whenever the window is laid out at a new size.</summary>
    private void SetUpResponsiveLayout()
    {
        Loaded += (_, _) => QueueFit();
        SizeChanged += (_, _) => QueueFit();
    }

    /// <summary>
    /// One refit after the layout pass in progress, however many changes asked for it, so the
    /// widths it measures are the new ones.
    /// </summary>
    private void QueueFit()
    {
        if (_fitQueued) return;
        _fitQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            _fitQueued = false;
            FitCommandBar();
            FitBody();
        }));
    }

    /// <summary>
    /// The command bar's compacting steps, least needed first: each hides one button's words
    /// and leaves its glyph and tooltip. Analyse keeps its words longest.
    /// </summary>
    private IEnumerable<Action<bool>> CompactSteps()
    {
        foreach (ButtonBase button in new ButtonBase[] { RestoreButton, OpenImageButton, UseWallpaperButton, BrowseButton, ApplyButton })
        {
            if (button.Content is Panel { Children.Count: > 1 } panel
                && panel.Children[panel.Children.Count - 1] is TextBlock label)
                yield return compact => Label(label, compact);
        }
        yield return compact => Label(AnalyseLabel, compact);
    }

    /// <summary>
    /// Paints the title bar in the window's own background, with light or dark caption buttons
    /// to suit it, so the frame doesn't stand apart from the content.
    /// </summary>
    private void TintTitleBar()
    {
        if (Background is not SolidColorBrush { Color: var back }) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        // DWMWA_USE_IMMERSIVE_DARK_MODE (20): light caption text over a dark back.
        int dark = back.R * 0.299 + back.G * 0.587 + back.B * 0.114 < 128 ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
        // DWMWA_CAPTION_COLOR (35) takes a COLORREF, 0x00BBGGRR. Windows 10 ignores it.
        int caption = back.R | back.G << 8 | back.B << 16;
        DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(int));
    }

    /// <summary>
    /// Draws the share of icons placed as an arc around the count, from the top, clockwise: on
    /// entrance it sweeps up from nothing beside the counting number, otherwise it moves on
    /// from where it stands.
    /// </summary>
    private void ShowPlacedRing(double fraction, bool entrance)
    {
        var holder = (Grid)PlacedNumber.Parent;
        if (_placedRing is null)
        {
            _placedRing = new Path { StrokeThickness = 6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            // Over the grey track, under the number.
            holder.Children.Insert(1, _placedRing);
        }
        // Green when every icon has a place, amber as the overflow bar is.
        _placedRing.Stroke = new SolidColorBrush(fraction >= 1 ? Color.FromRgb(0x6C, 0xCB, 0x5F) : Color.FromRgb(0xFF, 0xB0, 0x20));
        _ringTimer?.Stop();
        double from = entrance ? 0 : _arcShown;
        if (!Motion.Enabled || from == fraction) { DrawRing(holder.Width, fraction); return; }

        var clock = System.Diagnostics.Stopwatch.StartNew();
        _ringTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _ringTimer.Tick += (_, _) =>
        {
            // The same cubic ease-out over 800 ms as the number's CountUp, so the two land together.
            var t = Math.Min(1, clock.ElapsedMilliseconds / 800.0);
            DrawRing(holder.Width, from + (fraction - from) * (1 - Math.Pow(1 - t, 3)));
            if (t >= 1) _ringTimer?.Stop();
        };
        _ringTimer.Start();
    }

    /// <summary>An arc of <paramref name="fraction"/> of a full turn inside a square of <paramref name="size"/>.</summary>
    private void DrawRing(double size, double fraction)
    {
        _arcShown = fraction;
        double radius = (size - _placedRing!.StrokeThickness) / 2, centre = size / 2;
        if (fraction <= 0) { _placedRing.Data = null; return; }
        if (fraction >= 0.9999) { _placedRing.Data = new EllipseGeometry(new Point(centre, centre), radius, radius); return; }
        double angle = 2 * Math.PI * fraction;
        var figure = new PathFigure { StartPoint = new Point(centre, centre - radius) };
        figure.Segments.Add(new ArcSegment(new Point(centre + radius * Math.Sin(angle), centre - radius * Math.Cos(angle)),
            new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise, true));
        _placedRing.Data = new PathGeometry { Figures = { figure } };
    }
}
