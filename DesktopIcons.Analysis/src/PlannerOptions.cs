using System;
using System.Collections.Generic;


namespace DesktopIcons.Analysis;

/// <summary>
/// Copies made with "with" share the same Excluded and GridFirst set instances, so mutating
/// GridFirst on one copy changes every copy made from it.
/// </summary>
public sealed record PlannerOptions
{
    /// <summary>Grid layout style for anchor-to-cell snapping.</summary>
    public LayoutStyle Style { get; init; }

    /// <summary>Filenames (case-insensitive) forced out of the regions. Neutral reservation only.</summary>
    public IReadOnlySet<string> Excluded { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public double RegionMaxClutter { get; init; } = 0.3;

    /// <summary>Max pixel-foreground density for a region to absorb decorated icons.</summary>
    public double MaxSubject { get; init; } = 0.1;

    /// <summary>Categories placed before regions.</summary>
    public HashSet<IconCategory> GridFirst { get; init; } = [IconCategory.Documents, IconCategory.Folders];

    public bool UseAnchors { get; init; } = true;
}
