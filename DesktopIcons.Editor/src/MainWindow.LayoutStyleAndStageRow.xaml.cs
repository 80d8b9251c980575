/*
 * Recomputes the icon layout for a picked style on a background task, then rebuilds the draft,
 * redraws the scene and anchor lines and explains which focus the circling styles use. Accent
 * tweaks clear any custom theme and refresh the theme, and StageRow draws one progress step whose
 * mark switches between a dot, a spinner and a popping mark as its state changes.
 * ApplyLayoutStyleAsync reads and writes the window's shared _scene, _icons, _plan and _draft, so
 * a result is kept only if the scene it was planned for is still current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DesktopIcons.Analysis;
using DesktopIcons.Theming;
using Media = System.Windows.Media;

namespace DesktopIcons.Editor;

public partial class MainWindow : Window
{
    private async Task ApplyLayoutStyleAsync(LayoutStyle style)
    {
        // Skips the work only when the style is unchanged and the current plan was already built
        // for it.
        if (style == _style && _plan?.Style == style) return;
        _style = style;
        StyleNote.Text = LayoutStyles.Describe(style);
        // The style and note are recorded first, so the choice is kept even when no planning can
        // run yet.
        if (_busy || _scene is null) return;

        // Local copies keep the background planner on one snapshot; the checks after the await drop
        // the result if the scene was replaced or another style was picked meanwhile.
        var scene = _scene;
        var icons = _icons;
        var plan = await Task.Run(() => LayoutPlanner.Plan(scene, icons, new PlannerOptions { Style = style }));
        if (!ReferenceEquals(_scene, scene) || _style != style) return;

        _plan = plan;
        _draft = LayoutDraft.FromPlan(plan, scene);
        // Each new draft gets its own Changed subscription, since the draft object is replaced on
        // every plan.
        _draft.Changed += OnDraftChanged;
        ShowPlanned.IsChecked = true;
        RenderScene();
        Motion.Set(AnchorLayer, UIElement.OpacityProperty, ShowAnchors.IsChecked == true ? 1 : 0);
        var order = 0;
        // Anchor lines draw in with a 120 ms stagger: the third polyline starts at 240 ms.
        foreach (var line in AnchorLayer.Children.OfType<Polyline>())
            DrawIn(line, 120 * order++);
        PlaceIcons(null, true, 6, null);
        UpdateDetails(false);
        UpdateCommands();

        // The default style keeps the plain description; others gain an ending naming what was
        // found.
        if (style != default)
        {
            var focus = LayoutStyles.FindFocus(scene).What;
            // Only Orbit, Halo and Spiral get the fallback wording; a planet focus, or any other
            // style, just ends with a full stop.
            StyleNote.Text = LayoutStyles.Describe(style) +
                (style is LayoutStyle.Orbit or LayoutStyle.Halo or LayoutStyle.Spiral && focus != "planet"
                    ? focus == "subject"
                        ? ". No planet found, so it circles the main subject."
                        : ". No planet or subject found, so it circles the middle."
                    : ".");
        }
    }

    private async Task TweakAccentAsync(Rgb? accent)
    {
        // The custom theme is dropped first so the refreshed theme is built from the tweaked
        // accent.
        if (_customTheme is not null) DropCustomTheme();
        _tweakAccent = accent;
        await RefreshThemeAsync();
        // Shows the accent the refresh produced, or empty text when there is no theme plan.
        AccentHex.Text = _themePlan?.Palette.Accent.ToString() ?? "";
    }

    private sealed partial class StageRow
    {
        /// <summary>
        /// An out-of-range start value makes the constructor's first assignment of Pending pass the
        /// equality guard and set every visual.
        /// </summary>
        private StageState _state = (StageState)(-1);

        public StageRow(string key, string text, System.Windows.Media.FontFamily glyphs)
        {
            Key = key;
            _dot = new Ellipse { Width = 7, Height = 7, Opacity = 0.4 };
            _dot.SetResourceReference(Shape.FillProperty, "TextFillColorTertiaryBrush");
            _spinner = new Ellipse
            {
                Width = 15, Height = 15, StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 5, 100 }, StrokeDashCap = PenLineCap.Round,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(),
                Stroke = new SolidColorBrush(Media.Color.FromRgb(96, 205, 255)),
            };
            _tick = new TextBlock
            {
                Text = "\uE73E", FontFamily = glyphs, FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(108, 203, 95)),
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1),
            };
            _text = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            var mark = new Grid { Width = 18, Height = 18, Margin = new Thickness(0, 0, 12, 0) };
            mark.Children.Add(_dot);
            mark.Children.Add(_spinner);
            mark.Children.Add(_tick);
            var view = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            view.Children.Add(mark);
            view.Children.Add(_text);
            View = view;
            State = StageState.Pending;
        }

        public StageState State
        {
            get => _state;
            set
            {
                if (value == _state) return;
                _state = value;
                _dot.Visibility = value == StageState.Pending ? Visibility.Visible : Visibility.Collapsed;
                _spinner.Visibility = value == StageState.Active ? Visibility.Visible : Visibility.Collapsed;
                _tick.Visibility = value == StageState.Done ? Visibility.Visible : Visibility.Collapsed;
                _text.Opacity = value == StageState.Pending ? 0.45 : 1;
                _text.FontWeight = value == StageState.Active ? FontWeights.SemiBold : FontWeights.Normal;
                var rotation = (RotateTransform)_spinner.RenderTransform;
                // Rotation runs only while Active with motion enabled; any other case clears the
                // animation so a spinner never keeps turning.
                if (value == StageState.Active && Motion.Enabled)
                    rotation.BeginAnimation(RotateTransform.AngleProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0, 360,
                            new Duration(TimeSpan.FromMilliseconds(800)))
                        { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
                else
                    rotation.BeginAnimation(RotateTransform.AngleProperty, null);
                // The mark starts at 0.3 scale and grows to full size over 350 ms each time a row
                // becomes Done.
                if (value == StageState.Done)
                {
                    var scale = (ScaleTransform)_tick.RenderTransform;
                    Motion.Set(scale, ScaleTransform.ScaleXProperty, 0.3);
                    Motion.Set(scale, ScaleTransform.ScaleYProperty, 0.3);
                    Motion.To(scale, ScaleTransform.ScaleXProperty, 1, 350, 0, Motion.Pop);
                    Motion.To(scale, ScaleTransform.ScaleYProperty, 1, 350, 0, Motion.Pop);
                }
            }
        }
    }
}
