using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DesktopIcons.Analysis;
using DesktopIcons.Gallery;
using DesktopIcons.Theming;
using DesktopIcons.Vision;
using Microsoft.Win32;

namespace DesktopIcons.Editor;

/// <summary>
/// The layout editor: analyse the wallpaper, preview the planned layout, then apply it.
/// </summary>
public partial class MainWindow : Window
{
    // A dev/screenshot shortcut: open straight onto a folder.
    private static readonly string? DemoFolder =
        Environment.GetEnvironmentVariable("DESKICONS_DEMO") is { Length: > 0 } d && Directory.Exists(d) ? d : null;

    // Dev/screenshot only: force the wallpaper so a capture is reproducible.
    private static readonly string? DemoWallpaper =
        Environment.GetEnvironmentVariable("DESKICONS_DEMO_WALLPAPER") is { Length: > 0 } w && File.Exists(w) ? w : null;

    // Overlay colours used on the preview.
    private static readonly Color SubjectColor = Color.FromRgb(0xF0, 0x4C, 0x4C);
    private static readonly Color ShelfColor = Color.FromRgb(0xFF, 0xC4, 0x00);
    private static readonly Color ArcColor = Color.FromRgb(0x50, 0xC8, 0xFF);
    private static readonly Color AiColor = Color.FromRgb(0xA7, 0x8B, 0xFA);

    /// <summary>One wallpaper result shown in the gallery grid, with its controls.</summary>
    private sealed class GalleryCard
    {
        public required WallpaperResult Result { get; init; }
        public required Border Root { get; init; }
        public required Image Thumb { get; init; }
        public required Border Badge { get; init; }
        public required TextBlock BadgeText { get; init; }
        public required ProgressBar Progress { get; init; }
        public required Button PreviewButton { get; init; }
        public required Button SaveButton { get; init; }
        /// <summary>Arrival order of the result.</summary>
        public required int Order { get; init; }
        public byte[]? ThumbBytes { get; set; }
        public double? Score { get; set; }
    }

    /// <summary>
    /// Starts a delay on the first call; further calls while it runs fold into that one firing.
    /// Must be created on the dispatcher (the timer inherits the creating thread).
    /// Used to coalesce bursts of triggers into one action.
    /// </summary>
    private sealed class DispatcherTimerLite
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer;

        public DispatcherTimerLite(TimeSpan delay, Action action)
        {
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = delay };
            // The timer is stopped before the action runs, so each Kick gives one firing. A Kick
            // made from inside the action starts a fresh delay instead of being lost.
            _timer.Tick += (_, _) => { _timer.Stop(); action(); };
        }

        /// <summary>Starts the delay unless it is already running.</summary>
        public void Kick()
        {
            // A running delay is never restarted, so the action fires one interval after the first
            // Kick of a burst, not after the last. For example, with a 300 ms delay and Kicks at
            // 0, 100 and 250 ms, it fires once at 300 ms.
            if (!_timer.IsEnabled) _timer.Start();
        }
    }

    /// <summary>Rebuilds the theme once the Effects settings have settled.</summary>
    private async void OnEffectsSettled(object? sender, EventArgs e)
    {
        // This is stopped before the await, so it does not fire again while the theme rebuild is
        // still pending.
        _effectsTimer.Stop();
        await RefreshThemeAsync();
    }

    /// <summary>
    /// One live stage in the progress card: a dot, a spinner that a tick replaces once it lands,
    /// and its text.
    /// </summary>
    private sealed partial class StageRow
    {
        public string Key { get; }
        public FrameworkElement View { get; }
        private readonly Ellipse _dot;
        private readonly Ellipse _spinner;
        private readonly TextBlock _tick;
        private readonly TextBlock _text;
    }

    /// <summary>
    /// An entry in the theme library list; without a theme it stands for the wallpaper's own colours.
    /// </summary>
    private sealed record LibraryEntry(CustomTheme? Theme)
    {
        /// <summary>
        /// A null or empty Author shows the name alone, so no dangling "by" appears.
        /// </summary>
        public override string ToString() => Theme is null
            ? "Wallpaper colours"
            : Theme.Name + (Theme.Author is { Length: > 0 } a ? "  ·  by " + a : "");
    }

    /// <summary>App preferences for onboarding.</summary>
    private sealed class EditorSettings
    {
        /// <summary>The guided tour has already been offered.</summary>
        public bool TourSeen { get; set; }

        /// <summary>Never run the guided tour.</summary>
        public bool SkipOnboarding { get; set; }
    }
}
