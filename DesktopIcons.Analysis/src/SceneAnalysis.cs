using OpenCvSharp;

namespace DesktopIcons.Analysis;

public sealed record IconMetrics(int CellWidth, int CellHeight, int IconPixels)
{
    /// <summary>Vertical gap between cell top and the top of the drawn icon glyph.</summary>
    public int IconTop => Math.Max(2, CellHeight / 40);

    /// <summary>
    /// c is the cell centre, not its corner.
    /// </summary>
    public Rect2f CellAt(Point2f c) => new(c.X - CellWidth / 2f, c.Y - CellHeight / 2f, CellWidth, CellHeight);

    /// <summary>Given a flat surface line y, the icon-cell centre that places the icon resting on it.</summary>
    public float CenterYForSurface(float surfaceY) => surfaceY - IconTop - IconPixels + CellHeight / 2f;

    public static IconMetrics Default => new(95, 130, 60);
}

public sealed record PathAnchor(
    string Id,
    string Kind,                       // "shelf" | "arc"
    IReadOnlyList<Point2f> Points,     // open polyline, full-resolution screen pixels
    double Score,                      // how well the path suits icons: higher is better
    string Description,
    PathFill Fill = PathFill.Centre)
{
    public string Id { get; init; } = Id;
}

/// <summary>A circular region of the icon field.</summary>
public sealed record SceneCircle(Point2f Center, float Radius);

public sealed class SceneAnalysis : IDisposable
{
    public required Size Screen { get; init; }
    /// <summary>Usable work area inset by the desktop margins.</summary>
    public required Rect WorkArea { get; init; }
    public required IconMetrics Metrics { get; init; }

    public required Mat ScreenImage { get; init; }          // BGR, full resolution
    public required CostField Clutter { get; init; }        // fine grid: where icons go
    public required CostField Subject { get; init; }        // fine grid: where icons must not
    public required List<Rect> SubjectBoxes { get; init; }
    public CostField? Foreground { get; init; }
    public List<SceneCircle> Circles { get; init; } = [];

    public required List<PathAnchor> Anchors { get; init; }
    public List<string> Notes { get; } = [];
    public string? Caption { get; init; }

    /// <summary>
    /// Edges may touch the work area bounds.
    /// </summary>
    public bool IsInsideWorkArea(Rect2f r)
        => r.X >= WorkArea.X && r.Y >= WorkArea.Y
           && r.X + r.Width <= WorkArea.Right && r.Y + r.Height <= WorkArea.Bottom;

    /// <summary>
    /// Only the Mat holds native memory; the cost fields are plain arrays.
    /// </summary>
    public void Dispose() => ScreenImage.Dispose();
}

/// <summary>Aggregated float field (lower = better to place) with constant-time area queries.</summary>
public sealed class CostField
{
    private readonly double[] _integral;

    public int Width { get; }
    public int Height { get; }
    public double Scale { get; }            // field pixels per screen pixel
    public float[] Values { get; }

    public CostField(float[] values, int width, int height, double scale)
    {
        Values = values; Width = width; Height = height; Scale = scale;
        // One extra row and column of zeros, so area sums need no edge checks.
        _integral = new double[(width + 1) * (height + 1)];
        for (int y = 0; y < height; y ++)
        {
            double rowSum = 0;
            for (int x = 0; x < width; x ++)
            {
                rowSum += values[y * width + x];
                // Entry (y+1, x+1) holds the sum of all values in rows 0..y and columns 0..x.
                _integral[(y + 1) * (width + 1) + x + 1] = _integral[y * (width + 1) + x + 1] + rowSum;
            }
        }
    }

    public static CostField FromMat(Mat singleChannelFloat, double scale)
    {
        singleChannelFloat.GetArray(out float[] data);
        return new CostField(data, singleChannelFloat.Width, singleChannelFloat.Height, scale);
    }

    /// <summary>Mean value over a rectangle given in screen pixels. (Less means better.)</summary>
    public double Mean(Rect2f screenRect)
    {
        // Floor the start and ceil the end so partly covered field cells count; Scale 0.25 maps
        // screen x 10..30 to cells 2..8.
        int x0 = Math.Clamp((int)Math.Floor(screenRect.X * Scale), 0, Width);
        int y0 = Math.Clamp((int)Math.Floor(screenRect.Y * Scale), 0, Height);
        int x1 = Math.Clamp((int)Math.Ceiling((screenRect.X + screenRect.Width) * Scale), 0, Width);
        int y1 = Math.Clamp((int)Math.Ceiling((screenRect.Y + screenRect.Height) * Scale), 0, Height);
        // A rect that is empty after clamping counts as the worst cost.
        if (x1 <= x0 || y1 <= y0) return 1.0;                       // off-screen counts as worst
        int stride = Width + 1;
        double sum = _integral[y1 * stride + x1] - _integral[y0 * stride + x1]
                   - _integral[y1 * stride + x0] + _integral[y0 * stride + x0];
        return sum / ((x1 - x0) * (y1 - y0));
    }

    public float At(float screenX, float screenY)
    {
        // Unlike Mean, points off the field take the nearest edge value.
        int x = Math.Clamp((int)(screenX * Scale), 0, Width - 1);
        int y = Math.Clamp((int)(screenY * Scale), 0, Height - 1);
        return Values[y * Width + x];
    }
}
