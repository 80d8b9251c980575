using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopIcons.Analysis;
using DesktopIcons.Gallery;
using Microsoft.Win32;

namespace DesktopIcons.Editor;

/// <summary>
/// The gallery's cards: each found picture with its thumbnail, a badge for how well your icons
/// would fit on it, and buttons to preview it with your icons or keep a copy with its credit.
/// </summary>
public partial class MainWindow
{
    /// <summary>One client for every picture the gallery fetches; the hosts ask callers to name themselves.</summary>
    private static readonly HttpClient GalleryHttp = CreateGalleryHttp();

    private static HttpClient CreateGalleryHttp()
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DeskIcons/1.0");
        return http;
    }

    /// <summary>Adds a card for one result and starts its thumbnail and fit score.</summary>
    private void AddGalleryCard(WallpaperResult result)
    {
        var thumb = new Image { Stretch = Stretch.UniformToFill };
        var progress = new ProgressBar { IsIndeterminate = true, Height = 3, VerticalAlignment = VerticalAlignment.Bottom };
        var badgeText = new TextBlock { FontSize = 11, Foreground = Brushes.White };
        var badge = new Border
        {
            Child = badgeText, CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8), Background = new SolidColorBrush(Color.FromArgb(200, 20, 22, 28)),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
        var picture = new Grid { ClipToBounds = true };
        picture.Children.Add(thumb);
        picture.Children.Add(badge);
        picture.Children.Add(progress);

        var preview = new Button { Content = "Preview", Margin = new Thickness(0, 0, 6, 0), ToolTip = "See how your icons would sit on it" };
        var save = new Button { Content = "Save", ToolTip = "Keep a copy, with a note of who made it and its licence" };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(preview);
        buttons.Children.Add(save);
        var info = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };
        info.Children.Add(new TextBlock { Text = result.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        info.Children.Add(new TextBlock
        {
            Text = (string.IsNullOrWhiteSpace(result.Creator) ? "" : result.Creator + " · ") + result.License + " · " + result.Source,
            Style = (Style)FindResource("Caption"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        info.Children.Add(buttons);

        var body = new DockPanel();
        DockPanel.SetDock(picture, Dock.Top);
        body.Children.Add(picture);
        body.Children.Add(info);
        var root = new Border
        {
            Child = body, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, GalleryGap, GalleryGap), ToolTip = result.Credit,
            Background = (Brush)FindResource("SubtleFillColorSecondaryBrush"),
            BorderBrush = (Brush)FindResource("ControlStrokeColorDefaultBrush"),
        };

        var card = new GalleryCard
        {
            Result = result, Root = root, Thumb = thumb, Badge = badge, BadgeText = badgeText, Progress = progress,
            PreviewButton = preview, SaveButton = save, Order = _galleryCards.Count,
        };
        preview.Click += async (_, _) => await PreviewGalleryPictureAsync(card);
        save.Click += async (_, _) => await SaveGalleryPictureAsync(card);
        _galleryCards.Add(card);
        GalleryGrid.Children.Add(root);
        _ = LoadGalleryCardAsync(card, _galleryCts?.Token ?? default);
    }

    /// <summary>
    /// The thumbnail, at most four downloads at a time, then the fit score. A search replaced
    /// meanwhile cancels both.
    /// </summary>
    private async Task LoadGalleryCardAsync(GalleryCard card, CancellationToken ct)
    {
        try
        {
            await _thumbGate.WaitAsync(ct);
            try { card.ThumbBytes = await GalleryHttp.GetByteArrayAsync(card.Result.ThumbnailUrl, ct); }
            finally { _thumbGate.Release(); }

            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(card.ThumbBytes);
            // Decoded at about the card's size, not the thumbnail's, and read at once so the
            // stream can go.
            image.DecodePixelWidth = (int)(GalleryCardMin * 2);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            card.Thumb.Source = image;
            card.Progress.Visibility = Visibility.Collapsed;
            Motion.Set(card.Thumb, OpacityProperty, 0);
            Motion.Fade(card.Thumb, 1, 300);

            await ScoreGalleryCardAsync(card, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A card whose picture can't be had, or scored, still shows, with the reason on its badge.
            card.Progress.Visibility = Visibility.Collapsed;
            card.BadgeText.Text = card.Thumb.Source is null ? "No preview" : "No fit score";
            card.Badge.ToolTip = ex.Message;
            card.Badge.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// How well your icons would fit: the thumbnail goes through the same analysis and planner
    /// as a real wallpaper, one at a time, and the score is the share of icons that find a
    /// place without covering the subject.
    /// </summary>
    private async Task ScoreGalleryCardAsync(GalleryCard card, CancellationToken ct)
    {
        // Without a desktop read yet there are no icons to fit.
        if (_desktop is not { } desktop || _icons.Count == 0 || card.ThumbBytes is not { } bytes) return;
        var icons = _icons;
        var style = _style;
        await _scoreGate.WaitAsync(ct);
        try
        {
            card.Score = await Task.Run(() =>
            {
                using var picture = WallpaperSource.Decode(bytes);
                using var scene = WallpaperAnalyzer.Analyze(picture, WallpaperFit.Fill, desktop.Screen, desktop.WorkArea, desktop.Metrics);
                var plan = LayoutPlanner.Plan(scene, icons, new PlannerOptions { Style = style });
                return Math.Max(0, plan.Placements.Count - plan.CoveringSubject) / (double)icons.Count;
            }, ct);
        }
        finally { _scoreGate.Release(); }

        card.BadgeText.Text = $"Fits {card.Score:P0}";
        card.Badge.ToolTip = $"{card.Score:P0} of your icons find a place on this picture without covering its subject";
        card.Badge.Visibility = Visibility.Visible;
        // Scores arrive one by one; a burst of them is sorted in once.
        if (SortByFit) (_resortTimer ??= new DispatcherTimerLite(TimeSpan.FromMilliseconds(600), ArrangeGalleryCards)).Kick();
    }

    /// <summary>Cards as wide as the room allows, at least GalleryCardMin, in whole columns.</summary>
    private void SizeGalleryCards()
    {
        double room = GalleryScroll.ViewportWidth > 0 ? GalleryScroll.ViewportWidth : GalleryScroll.ActualWidth;
        room -= GalleryGrid.Margin.Left + GalleryGrid.Margin.Right;
        if (room <= 0) return;
        int columns = Math.Max(1, (int)(room / (GalleryCardMin + GalleryGap)));
        // Each card carries its gap as a right margin, so the columns fill the room exactly.
        double width = Math.Floor(room / columns - GalleryGap);
        // Thumbnails take the screen's shape, so what shows is roughly what the desktop would show.
        double aspect = _desktop is { } d ? d.Screen.Height / (double)d.Screen.Width : 9 / 16.0;
        foreach (var card in _galleryCards)
        {
            card.Root.Width = width;
            card.Thumb.Height = Math.Round(width * aspect);
        }
    }

    /// <summary>Best fit first (unscored last), or in the order found.</summary>
    private void ArrangeGalleryCards()
    {
        var ordered = SortByFit
            ? _galleryCards.OrderByDescending(c => c.Score ?? -1).ThenBy(c => c.Order)
            : _galleryCards.OrderBy(c => c.Order);
        GalleryGrid.Children.Clear();
        foreach (var card in ordered) GalleryGrid.Children.Add(card.Root);
    }

    /// <summary>Previews a gallery picture with your icons, as Preview another picture does.</summary>
    private async Task PreviewGalleryPictureAsync(GalleryCard card)
    {
        if (_busy || await DownloadGalleryPictureAsync(card) is not { } file) return;
        _galleryPick = (card.Result, file);
        _imageOverride = file;
        await AnalyseAsync();
    }

    /// <summary>Saves a gallery picture where the user chooses, with its credit file beside it.</summary>
    private async Task SaveGalleryPictureAsync(GalleryCard card)
    {
        if (await DownloadGalleryPictureAsync(card) is not { } file) return;
        var dialog = new SaveFileDialog
        {
            Title = "Save wallpaper",
            FileName = Path.GetFileName(file),
            Filter = "Picture|*" + Path.GetExtension(file),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.Copy(file, dialog.FileName, overwrite: true);
            File.WriteAllText(CreditPath(dialog.FileName), card.Result.CreditFile());
            Toast($"Saved {Path.GetFileName(dialog.FileName)}, with its credit beside it.", ToastKind.Success);
        }
        catch (Exception ex) { Toast($"Couldn't save the picture: {ex.Message}", ToastKind.Error); }
    }

    /// <summary>
    /// The full picture, fetched once into a temporary folder; null, after saying why, when it
    /// can't be had.
    /// </summary>
    private async Task<string?> DownloadGalleryPictureAsync(GalleryCard card)
    {
        var result = card.Result;
        var ext = Path.GetExtension(result.ImageUrl.Split('?')[0]).ToLowerInvariant();
        var name = string.Concat($"{result.Title}-{result.Id}".Split(Path.GetInvalidFileNameChars()));
        var file = Path.Combine(Path.GetTempPath(), "DeskIcons", "gallery",
            name[..Math.Min(name.Length, 80)] + (ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".tif" or ".tiff" ? ext : ".jpg"));
        if (File.Exists(file)) return file;

        card.PreviewButton.IsEnabled = card.SaveButton.IsEnabled = false;
        card.Progress.Visibility = Visibility.Visible;
        try
        {
            // Written only once complete, so a failed download never leaves half a picture behind.
            var bytes = await GalleryHttp.GetByteArrayAsync(result.ImageUrl);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, bytes);
            return file;
        }
        catch (Exception ex)
        {
            Toast($"Couldn't download the picture: {ex.Message}", ToastKind.Error);
            return null;
        }
        finally
        {
            card.PreviewButton.IsEnabled = card.SaveButton.IsEnabled = true;
            card.Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>A gallery picture goes by its title; any other picture by its file name.</summary>
    private string PictureName(string path) =>
        _galleryPick is { } pick && pick.Item2 == path ? pick.Item1.Title : Path.GetFileName(path);

    /// <summary>
    /// A gallery picture installed as the wallpaper keeps its licence notice beside it, since
    /// some licences ask for the author to be credited.
    /// </summary>
    private void CopyCredit(string source, string stored)
    {
        if (_galleryPick is { } pick && pick.Item2 == source)
            File.WriteAllText(CreditPath(stored), pick.Item1.CreditFile());
    }

    /// <summary>"sunset-1a2b.jpg" keeps its credit in "sunset-1a2b.txt".</summary>
    private static string CreditPath(string picture) => Path.ChangeExtension(picture, ".txt");
}
