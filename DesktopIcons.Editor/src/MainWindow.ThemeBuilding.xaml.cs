using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DesktopIcons.Analysis;
using DesktopIcons.Theming;
using ThemeMode = DesktopIcons.Theming.ThemeMode;
using UIColor = global::System.Windows.Media.Color;

namespace DesktopIcons.Editor
{
    /// <summary>Theming tab: collecting the wallpaper's palette and building the icon pack.</summary>
    public partial class MainWindow
    {
        /// <summary>Works out the wallpaper's palette and theme in the background, so the tab is ready when it's asked for.</summary>
        private async Task PrepareThemeAsync(string path, WallpaperFit fit)
        {
            // The pack is tried only once per window; later calls reuse whatever this returned.
            if (!_packChecked)
            {
                _pack = IconPack.TryLoad(null, null);
                _packChecked = true;
            }

            // Fields are copied to locals so the STA thread works on one consistent set of choices
            // even if the UI changes them meanwhile. This requires _icons and _desktop to be set
            // already.
            var icons = _icons;
            int pixels = _desktop.Metrics.IconPixels;
            var pack = _pack;
            var style = _themeStyle;
            var custom = _customTheme;
            var accent = _tweakAccent;
            var mode = _tweakMode;
            var fx = _effects;

            try
            {
                var (basePlan, plan, art, cursors) = await OnSta(() =>
                {
                    var palette = WallpaperPalette.FromFile(path);
                    var foundation = DesktopTheme.Prepare(icons!, path, fit, palette, pack, _applier, style);
                    var effective = Effective(palette, custom, accent, mode);
                    // Effective hands back the very same palette object only when nothing is laid
                    // over it, so a reference check tells whether any recolouring is needed.
                    var result = ReferenceEquals(effective, palette)
                        ? DesktopTheme.WithEffects(foundation, fx)            // nothing to recolour: reuse the art already rendered
                        : DesktopTheme.Recolor(foundation, effective, style, _applier, fx);
                    // Art is rendered on the same STA thread as the theme.
                    var (images, cursorFaces) = RenderThemeArt(result, pixels);
                    return (foundation, result, images, cursorFaces);
                });

                _basePlan = basePlan;   // the theme worth starting from, before any customising
                ShowThemePlan(plan, art, cursors, animateSwatches: true);
                ShowAccentChoices();
            }
            catch (System.Exception ex) { ThemeSummary.Text = "Couldn't build a theme: " + ex.Message; }
            // Runs whether or not the build failed.
            UpdateThemeCommands();

            // The app opened as the target of a desktop theme file: bring it in now
            if (!_openFileHandled)
            {
                // Marked handled before any await, so a re-entrant call can't import the same file
                // twice.
                _openFileHandled = true;
                LoadLibrary();
                if (App.OpenThemeFile is { } pending) { await ImportThemeAsync(pending); }
            }
        }

        /// <summary>The wallpaper's own palette with the current colour and mode choices laid over it.</summary>
        private static WallpaperPalette Effective(
            WallpaperPalette wallpaper, CustomTheme? custom, Rgb? accent, ThemeMode? mode)
        {
            // A custom theme takes precedence: accent and mode tweaks are ignored while one is
            // set.
            if (custom != null) { return custom.ApplyTo(wallpaper); }
            // Returns the same instance when there are no tweaks; callers rely on this for
            // reference comparison.
            return accent == null && mode == null ? wallpaper : wallpaper.Customize(accent, mode);
        }

        /// <summary>Redraws the icon theme for the chosen style and colours, off the UI thread.</summary>
        private async Task RefreshThemeAsync()
        {
            if (_basePlan == null || _desktop == null) { return; }
            // While a render runs, further requests only set a flag, so many changes collapse into
            // a single rerun with the latest settings.
            if (_themeBusy) { _refreshAgain = true; return; }

            var basePlan = _basePlan;
            int pixels = _desktop.Metrics.IconPixels;
            var style = _themeStyle;
            var fx = _effects;
            var palette = Effective(basePlan.Palette, _customTheme, _tweakAccent, _tweakMode);   // captured here: the UI may have moved on later
            _themeBusy = true;
            UpdateThemeCommands();

            try
            {
                var (plan, art, cursors) = await OnSta(() =>
                {
                    // A pure style change restyles the foundation instead of recolouring it
                    var result = ReferenceEquals(palette, basePlan.Palette)
                        ? DesktopTheme.WithEffects(DesktopTheme.Restyle(basePlan, style), fx)
                        : DesktopTheme.Recolor(basePlan, palette, style, _applier, fx);
                    var (art, cursors) = RenderThemeArt(result, pixels);
                    return (result, art, cursors);
                });

                if (style == _themeStyle && fx == _effects && _basePlan == basePlan)   // ignore results superseded mid-render
                {
                    ShowThemePlan(plan, art, cursors, animateSwatches: false);
                }
            }
            catch (System.Exception ex) { Toast("Couldn't redraw the theme: " + ex.Message, ToastKind.Error); }
            finally { _themeBusy = false; UpdateThemeCommands(); }

            // The rerun comes after finally has cleared _themeBusy; otherwise it would only set
            // the flag again.
            if (_refreshAgain) { _refreshAgain = false; await RefreshThemeAsync(); }
        }

        /// <summary>One radio option per style.</summary>
        private void BuildThemeStylePicker()
        {
            foreach (var style in System.Enum.GetValues<ThemeStyle>())
            {
                var radio = new RadioButton
                {
                    Content = ThemeStyles.Label(style),
                    GroupName = "ThemeStyle",
                    Tag = style,
                    Style = (Style)FindResource("Segment"),
                    IsChecked = style == _themeStyle,
                    ToolTip = ThemeStyles.Describe(style),
                    Padding = new Thickness(10, 5, 10, 5),
                };
                // _quietStyle stops programmatic checks from triggering a redraw.
                radio.Checked += async (_, _) => { if (!_quietStyle) { await ChangeThemeStyleAsync(style); } };
                // clicking the style already shown still drops any custom effects
                radio.Click += async (_, _) => { if (_effects != null) { await ChangeThemeStyleAsync(style); } };
                ThemeStylePicker.Children.Add(radio);
            }
            ThemeStyleNote.Text = ThemeStyles.Describe(_themeStyle);
            BuildModePicker();
            BuildEffectsPanel();
        }

        /// <summary>
        /// Switches to a style, dropping any custom effects so that the style's own treatment applies,
        /// and redraws the theme.
        /// </summary>
        private async Task ChangeThemeStyleAsync(ThemeStyle style)
        {
            // Skips the work only when the chosen style is already drawn and no custom effects are
            // applied.
            if (style == _themeStyle && (_themePlan?.Style == style && _effects == null)) { return; }   // nothing to redo
            _effects = null;   // the style's own settings replace any earlier custom shape
            SetStyleQuietly(style);
            await RefreshThemeAsync();
        }

        /// <summary>Selects a style in the picker without redrawing the theme.</summary>
        private void SetStyleQuietly(ThemeStyle style)
        {
            _themeStyle = style;
            ThemeStyleNote.Text = ThemeStyles.Describe(style);
            // The flag is raised only while IsChecked is being set, so the Checked handlers don't
            // redraw.
            _quietStyle = true;
            foreach (var radio in ThemeStylePicker.Children.OfType<RadioButton>())
            {
                radio.IsChecked = (ThemeStyle)radio.Tag == style;
            }
            _quietStyle = false;
            // ChangeThemeStyleAsync clears _effects before calling here, so this note appears only
            // for other callers.
            if (_effects != null)   // custom effects are still in place: say so
            {
                ThemeStyleNote.Text = ThemeStyles.Label(style) + ", customised: your own shape and effects";
            }
            SyncEffectsControls();
        }

        /// <summary>Shows or hides the custom-theme controls, suggesting a name when they open.</summary>
        private void CustomiseToggle_Click(object sender, RoutedEventArgs e)
        {
            bool open = CustomiseToggle.IsChecked == true;
            CustomPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // Doesn't overwrite a name the user has already typed.
            if (open && string.IsNullOrWhiteSpace(ThemeNameBox.Text)) { ThemeNameBox.Text = DefaultThemeName(); }
        }

        /// <summary>
        /// A custom theme's own name wins; otherwise the result is "My theme" for Default or "My
        /// &lt;style label&gt; theme".
        /// </summary>
        private string DefaultThemeName() =>
            _customTheme?.Name ?? (_themeStyle == ThemeStyle.Classic ? "My theme" : $"My {ThemeStyles.Label(_themeStyle)} theme");

        private void BuildModePicker()
        {
            // A null mode means the mode follows the wallpaper's brightness.
            foreach (var (text, mode, tip) in new[]
            {
                ("From wallpaper", (ThemeMode?)null, "Light or dark to suit how bright the wallpaper is"),
                ("Light", DesktopIcons.Theming.ThemeMode.Light, "Light Windows, dark glyphs on icons"),
                ("Dark", DesktopIcons.Theming.ThemeMode.Dark, "Dark Windows, white glyphs on icons"),
            })
            {
                var radio = new RadioButton
                {
                    Content = text,
                    GroupName = "ThemeModePick",
                    Tag = mode,
                    ToolTip = tip,
                    Style = (Style)FindResource("Segment"),
                    IsChecked = mode == _tweakMode,
                    Padding = new Thickness(10, 5, 10, 5),
                };
                // Click rather than Checked, so re-picking the current mode still drops a custom
                // theme and redraws.
                radio.Click += async (_, _) =>
                {
                    if (_customTheme != null) { DropCustomTheme(); }   // a named theme fixes the mode too
                    _tweakMode = mode;
                    await RefreshThemeAsync();
                };
                ModePicker.Children.Add(radio);
            }
        }

        /// <summary>
        /// The colours that would make a sensible icon theme: the wallpaper's accent first, then the
        /// wallpaper's other distinctive colours, most colourful and widespread first.
        /// </summary>
        private void ShowAccentChoices()
        {
            AccentChoices.Children.Clear();
            if (_basePlan == null) { return; }
            var palette = _basePlan.Palette;

            var choices = new List<Rgb> { palette.Accent };
            // The square root damps area. Chroma 60 at share 0.04 and chroma 20 at share 0.36 both
            // score 12, so small vivid patches compete with large dull ones.
            foreach (var swatch in palette.Swatches
                         .OrderByDescending(s => s.Lab.Chroma * System.Math.Sqrt(s.Share)))
            {
                var lab = swatch.Lab;
                // lightness is kept readable; a coloured swatch's chroma is brought into a usable range, a grey one stays grey
                var tidied = Rgb.FromLab(Lab.FromLch(System.Math.Clamp(lab.L, 48, 70),
                    lab.Chroma < 12 ? lab.Chroma : System.Math.Clamp(lab.Chroma, 30, 75), lab.Hue));
                // A swatch is kept only if it is more than 12 Lab units from every colour kept so
                // far, the accent included.
                if (choices.All(c => Lab.Distance(c.ToLab(), tidied.ToLab()) > 12)) { choices.Add(tidied); }
            }

            // At most eight dots, with the wallpaper's accent always first.
            foreach (var colour in choices.Take(8))
            {
                var dot = new Button
                {
                    Width = 26, Height = 26, Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = colour == palette.Accent ? $"{colour} (the wallpaper's accent)" : colour.ToString(),
                    Template = global::DesktopIcons.Editor.MainWindow.DotTemplate(),   // default button chrome up close makes the dots look boxed in
                    Background = new System.Windows.Media.SolidColorBrush(UIColor.FromRgb(colour.R, colour.G, colour.B)),
                };
                // Picking the wallpaper's accent while no accent is pinned passes null, so the
                // theme keeps following the wallpaper instead of pinning that colour.
                dot.Click += async (_, _) => await TweakAccentAsync(colour == palette.Accent && !_tweakAccent.HasValue ? null : colour);
                AccentChoices.Children.Add(dot);
            }

            // Shows the accent of the theme currently displayed, falling back to the wallpaper's
            // own.
            AccentHex.Text = (_themePlan?.Palette.Accent ?? palette.Accent).ToString();
        }

        /// <summary>A dot with a visible ring, so light and dark swatches stand off the background alike.</summary>
        private static ControlTemplate DotTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            // A radius of 13, half the 26-unit button, makes the dot a circle.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            // A resource reference, so the ring follows theme resource changes.
            border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            // Bound to the button's own Background, so each dot shows its own colour.
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            template.VisualTree = border;
            return template;
        }

        private async void AccentHex_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) { return; }
            // A malformed entry only raises a warning; the text stays in the box for correcting.
            try { await TweakAccentAsync(Rgb.Parse(AccentHex.Text)); }
            catch (System.FormatException) { Toast("Type a colour as #RRGGBB, for example #3A7BD5.", ToastKind.Warning); }
        }

        // ---- Library ---------------------------------------------------------

        /// <summary>What's been saved, after what this desktop's wallpaper would give on its own.</summary>
        private void LoadLibrary(string? select = null)
        {
            // Suppresses selection handlers while the list is cleared, refilled and reselected.
            _suppressLibraryEvents = true;
            LibraryBox.Items.Clear();
            LibraryBox.Items.Add(new LibraryEntry(null));                       // the wallpaper itself, always first
            foreach (var theme in CustomTheme.Library()) { LibraryBox.Items.Add(new LibraryEntry(theme)); }

            // Matches the requested path case-insensitively; with no match, or no path given, the
            // wallpaper entry is selected.
            LibraryBox.SelectedItem = LibraryBox.Items.Cast<LibraryEntry>()
                .FirstOrDefault(e => e.Theme?.Path != null && select != null
                    && e.Theme.Path.Equals(select, System.StringComparison.OrdinalIgnoreCase))
                ?? LibraryBox.Items[0];
            // The wallpaper entry has no theme, so it can never be deleted.
            DeleteThemeButton.IsEnabled = (LibraryBox.SelectedItem as LibraryEntry)?.Theme != null;
            _suppressLibraryEvents = false;
        }
    }
}
