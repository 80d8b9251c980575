/*
 * Builds the rows of the effects panel, keeps them in step with the current effects, draws a live
 * sample, and runs the wallpaper gallery overlay with its tabs, category pills, typed search and
 * paging. Each Slide or Toggle row adds a callback to _effectSyncs. SyncEffectsControls runs these
 * callbacks with _syncingEffects set, so the control events they raise do not count as edits. In
 * the gallery, _quietGallery stops searches while the code itself changes selections.
 * RunGallerySearch replaces _gallerySearch and its cancellation source. LoadMoreGalleryAsync then
 * fetches pages and throws results away if a newer search has started by the time they arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DesktopIcons.Analysis;
using DesktopIcons.Core;
using DesktopIcons.Gallery;
using DesktopIcons.Theming;

namespace DesktopIcons.Editor;

public partial class MainWindow : Window
{
    // The shared row: a label, the control, what it is for.
    private void Slide(string label, double min, double max, Func<IconEffects, double> get, Func<IconEffects, double, IconEffects> set, string tip, Func<double, string>? format = null, double tick = 0)
    {
        // The default readout is the fraction of the range as a percentage. For example, min 0,
        // max 2 and value 0.5 give 0.25, shown as 25 percent.
        format ??= v => $"{(v - min) / (max - min):P0}";
        // Arrow and page steps are a fiftieth and a tenth of the range, so a range of 0 to 2 steps
        // by 0.04 and 0.2.
        var slider = new Slider { Minimum = min, Maximum = max, VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true, SmallChange = (max - min) / 50, LargeChange = (max - min) / 10 };
        // A positive tick makes values snap to marks that far apart; zero leaves the slider
        // continuous.
        if (tick > 0) { slider.TickFrequency = tick; slider.IsSnapToTickEnabled = true; }
        var readout = new TextBlock { Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Style = (Style)FindResource("Caption") };
        // This also fires when a sync callback sets Value. The readout updates, but ChangeEffects
        // returns early because _syncingEffects is set.
        slider.ValueChanged += (_, e) => { readout.Text = format(e.NewValue); ChangeEffects(fx => set(fx, e.NewValue)); };
        // The readout is written here as well, because ValueChanged does not fire when the value
        // is already equal.
        _effectSyncs.Add(e => { slider.Value = get(e); readout.Text = format(slider.Value); });
        var box = new DockPanel();
        // The readout is docked right and added first, so the slider, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(readout, Dock.Right);
        box.Children.Add(readout);
        box.Children.Add(slider);
        Row(label, box, tip);
    }

    private void Toggle(string label, Func<IconEffects, bool> get, Func<IconEffects, bool, IconEffects> set, string tip)
    {
        var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        box.Checked += (_, _) => ChangeEffects(e => set(e, true));
        box.Unchecked += (_, _) => ChangeEffects(e => set(e, false));
        // Setting IsChecked here raises Checked or Unchecked, and the _syncingEffects guard in
        // ChangeEffects swallows them.
        _effectSyncs.Add(e => box.IsChecked = get(e));
        Row(label, box, tip);
    }

    // Everything shows the effects in use, then the sample does.
    private void SyncEffectsControls()
    {
        // The finally block always clears the flag; if a throwing sync left it set, every later
        // edit would be ignored.
        _syncingEffects = true;
        try { foreach (var sync in _effectSyncs) sync(CurrentEffects); }
        finally { _syncingEffects = false; }
        // The sample is redrawn once, after all controls hold the new values.
        ShowEffectsSample();
    }

    // An edit by hand replaces the chosen style's effects until reset; an edit that lands
    // back on the style's own preset drops the hand-tuned set again.
    private void ChangeEffects(Func<IconEffects, IconEffects> change)
    {
        if (_syncingEffects) return;
        // The edited set goes through Clamped before it is compared or stored.
        var edited = change(CurrentEffects).Clamped();
        // If the edited set's Preset equals the chosen style, null is stored and CurrentEffects
        // falls back to the style's own effects.
        _effects = edited.Preset == _themeStyle ? null : edited;
        ThemeStyleNote.Text = _effects is null
            ? ThemeStyles.Describe(_themeStyle)
            : $"{ThemeStyles.Label(_themeStyle)}, customised: your own shape and effects";
        ShowEffectsSample();

        // Stopping and restarting the timer means its tick comes only after the edits pause; a
        // null timer is skipped.
        _effectsTimer?.Stop();
        _effectsTimer?.Start();
    }

    private async void ResetEffects_Click(object sender, RoutedEventArgs e)
    {
        // With no hand-tuned set there is nothing to reset and no refresh.
        if (_effects is null) return;
        _effects = null;
        ThemeStyleNote.Text = ThemeStyles.Describe(_themeStyle);
        // The controls show the preset at once, before the awaited refresh.
        SyncEffectsControls();
        await RefreshThemeAsync();
    }

    // A few icons run through the very drawing the jobs use, so what the sliders do is plain.
    private void ShowEffectsSample()
    {
        // Returns when the sample panel is null.
        if (EffectsSample is null) return;
        EffectsSample.Children.Clear();
        var palette = _themePlan?.Palette;
        // Tiles are picked with i modulo the count, so a single palette colour serves all three
        // samples.
        var tiles = palette?.TileColors ?? [new Rgb(70, 110, 200), new Rgb(200, 90, 80), new Rgb(60, 160, 120)];
        var glyph = palette?.Glyph ?? new Rgb(255, 255, 255);
        // The third sample is the first picture art in the plan's designs; if there is none, it is
        // a second folder.
        var picture = _themePlan?.Designs.Select(d => d.Art).OfType<IconArt.Picture>().FirstOrDefault();
        var samples = new List<IconArt> { new IconArt.Folder("Projects"), new IconArt.Glyph(StarPath), picture ?? (IconArt)new IconArt.Folder("Music") };
        var shown = CurrentEffects;
        for (int i = 0; i < samples.Count; i++)
        {
            // A sample that fails to render is traced and skipped, and the others are still shown.
            try
            {
                var art = IconRenderer.Render(samples[i], tiles[i % tiles.Count], glyph, 64, shown);
                EffectsSample.Children.Add(new Image { Source = art, Width = 56, Height = 56, Margin = new Thickness(8, 0, 8, 0) });
            }
            catch (Exception ex) { Trace.WriteLine("preview: " + ex.Message); }
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the overlay: a second press closes it.
        if (GalleryLayer.IsVisible) { CloseGallery(); return; }
        _gallery ??= new WallpaperGallery();
        HideToast();
        GalleryLayer.Visibility = Visibility.Visible;
        // Opacity is forced to 0 so the fade always starts from transparent.
        Motion.Set(GalleryLayer, OpacityProperty, 0);
        Motion.Fade(GalleryLayer, 1, 220);
        // The pickers are built only on first open. Checking the first tab calls ShowGalleryGroup,
        // which checks its first pill, and that pill's handler starts the first search.
        if (!_galleryBuilt)
        {
            _galleryBuilt = true;
            BuildGalleryPickers();
            GalleryScroll.SizeChanged += (_, _) => SizeGalleryCards();
            ((RadioButton)GalleryGroups.Children[0]).IsChecked = true;
        }
        GallerySearch.Focus();
    }

    private void GalleryClose_Click(object sender, RoutedEventArgs e) => CloseGallery();

    private void CloseGallery()
    {
        if (!GalleryLayer.IsVisible) return;
        // The layer collapses only when the fade-out finishes, so it stays hit-testable for those
        // 180 ms.
        Motion.To(GalleryLayer, OpacityProperty, 0, 180, done: () => GalleryLayer.Visibility = Visibility.Collapsed);
    }

    // The tabs, one per kind of subject, then that kind's own names.
    private void BuildGalleryPickers()
    {
        // One tab for each distinct group, in order of first appearance.
        foreach (var group in WallpaperGallery.Categories.Select(c => c.Group).Distinct())
        {
            var tab = new RadioButton
            {
                Content = group, FontFamily = (System.Windows.Media.FontFamily)FindResource("HudFont"),
                FontSize = 14, GroupName = "GalleryGroup", Tag = group, Style = (Style)FindResource("Segment"),
                Margin = new Thickness(0, 0, 6, 0),
            };
            tab.Checked += (_, _) => ShowGalleryGroup(group);
            GalleryGroups.Children.Add(tab);
        }

        // The source and sort choices, filled in without starting a search.
        _quietGallery = true;
        GallerySource.Items.Add("All sources");
        foreach (var source in WallpaperGallery.AllSources) GallerySource.Items.Add(source);
        // Index 0 is "All sources", which RunGallerySearch reads as no chosen source.
        GallerySource.SelectedIndex = 0;
        GallerySort.Items.Add("Best fit for my icons");
        GallerySort.Items.Add("As found");
        // Index 0 is what SortByFit tests for.
        GallerySort.SelectedIndex = 0;
        _quietGallery = false;
    }

    // The names of one kind of subject, each with the places it may be found.
    private void ShowGalleryGroup(string group)
    {
        // Clearing the pills leaves SelectedCategory null until a new pill is checked.
        GalleryCategories.Children.Clear();
        foreach (var category in WallpaperGallery.Categories.Where(c => c.Group == group))
        {
            var pill = new RadioButton
            {
                Content = category.Name, GroupName = "GalleryCategory", Tag = category,
                Style = (Style)FindResource("Pill"), Margin = new Thickness(0, 0, 8, 6),
                ToolTip = "From " + string.Join(", ", category.Feeds.Select(f => f.Source).Distinct()),
            };
            pill.Checked += (_, _) =>
            {
                // The text is cleared because RunGallerySearch gives typed words precedence over
                // the category.
                if (_quietGallery) return;
                _quietGallery = true;
                GallerySearch.Text = "";
                _quietGallery = false;
                RunGallerySearch();
            };
            GalleryCategories.Children.Add(pill);
        }
        // Checking the first pill starts a search for it.
        if (GalleryCategories.Children.Count > 0)
            ((RadioButton)GalleryCategories.Children[0]).IsChecked = true;
    }

    /// <summary>
    /// The Tag of the checked pill, or null when none is checked, as after a typed search.
    /// </summary>
    private WallpaperCategory? SelectedCategory => GalleryCategories.Children.OfType<RadioButton>()
        .FirstOrDefault(b => b.IsChecked == true)?.Tag as WallpaperCategory;

    private void GallerySearch_Click(object sender, RoutedEventArgs e) => SearchTyped();

    private void GallerySearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter goes no further.
        e.Handled = true;
        SearchTyped();
    }

    private void GallerySearch_TextChanged(object sender, TextChangedEventArgs e) =>
        GallerySearchHint.Visibility = GallerySearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    // Your own words search everywhere; no kind of subject stands against them.
    private void SearchTyped()
    {
        // Text that is only whitespace starts nothing.
        if (GallerySearch.Text.Trim().Length == 0) return;
        _quietGallery = true;
        // All pills are unchecked so no category appears chosen while the typed words are
        // searched.
        foreach (var b in GalleryCategories.Children.OfType<RadioButton>()) b.IsChecked = false;
        _quietGallery = false;
        RunGallerySearch();
    }

    private void GalleryFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection events that come before the pickers exist start no search.
        if (!_quietGallery && _galleryBuilt) RunGallerySearch();
    }

    private void GallerySort_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A sort change only reorders the cards already shown; nothing is fetched.
        if (!_quietGallery && _galleryBuilt) ArrangeGalleryCards();
    }

    private bool SortByFit => GallerySort.SelectedIndex == 0;

    // A new search: whichever was on before is cancelled and its cards are cleared.
    private void RunGallerySearch()
    {
        if (_gallery is null) return;
        var category = SelectedCategory;
        var text = GallerySearch.Text.Trim();
        // With no words and no category there is nothing to search.
        if (text.Length == 0 && category is null) return;

        // Index 0 ("All sources") or -1 means no chosen source.
        string? chosen = GallerySource.SelectedIndex <= 0 ? null : (string)GallerySource.SelectedItem;
        var query = GalleryQuery(text);
        List<WallpaperFeed> feeds;
        // Typed words make one feed per default source, or a single feed for the chosen source.
        if (text.Length > 0)
            feeds = [.. (chosen is null ? WallpaperGallery.DefaultSources : [chosen]).Select(s => new WallpaperFeed(s, text))];
        else
        {
            // When the category has no feed for the chosen source, a feed is made from the
            // category name, e.g. "Rivers & Lakes" becomes "Rivers   Lakes".
            feeds = [.. category!.Feeds.Where(f => chosen is null || f.Source == chosen)];
            if (feeds.Count == 0) feeds = [new WallpaperFeed(chosen!, category.Name.Replace("&", " "))];
        }
        var sources = feeds.Select(f => f.Source).Distinct().ToList();

        // Cancelling the old token stops any page still loading for the previous search.
        _galleryCts?.Cancel();
        _galleryCts = new CancellationTokenSource();
        _galleryCards.Clear();
        GalleryGrid.Children.Clear();
        GalleryScroll.ScrollToTop();

        _gallerySearch = _gallery.Start(query, feeds);
        // Reset here so the new search can load while the old load unwinds; that load's finally
        // block leaves the flag alone once _gallerySearch has changed.
        _galleryLoading = false;
        GalleryStatus.Text = "Searching " + string.Join(", ", sources) + "…";
        _ = LoadMoreGalleryAsync();
    }

    // The least size a picture must have for this screen, and how wide it may be.
    private WallpaperQuery GalleryQuery(string text)
    {
        // Falls back to 1920 by 1080 when there is no desktop.
        var screen = _desktop?.Screen ?? new OpenCvSharp.Size(1920, 1080);
        bool landscape = screen.Width >= screen.Height;
        // 1920 by 1080 gives minimums of clamp(1440) = 1600 and clamp(810) = 900, and MaxAspect
        // max(2.5, 1.78 × 1.15 ≈ 2.04) = 2.5. A portrait screen gives 1000 by 1600 and 1.0.
        return new WallpaperQuery(text,
            landscape ? Math.Clamp((int)(screen.Width * 0.75), 1600, 3200) : 1000,
            landscape ? Math.Clamp((int)(screen.Height * 0.75), 900, 1800) : 1600,
            landscape ? 1.2 : 0)
        { MaxAspect = landscape ? Math.Max(2.5, screen.Width / (double)screen.Height * 1.15) : 1.0 };
    }

    private void GalleryMore_Click(object sender, RoutedEventArgs e) => _ = LoadMoreGalleryAsync();

    private void GalleryScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Loads more within 400 pixels of the bottom; repeated scroll events while a page loads
        // are stopped by _galleryLoading.
        if (GalleryScroll.ScrollableHeight > 0 && GalleryScroll.VerticalOffset > GalleryScroll.ScrollableHeight - 400) _ = LoadMoreGalleryAsync();
    }

    // A page at a time; up to three pages are tried when one gives nothing that fits.
    private async Task LoadMoreGalleryAsync()
    {
        // Captured so that later checks can tell whether a newer search has replaced this one.
        var search = _gallerySearch;
        // With no source, the default token can never be cancelled.
        var ct = _galleryCts?.Token ?? default;
        if (search is null || _galleryLoading || !search.HasMore) return;
        _galleryLoading = true;
        GalleryMore.IsEnabled = false;
        try
        {
            IReadOnlyList<WallpaperResult> results = [];
            // If the first two pages are empty after filtering, a third is tried; the loop stops
            // early when the source runs out.
            for (int tries = 0; tries < 3 && results.Count == 0 && search.HasMore; tries++)
                results = await search.NextAsync(ct);
            // Results from a replaced search are dropped.
            if (search != _gallerySearch) return;
            foreach (var r in results) AddGalleryCard(r);
            SizeGalleryCards();

            var problems = search.Problems.Count > 0 ? "   ·   " + string.Join("; ", search.Problems) : "";
            // No cards with problems reads "Couldn't search"; no cards and no problems reads "too
            // small"; otherwise the card count is shown, with "that's all" once the search is
            // exhausted.
            GalleryStatus.Text = _galleryCards.Count == 0
                ? (search.Problems.Count > 0 ? "Couldn't search" + problems : "Nothing big enough for your screen here. Try other words or another source.")
                : $"{_galleryCards.Count} pictures{(search.HasMore ? "" : ", that's all")}{problems}";
            GalleryMore.Visibility = search.HasMore ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (search == _gallerySearch) GalleryStatus.Text = "Couldn't search: " + ex.Message;
        }
        finally
        {
            // Only the current search resets the flag and the button; RunGallerySearch has already
            // reset them for a newer one.
            if (search == _gallerySearch) { _galleryLoading = false; GalleryMore.IsEnabled = true; }
        }
    }
}
