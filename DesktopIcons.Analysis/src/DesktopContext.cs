using DesktopIcons.Core;
using DesktopIcons.Core.Interop;
using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>
/// Everything a pixel-space analysis needs to know about one monitor: its geometry, the icon grid,
/// and the frame it's analysed in.
///
/// **Screen-space frames legitimately exist here.** Analysis operates on pixels, where (0,0) is the
/// top-left of the monitor — not of the virtual desktop. This is the one place that frame is
/// allowed, and the type names it so nobody mixes it up with <see cref="DesktopView"/>.
/// </summary>
public sealed record DesktopContext(MonitorInfo Monitor, IconMetrics Metrics, Size Screen, Rect WorkArea)
{
    /// <summary>
    /// Spacing is used as given, but the icon size is scaled by the monitor's scale and rounded.
    /// For example, 48 at scale 1.25 gives 60.
    /// </summary>
    public static DesktopContext ForPrimary(DesktopView view)
    {
        var m = Displays.Primary;
        var metrics = new IconMetrics(view.Spacing.X, view.Spacing.Y,
            (int)Math.Round(view.IconSize * m.Scale));
        var screen = new Size(m.Bounds.Width, m.Bounds.Height);
        var r = m.WorkArea;
        // This moves the work area from virtual-desktop coordinates into the monitor's own frame,
        // keeping its size. A monitor whose bounds start at (1920, 0) with a work area at left
        // 1920 gives X = 0.
        var workArea = new Rect(r.Left - m.Bounds.Left, r.Top - m.Bounds.Top, r.Width, r.Height);
        return new DesktopContext(m, metrics, screen, workArea);
    }

    /// <summary>
    /// Click targets in view coordinates, ready for <c>DesktopView.SetPositions</c>: each centre is
    /// turned back into the cell's top-left corner, rounded to the nearest pixel, moved onto the
    /// monitor and mapped into the view.
    /// </summary>
    public Dictionary<string, POINT> ToViewTargets(IEnumerable<(string Name, Point2f Center)> centres) =>
        centres.ToDictionary(
            c => c.Name,
            c => Displays.ScreenToView(new POINT(
                (int)Math.Floor(c.Center.X - Metrics.CellWidth / 2f + 0.5f) + Monitor.Bounds.Left,
                (int)Math.Floor(c.Center.Y - Metrics.CellHeight / 2f + 0.5f) + Monitor.Bounds.Top)),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Centre in *this context's screen frame* (0,0 = top-left of the monitor).
    /// </summary>
    public Point2f CenterOf(DesktopIcon icon)
    {
        // The icon position is shifted by the virtual origin, then by the monitor's top-left, then
        // from the cell corner to the cell centre.
        var origin = Displays.VirtualOrigin;
        return new Point2f(icon.X + origin.X - Monitor.Bounds.Left + Metrics.CellWidth / 2f,
            icon.Y + origin.Y - Monitor.Bounds.Top + Metrics.CellHeight / 2f);
    }
}
