using DesktopIcons.Core;
using OpenCvSharp;

namespace DesktopIcons.Analysis;

public static class LayoutPlanner
{
    public static LayoutPlan Plan(SceneAnalysis scene,
        IReadOnlyList<DesktopIcon> icons,
        PlannerOptions? options = null)
    {
        var o = options ?? new PlannerOptions();
        var metrics = scene.Metrics;
        var plan = new LayoutPlan { Style = o.Style };

        // A declared layout style supplies its own anchors instead of the ones
        // traced in the scene.
        bool declared = o.Style != LayoutStyle.Auto;
        var anchors = (declared ? LayoutStyles.Build(scene, o.Style, icons.Count) : scene.Anchors)
            .Where(a => o.UseAnchors && !o.Excluded.Contains(a.Id)).ToList();

        // A declared style places no group grid-first.
        var gridFirst = declared ? new HashSet<IconCategory>() : o.GridFirst;

        // An anchor contributes as many fixed points as it can hold without the
        // icons overlapping; an anchor left with fewer than two is dropped.
        var taken = new List<Rect2f>();
        var capacitated = new List<(PathAnchor anchor, List<Point2f> pts)>();
        foreach (var a in anchors.OrderByDescending(a => a.Score))
        {
            var fixedPoints = new List<Point2f>();
            foreach (var p in a.Points)
            {
                var cell = metrics.CellAt(p);
                // The taken cells are shared across anchors, so higher-scoring anchors claim
                // overlapping positions first and later anchors lose those points.
                if (taken.Any(r => r.IntersectsWith(cell))) continue;
                fixedPoints.Add(p); taken.Add(cell);
            }
            if (fixedPoints.Count >= 2)
            {
                capacitated.Add((a, fixedPoints));
                plan.AnchorCapacity[a.Id] = fixedPoints.Count;
            }
        }

        // Grid-first categories sort last so the other groups claim medallions before them. Within
        // a group, icons are ordered by name, ignoring case.
        var groups = icons.Select(i => (i, cat: IconCategorizer.Categorize(i)))
            .GroupBy(x => x.cat).OrderBy(g => gridFirst.Contains(g.Key) ? 1 : 0).ThenBy(g => g.Key)
            .Select(g => g.OrderBy(x => x.i.Name, StringComparer.CurrentCultureIgnoreCase).ToList())
            .ToList();

        var remaining = capacitated.ToDictionary(a => a.anchor.Id, a => a.pts.Count);
        var assigned = capacitated.ToDictionary(a => a.anchor.Id, _ => new List<(DesktopIcon, IconCategory)>());
        var free = new List<(DesktopIcon, IconCategory)>();

        foreach (var group in groups)
        {
            var gridPreferred = gridFirst.Contains(group[0].cat);
            // Anchors are in descending score order, so this is the best-scoring one with enough
            // room left. When none fits, FirstOrDefault yields a default tuple whose anchor is
            // null.
            var host = capacitated.FirstOrDefault(a => remaining[a.anchor.Id] >= group.Count).anchor;
            if (host is not null && !gridPreferred)
            {
                // One medallion holds the whole group, so it stays together.
                assigned[host.Id].AddRange(group.Select(x => (x.i, x.cat)));
                remaining[host.Id] -= group.Count;
                continue;
            }

            if (gridPreferred)
            {
                free.AddRange(group);
                continue;
            }

            // No single medallion holds the whole group: the medallions are
            // filled in order, and what is left over goes to the grid.
            var overflow = new Queue<(DesktopIcon, IconCategory)>(group.Select(x => (x.i, x.cat)));
            // The overflow fills anchors in score order, so a group may be split across several
            // medallions.
            foreach (var (anchor, pts) in capacitated)
            {
                while (overflow.Count > 0 && remaining[anchor.Id] > 0)
                {
                    assigned[anchor.Id].Add(overflow.Dequeue());
                    remaining[anchor.Id]--;
                }
            }
            free.AddRange(overflow);
        }

        // Each medallion places its icons AT its fixed points.
        var occupied = new List<Rect2f>();
        foreach (var (anchor, fixedPoints) in capacitated)
        {
            var mine = assigned[anchor.Id];
            if (mine.Count == 0) continue;
            plan.Paths.Add(anchor);
            // By default the middle run of positions is taken, so a partially
            // filled contour reads as an arc symmetric about its middle rather
            // than filling one side first and leaving the rest bare.
            int first = (fixedPoints.Count - mine.Count) / 2;
            for (int i = 0; i < mine.Count; i++)
            {
                int k = anchor.Fill switch
                {
                    PathFill.Spread => mine.Count > 1
                        ? (int)Math.Round(i * (fixedPoints.Count - 1.0) / (mine.Count - 1))
                        : fixedPoints.Count / 2,
                    PathFill.SpreadLoop => (int)((i + 0.5) * fixedPoints.Count / mine.Count),
                    _ => first + i,
                };
                var pt = fixedPoints[k];
                plan.Placements.Add(new(mine[i].Item1, mine[i].Item2, pt, anchor.Id));
                occupied.Add(metrics.CellAt(pt));
            }
        }

        PlaceInGrid(scene, o, free, occupied, plan);

        // An icon dropped between group cells may still be able to step into a
        // corner away from the subject even though no full group fit there.
        if (plan.Unplaced.Count > 0) FillGaps(scene, o, plan);

        // Icons are still left over: plan again without the weakest medallion
        // in use, or without anchors once none is left to drop.
        if (plan.Unplaced.Count > 0 && o.UseAnchors)
        {
            // Only anchors that actually received icons can be dropped; dropping an unused one
            // would not change the outcome.
            var loser = capacitated.Where(a => assigned[a.anchor.Id].Count > 0)
                .Select(a => a.anchor)
                .MinBy(a => a.Score);
            // Each retry drops one more anchor that held icons, and once none is left, it plans
            // with anchors switched off. On that pass the anchor list is empty and the condition
            // fails, so the recursion always ends.
            return Plan(scene, icons, loser is not null
                ? o with { Excluded = new HashSet<string>(o.Excluded) { loser.Id } }
                : o with { UseAnchors = false });
        }

        return plan;
    }

    // Fills empty grid cells with whatever is still unplaced, preferring cells
    // away from the subject.
    private static void FillGaps(SceneAnalysis scene, PlannerOptions o, LayoutPlan plan)
    {
        var metrics = scene.Metrics;
        var work = scene.WorkArea;
        List<Rect2f> placed = new List<Rect2f>(plan.Placements.Select(p => metrics.CellAt(p.Center)));
        // A quarter-cell step lets gap candidates sit off the grid lattice. The minimum of 1 keeps
        // the loops advancing when a cell is smaller than 4 pixels.
        int stepX = Math.Max(1, metrics.CellWidth / 4);
        int stepY = Math.Max(1, metrics.CellHeight / 4);

        var candidates = new List<(Point2f c, double subject, float edge)>();
        for (int gy = work.Y; gy + metrics.CellHeight <= work.Bottom; gy += stepY)
        {
            for (int gx = work.X; gx + metrics.CellWidth <= work.Right; gx += stepX)
            {
                var center = new Point2f(gx + metrics.CellWidth / 2f, gy + metrics.CellHeight / 2f);
                var cell = metrics.CellAt(center);
                if (!scene.IsInsideWorkArea(cell)) continue;
                if (placed.Any(r => r.IntersectsWith(cell))) continue;
                candidates.Add((center, scene.Subject.Mean(cell),
                    Math.Min(center.X - work.X, work.Right - center.X)));
            }
        }

        var remaining = plan.Unplaced.ToList();
        plan.Unplaced.Clear();
        foreach (var icon in remaining)
        {
            // This is filtered again for every icon because placed grows as icons land. Cells
            // clear of the subject come first, then those nearest the left or right edge, then the
            // topmost.
            var candidate = candidates
                .Where(c => !placed.Any(r => r.IntersectsWith(metrics.CellAt(c.c))))
                .OrderBy(c => c.subject > o.MaxSubject ? 1 : 0)
                .ThenBy(c => c.edge)
                .ThenBy(c => c.c.Y)
                .Select(c => (found: true, c.c, c.subject))
                .FirstOrDefault();
            // The found flag is false only on the default tuple, meaning no candidate is left.
            if (!candidate.found)
            {
                plan.Unplaced.Add(icon);
                continue;
            }
            placed.Add(metrics.CellAt(candidate.c));
            plan.Placements.Add(new Placement(icon, IconCategorizer.Categorize(icon), candidate.c, "gap"));
            if (candidate.subject > o.MaxSubject) plan.CoveringSubject++;
        }
    }

    // Fills free cells with whole category groups, comfort zones first and
    // keeping a group together, skipping any cell overlapping already-placed
    // anchor icons, giving up on an icon only when no free cell fits.
    private static void PlaceInGrid(SceneAnalysis scene, PlannerOptions o,
        List<(DesktopIcon icon, IconCategory cat)> icons,
        List<Rect2f> occupied, LayoutPlan plan)
    {
        var metrics = scene.Metrics;
        var work = scene.WorkArea;
        // Integer division drops partial cells, and the leftover margin is split evenly on both
        // sides.
        int cols = work.Width / metrics.CellWidth, rows = work.Height / metrics.CellHeight;
        float originX = work.X + (work.Width - cols * metrics.CellWidth) / 2f;
        float originY = work.Y + (work.Height - rows * metrics.CellHeight) / 2f;

        var slots = new List<(int col, int row, Point2f c, double clutter, double subject)>();
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                var center = new Point2f(originX + (c + 0.5f) * metrics.CellWidth, originY + (r + 0.5f) * metrics.CellHeight);
                var cell = metrics.CellAt(center);
                if (occupied.Any(x => x.IntersectsWith(cell))) continue;
                slots.Add((c, r, center, scene.Clutter.Mean(cell), scene.Subject.Mean(cell)));
            }
        }

        var regions = slots.Where(s => s.clutter <= o.RegionMaxClutter && s.subject <= o.MaxSubject).ToList();
        var order = new List<Point2f>();
        // Each contiguous quiet region, largest first, is filled column by column
        // from the side of the screen it lies on, so a group stays together in
        // its roomiest zone.
        foreach (var region in ConnectedRegions(regions.Select(s => (s.col, s.row)).ToList())
            .OrderByDescending(r => r.Count))
        {
            // A region whose mean column lies right of centre fills from the right edge inward.
            bool fromRight = region.Average(s => s.col) > cols / 2.0;
            var byPos = regions.ToDictionary(s => (s.col, s.row), s => s.c);
            order.AddRange(region.OrderBy(s => fromRight ? -s.col : s.col).ThenBy(s => s.row).Select(s => byPos[s]));
        }
        // Capacity counts the anchor points plus the quiet cells.
        plan.ComfortableCapacity = plan.AnchorCapacity.Values.Sum() + order.Count;

        if (icons.Count == 0) return;

        // Second tier: the remaining cells clear of the subject, edge columns
        // inward; last, all other cells, least subject first.
        var taken = new HashSet<Point2f>(order);
        order.AddRange(slots
            .Where(s => !taken.Contains(s.c) && s.subject <= o.MaxSubject)
            .OrderBy(s => Math.Min(s.col, cols - 1 - s.col))
            .ThenBy(s => s.col > cols / 2 ? -s.col : s.col).ThenBy(s => s.row).Select(s => s.c));
        // The set is rebuilt to include the second tier so the last tier lists each remaining slot
        // once.
        taken = new HashSet<Point2f>(order);
        order.AddRange(slots.Where(s => !taken.Contains(s.c)).OrderBy(s => s.subject).Select(s => s.c));
        var byPoint = slots.ToDictionary(s => s.c, s => s.subject);
        for (int i = 0; i < icons.Count; i++)
        {
            // Every slot appears in order exactly once, so only icons beyond the slot count end up
            // here.
            if (i >= order.Count) { plan.Unplaced.Add(icons[i].icon); continue; }
            plan.Placements.Add(new Placement(icons[i].icon, icons[i].cat, order[i], "grid"));
            if (byPoint[order[i]] > o.MaxSubject) plan.CoveringSubject++;
        }
    }

    // Groups cells into regions connected through their four neighbours.
    private static List<List<(int col, int row)>> ConnectedRegions(List<(int col, int row)> cells)
    {
        var set = new HashSet<(int, int)>(cells);
        var seen = new HashSet<(int, int)>();
        var regions = new List<List<(int, int)>>();
        foreach (var cell in cells)
        {
            // This marks the seed as seen. Neighbours are marked when pushed, so each cell enters
            // exactly one region.
            if (!seen.Add(cell)) continue;
            var region = new List<(int, int)>();
            var stack = new Stack<(int, int)>([cell]);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                region.Add(c);
                foreach (var n in new[] { (c.Item1 + 1, c.Item2), (c.Item1 - 1, c.Item2), (c.Item1, c.Item2 + 1), (c.Item1, c.Item2 - 1) })
                    if (set.Contains(n) && seen.Add(n)) stack.Push(n);
            }
            regions.Add(region);
        }
        return regions;
    }
}
