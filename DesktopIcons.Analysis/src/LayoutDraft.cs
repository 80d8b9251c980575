using DesktopIcons.Core;
using DesktopIcons.Core.Interop;
using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>
/// An editable draft of "the desktop as drawn": icon centres keyed by parsing name, with undo.
/// </summary>
public sealed class LayoutDraft
{
    readonly Dictionary<string, Point2f> _centres;
    readonly IconMetrics _m;
    readonly Rect _workArea;
    readonly Stack<Dictionary<string, Point2f>> _undo = new();

    public LayoutDraft(IEnumerable<(string Name, Point2f Center)> centres, IconMetrics metrics, Rect workArea)
    {
        // Duplicate names that differ only in case throw here.
        _centres = centres.ToDictionary(c => c.Name, c => c.Center, StringComparer.OrdinalIgnoreCase);
        _m = metrics;
        _workArea = workArea;
    }

    public static LayoutDraft FromPlan(LayoutPlan plan, SceneAnalysis scene) =>
        new(plan.Placements.Select(p => (p.Icon.ParsingName, p.Center)), scene.Metrics, scene.WorkArea);

    public IReadOnlyDictionary<string, Point2f> Centres => _centres;
    public bool CanUndo => _undo.Count > 0;
    public int Edits => _undo.Count;

    public event Action? Changed;

    /// <summary>
    /// Moves an icon to wherever it was dropped, clamped to the work area. Dropped onto another
    /// icon, the two swap places. Returns the name of the swapped icon, an empty string for a plain
    /// move, or null when nothing changed (unknown icon, no real drag, or an overlap).
    /// </summary>
    public string? Move(string parsingName, Point2f target)
    {
        if (!_centres.TryGetValue(parsingName, out var from))
        {
            return null;
        }
        var to = Clamp(target);
        // Distance is measured after clamping, so dragging an edge icon further outward changes
        // nothing.
        if (Distance(from, to) < 0.5)
        {
            return null;                  // a click that didn't really drag
        }
        // The hit test uses the raw drop point, within half a cell on both axes. If several icons
        // qualify, the first in dictionary order wins.
        var other = _centres.Keys.FirstOrDefault(k => !k.Equals(parsingName, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(_centres[k].X - target.X) < _m.CellWidth / 2f
            && Math.Abs(_centres[k].Y - target.Y) < _m.CellHeight / 2f);
        if (other != null)
        {
            // The dragged icon takes the other's exact centre, so only the vacated spot, which the
            // other icon moves into, is checked against third icons.
            if (_centres.Any(c => !c.Key.Equals(parsingName, StringComparison.OrdinalIgnoreCase)
                                  && !c.Key.Equals(other, StringComparison.OrdinalIgnoreCase)
                                  && Overlaps(c.Value, from)))
            {
                return null;
            }
            // The snapshot is taken before mutating, one per successful edit, so Undo restores the
            // prior state and Edits counts the moves.
            Save();
            (_centres[parsingName], _centres[other]) = (_centres[other], from);
            Changed?.Invoke();
            return other;
        }
        if (_centres.Any(c => !c.Key.Equals(parsingName, StringComparison.OrdinalIgnoreCase) && Overlaps(c.Value, to))) { return null; }
        Save();
        _centres[parsingName] = to;
        Changed?.Invoke();
        // An empty string marks a plain move, as distinct from null for no change.
        return "";
    }

    /// <summary>
    /// Restores the most recent centres.
    /// </summary>
    public bool Undo()
    {
        if (_undo.Count == 0)
        {
            return false;
        }
        var previous = _undo.Pop();
        // The dictionary is refilled in place because Centres exposes this same instance.
        _centres.Clear();
        foreach (var (k, v) in previous)
        {
            _centres[k] = v;
        }
        Changed?.Invoke();
        return true;
    }

    void Save() => _undo.Push(new Dictionary<string, Point2f>(_centres, StringComparer.OrdinalIgnoreCase));

    /// <summary>Keeps an icon's centre inside the work area.</summary>
    Point2f Clamp(Point2f c)
    {
        var (halfX, halfY) = (_m.CellWidth / 2f, _m.CellHeight / 2f);
        // Math.Max keeps min ≤ max when the work area is narrower than a cell, which Math.Clamp
        // would throw on. The centre then pins to the left or top edge plus half a cell.
        return new Point2f(Math.Clamp(c.X, _workArea.X + halfX, Math.Max(_workArea.X + halfX, _workArea.Right - halfX)),
                          Math.Clamp(c.Y, _workArea.Y + halfY, Math.Max(_workArea.Y + halfY, _workArea.Bottom - halfY)));
    }

    /// <summary>
    /// Two icons overlap when their centres differ by less than a full cell pitch on both axes;
    /// icons exactly one pitch apart do not overlap.
    /// </summary>
    bool Overlaps(Point2f a, Point2f b) =>
        Math.Abs(a.X - b.X) < _m.CellWidth - 0.5f && Math.Abs(a.Y - b.Y) < _m.CellHeight - 0.5f;

    static double Distance(Point2f a, Point2f b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
}
