/*
 * Builds the editor window's effects panel and picks the icon and wallpaper sources for demo mode.
 * When DemoFolder is set, icons come from a folder's files, and DemoWallpaper, if set, replaces
 * the Windows wallpaper. Apply, save and delete actions check BlockedByDemo first.
 * BuildEffectsPanel adds one row per effect to EffectsPanel through Choice and the other row
 * builders. Each Choice row calls ChangeEffects when a segment is checked and adds a callback to
 * _effectSyncs, so SyncEffectsControls can set the controls from an IconEffects value.
 */
using System.IO;

using System.Net.Http;

using System.Runtime.InteropServices;


using System.Text.Json;

using System.Text.RegularExpressions;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Controls.Primitives;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Media.Imaging;

using System.Windows.Threading;

using DesktopIcons.Analysis;

using DesktopIcons.Core;

using DesktopIcons.Gallery;

using DesktopIcons.Theming;

using DesktopIcons.Vision;

using Microsoft.Win32;



namespace DesktopIcons.Editor;



/// <summary>

/// The single screen of the editor: the wallpaper preview with its icons, and the cards

/// for the layout, the icon theme and the wallpaper gallery.

///

/// The analysis engine is <see cref="DesktopContext"/>.

/// </summary>

public partial class MainWindow : Window

{

    /// <summary>Sets a desktop window manager attribute on a window.</summary>

    [DllImport("dwmapi.dll")]

    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);



    /// <summary>
    /// The user's own effects; while null, CurrentEffects falls back to the defaults of
    /// _themeStyle, so switching style changes the look until the user edits something.
    /// </summary>
    private IconEffects? _effects;

    private bool _syncingEffects;

    /// <summary>
    /// Null until BuildEffectsPanel runs; it is created there with a 300 ms interval.
    /// </summary>
    private DispatcherTimer? _effectsTimer;



    /// <summary>
    /// SVG-style path data for a five-pointed star drawn in a 24-unit square.
    /// </summary>
    private const string StarPath = "M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01L12 2z";

    private const double GalleryCardMin = 250;

    private const double GalleryGap = 14;

    private WallpaperGallery? _gallery;

    private WallpaperGallery.Search? _gallerySearch;

    private CancellationTokenSource? _galleryCts;

    private bool _galleryLoading;

    private bool _galleryBuilt;

    private bool _quietGallery;

    private DispatcherTimerLite? _resortTimer;

    private (WallpaperResult, string)? _galleryPick;



    private double _arcShown;

    private DispatcherTimer? _ringTimer;

    private const double TitleRoom = 230;

    private bool _fitQueued;



    private IconPack? _pack;

    private bool _packChecked;

    /// <summary>The base plan as the user currently has it: fetched, recommended, or edited.</summary>

    private ThemePlan? _basePlan;

    private ThemePlan? _themePlan;

    private bool _themeBusy;

    private ThemeStyle _themeStyle;

    private Rgb? _tweakAccent;

    private DesktopIcons.Theming.ThemeMode? _tweakMode;

    private CustomTheme? _customTheme;

    private bool _openFileHandled;

    private bool _suppressLibraryEvents;

    private bool _refreshAgain;

    private bool _quietStyle;



    private List<TourStop>? _tour;

    private int _tourAt;



    private LocalVisionModels? _vision;

    private string? _imageOverride;

    private DesktopContext? _desktop;

    private SceneAnalysis? _scene;

    private LayoutPlan? _plan;

    private LayoutDraft? _draft;

    private BitmapSource? _wallpaper;

    private IconView? _dragged;

    private IconView? _dropTarget;

    private Point _dragStart;

    private Point _dragOrigin;

    private bool _busy;

    private TaskCompletionSource<bool>? _confirm;

    private LayoutStyle _style;



    // -------------------------------------------------------------- helpers

    /// <summary>Demo mode: true when the editor was given a demo folder.</summary>

    private static bool IsDemo => DemoFolder is not null;



    /// <summary>The icons on screen: Explorer's own, or one per file in a folder for demos.</summary>

    private static IReadOnlyList<DesktopIcon> IconsFrom(DesktopView view, IconMetrics metrics)

    {

        // Outside demo mode the metrics argument is unused and Explorer's icons are read from the
        // view.
        if (DemoFolder is null) return view.GetIcons();

        // In a demo, the icons are laid out with the given metrics so they match the sizes the
        // real desktop would use.
        return DemoDesktop.IconsIn(DemoFolder, metrics);
    }



    /// <summary>The wallpaper to read: Windows' own, or the one a demo was given.</summary>

    private static (string Path, WallpaperFit Fit) CurrentWallpaper()

        => DemoWallpaper is null ? WallpaperSource.Current()

            : (DemoWallpaper, WallpaperFit.Fill);



    /// <summary>Apply/save/delete all act on the desktop for real; in a demo they are blocked.</summary>

    private bool BlockedByDemo()

    {

        // Returns false outside a demo, so callers go ahead with the real action.
        if (!IsDemo) return false;

        Toast("Demo mode: nothing is applied to this PC.", ToastKind.Info);

        // True tells the caller to stop; the toast has already explained why.
        return true;

    }



    /// <summary>

    /// How the icons are currently being treated: the user's own effects, or the defaults

    /// of the chosen theme style.

    /// </summary>

    private IconEffects CurrentEffects => _effects ?? IconEffects.For(_themeStyle);



    /// <summary>
    /// Rows appear in EffectsPanel in the order they are added here, so reordering these calls
    /// reorders the panel.
    /// </summary>
    private void BuildEffectsPanel()

    {

        _effectsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

        // OnEffectsSettled stops the timer inside the tick, making it one-shot, so each start rebuilds
        // the theme once, 300 ms later.
        _effectsTimer.Tick += OnEffectsSettled;



        // A dark-to-light backdrop behind the sample icons.

        EffectsSampleBack.Background = new LinearGradientBrush(

            Color.FromRgb(24, 26, 34), Color.FromRgb(232, 234, 240), 0);



        // One row for each effect.

        Choice("Shape", e => e.Shape, (e, v) => e with { Shape = v },

            "The tile behind each icon; None puts the glyph straight on the wallpaper");

        // Each Slide gets a minimum, a maximum, a getter and a with-expression setter; here the
        // corner value runs from 0 to 0.5.
        Slide("Corners", 0, 0.5, e => e.Corner, (e, v) => e with { Corner = v },

            "How round the tile's corners are");

        Slide("Size", 0, 0.2, e => e.Margin, (e, v) => e with { Margin = v },

            "How much of the icon the tile fills");

        Choice("Fill", e => e.Fill, (e, v) => e with { Fill = v },

            "Gradient, flat colour, or dark glass");

        Slide("Colour punch", 0, 1.0, e => e.Punch, (e, v) => e with { Punch = v },

            "Push tile colours towards bright, saturated versions");

        Slide("Outline", 0, 0.08, e => e.Outline, (e, v) => e with { Outline = v },

            "Line around the tile");

        Choice("Outline colour", e => e.OutlineColor, (e, v) => e with { OutlineColor = v },

            "Black ink, a darker shade, white, or a neon tube");

        Slide("Glow", 0, 1.0, e => e.Glow, (e, v) => e with { Glow = v },

            "Neon glow around tiles and glyphs");

        Choice("Shadow", e => e.Shadow, (e, v) => e with { Shadow = v },

            "Soft drop shadow, or a hard offset like a sticker");

        Choice("Texture", e => e.Texture, (e, v) => e with { Texture = v },

            "A pattern printed on the tile");

        Slide("Bevel", 0, 1.0, e => e.Bevel, (e, v) => e with { Bevel = v },

            "Raised edge: light top-left, dark bottom-right");

        // The optional last lambda formats the shown value, so a tilt of 7.4 reads "7 °".
        Slide("Tilt", 0, 15, e => e.Tilt, (e, v) => e with { Tilt = v },

            "Each icon leans a little, like stuck-on stickers", v => $"{v:0} °");

        Choice("Glyph colour", e => e.Ink, (e, v) => e with { Ink = v },

            "The palette's glyph colour, black or white for contrast, or glowing");

        // The display multiplies by 100, so a scale of 1.25 shows as "125%".
        Slide("Glyph size", 0.5, 1.5, e => e.GlyphScale, (e, v) => e with { GlyphScale = v },

            "Logo and picture size on the tile", v => $"{v * 100:0}%");

        Slide("Sticker edge", 0, 1.0, e => e.Sticker, (e, v) => e with { Sticker = v },

            "A contrasting border cut around the glyph");

        // The slider gives a double, and the setter truncates it to int. A value of 0 is labelled
        // "Off", and the tick argument is 4.
        Slide("Pixels", 0, 48, e => e.Pixels, (e, v) => e with { Pixels = (int)v },

            "Turn icons into pixel art; fewer pixels is chunkier", v => v is 0 ? "Off" : $"{v:0} px",

            tick: 4);

        Choice("Cursors", e => e.Cursor, (e, v) => e with { Cursor = v },

            "Which cursor look goes with these icons");

        Toggle("Dark Windows", e => e.DarkWindows, (e, v) => e with { DarkWindows = v },

            "Always switch Windows to dark mode with this look");

        Toggle("Loud accent", e => e.LoudAccent, (e, v) => e with { LoudAccent = v },

            "Push the Windows accent colour to a bright, saturated version");

        // Runs after every row exists, so each registered sync callback can set its control from
        // CurrentEffects.
        SyncEffectsControls();

    }



    /// <summary>
    /// Splits at each lower-to-upper case boundary, then keeps only the first letter capital.
    /// "DarkGlass" becomes "Dark Glass" and then "Dark glass". An empty name matches nothing and is
    /// returned unchanged.
    /// </summary>
    private static string Words(string name)

        // The theme enums are named for what they are in code.

        => System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ")

            is { Length: > 0 } s ? char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant() : name;



    /// <summary>
    /// The caption sits in a fixed 96-unit column and the control fills the rest. The tooltip is
    /// set on the whole grid, so it covers both.
    /// </summary>
    private void Row(string label, UIElement control, string tip)

    {

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6), ToolTip = tip };

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,

            Style = (Style)FindResource("Caption") };

        // The caption keeps the default column 0, so only the control needs an explicit column.
        Grid.SetColumn(control, 1);

        grid.Children.Add(caption); grid.Children.Add(control);

        EffectsPanel.Children.Add(grid);

    }



    /// <summary>A segmented choice over the values of an effect's enum.</summary>

    private void Choice<T>(string label, Func<IconEffects, T> get,

        Func<IconEffects, T, IconEffects> set, string tip) where T : struct, Enum

    {

        // A WrapPanel lets the segments flow onto more lines when the card is narrow.
        var panel = new WrapPanel();

        // One segment per enum value, in the enum's declared order.
        foreach (var v in Enum.GetValues<T>())

        {

            // The group name is built from the label, so each row forms its own radio group. Two
            // rows with the same label would share one group and uncheck each other.
            var b = new RadioButton

            {

                Content = Words(v.ToString()), GroupName = "fx-" + label, Tag = v,

                Style = (Style)FindResource("Segment"), Padding = new Thickness(8, 3, 8, 3)

            };

            // The closure captures this iteration's value. WPF raises Checked when code sets
            // IsChecked to true as well as on clicks, so the sync callback below also reaches this
            // handler.
            b.Checked += (_, _) => ChangeEffects(e => set(e, v));

            panel.Children.Add(b);

        }

        // The sync callback checks the button whose boxed enum Tag equals the effect's current
        // value, and unchecks the others.
        _effectSyncs.Add(e =>

        {

            foreach (var b in panel.Children.OfType<RadioButton>())

                b.IsChecked = Equals(b.Tag, get(e));

        });

        // The segments are wrapped in a rounded, left-aligned border drawn with the theme's subtle
        // fill and stroke brushes.
        var border = new Border { Child = panel, CornerRadius = new CornerRadius(7), Padding = new Thickness(2),

            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left,

            Background = (Brush)FindResource("SubtleFillColorSecondaryBrush"),

            BorderBrush = (Brush)FindResource("ControlStrokeColorDefaultBrush") };

        Row(label, border, tip);

    }

}
