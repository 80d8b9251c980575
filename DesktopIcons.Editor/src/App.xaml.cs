using System.Windows;
using DesktopIcons.Theming;

namespace DesktopIcons.Editor;

/// <summary>
/// The program's start. The same executable is three things: the editor, the target of a
/// shared .dtheme file, and the elevated worker that <see cref="SharedShortcuts"/> relaunches
/// for the shortcuts every account sees, which must finish before any window opens.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// A .dtheme file the editor was opened with; the window imports it once the wallpaper's own
    /// theme is ready, so the shared theme is previewed over the real desktop.
    /// </summary>
    public static string? OpenThemeFile { get; private set; }

    /// <summary>Picks which of the three this run is from its arguments.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The elevated worker: apply the job, hand its code back to the waiting editor, and leave.
        if (e.Args is [SharedShortcuts.Argument, var job, ..])
        {
            Shutdown(SharedShortcuts.RunJob(job));
            return;
        }

        // Opening a .dtheme from Explorer passes its path; anything else is ignored.
        OpenThemeFile = e.Args.FirstOrDefault(a =>
            Path.GetExtension(a).Equals(".dtheme", StringComparison.OrdinalIgnoreCase) && File.Exists(a));

        new MainWindow().Show();
    }
}
