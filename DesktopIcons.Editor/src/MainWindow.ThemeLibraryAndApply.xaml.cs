using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DesktopIcons.Theming;

namespace DesktopIcons.Editor;

/// <summary>
/// Matching your desktop's colours and icons to a wallpaper.
///
/// Kept apart from the rest of <see cref="MainWindow" /> because it is everything the layout
/// editor is NOT: it never moves an icon, it changes how they look. The parts it shares with
/// the rest of the app are the reading of the desktop ( <c>Desktop</c> ), the choice of
/// wallpaper ( <c>wallpapers</c> ) and the library of icon pictures ( <c>IconView</c> ), so the
/// preview here is the same one the layout is built in, just painted from the themed name
/// instead of the real one.
/// </summary>
public partial class MainWindow
{
    // ---------------------------------------------------------------- the wallpapers library

    async void LibraryBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The flag is raised while the selection is changed from code (see DropCustomTheme), so
        // that change does not come back here and reset the preview. A null or non-entry selection
        // is ignored as well.
        if (_suppressLibraryEvents || LibraryBox.SelectedItem is not LibraryEntry entry)
        {
            return;
        }

        // Only saved themes carry a Theme, so only they can be deleted.
        DeleteThemeButton.IsEnabled = entry.Theme is not null;
        await UseCustomThemeAsync(entry.Theme);
    }

    /// <summary>Show a saved theme as the current one, wallpaper and all. Null goes back to the default.</summary>
    async Task UseCustomThemeAsync(CustomTheme? theme)
    {
        // Null means no saved theme, so the suggested icons are shown again.
        if (theme is null)
        {
            await SetCustomThemeAsync(null);
            // A saved theme's own picture may have become the base plan; the wallpaper's colours
            // come from the analysed picture, so that picture is read again.
            var (picture, fit) = _imageOverride is { } preview ? (preview, default) : CurrentWallpaper();
            if (_basePlan is not null && _basePlan.Wallpaper != picture) { await PrepareThemeAsync(picture, fit); }
            return;
        }

        // A theme carries the wallpaper it was saved with (see its Wallpaper property), but
        // the address it was SAVED from may be gone by the time it is applied ( the folder it
        // came from, an old share ), so the stored bytes have to be enough on their own.
        string? image = theme.InstallWallpaper();
        if (image is null)
        {
            // A theme without a picture in it previously kept whatever wallpaper was showing
            // before, which silently previewed colours taken from a picture the user had
            // nothing to do with. Say so, rather than showing them someone else's desktop.
            Toast($"\"{theme.Name}\" does not include a wallpaper, so the picture until now is still being used.", ToastKind.Warning);
            // The theme is remembered and named, but no plan is prepared from it, so the colours
            // on show stay those of the current picture.
            _customTheme = theme;
            ThemeNameBox.Text = theme.Name;
            return;
        }

        // This is set before the plan is prepared, since the accent line in ShowPalette reads
        // _customTheme to name the theme.
        _customTheme = theme;
        ThemeNameBox.Text = theme.Name;
        _effects = theme.Effects;
        SetStyleQuietly(theme.Style);
        await PrepareThemeAsync(image, DesktopIcons.Analysis.WallpaperFit.Fill);
    }

    /// <summary>Stop previewing a saved theme and go back to the icons suggested from the wallpaper.</summary>
    void DropCustomTheme()
    {
        _customTheme = null;
        _suppressLibraryEvents = true;
        // Setting SelectedIndex raises SelectionChanged straight away. Without the flag around it,
        // the handler would call UseCustomThemeAsync(null) and redo the reset a second time.
        LibraryBox.SelectedIndex = 0;
        DeleteThemeButton.IsEnabled = false;
        _suppressLibraryEvents = false;
    }

    // ---------------------------------------------------------------- sharing

    async void SaveTheme_Click(object sender, RoutedEventArgs e)
    {
        if (_themePlan is null)
        {
            return;
        }

        ThemePlan plan = _themePlan;          // captured: the UI may move on while this runs
        // A blank name falls back to the default rather than saving an empty title.
        string name = string.IsNullOrWhiteSpace(ThemeNameBox.Text) ? DefaultThemeName() : ThemeNameBox.Text.Trim();
        // An unticked box saves the theme with no picture. Opening it later takes the warning path
        // in UseCustomThemeAsync.
        string? image = IncludeWallpaper.IsChecked == true ? plan.Wallpaper : null;

        try
        {
            CustomTheme theme = await Task.Run(() =>
                CustomTheme.From(plan, name).SaveToLibrary(image));
            // The library is reloaded so the new file is listed before it becomes the current
            // theme.
            LoadLibrary(theme.Path);
            _customTheme = theme;
            Toast($"Saved \"{theme.Name}\" to My themes.", ToastKind.Success);
        }
        catch (Exception ex)
        {
            Toast($"Couldn't save the theme: {ex.Message}", ToastKind.Error);
        }
    }

    async void ShareTheme_Click(object sender, RoutedEventArgs e)
    {
        if (_themePlan is null)
        {
            return;
        }

        ThemePlan plan = _themePlan;
        string name = string.IsNullOrWhiteSpace(ThemeNameBox.Text) ? DefaultThemeName() : ThemeNameBox.Text.Trim();
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "Share theme",
            FileName = ThemeFile.SafeName(name) + ".dtheme",
            Filter = "Desktop theme (*.dtheme)|*.dtheme",
            DefaultExt = ".dtheme"
        };
        // ShowDialog gives false or null when cancelled or closed, and both end here.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The checkbox is read after the dialog closes, so a change made while it was open is
        // honoured.
        string? image = IncludeWallpaper.IsChecked == true ? plan.Wallpaper : null;
        try
        {
            await Task.Run(() =>
                CustomTheme.From(plan, name).Save(dialog.FileName, image));
            Toast($"Saved {Path.GetFileName(dialog.FileName)}. Anyone with this app can open it.", ToastKind.Success);
        }
        catch (Exception ex)
        {
            Toast($"Couldn't save the theme: {ex.Message}", ToastKind.Error);
        }
    }

    /// <summary>
    /// Export the theme as a real Windows theme pack: wallpaper, Accent colour, light or dark
    /// mode and cursors travel with it, so it can be put on another PC without needing this app.
    /// </summary>
    async void ExportPack_Click(object sender, RoutedEventArgs e)
    {
        if (_themePlan is null)
        {
            return;
        }

        ThemePlan plan = _themePlan;
        string name = string.IsNullOrWhiteSpace(ThemeNameBox.Text) ? DefaultThemeName() : ThemeNameBox.Text.Trim();
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "Export a Windows theme pack",
            FileName = ThemeFile.SafeName(name) + ".deskthemepack",
            Filter = "Windows theme pack (*.deskthemepack)|*.deskthemepack",
            DefaultExt = ".deskthemepack"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The PLAN, not a library entry: the theme being worked on decides the wallpaper
            // crop, the accent, the mode and the cursors, however the preview is being shown.
            await Task.Run(() => DesktopTheme.ExportThemePack(plan, name, dialog.FileName));
            Toast("Theme pack saved. It carries the wallpaper, accent and mode, and opens on any Windows PC.",
                  ToastKind.Success);
        }
        catch (Exception ex)
        {
            Toast($"Couldn't export the theme pack: {ex.Message}", ToastKind.Error);
        }
    }

    async void ImportTheme_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Open a shared theme",
            Filter = "Desktop theme (*.dtheme)|*.dtheme"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await ImportThemeAsync(dialog.FileName);
    }

    /// <summary>Open a .dtheme: keep a copy, and preview it exactly as the person sent it.</summary>
    async Task ImportThemeAsync(string file)
    {
        CustomTheme theme;
        try
        {
            // The library is on another disk sometimes (external drive, networked folder) and
            // reading a theme is small, but it is file I/O all the same, so it stays off the
            // thread that paints the preview.
            theme = await Task.Run(() => CustomTheme.Load(file));
        }
        catch (Exception ex)
        {
            Toast($"Couldn't open that theme: {ex.Message}", ToastKind.Error);
            return;
        }

        string location;
        try
        {
            location = (await Task.Run(() => CustomTheme.Import(file))).Path!;
        }
        catch (Exception ex)
        {
            // A library that cannot be written is not a reason to refuse to apply the theme
            // somebody just sent: say so, and carry on.
            location = $"({ex.Message})";
        }

        // This runs whether or not the copy was kept, so a theme that was sent is always
        // previewed.
        LoadLibrary(location);
        await UseCustomThemeAsync(theme);
        // A failed copy is told apart from a saved one by the leading '(' put there in the catch
        // above. A real saved location must therefore never start with '('.
        Toast(location.StartsWith('(')
                  ? $"Couldn't keep a copy in My themes {location}, but it is applied."
                  : $"Added \"{theme.Name}\" to My themes. Apply it when you are ready.",
              location.StartsWith('(') ? ToastKind.Warning : ToastKind.Success);
    }

    async void DeleteTheme_Click(object sender, RoutedEventArgs e)
    {
        CustomTheme? theme = (LibraryBox.SelectedItem as LibraryEntry)?.Theme;
        // Only an entry backed by a file can be removed.
        if (theme?.Path is null)
        {
            return;
        }

        if (!await ConfirmAsync($"Remove \"{theme.Name}\" from My themes? The file is deleted from this PC (shared copies elsewhere are not affected)."))
        {
            return;
        }

        try
        {
            // Deleting a file that is already gone does not throw.
            File.Delete(theme.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Toast(ex.Message, ToastKind.Error);
            return;
        }

        // The library is reloaded first so the deleted entry leaves the list, then the preview
        // falls back to the suggested icons.
        LoadLibrary();
        await UseCustomThemeAsync(null);
    }

    // ---------------------------------------------------------------- reading the wallpaper

    /// <summary>
    /// Show a saved theme in the Match tab exactly as the person who made it sees it: their
    /// wallpaper, their icon pictures, their accent colour, their mode and their cursors, and
    /// their options switched on ready for Apply. Handed as already-made images rather than
    /// re-read, because no wallpaper file has to exist for a shared theme.
    /// </summary>
    void ShowThemePlan(ThemePlan plan,
                       Dictionary<string, ImageSource> art,
                       List<ImageSource> cursors, bool animateSwatches)
    {
        _themePlan = plan;
        // The dictionary is cleared first, so names missing from the new plan do not keep pictures
        // from the previous one.
        _themedArt.Clear();
        foreach ((string name, ImageSource image) in art)
        {
            _themedArt[name] = image;
        }

        ShowPalette(plan, cursors, animateSwatches);
        ShowThemeSummary();
        ShowEffectsSample();
        // With Icons unticked the art is still stored, ready for when the box is ticked
        // (ThemeOption_Click).
        if (ThemeIcons.IsChecked == true)
        {
            PreviewThemedIcons(true);
        }
    }

    /// <summary>The colours, the options, the before/after badge and the cursor faces from a plan.</summary>
    void ShowPalette(ThemePlan plan, IReadOnlyList<ImageSource> cursors, bool animateSwatches = true)
    {
        WallpaperPalette palette = plan.Palette;
        if (animateSwatches)
        {
            ShowSwatches(palette);
        }

        Rgb accent = plan.Accent;
        Color target = Color.FromRgb(accent.R, accent.G, accent.B);
        // A frozen brush throws if it is animated, so a frozen or non-solid background is replaced
        // before BeginAnimation.
        if (AccentSwatch.Background is not SolidColorBrush swatch || swatch.IsFrozen)
        {
            swatch = new SolidColorBrush(Colors.Gray);   // first use, or a swapped-in overlay
            AccentSwatch.Background = swatch;            // of one the window froze at startup
        }
        // Fading the swatch tells you its colour CHANGED, instead of snapping to the new one.
        swatch.BeginAnimation(SolidColorBrush.ColorProperty,
                              new ColorAnimation(target, Motion.Ms(600)) { EasingFunction = Motion.Smooth });
        // The first match wins: a saved theme's name, then a turned-up accent, then the user's own
        // pick, then the neutral note.
        AccentText.Text = accent + (_customTheme is not null
                                        ? $" · from \"{_customTheme.Name}\""
                                        : plan.Fx.LoudAccent
                                            ? $" · turned up for {StyleName(plan)}"
                                            : _tweakAccent is not null
                                                ? " · your pick"
                                                : palette.Neutral
                                                    ? " · quiet wallpaper, so a soft neutral"
                                                    : "");
        foreach (System.Windows.Controls.CheckBox box in new[]
                 {
                     ThemeIcons, ThemeAccent, ThemeModeChip, ThemeCursors, ThemeShared
                 })
        {
            // Every option gets the same brush instance, so anything bound to their Tag follows
            // the one fading colour.
            box.Tag = swatch;
        }

        ThemeModeChip.Content = plan.Mode == DesktopIcons.Theming.ThemeMode.Dark ? "Dark mode" : "Light mode";
        // The badge describes the wallpaper's own analysis (_basePlan), not the mode the plan
        // chose, so it can differ from the chip above. With no base plan it reads "bright
        // wallpaper".
        ModeBadge.Text = _basePlan?.Palette.Mode == DesktopIcons.Theming.ThemeMode.Dark
            ? "dark wallpaper"
            : "bright wallpaper";

        // The faces are cleared first so repeated calls do not pile up.
        CursorPreview.Children.Clear();
        foreach (ImageSource face in cursors)
        {
            CursorPreview.Children.Add(new System.Windows.Controls.Image
            {
                Source = face,
                Width = 24,
                Height = 24,
                Margin = new Thickness(2, 0, 0, 0),
                ToolTip = "Matching cursors"
            });
        }
    }

    /// <summary>
    /// The wallpaper's colours as one strip, each band as wide as the share of the picture it
    /// stands for, and growing up from the bottom so "the more there is, the more the bar has"
    /// reads at a glance instead of as six equal squares that say nothing about the wallpaper.
    /// </summary>
    void ShowSwatches(WallpaperPalette palette)
    {
        // Both the columns and the bands are cleared so nothing from the previous palette stays.
        SwatchStrip.Children.Clear();
        SwatchStrip.ColumnDefinitions.Clear();

        int column = 0;
        foreach (Swatch swatch in palette.Swatches)
        {
            SwatchStrip.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                // 2% not 0: a column of pure weight zero is still laid out, and the
                // <see cref="ScaleTransform" /> needs every band to take part.
                Width = new GridLength(Math.Max(0.02, swatch.Share), GridUnitType.Star)
            });

            System.Windows.Controls.Border band = new()
            {
                Background = new SolidColorBrush(Color.FromRgb(swatch.Color.R, swatch.Color.G, swatch.Color.B)),
                ToolTip = $"{swatch.Color}  ·  {swatch.Share:P0} of the picture"
            };
            // Each band grows up from the bottom at its own beat (see Motion.Pop).
            band.RenderTransformOrigin = new Point(0.5, 1);
            // Each band starts flat and grows to full height. At 60 ms apart with 420 ms each, the
            // sixth band (column 5) starts at 300 ms and is done at 720 ms.
            band.RenderTransform = new ScaleTransform(1, 0);

            System.Windows.Controls.Grid.SetColumn(band, column);
            SwatchStrip.Children.Add(band);

            // Sequenced rather than all at once: the eye tracks one arrival at a time.
            Motion.To(band.RenderTransform, ScaleTransform.ScaleYProperty, 1, 420,
                      delayMs: 60 * column,
                      ease: Motion.Pop);
            column++;
        }

        // Clip to the strip's own size, so the ScaleTransform's overshoot never spills past
        // the panel's corners; fires whenever that size becomes known. Removed first, so calling
        // this again keeps a single handler.
        SwatchStrip.SizeChanged -= ClipSwatches;
        SwatchStrip.SizeChanged += ClipSwatches;
        // SizeChanged only fires on a later change, so the clip is set now from the current width
        // and the strip's 26-unit height. Before the first layout ActualWidth is 0.
        SwatchClip.Rect = new Rect(0, 0, SwatchStrip.ActualWidth, 26);
    }

    void ClipSwatches(object sender, SizeChangedEventArgs e) => SwatchClip.Rect = new Rect(e.NewSize);

    /// <summary>
    /// How many of the shown shortcuts Windows keeps for every account, which it asks about
    /// before restyling.
    /// </summary>
    int SharedCount => _themePlan is null
        ? 0
        : _themePlan.Icons.Count(c => c.NeedsAdmin && c.Item.Kind == ItemKind.Shortcut);

    /// <summary>Say, in plain words, what Apply will do with what is currently picked.</summary>
    void ShowThemeSummary()
    {
        if (_themePlan is null)
        {
            return;
        }

        IReadOnlyList<IconChoice> choices = _themePlan.Icons;
        int brands    = choices.Count(c => c.Action == IconAction.PackGlyph);
        int tinted    = choices.Count(c => c.Action == IconAction.Restyle);
        int folders   = choices.Count(c => c.Action == IconAction.FolderGlyph);
        int left      = choices.Count(c => c.Action == IconAction.Skip);
        // An elevated process needs no permission, so nothing is reported as shared.
        int shared    = IconApplier.IsElevated ? 0 : SharedCount;

        List<string> done = [];
        if (brands    > 0)
        {
            done.Add($"{brands} brand logos");
        }

        if (tinted    > 0)
        {
            done.Add($"{tinted} restyled");
        }

        if (folders   > 0)
        {
            done.Add($"{folders} folders");
        }

        string text = string.Join(", ", done) + ".";
        if (left > 0)
        {
            text += $" {left} plain files keep their file-type icons.";
        }

        // The button only matters when some icons ARE shared: otherwise it would take up space
        // to say nothing.
        ThemeShared.Visibility = shared > 0 || _applier.SharedChanges > 0
            ? Visibility.Visible : Visibility.Collapsed;
        if (shared > 0)
        {
            text += ThemeShared.IsChecked == true
                ? $" {shared} shortcuts are shared by every user of this PC; Windows will ask once for permission to restyle them."
                : $" {shared} shortcuts are shared by every user of this PC. Turn on Shared shortcuts to restyle them too.";
        }

        ThemeSummary.Text = text;

        // The offer stands down once the pack is in: there is nothing left to offer, and it
        // must not keep sitting there taking up the card's own air.
        PackOffer.Visibility = _pack is null ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- preview

    /// <summary>Swap the desktop library's pictures for the themed ones, so the preview is the actual result.</summary>
    void PreviewThemedIcons(bool themed)
    {
        // Max(1, …) keeps the division defined before the stage has a width. Example: an icon
        // halfway across on the bottom edge gets 300 + 80 = 380. One at the top left gets 0. The
        // clamps hold every icon between 0 and 680.
        double width = Math.Max(1, Stage.Width);
        foreach (IconView view in _views.Values)
        {
            double ramp = 600.0 * Math.Clamp(view.Position.X / width, 0, 1)
                        + 80.0 * Math.Clamp(view.Position.Y / Stage.Height, 0, 1);
            // Null is passed both when the preview is off and when a name has no themed picture.
            view.ShowArt(themed && _themedArt.TryGetValue(view.Icon.ParsingName, out ImageSource? art) ? art : null, ramp);
        }
    }

    /// <summary>Apply needs an analysed wallpaper and nothing else happening.</summary>
    void UpdateThemeCommands()
    {
        bool hasPlan = !_busy && !_themeBusy && _themePlan is not null;
        // Apply's state has to look at the same four options the Apply button reads: checking
        // only icons, accent and mode meant that picking ONLY cursors left the button disabled.
        bool nothingPicked = ThemeIcons.IsChecked != true && ThemeAccent.IsChecked != true
            && ThemeModeChip.IsChecked != true && ThemeCursors.IsChecked != true;

        // A preview of another picture is refused here: it is not your wallpaper until the
        // layout has been applied.
        ApplyThemeButton.IsEnabled = hasPlan && !nothingPicked && _imageOverride is null;
        ApplyThemeButton.ToolTip = _imageOverride is null
            ? "Change icons, accent, mode and cursors to this theme"
            : "This is a preview of another picture. Apply the layout first (that sets it as your wallpaper), then apply the theme.";

        // Undo stays available while any of the three kinds of backup exists, even if nothing was
        // changed in this window.
        UndoThemeButton.IsEnabled = !_busy && !_themeBusy
            && (_applier.HasChanges || WindowsLook.HasSnapshot || ThemeFile.OldestBackup() is not null);
        // A download or apply in progress holds the flag, so the pack button waits for it.
        GetPackButton.IsEnabled = !_themeBusy;
    }

    void ThemeOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender == ThemeIcons)
        {
            PreviewThemedIcons(ThemeIcons.IsChecked == true);
        }

        if (sender == ThemeShared)
        {
            ShowThemeSummary();
        }

        UpdateThemeCommands();
    }

    // ---------------------------------------------------------------- apply / undo

    async void ApplyTheme_Click(object sender, RoutedEventArgs e)
    {
        if (_themePlan is null || _themeBusy || _busy || BlockedByDemo())
        {
            return;
        }

        ThemePlan plan = _themePlan;      // what the picker chose, not the wallpaper underneath
        ThemeChoices choices = new()
        {
            Icons = ThemeIcons.IsChecked == true,
            Accent = ThemeAccent.IsChecked == true,
            Mode = ThemeModeChip.IsChecked == true,
            Cursors = ThemeCursors.IsChecked == true
        };
        // A checked but hidden Shared box does not count, and shared shortcuts only matter when
        // icons are chosen.
        bool includeShared = choices.Icons && ThemeShared.IsChecked == true
                && ThemeShared.Visibility == Visibility.Visible;

        List<string> steps = [];
        if (choices.Icons)
        {
            // Elevated, or with shared included, every design counts. Otherwise shared items are
            // left out, e.g. 14 designs with 3 shared gives "restyle 11 desktop icons".
            steps.Add($"restyle {plan.Designs.Count(d => IconApplier.IsElevated || includeShared || !d.Choice.Item.Shared)} desktop icons");
        }

        if (choices.Accent)
        {
            steps.Add($"set the accent colour to {plan.Accent}");
        }

        if (choices.Mode)
        {
            steps.Add("switch Windows to " + (plan.Mode == DesktopIcons.Theming.ThemeMode.Dark ? "dark" : "light") + " mode");
        }

        if (choices.Cursors)
        {
            steps.Add("use matching cursors");
        }

        // Example: two steps give "This will restyle 11 desktop icons and switch Windows to dark
        // mode." With no steps it reads "This will change nothing".
        string message = "This will " + JoinWords(steps)
            // Named only when it is not the default, because the words default carries no
            // information: telling everyone "this will do Balanced" says nothing.
            + (plan.Style == ThemeStyle.Classic && plan.Effects is null
               ? "."
               : ", all in " + StyleName(plan) + ".");
        if (includeShared && !IconApplier.IsElevated)
        {
            message += " Windows will ask once for administrator permission for the shared shortcuts.";
        }

        message += " Undo theme puts everything back.";

        if (!await ConfirmAsync(message))
        {
            return;
        }

        // The busy flag is set before the first await after confirming, so further clicks stop at
        // the guard above.
        _themeBusy = true;
        UpdateCommands();
        Toast("Applying theme…", ToastKind.Info);

        try
        {
            // The shell work needs an STA thread, so the whole run is moved onto one of its own.
            ThemeReport report = await OnSta(() => DesktopTheme.Apply(plan, choices, _applier, includeShared));
            // Cached icon pictures from before the change are dropped so later reads show the new
            // ones.
            ShellIcons.ClearCache();

            string summary = report.Icons is { } icons
                ? $"Theme applied: {icons.Changed} icons restyled"
                  + (icons.NotChanged?.Count > 0 ? $", {icons.NotChanged.Count} left as they were" : "")
                : "Theme applied";
            // A change that could not be saved is not shown as a success, with a quiet count
            // tucked inside the line: it says so, and what to do about it.
            if (report.Problems.Count > 0)
            {
                Toast($"{summary}, but Windows didn't take the {JoinWords(report.Problems)}. Try applying again.",
                      ToastKind.Warning);
                // Problems skip the celebration. The finally below still clears the busy flag.
                return;
            }

            Celebrate();
            Toast($"{summary}.", ToastKind.Success);
        }
        catch (Exception ex)
        {
            Toast($"Couldn't apply the theme: {ex.Message}", ToastKind.Error);
        }
        finally
        {
            // This runs on every path, the early return included, so the buttons are never left
            // disabled.
            _themeBusy = false;
            UpdateCommands();
            ShowThemeSummary();
        }
    }

    async void UndoTheme_Click(object sender, RoutedEventArgs e)
    {
        if (_themeBusy || _busy || BlockedByDemo())
        {
            return;
        }

        // This is computed once before confirming, and the same count drives both the message and
        // whether Restore asks for permission.
        int shared = IconApplier.IsElevated ? 0 : _applier.SharedChanges;
        string message = "Put every icon this app changed back to how it was, and your accent colour, mode and cursors from before?";
        if (shared > 0)
        {
            message += $" Windows will ask once for administrator permission to put back {shared} shared shortcuts.";
        }

        if (!await ConfirmAsync(message))
        {
            return;
        }

        _themeBusy = true;
        UpdateCommands();

        try
        {
            // The session applier carries this instance's own backups (renamed shell links),
            // so undo runs here rather than going through the stateless toolkit.
            (ApplyResult icons, bool windowsUndone) = await OnSta(() => DesktopTheme.Restore(_applier, shared > 0));
            ShellIcons.ClearCache();
            // Setting IsChecked from code does not raise Click, so the preview is switched back
            // explicitly on the next line.
            ThemeIcons.IsChecked = false;
            PreviewThemedIcons(false);

            string summary = $"Restored {icons.Changed} icons" + (windowsUndone ? " and your accent, mode and cursors." : ".");
            if (icons.NotChanged.Count > 0)
            {
                // Only the first reason is shown. The count covers the rest.
                summary += $" {icons.NotChanged.Count} could not be put back: {icons.NotChanged[0].Reason}.";
            }

            Toast(summary, icons.NotChanged.Count == 0 ? ToastKind.Success : ToastKind.Warning);
        }
        catch (Exception ex)
        {
            Toast($"Couldn't undo the theme: {ex.Message}", ToastKind.Error);
        }
        finally
        {
            _themeBusy = false;
            UpdateCommands();
            ShowThemeSummary();
        }
    }

    // ---------------------------------------------------------------- the extra icon set

    async void GetPack_Click(object sender, RoutedEventArgs e)
    {
        IconPackInfo info = IconPackCatalog.SimpleIcons;
        // The size is shown in millions of bytes, e.g. 12,345,678 gives "12.3 MB". Only the host
        // of the address is named.
        if (!await ConfirmAsync($"Download {info.Title} {info.Version} ({info.Size / 1e6:0.0} MB, licence {info.License}) from {new Uri(info.Url).Host}? " +
                                "It is checked against its published fingerprint before use, and nothing about you or your PC is sent."))
        {
            return;
        }

        // UpdateThemeCommands disables the Get button while the flag is set, so a second download
        // cannot start.
        _themeBusy = true;
        UpdateThemeCommands();
        try
        {
            // The Progress is made on the UI thread, so its callback updates the button there.
            // Example: 3,000,000 of 12,000,000 gives 25% (whole-number division). Max(1, …) avoids
            // dividing by zero when the total is not known.
            var progress = new Progress<(long Done, long Total)>(p =>
                GetPackButton.Content = $"{100 * p.Done / Math.Max(1, p.Total)}%");

            // Download off the UI thread; the window is left usable throughout.
            await Task.Run(() => new IconPackStore().DownloadAsync(info, progress));
            // TryLoad may give null, hence the "?? 0" in the count below.
            _pack = IconPack.TryLoad();

            Toast($"{info.Title} installed: {_pack?.Count ?? 0} logos.", ToastKind.Success);

            // The theme is re-prepared from the wallpaper's own plan so the new logos can be
            // picked up. This is skipped when no desktop or wallpaper has been read yet.
            if (_desktop is not null && _basePlan is not null)
            {
                await PrepareThemeAsync(_basePlan.Wallpaper, _basePlan.Fit);
            }
        }
        catch (Exception ex)
        {
            Toast($"Download failed: {ex.Message}", ToastKind.Error);
        }
        finally
        {
            // The label is put back on every path, since the progress callback overwrote it.
            GetPackButton.Content = "Get";
            _themeBusy = false;
            UpdateThemeCommands();
        }
    }

    // ---------------------------------------------------------------- wording helpers

    /// <summary>"its recommended style" versus "your customised style", for the sentences above.</summary>
    static string StyleName(ThemePlan plan) =>
        plan.Effects is null ? $"the {ThemeStyles.Label(plan.Style)} style" : "your customised style";

    /// <summary>"a, b and c", for the confirmation sentences.</summary>
    static string JoinWords(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "change nothing",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
    };
}
