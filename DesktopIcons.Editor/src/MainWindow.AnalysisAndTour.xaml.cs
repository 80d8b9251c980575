/*
 * Runs the editor window's analysis pass and its first-run tour. The constructor wires window
 * events and builds the style picker. AnalyseAsync reads the primary desktop and its icons, then
 * renders the wallpaper to screen size. It plans the layout on the thread pool while the icon
 * views are built, then stores the scene, plan and draft and reveals the result. The tour keeps a
 * list of stops and an index, moved by buttons or keys, and PlaceTour puts a spotlight and a card
 * around each stop's target. Settings are read, changed and written back as JSON under local
 * application data, and any failure is swallowed.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DesktopIcons.Analysis;
using DesktopIcons.Core;
using DesktopIcons.Gallery;
using DesktopIcons.Theming;
using DesktopIcons.Vision;
using OpenCvSharp;
using Path = System.IO.Path;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Window = System.Windows.Window;

namespace DesktopIcons.Editor;

/// <summary>
/// Interactive wallpaper layout editor: analyse the desktop of your choice,
/// see the plan rendered over a live preview, adjust it, and apply it.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One per effects row: each sets its control from the effects in use.
    /// </summary>
    private readonly List<Action<IconEffects>> _effectSyncs = new();
    private readonly List<GalleryCard> _galleryCards = new();

    /// <summary>
    /// Admits at most four holders at once.
    /// </summary>
    private readonly SemaphoreSlim _thumbGate = new(4);
    /// <summary>
    /// Admits one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _scoreGate = new(1);
    /// <summary>
    /// UpdateCommands sets this back to -1 just before QueueFit whenever the Analyse label text
    /// changes.
    /// </summary>
    private double _fittedWidth = -1;
    private readonly IconApplier _applier = new(null);
    /// <summary>
    /// Keys ignore case, and a key may map to a null image.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _themedArt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts empty and is replaced only after a successful analysis.
    /// </summary>
    private IReadOnlyList<DesktopIcon> _icons = Array.Empty<DesktopIcon>();
    /// <summary>
    /// Keys ignore case.
    /// </summary>
    private readonly Dictionary<string, IconView> _views = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<StageRow> _stages = new();
    /// <summary>
    /// The constructor hooks Tick to HideToast, so a toast stays up for 3.5 seconds unless it is
    /// hidden sooner.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.5) };

    /// <summary>
    /// Target is a function so it is evaluated each time the card is placed. It may return null,
    /// and PlaceTour then centres the card with no spotlight.
    /// </summary>
    private sealed record TourStop(Func<FrameworkElement?> Target, string Title, string Text);

    public MainWindow()
    {
        InitializeComponent();
        Icon = (ImageSource)FindResource("Logo");
        SetUpResponsiveLayout();

        // The box is usable only when at least one local model exists. Otherwise it is also
        // unchecked, though AnalyseAsync checks HasAny again in any case.
        UseAi.IsEnabled = Vision().HasAny;
        if (!UseAi.IsEnabled)
        {
            UseAi.IsChecked = false;
            UseAi.ToolTip = "No AI models installed. Run: deskicons models download all";
        }
        else
        {
            UseAi.ToolTip = "Use the local depth, outline and description models (slower, smarter)";
        }

        _toastTimer.Tick += (_, _) => HideToast();

        // The awaits make the tour start only after the live desktop has been shown.
        Loaded += async (_, _) =>
        {
            await ShowDesktopAsync();
            MaybeStartTour();
        };
        // Either field may still be null here, because the models are created lazily and the scene
        // only after a successful analysis.
        Closed += (_, _) =>
        {
            _scene?.Dispose();
            _vision?.Dispose();
        };
        TourLayer.SizeChanged += (_, _) => PlaceTour();
        SourceInitialized += (_, _) => TintTitleBar();
        // The tour gets the first look at each key, so Escape ends a running tour before it can
        // close the gallery. Ctrl+Z needs Control alone, because the modifiers are compared for
        // equality, so Ctrl+Shift+Z does nothing here.
        PreviewKeyDown += (_, e) =>
        {
            if (TourKey(e.Key))
                e.Handled = true;
            else if (e.Key == Key.Escape && GalleryLayer.IsVisible)
            {
                CloseGallery();
                e.Handled = true;
            }
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Undo_Click(this, e);
                e.Handled = true;
            }
        };

        // The detail cards start transparent and collapsed. Nothing in this constructor shows
        // them.
        foreach (FrameworkElement card in DetailCards)
        {
            card.Opacity = 0;
            card.Visibility = Visibility.Collapsed;
        }

        BuildStylePicker();
        BuildThemeStylePicker();
        UpdateCommands();
    }

    /// <summary>
    /// Builds one segmented button per layout style, in the order the
    /// enum declares them so the free-form option comes first.
    /// </summary>
    private void BuildStylePicker()
    {
        foreach (LayoutStyle style in Enum.GetValues<LayoutStyle>())
        {
            var segment = new RadioButton
            {
                Content = LayoutStyles.Label(style),
                GroupName = "LayoutStyle",
                Tag = style,
                Style = (Style)FindResource("Segment"),
                IsChecked = style == _style,
                ToolTip = LayoutStyles.Describe(style),
                Padding = new Thickness(10, 5, 10, 5)
            };
            // IsChecked is set in the initializer before this handler is attached, so building the
            // picker does not trigger an apply. Radio buttons sharing one GroupName uncheck each
            // other, so only the Checked event matters.
            segment.Checked += async (_, _) => await ApplyLayoutStyleAsync(style);
            StylePicker.Children.Add(segment);
        }

        StyleNote.Text = LayoutStyles.Describe(_style);
    }

    /// <summary>The paths to draw: the scene's own anchors for the free-form style, the plan's otherwise.</summary>
    private IEnumerable<PathAnchor> DrawnPaths()
    {
        // Reads _plan once. With no plan, or with the Auto style, the scene's anchors are used, or
        // an empty list when there is no scene yet.
        LayoutPlan? plan = _plan;
        if (plan == null || plan.Style == LayoutStyle.Auto)
            return _scene?.Anchors ?? new List<PathAnchor>();
        return plan.Paths;
    }

    /// <summary>
    /// Created on first use and cached in _vision; the Closed handler disposes it.
    /// </summary>
    private LocalVisionModels Vision() => _vision ??= new LocalVisionModels(null);

    /// <summary>
    /// Falls back to 1 until a desktop has been read.
    /// </summary>
    private double Scale => _desktop?.Monitor.Scale ?? 1;

    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    private FrameworkElement[] DetailCards =>
        new FrameworkElement[] { FitCard, ThemeCard, SceneCard, WallpaperCard, NotesExpander };

    private async Task AnalyseAsync()
    {
        // This runs on the UI thread, and the flag is checked and set before the first await, so a
        // second click while a pass runs returns at once.
        if (_busy)
            return;
        _busy = true;
        UpdateCommands();
        ErrorCard.Visibility = Visibility.Collapsed;
        ShowIntro(false);
        CloseGallery();
        // The outer finally clears _busy even if FinishScanningAsync in the catch throws.
        try
        {
            try
            {
                DesktopContext desktop;
                IReadOnlyList<DesktopIcon> icons;
                // The view is disposed before any await, so it stays open only while the context
                // and icons are read.
                using (DesktopView view = DesktopView.Open())
                {
                    desktop = DesktopContext.ForPrimary(view);
                    icons = IconsFrom(view, desktop.Metrics);
                }

                string path;
                WallpaperFit fit;
                // A previewed picture has no fit of its own, so the default fit is used.
                if (_imageOverride != null)
                {
                    path = _imageOverride;
                    fit = default;
                }
                else
                {
                    (path, fit) = CurrentWallpaper();
                }

                // The vision models are passed only when the box is checked and models exist.
                // Their error list is cleared so this pass reports only its own errors.
                LocalVisionModels? vision = UseAi.IsChecked == true && Vision().HasAny ? Vision() : null;
                // The style is copied on the UI thread, so the background plan uses the style
                // chosen at the start even if the picker changes during the run.
                LayoutStyle style = _style;
                vision?.Errors.Clear();
                _desktop = desktop;
                SizeStage(desktop.Screen);
                StartScanning(vision != null);

                // Loading and rendering run on the thread pool. Both Mats are disposed there, and
                // only the converted image comes back.
                _wallpaper = await Task.Run(() =>
                {
                    using Mat source = WallpaperSource.Load(path);
                    using Mat rendered = WallpaperSource.RenderToScreen(source, desktop.Screen, fit);
                    return Imaging.FromMat(rendered);
                });
                WallpaperImage.Source = _wallpaper;
                Motion.Fade(WallpaperImage, 1, 500);
                Subtitle.Text = (_imageOverride == null ? "Your wallpaper · " : "Preview · ") + PictureName(path);
                MarkStage("structure");

                // The analysis loads the picture again by path, on its own thread. Each progress
                // stage is marshalled to the UI thread and lower-cased, so an enum value X marks
                // the stage "x".
                Task<(SceneAnalysis Scene, LayoutPlan Plan)> analysis = Task.Run(() =>
                {
                    using Mat image = WallpaperSource.Load(path);
                    SceneAnalysis analysed = WallpaperAnalyzer.Analyze(image, fit, desktop.Screen, desktop.WorkArea,
                        desktop.Metrics, new AnalyzerOptions
                        {
                            Vision = vision,
                            Progress = stage => Dispatcher.BeginInvoke(new Action(() =>
                                MarkStage(stage.ToString().ToLowerInvariant())))
                        });
                    Dispatcher.BeginInvoke(new Action(() => MarkStage("plan")));
                    return (analysed, LayoutPlanner.Plan(analysed, icons, new PlannerOptions { Style = style }));
                });

                // The icon views are built while the analysis runs, and the analysis is awaited
                // only after that.
                await BuildIconsAsync(icons, desktop.Metrics);
                (SceneAnalysis scene, LayoutPlan plan) = await analysis;

                // The old scene is disposed only once a new one exists. A failure before this
                // point keeps the previous scene, plan and draft, though _desktop and _wallpaper
                // may already hold the new values.
                _scene?.Dispose();
                _scene = scene;
                _plan = plan;
                _icons = icons;
                _draft = LayoutDraft.FromPlan(plan, scene);
                _draft.Changed += OnDraftChanged;
                ShowPlanned.IsChecked = true;
                Hint.Text = "Drag an icon to move it · drop it on another to swap";

                // The scan animation finishes before the scene and details are drawn.
                await FinishScanningAsync();
                RenderScene();
                UpdateDetails(true);
                await RevealAsync(path, fit);
                await PrepareThemeAsync(path, fit);
            }
            catch (Exception e)
            {
                // The scan animation is stopped here too, so a failure does not leave it running
                // behind the error card.
                await FinishScanningAsync();
                ErrorText.Text = e.Message;
                ErrorCard.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _busy = false;
            UpdateCommands();
        }
    }

    /// <summary>Sizes the preview stage and its layers to the screen, with rounded corners.</summary>
    private void SizeStage(OpenCvSharp.Size screen)
    {
        Stage.Width = screen.Width;
        Stage.Height = screen.Height;
        // The corner radius and rim thickness scale with screen width. A 1920-wide screen gives a
        // radius of about 21.3 and a rim of about 2.1.
        double corner = screen.Width / 90d;
        Stage.Clip = new RectangleGeometry(new Rect(0, 0, screen.Width, screen.Height), corner, corner);
        StageShadow.RadiusX = StageShadow.RadiusY = corner;
        StageRim.CornerRadius = new CornerRadius(corner);
        StageRim.BorderThickness = new Thickness(screen.Width / 900d);
        foreach (FrameworkElement layer in new FrameworkElement[] { WallpaperImage, SubjectImage, ScanDim })
        {
            layer.Width = screen.Width;
            layer.Height = screen.Height;
        }
    }

    private void UpdateCommands()
    {
        // Editing needs a draft and no pass running.
        bool editable = !_busy && _draft != null;
        AnalyseButton.IsEnabled = !_busy;
        UseAi.IsEnabled = !_busy && Vision().HasAny;

        // The label is compared before it is set, so a refit is queued only when the text really
        // changes.
        string label = Analysed ? "Analyse again" : "Analyse";
        if (AnalyseLabel.Text != label)
        {
            AnalyseLabel.Text = label;
            _fittedWidth = -1;
            QueueFit();
        }

        ShowPlanned.IsEnabled = ShowSubject.IsEnabled = ShowAnchors.IsEnabled = Analysed;
        IntroAnalyseButton.IsEnabled = StartAnalyseButton.IsEnabled = !_busy;
        UndoButton.IsEnabled = editable && _draft!.CanUndo;
        // Reset uses the same test as Undo: it is enabled only while the draft has something to
        // undo.
        ResetButton.IsEnabled = editable && _draft!.CanUndo;
        ApplyButton.IsEnabled = editable;
        ApplyButton.ToolTip = _imageOverride == null
            ? "Move your desktop icons to this layout (a backup is saved first)"
            : "Set this picture as your wallpaper and move your icons to this layout (Restore puts both back)";
        // The backup store is checked on every call, so Restore turns on as soon as a backup
        // exists.
        RestoreButton.IsEnabled = !_busy && LayoutSnapshot.LatestBackup() != null;
        UseWallpaperButton.Visibility = _imageOverride == null ? Visibility.Collapsed : Visibility.Visible;
        UpdateThemeCommands();
    }

    /// <summary>
    /// A fresh list is built for each tour, with 11 stops. The Local AI stop returns null when its
    /// box is hidden, and its card is then centred.
    /// </summary>
    private List<TourStop> TourStops() => new()
    {
        new TourStop(
            () => null,
            "Welcome to DeskIcons",
            "DeskIcons arranges the icons on your desktop around your wallpaper, so the picture stays clear, and can theme Windows to match it. Here's a quick look around. It takes about a minute."),
        new TourStop(
            () => StageArea,
            "Your desktop, live",
            "This is your desktop as it is right now: your wallpaper with every icon where it sits. Nothing here touches your real desktop until you choose Apply."),
        new TourStop(
            () => AnalyseButton,
            "Analyse the wallpaper",
            "Analyse looks at the picture: shelves and ledges, curved edges and the main subject, then plans a spot for every icon that keeps the subject in view. You can run it again at any time."),
        new TourStop(
            () => UseAi.IsVisible ? UseAi : null,
            "Local AI",
            "With Local AI on, models running on this PC measure depth and describe the picture for a smarter plan. Nothing is uploaded. Turn it off for a quick analysis in under a second."),
        new TourStop(
            () => ViewTools,
            "Compare and fine-tune",
            "After analysing, switch between Planned and Now to compare. Subject and Shelves & edges show what the analysis found. Drag any icon to move it, or drop it on another icon to swap the two."),
        new TourStop(
            () => DetailsScroll,
            "Layout and theme",
            "This panel fills in after analysing. Pick a layout shape (Auto follows the picture; Orbit, Halo, Spiral and more draw a shape), then match a theme: icons, accent colour, dark mode and cursors. Customise lets you make your own theme and share it."),
        new TourStop(
            () => BrowseButton,
            "Find a new wallpaper",
            "Browse thousands of openly licensed pictures from Wikimedia Commons, Openverse and NASA. Each one is badged with how well your icons would fit, and you can preview it with your icons before saving it."),
        new TourStop(
            () => OpenImageButton,
            "Try another picture",
            "Thinking of a new wallpaper? Preview how any image would be arranged before you commit to it."),
        new TourStop(
            () => ApplyButton,
            "Apply when you're happy",
            "Apply to desktop moves your real icons to the plan. Your current layout is saved first."),
        new TourStop(
            () => RestoreButton,
            "Changed your mind?",
            "Restore puts your icons back exactly as they were before the last Apply, any time."),
        new TourStop(
            () => HelpButton,
            "That's the tour",
            "You can replay it from the ? button whenever you like. Ready? Start with Analyse.")
    };

    // Settings ---------------------------------------------------------------

    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DesktopIcons", "editor.json");

    private static EditorSettings LoadSettings()
    {
        try
        {
            // A missing file, a read or parse error, or a JSON null all give default settings.
            return JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(SettingsPath)) ?? new EditorSettings();
        }
        catch
        {
            return new EditorSettings();
        }
    }

    private static void SaveSettings(EditorSettings settings)
    {
        try
        {
            // The folder is created first, because WriteAllText does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch
        {
            // Remembering a preference is not worth failing over.
        }
    }

    /// <summary>Offers the tour the first time the editor opens.</summary>
    private void MaybeStartTour()
    {
        EditorSettings settings = LoadSettings();
        // The tour is offered only while neither flag is set.
        if (!settings.TourSeen && !settings.SkipOnboarding)
            StartTour();
    }

    /// <summary>Loads the settings, changes them and writes them back.</summary>
    private static void UpdateSettings(Action<EditorSettings> change)
    {
        // Loading falls back to defaults, so a file that cannot be read is overwritten with
        // defaults plus this change.
        EditorSettings settings = LoadSettings();
        change(settings);
        SaveSettings(settings);
    }

    /// <summary>Stops showing the onboarding until the user asks for it.</summary>
    private void SkipOnboarding()
    {
        // Both flags are set here. EndTour sets TourSeen again, and does nothing if no tour is
        // running.
        UpdateSettings(s => { s.TourSeen = true; s.SkipOnboarding = true; });
        EndTour();
        if (StartCard.Visibility == Visibility.Visible)
        {
            // The card fades out first and is collapsed only when the fade completes.
            Motion.To(StartCard, OpacityProperty, 0, 200, 0, null,
                () => StartCard.Visibility = Visibility.Collapsed);
        }
        Toast("Onboarding skipped. The ? button at the top brings the tour back any time.", ToastKind.Info);
    }

    private void SkipOnboarding_Click(object sender, RoutedEventArgs e) => SkipOnboarding();

    private void Tour_Click(object sender, RoutedEventArgs e) => StartTour();

    private void StartTour()
    {
        HideToast();
        // A new stop list and index zero, with one dot per stop built below.
        _tour = TourStops();
        _tourAt = 0;
        TourDots.Children.Clear();
        foreach (TourStop _ in _tour)
        {
            TourDots.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Margin = new Thickness(0, 0, 5, 0)
            });
        }

        TourLayer.Visibility = Visibility.Visible;
        // Opacity is forced to 0 first, so the fade always starts from invisible, even if a
        // fade-out was still running.
        Motion.Set(TourLayer, OpacityProperty, 0);
        Motion.Fade(TourLayer, 1, 250);
        ShowTourStop();
        TourNext.Focus();
    }

    private void EndTour()
    {
        // Returns early when no tour is running, so repeated calls write the settings only once.
        if (_tour == null)
            return;
        _tour = null;
        UpdateSettings(s => s.TourSeen = true);
        // The layer is collapsed only if no tour has started again during the 200 ms fade, so a
        // quick restart keeps it visible.
        Motion.To(TourLayer, OpacityProperty, 0, 200, 0, null, () =>
        {
            if (_tour == null)
                TourLayer.Visibility = Visibility.Collapsed;
        });
    }

    private void TourNext_Click(object sender, RoutedEventArgs e)
    {
        if (_tour == null)
            return;
        // On the last stop, Next ends the tour instead of moving past the end.
        if (_tourAt >= _tour.Count - 1)
            EndTour();
        else
        {
            _tourAt++;
            ShowTourStop();
        }
    }

    private void TourBack_Click(object sender, RoutedEventArgs e)
    {
        // Back does nothing on the first stop, which also hides the Back button.
        if (_tour == null || _tourAt == 0)
            return;
        _tourAt--;
        ShowTourStop();
    }

    private void TourSkip_Click(object sender, RoutedEventArgs e) => SkipOnboarding();

    /// <summary>
    /// Returns true when the key was used, so the window marks it handled. Keys are used only while
    /// a tour runs.
    /// </summary>
    private bool TourKey(Key key)
    {
        if (_tour == null)
            return false;
        if (key == Key.Escape)
        {
            EndTour();
            return true;
        }

        if (key == Key.Right || key == Key.Enter || key == Key.Space)
        {
            TourNext_Click(this, new RoutedEventArgs());
            return true;
        }

        if (key == Key.Left)
        {
            TourBack_Click(this, new RoutedEventArgs());
            return true;
        }

        return false;
    }

    private void ShowTourStop()
    {
        if (_tour == null)
            return;
        TourStop stop = _tour[_tourAt];

        // The index is zero-based, so stop 0 of 11 shows "STEP 1 OF 11".
        TourStep.Text = $"STEP {_tourAt + 1} OF {_tour.Count}";
        TourTitle.Text = stop.Title;
        TourText.Text = stop.Text;
        TourBack.Visibility = _tourAt == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The first stop says "Show me", the last says "Done", and every other stop says "Next".
        // Skip is hidden on the last stop.
        TourNext.Content = _tourAt == 0 ? "Show me"
            : _tourAt == _tour.Count - 1 ? "Done" : "Next";
        TourSkip.Visibility = _tourAt == _tour.Count - 1 ? Visibility.Collapsed : Visibility.Visible;

        // The current stop's dot is opaque, and every other dot gets a translucent fill with alpha
        // 0x66.
        for (int i = 0; i < TourDots.Children.Count; i++)
        {
            ((Ellipse)TourDots.Children[i]).Fill = new SolidColorBrush(
                i == _tourAt
                    ? Color.FromRgb(0x22, 0xC8, 0xFF)
                    : Color.FromArgb(0x66, 0x7F, 0xA6, 0xCC));
        }

        Motion.Set(TourCard, OpacityProperty, 0);
        Motion.Fade(TourCard, 1, 220, 60);

        // Placing is queued at Loaded priority, after layout, so the card's new text and the
        // target's size are measured before it moves.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(PlaceTour));
    }

    /// <summary>Positions the spotlight and the card around the current step.</summary>
    private void PlaceTour()
    {
        TourStop? stop = _tour == null ? null : _tour[_tourAt];
        // Nothing is placed without a tour, or before the layer has a width.
        if (stop == null || TourLayer.ActualWidth <= 0)
            return;

        double width = TourLayer.ActualWidth;
        double height = TourLayer.ActualHeight;

        // The element stays collapsed until the editor has data for it,
        // so only use one that is really showing.
        FrameworkElement? target = stop.Target();
        Rect? spot = null;
        // The target must be visible, have a size and sit inside this window. A null result from
        // the stop skips the spotlight.
        if (target != null && target.IsVisible && target.ActualWidth > 0 && target.ActualHeight > 0 &&
            target.IsDescendantOf(this))
        {
            // The target's bounds are mapped into layer coordinates, grown by 6 on each side and
            // clipped to a 4-pixel inset. A target at (100,50) sized 80×30 becomes (94,44) sized
            // 92×42. If the clip leaves nothing, there is no spotlight.
            Rect area = target.TransformToVisual(TourLayer).TransformBounds(new Rect(target.RenderSize));
            area.Inflate(6, 6);
            area.Intersect(new Rect(4, 4, width - 8, height - 8));
            if (!area.IsEmpty)
                spot = area;
        }

        var shade = new RectangleGeometry(new Rect(0, 0, width, height));
        if (spot is Rect hole)
        {
            // The shade covers the whole layer minus a hole with rounded corners of radius 8, and
            // the ring sits exactly over that hole.
            TourShade.Data = new CombinedGeometry(
                GeometryCombineMode.Exclude, shade, new RectangleGeometry(hole, 8, 8));
            TourRing.Visibility = Visibility.Visible;
            TourRing.Margin = new Thickness(hole.X, hole.Y, 0, 0);
            TourRing.Width = hole.Width;
            TourRing.Height = hole.Height;
        }
        else
        {
            TourShade.Data = shade;
            TourRing.Visibility = Visibility.Collapsed;
        }

        // The card is at most 370 wide and keeps 12 on each side of narrower layers, so a 300-wide
        // layer gives 276. Measuring with unbounded height yields the card's natural height.
        TourCard.Width = Math.Min(370, width - 24);
        TourCard.Measure(new Size(TourCard.Width, double.PositiveInfinity));
        double cardWidth = TourCard.Width;
        double cardHeight = TourCard.DesiredSize.Height;

        double x, y;
        if (spot is Rect s)
        {
            // Prefer below the target, then above, then to a side, then over it.
            double centreX = Math.Clamp(s.X + s.Width / 2 - cardWidth / 2, 12, width - cardWidth - 12);
            // A card taller than the layer allows keeps the 12 px top margin.
            double centreY = Math.Clamp(s.Y + s.Height / 2 - cardHeight / 2, 12, Math.Max(12, height - cardHeight - 12));
            // The card fits below only if it also keeps a 12 margin above the bottom edge. In an
            // 800-high layer, a spot ending at 600 with a 180-high card needs 794, which is over
            // 788, so the card goes above if there is room.
            if (s.Bottom + 14 + cardHeight <= height - 12)
            {
                x = centreX;
                y = s.Bottom + 14;
            }
            else if (s.Top - 14 - cardHeight >= 12)
            {
                x = centreX;
                y = s.Top - 14 - cardHeight;
            }
            else if (s.Left - 14 - cardWidth >= 12)
            {
                x = s.Left - 14 - cardWidth;
                y = centreY;
            }
            else if (s.Right + 14 + cardWidth <= width - 12)
            {
                x = s.Right + 14;
                y = centreY;
            }
            else
            {
                x = centreX;
                // If no side has room, the card overlaps the spot, with its bottom 24 above the
                // spot's bottom and clamped inside the layer.
                y = Math.Clamp(s.Bottom - cardHeight - 24, 12, Math.Max(12, height - cardHeight - 12));
            }
        }
        else
        {
            // Without a spotlight the card is centred in the layer.
            x = (width - cardWidth) / 2;
            y = (height - cardHeight) / 2;
        }

        // The floor of 12 keeps the card inside the top-left margin even when centring a card
        // larger than the layer gives a negative offset.
        TourCard.Margin = new Thickness(Math.Max(12, x), Math.Max(12, y), 0, 0);
    }
}
