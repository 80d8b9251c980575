using DesktopIcons.Core;
using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>A single icon's slot: what it is, what it belongs to, and where it should go.</summary>
public sealed record Placement(DesktopIcon Icon, IconCategory Category, Point2f Center, string Anchor);

/// <summary>The full arrangement: where each icon goes, the anchor paths, and overflow.</summary>
public sealed class LayoutPlan
{
    public List<Placement> Placements { get; } = [];
    public List<PathAnchor> Paths { get; } = [];
    public List<DesktopIcon> Unplaced { get; } = [];
    /// <summary>
    /// The keys use the default case-sensitive ordinal comparer, unlike the case-insensitive name
    /// maps in LayoutDraft.
    /// </summary>
    public Dictionary<string, int> AnchorCapacity { get; } = new();
    public LayoutStyle Style { get; set; }
    public int ComfortableCapacity { get; set; }
    public int CoveringSubject { get; set; }
}
