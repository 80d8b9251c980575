namespace DesktopIcons.Analysis;
/// <summary>
/// Per-call analysis settings: the vision models, the progress callback, and
/// the scene limits.
/// </summary>
public sealed class AnalyzerOptions
{
    /// <summary>Vision backends to run.</summary>
    public IVisionModels? Vision { get; init; }

    /// <summary>Progress sink.</summary>
    public Action<AnalysisStage>? Progress { get; init; }

    /// <summary>Working width to analyse at, px.</summary>
    public int WorkWidth { get; init; } = 960;

    /// <summary>
    /// Surface <b>clutter</b> — occupied fraction of one decision block — above which the block is
    /// treated as unusable.
    /// </summary>
    public double PathMaxClutter { get; init; } = 0.45;

    /// <summary>Max subject coverage — fraction of the image the targets may occupy.</summary>
    public double PathMaxSubject { get; init; } = 0.1;

    /// <summary>Max estimated shelf tilt (degrees).</summary>
    public double ShelfMaxTiltDeg { get; init; } = 4.0;

    /// <summary>Perspective-quad tilt limit (degrees).</summary>
    public double PerspectiveMaxTiltDeg { get; init; } = 14.0;
}
