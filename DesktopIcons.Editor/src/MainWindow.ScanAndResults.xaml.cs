/*
 * Runs the editor's scan-and-results flow. StartScanning dims the stage, sweeps a light beam and
 * builds a checklist of analysis stages; MarkStage moves that checklist forward, and
 * FinishScanningAsync ticks every stage and fades the overlay out. Once a scene and plan exist,
 * RenderScene draws shelf and curved-edge paths and shades the screen outside the work area,
 * BuildIconsAsync creates the icon views, and RevealAsync animates the paths and moves icons from
 * their current spots to planned ones. UpdateDetails fills the side panel, and these methods rely
 * on fields such as _scene, _plan, _draft, _desktop, _views and _stages being set beforehand.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using DesktopIcons.Analysis;
using DesktopIcons.Core;
using Microsoft.Win32;
using OpenCvSharp;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace DesktopIcons.Editor;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Hides the icons, subject and anchors, dims the stage and fills the progress card with one
    /// row per stage. Stage order matters because MarkStage marks everything before the active key
    /// as done. With AI, depth and description are inserted between structure and subject.
    /// </summary>
    void StartScanning(bool withAi)
    {
        HideToast();
        Motion.Fade(IconLayer, 0, 200);
        Motion.Fade(SubjectImage, 0, 200);
        Motion.Fade(AnchorLayer, 0, 200);
        Motion.Fade(ScanDim, 1, 400);
        var width = Stage.Width;
        // The beam is 24% of the stage width and travels from -bandWidth to width, so it enters
        // fully off the left edge and leaves fully off the right; for width 1000 it runs from X =
        // -240 to 1000.
        var bandWidth = width * 0.24;
        ScanBeam.Width = bandWidth; ScanBeam.Height = Stage.Height;
        // The horizontal gradient goes from transparent on the left to brightest at 0.97, so the
        // leading right edge glows as the beam moves right.
        var core = WpfColor.FromArgb(0, 0x60, 0xCD, 0xFF);
        ScanBeam.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new(core, 0),
            new(WpfColor.FromArgb(70, 0x60, 0xCD, 0xFF), 0.62),
            new(WpfColor.FromArgb(210, 0xDC, 0xF5, 0xFF), 0.97),
            new(WpfColor.FromArgb(0, 0xFF, 0xFF, 0xFF), 1)
        }, 0);
        // With motion disabled the beam is neither animated nor faded in.
        if (Motion.Enabled)
        {
            var scan = new DoubleAnimation(-bandWidth, width, new Duration(TimeSpan.FromMilliseconds(2300)))
            { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = Motion.Smooth };
            ((TranslateTransform)ScanBeam.RenderTransform).BeginAnimation(TranslateTransform.XProperty, scan);
            Motion.Fade(ScanBeam, 1, 400);
        }
        // Clearing both collections keeps _stages and the StageList rows in the same order and
        // count.
        _stages.Clear(); StageList.Children.Clear();
        var plan = new List<(string Id, string Label)>
        {
            ("read", "Opening the picture"),
            ("structure", "Finding shelves and curved edges")
        };
        if (withAi)
        {
            plan.Add(("depth", "Measuring depth"));
            plan.Add(("description", "Describing what's in it"));
        }
        plan.Add(("subject", "Outlining the subject"));
        plan.Add(("anchors", "Choosing spots for icons"));
        plan.Add(("plan", "Arranging your icons"));
        foreach (var (id, label) in plan)
        {
            var row = new StageRow(id, label, (FontFamily)FindResource("GlyphFont"));
            _stages.Add(row);
            StageList.Children.Add(row.View);
        }
        // A null _imageOverride means the current wallpaper is being analysed rather than a chosen
        // picture.
        ProgressTitle.Text = _imageOverride is null ? "Reading your wallpaper" : "Reading the picture";
        ProgressSub.Text = withAi ? "With local AI · about 20 seconds" : "Quick analysis · under a second";
        MarkStage("read");
        // The card starts 18 units low and rises to 0 with the Pop easing while it fades in.
        var cardMotion = (TranslateTransform)ProgressCard.RenderTransform;
        Motion.Set(cardMotion, TranslateTransform.YProperty, 18);
        Motion.To(cardMotion, TranslateTransform.YProperty, 0, 450, 0, Motion.Pop);
        Motion.Fade(ProgressCard, 1, 300);
    }

    /// <summary>
    /// Marks stages before the key Done, the key Active and later ones Pending. With stages read,
    /// structure, subject, anchors, plan, MarkStage("subject") leaves read and structure done. An
    /// unknown key changes nothing, and an earlier key moves the marker back.
    /// </summary>
    void MarkStage(string key)
    {
        var index = _stages.FindIndex(stage => stage.Key == key);
        if (index < 0) return;
        for (var i = 0; i < _stages.Count; i++)
            _stages[i].State = i < index ? StageState.Done : i == index ? StageState.Active : StageState.Pending;
    }
    /// <summary>
    /// Shows every stage ticked for 450 ms before the card slides up 12 units and fades out.
    /// </summary>
    async Task FinishScanningAsync()
    {
        foreach (var stage in _stages) stage.State = StageState.Done;
        await Motion.Wait(450);
        Motion.Fade(ProgressCard, 0, 250);
        Motion.To(ProgressCard.RenderTransform, TranslateTransform.YProperty, -12, 250);
        Motion.Fade(ScanBeam, 0, 300);
        Motion.Fade(ScanDim, 0, 500);
        // Waits for the beam's 300 ms fade before removing its endless X animation, so the beam
        // does not jump while still visible; passing null to BeginAnimation clears the animation.
        await Motion.Wait(300);
        ((TranslateTransform)ScanBeam.RenderTransform).BeginAnimation(TranslateTransform.XProperty, null);
    }

    /// <summary>
    /// Expects _scene to be set. It rebuilds the anchor and reserved layers from scratch, so
    /// repeated calls do not stack shapes.
    /// </summary>
    void RenderScene()
    {
        var scene = _scene!;
        SubjectImage.Source = Imaging.Tint(scene.Subject, SubjectColor, 0.45);
        AnchorLayer.Children.Clear();
        foreach (var path in DrawnPaths())
        {
            var colour = path.Kind == "shelf" ? ShelfColor : ArcColor;
            // Each path is split into separate runs at large gaps, with a floor of 0.6 cell
            // heights, so broken shelves are not joined by straight connecting lines.
            foreach (var run in Runs(path.Points, scene.Metrics.CellHeight * 0.6))
            {
                var line = new Polyline
                {
                    Stroke = new SolidColorBrush(colour), StrokeThickness = 3.5 * Scale,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeDashCap = PenLineCap.Round,
                    Points = new PointCollection(run)
                };
                line.Effect = new DropShadowEffect { Color = colour, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9 };
                AnchorLayer.Children.Add(line);
            }
        }
        ReservedLayer.Children.Clear();
        var work = scene.WorkArea;
        // Excluding the work-area rectangle from the full-screen rectangle leaves only the
        // reserved border region, which is shaded with black at alpha 150.
        var hatch = new System.Windows.Shapes.Path
        {
            Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new WpfRect(0, 0, scene.Screen.Width, scene.Screen.Height)),
                new RectangleGeometry(new WpfRect(work.X, work.Y, work.Width, work.Height))),
            Fill = new SolidColorBrush(WpfColor.FromArgb(150, 0, 0, 0))
        };
        ReservedLayer.Children.Add(hatch);
    }

    // Splits a polyline wherever consecutive points are far apart.
    internal static IEnumerable<List<WpfPoint>> Runs(IReadOnlyList<Point2f> points, double minGap)
    {
        // The threshold comes from the sorted distances between neighbouring points: it is the
        // larger of minGap and four times the median step (gaps[Count/2], the upper middle for
        // even counts). With steps of 2 and one jump of 50, and minGap 10, the threshold is
        // max(10, 8) = 10, so the jump splits the line. Empty or single-point input yields
        // nothing, and the iterator does no work until it is enumerated.
        var gaps = Enumerable.Range(1, Math.Max(0, points.Count - 1))
            .Select(index => Math.Sqrt(Math.Pow(points[index].X - points[index - 1].X, 2) + Math.Pow(points[index].Y - points[index - 1].Y, 2)))
            .OrderBy(d => d).ToList();
        var typical = gaps.Count > 0 ? gaps[gaps.Count / 2] : 0;
        var gap = Math.Max(minGap, 4 * typical);
        var run = new List<WpfPoint>();
        for (var i = 0; i < points.Count; i++)
        {
            var point = new WpfPoint(points[i].X, points[i].Y);
            // run[^1] is always the previous point, so each step is compared with its direct
            // neighbour.
            if (run.Count > 0 && (point - run[^1]).Length > gap)
            {
                // Runs with fewer than two points are dropped because a single point draws no
                // line.
                if (run.Count >= 2) yield return run;
                run = new List<WpfPoint>();
            }
            run.Add(point);
        }
        if (run.Count >= 2) yield return run;
    }

    /// <summary>
    /// Subject visibility follows its checkbox, while the anchor layer's opacity is set at once and
    /// each path draws in on a 160 ms stagger (250, 410, 570 ms…).
    /// </summary>
    async Task RevealAsync(string path, WallpaperFit fit)
    {
        if (ShowSubject.IsChecked == true) Motion.Fade(SubjectImage, 1, 700);
        Motion.Set(AnchorLayer, OpacityProperty, ShowAnchors.IsChecked == true ? 1 : 0);
        var drawn = 0;
        foreach (var shape in AnchorLayer.Children.OfType<Polyline>())
            DrawIn(shape, 250 + 160 * drawn++);
        // Icons first appear at their current desktop spots without animation. After 900 ms they
        // glide to planned positions, 14 ms apart per plan slot.
        PlaceIcons(true, animate: false);
        Motion.Fade(IconLayer, 1, 350, 150);
        await Motion.Wait(900);
        PlaceIcons(false, stagger: 14);
        var plan = _plan!;
        var count = plan.Placements.Count;
        // The success toast only appears when every loaded icon got a placement; otherwise the
        // warning reports the unplaced count.
        var complete = count == _icons.Count;
        Toast(complete
            ? $"All {count} icons have a place. Drag any of them to fine-tune."
            : $"{count} of {_icons.Count} icons placed; {plan.Unplaced.Count} stay where they are.",
            complete ? ToastKind.Success : ToastKind.Warning);
    }

    /// <summary>
    /// WPF dash lengths are multiples of StrokeThickness, so dividing the path length by it gives
    /// one dash as long as the whole line. For example, length 350 at thickness 3.5 gives dash 100.
    /// With the offset equal to the dash, only the gap shows; animating the offset to 0 reveals the
    /// line from its start.
    /// </summary>
    static void DrawIn(Polyline line, double delayMs)
    {
        double length = 0;
        for (var i = 1; i < line.Points.Count; i++)
            length += (line.Points[i] - line.Points[i - 1]).Length;
        // The Max guards against a zero dash for zero-length or single-point lines.
        var dash = Math.Max(1, length / line.StrokeThickness);
        if (!Motion.Enabled) { Finish(); return; }
        line.StrokeDashArray = new DoubleCollection { dash, dash };
        line.StrokeDashOffset = dash;
        var animation = new DoubleAnimation(dash, 0, new Duration(TimeSpan.FromMilliseconds(900))) { BeginTime = TimeSpan.FromMilliseconds(delayMs), EasingFunction = Motion.Smooth };
        animation.Completed += (_, _) => Finish();
        line.BeginAnimation(Shape.StrokeDashOffsetProperty, animation);

        // Removing the dash pattern restores a plain stroke; Finish also runs straight away when
        // motion is off.
        void Finish() { line.StrokeDashArray = null; line.Opacity = 1; }
    }

    /// <summary>
    /// Yields to the dispatcher at Background priority before each view, so the window stays
    /// responsive while many icons are created. Views are indexed by ParsingName for PlaceIcons.
    /// </summary>
    async Task BuildIconsAsync(IReadOnlyList<DesktopIcon> icons, IconMetrics metrics)
    {
        IconLayer.Children.Clear();
        _views.Clear();
        foreach (var icon in icons)
        {
            await Dispatcher.Yield(DispatcherPriority.Background);
            var view = new IconView(icon, metrics, Scale);
            view.MouseLeftButtonDown += Icon_MouseDown; view.MouseMove += Icon_MouseMove; view.MouseLeftButtonUp += Icon_MouseUp;
            IconLayer.Children.Add(view);
            _views[icon.ParsingName] = view;
        }
    }

    /// <summary>
    /// A null current follows the ShowCurrent checkbox. The except view is left alone, so a caller
    /// can keep one view where it is. Without a scene or draft, only current positions are shown.
    /// </summary>
    void PlaceIcons(bool? current = null, bool animate = true, double stagger = 0, IconView? except = null)
    {
        if (_scene is null || _draft is null) { PlaceCurrentIcons(animate, stagger); return; }
        if (_scene is null || _desktop is null || _draft is null) return;
        var showCurrent = current ?? ShowCurrent.IsChecked == true;
        var metrics = _scene.Metrics;
        var slots = _plan.Placements.Select((placement, i) => (placement.Icon.ParsingName, i))
            .ToDictionary(x => x.ParsingName, x => x.i, StringComparer.OrdinalIgnoreCase);
        // The per-slot step is capped so the whole stagger stays within 1100 ms; 200 views at
        // stagger 14 give min(14, 5.5) = 5.5 ms each.
        var step = _views.Count > 0 ? Math.Min(stagger, 1100.0 / _views.Count) : 0;
        foreach (var (name, view) in _views)
        {
            if (ReferenceEquals(view, except)) continue;
            var overridden = _draft.Centres.TryGetValue(name, out var centre);
            // Icons without a draft centre always use their current desktop position. MoveTo takes
            // a top-left corner, so half a cell is subtracted from the centre.
            var target = showCurrent || !overridden ? _desktop.CenterOf(view.Icon) : centre;
            var delay = slots.TryGetValue(name, out var slot) ? slot * step : 0;
            view.MoveTo(new WpfPoint(target.X - metrics.CellWidth / 2, target.Y - metrics.CellHeight / 2), animate, delay);
            Motion.Fade(view, showCurrent || overridden ? 1 : 0.4, animate ? 400 : 0, delay);
            view.ToolTip = overridden || showCurrent ? view.Icon.Name : view.Icon.Name + "\nDidn't fit, so it stays where it is.";
            // Only icons with a planned centre are draggable, and only while the plan is shown;
            // unplaced ones are dimmed to 0.4.
            view.Draggable = !showCurrent && overridden;
        }
    }

    /// <summary>
    /// With entrance set, the placed count counts up and the detail cards slide in one after
    /// another. Otherwise the figures are updated in place.
    /// </summary>
    void UpdateDetails(bool entrance)
    {
        var scene = _scene!;
        var plan = _plan!;
        var metrics = scene.Metrics;
        var placed = plan.Placements.Count;
        if (entrance) Motion.CountUp(PlacedNumber, placed);
        else PlacedNumber.Text = placed.ToString();
        PlacedOf.Text = $"of {_icons.Count} icons";
        // With no icons the ring shows 0 rather than dividing by zero.
        ShowPlacedRing(_icons.Count == 0 ? 0 : (double)placed / _icons.Count, entrance);
        // Both bars are scaled against max(icon count, capacity), so they stay within 0..1. With
        // 30 icons and capacity 20, the comfort bar reaches 0.67 and the overflow bar 1.0, and the
        // difference is the overflow. With 12 icons both stop at 0.6.
        var comfort = Math.Max(1, plan.ComfortableCapacity);
        var ceiling = Math.Max(_icons.Count, comfort);
        Motion.To(ComfortFill.RenderTransform, ScaleTransform.ScaleXProperty, Math.Min(_icons.Count, comfort) / (double)ceiling, 900, 200, Motion.Smooth);
        Motion.To(OverflowFill.RenderTransform, ScaleTransform.ScaleXProperty, _icons.Count / (double)ceiling, 900, 200, Motion.Smooth);
        CapacityText.Text = _icons.Count <= comfort
            ? $"Room for about {plan.ComfortableCapacity} icons without crowding the picture."
            : $"This picture comfortably holds about {plan.ComfortableCapacity}; the amber part is the overflow.";
        WarningList.Children.Clear();
        if (plan.CoveringSubject > 0) WarningList.Children.Add(Warning($"{plan.CoveringSubject} had to go over the subject"));
        // Names at most five unplaced icons and adds an ellipsis when there are more.
        if (plan.Unplaced.Count > 0) WarningList.Children.Add(Warning($"{plan.Unplaced.Count} didn't fit: " +
            string.Join(", ", plan.Unplaced.Take(5).Select(i => i.Name)) + (plan.Unplaced.Count > 5 ? "…" : "")));
        if (_draft?.Edits > 0)
            WarningList.Children.Add(Line("\uE70F", $"{_draft.Edits} manual edit{(_draft.Edits == 1 ? "" : "s")}", AiColor));
        CaptionBlock.Visibility = scene.Caption is null ? Visibility.Collapsed : Visibility.Visible;
        CaptionText.Text = scene.Caption ?? "";
        FoundList.Children.Clear();
        foreach (var box in scene.SubjectBoxes)
            FoundList.Children.Add(Found(SubjectColor, "Subject", $"{box.Width}×{box.Height}"));
        // Anchors sharing kind and description are shown as one row with a part count. Use is
        // counted across all ids in the group, and capacities are summed with missing ids as 0. A
        // zero total shows only the used count.
        foreach (var group in scene.Anchors.GroupBy(a => (a.Kind, a.Description)))
        {
            var ids = group.Select(a => a.Id).ToHashSet();
            var used = plan.Placements.Count(p => ids.Contains(p.Anchor));
            var capacity = group.Sum(a => plan.AnchorCapacity.GetValueOrDefault(a.Id));
            var noun = group.Key.Kind == "shelf" ? "Shelf" : "Curved edge";
            if (group.Count() > 1) noun += $" ({group.Count()} parts)";
            FoundList.Children.Add(Found(group.Key.Kind == "shelf" ? ShelfColor : ArcColor, noun,
                capacity > 0 ? $"{used}/{capacity} icons" : $"{used} icons"));
        }
        if (plan.Style != LayoutStyle.Auto && plan.Paths.Count > 0)
        {
            // For non-Auto styles, placements are counted when their anchor id matches any layout
            // path.
            var onPaths = plan.Placements.Count(p => plan.Paths.Any(a => a.Id == p.Anchor));
            FoundList.Children.Add(Found(ArcColor, LayoutStyles.Label(plan.Style),
                $"{onPaths} icons" + (plan.Paths.Count > 1 ? $" on {plan.Paths.Count} paths" : "")));
        }
        // Placements on the "grid" or "gap" anchors are reported as open space.
        var free = plan.Placements.Count(p => p.Anchor is "grid" or "gap");
        if (free > 0) FoundList.Children.Add(Found(WpfColor.FromRgb(150, 160, 175), "Open space", $"{free} icons"));
        if (scene.SubjectBoxes.Count == 0 && scene.Anchors.Count == 0)
            FoundList.Children.Add(new TextBlock { Text = "No clear subject, shelves or edges, so icons use calm open space.", Style = (Style)FindResource("Caption") });
        Thumb.Background = _wallpaper == null ? null : new ImageBrush(_wallpaper) { Stretch = Stretch.UniformToFill };
        // Uses the last " · "-separated segment of the subtitle as the source name.
        SourceName.Text = Subtitle.Text.Split(" · ").Last();
        SourceInfo.Text = $"{(_imageOverride is null ? "Current wallpaper" : "Preview only")} · {scene.Screen.Width}×{scene.Screen.Height} · icon cell {metrics.CellWidth}×{metrics.CellHeight}";
        NotesList.Children.Clear();
        var notes = new List<string>();
        // When AI is off, the note depends on whether any vision model is available.
        if (UseAi.IsChecked != true) notes.Add(Vision().HasAny ? "Local AI is off." : "No AI models installed (deskicons models download all).");
        else notes.Add(Vision().Describe());
        notes.AddRange(scene.Notes);
        if (_vision != null) notes.AddRange(_vision.Errors.Select(e => "Problem: " + e));
        foreach (var note in notes)
            NotesList.Children.Add(new TextBlock { Text = note, Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 0, 0, 6) });

        // The card entrance runs only on first display; each card is delayed another 120 ms.
        if (!entrance) return;
        StartCard.Visibility = Visibility.Collapsed;
        var delay = 0;
        foreach (FrameworkElement card in DetailCards)
        {
            card.Visibility = Visibility.Visible;
            var motion = (TranslateTransform)card.RenderTransform;
            Motion.Set(motion, TranslateTransform.YProperty, 16);
            Motion.Set(card, OpacityProperty, 0);
            Motion.To(motion, TranslateTransform.YProperty, 0, 500, 120 * delay, Motion.Out);
            Motion.Fade(card, 1, 400, 120 * delay);
            delay++;
        }
    }

    /// <summary>
    /// Builds a three-column row: a coloured dot, a label that takes the spare width, and a
    /// caption-styled detail on the right.
    /// </summary>
    UIElement Found(WpfColor color, string label, string detail)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(color), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 1); row.Children.Add(name);
        var size = new TextBlock { Text = detail, Style = (Style)FindResource("Caption"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(size, 2); row.Children.Add(size);
        return row;
    }
    /// <summary>
    /// Warning rows reuse Line with a fixed glyph and a fixed warning colour.
    /// </summary>
    UIElement Warning(string text) => Line("\uE7BA", text, WpfColor.FromRgb(0xFF, 0xB0, 0x20));
}
