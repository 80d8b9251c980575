/*
 * Declares the window's stage and toast enums and applies a custom theme by clearing accent and
 * mode tweaks, resetting the mode picker, copying the theme's settings, re-rendering, then showing
 * the accent.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopIcons.Theming;

namespace DesktopIcons.Editor;

public partial class MainWindow : Window
{
    private enum StageState
    {
        Pending,
        Active,
        Done,
    }
    private enum ToastKind { Info, Success, Warning, Error }

    /// <summary>Pushes a theme into every control that depends on it, then refreshes the plan's accent.</summary>
    private async Task SetCustomThemeAsync(CustomTheme? theme)
    {
        _customTheme = theme;
        _tweakAccent = null;
        _tweakMode   = null;
        // Checks only radios whose Tag is null and unchecks every tagged one.
        foreach (var radio in ModePicker.Children.OfType<RadioButton>())
            radio.IsChecked = radio.Tag is null;
        // A null theme keeps the current effects, style and name.
        if (theme is not null)
        {
            _effects = theme.Effects;
            SetStyleQuietly(theme.Style);
            ThemeNameBox.Text = theme.Name;
        }
        await RefreshThemeAsync();
        // Read after the refresh so it shows the new accent, or blank when there is no plan.
        AccentHex.Text = _themePlan?.Palette.Accent.ToString() ?? "";
    }
}
