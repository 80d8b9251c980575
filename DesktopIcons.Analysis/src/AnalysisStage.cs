namespace DesktopIcons.Analysis;

/// <summary>
/// The stages a wallpaper goes through when analysing it, in order.
/// </summary>
public enum AnalysisStage
{
    /// <summary>
    /// Numbers start at 0 and follow the order the stages run.
    /// </summary>
    Structure = 0,
    Depth = 1,
    Description = 2,
    Subject = 3,
    Anchors = 4,
}
