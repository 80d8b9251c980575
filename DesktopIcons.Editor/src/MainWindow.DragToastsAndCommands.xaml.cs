/*
 * Drives the editor's hands-on work on a planned layout: dragging icons, toasts, a confirm card,
 * and the command buttons. A drag begins in Icon_MouseDown, which stores the view, its start
 * position and the pointer in shared fields and captures the mouse. Icon_MouseMove moves the view
 * and marks a swap target by comparing the dropped cell centre with every other centre in _draft.
 * Icon_MouseUp clears that state and hands the final centre to _draft.Move. Apply and Restore work
 * on the live desktop through DesktopView and LayoutSnapshot, and ConfirmAsync returns a task that
 * stays pending until CloseConfirm resolves it.
 */
using Microsoft.Win32;
using OpenCvSharp;
using DesktopIcons.Core;
using DesktopIcons.Analysis;
using DesktopIcons.Vision;
using DesktopIcons.Theming;
using DesktopIcons.Gallery;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace DesktopIcons.Editor;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Builds one status row: a coloured glyph docked on the left, with the caption filling the
    /// rest of the row.
    /// </summary>
    private UIElement Line(string glyph, string text, Color color)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var mark = new TextBlock
        {
            Text = glyph,
            Style = (Style)FindResource("Glyph"),
            FontSize = 13,
            Foreground = new SolidColorBrush(color),
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The caption is added last, and a DockPanel's last child fills the remaining width by
        // default, so long text wraps beside the glyph.
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(new TextBlock { Text = text, Style = (Style)FindResource("Caption") });
        return row;
    }

    // ----- dragging -----

    private void Icon_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var view = (IconView)sender;
        // A busy window ignores the press silently; the later guards each explain in a toast why
        // the icon can't be dragged.
        if (_busy) return;
        if (_draft is null)
        {
            Toast("Analyse the wallpaper first, then drag icons to fine-tune the plan.", ToastKind.Info);
            return;
        }
        if (ShowCurrent.IsChecked == true)
        {
            Toast("Switch to Planned to move icons.", ToastKind.Info);
            return;
        }
        // Icons the plan couldn't place have no centre in the draft, so there is no planned spot
        // for a drag to change.
        if (!_draft.Centres.ContainsKey(view.Icon.ParsingName))
        {
            Toast($"{view.Icon.Name} didn't fit in the plan, so it stays where it is.", ToastKind.Info);
            return;
        }

        // The icon's start position and the pointer's start position are both kept; MouseMove adds
        // the pointer's offset to the icon's start, and MouseUp uses the same two values to spot a
        // mere click.
        _dragged = view;
        view.Stop();
        _dragOrigin = view.Position;
        _dragStart = e.GetPosition(IconLayer);
        view.Lift();
        // Capturing the mouse keeps MouseMove and MouseUp coming to this view even when the
        // pointer leaves it mid-drag.
        view.CaptureMouse();
        e.Handled = true;
    }

    private void Icon_MouseMove(object sender, MouseEventArgs e)
    {
        // Only the view captured in MouseDown reacts; moves over other icons are ignored.
        if (_dragged != sender) return;

        var now = e.GetPosition(IconLayer);
        // Example: origin (100,200), press at (110,210) and pointer now at (150,230) put the
        // icon's corner at (140,220).
        var at = new Point(_dragOrigin.X + now.X - _dragStart.X, _dragOrigin.Y + now.Y - _dragStart.Y);
        _dragged.MoveTo(at, enter: false);

        // which planned cell is this spot on?
        IconMetrics m = _scene!.Metrics;
        // Position is the cell's top-left corner, so adding half a cell gives its centre; with a
        // 76×100 cell, (140,220) becomes (178,270).
        var centre = new Point(at.X + m.CellWidth / 2, at.Y + m.CellHeight / 2);
        IconView? onto = null;
        bool blocked = false;
        // A centre within half a cell on both axes lies inside that icon's cell and becomes the
        // swap target. One that is nearer than a full cell, less 0.5, would overlap and only
        // blocks the drop. If several centres match, the last one enumerated wins.
        foreach ((string key, var point) in _draft!.Centres)
        {
            if (key.Equals(_dragged.Icon.ParsingName, StringComparison.OrdinalIgnoreCase)) continue;
            double dx = Math.Abs(point.X - centre.X), dy = Math.Abs(point.Y - centre.Y);
            if (dx < m.CellWidth / 2 && dy < m.CellHeight / 2)
                onto = _views[key];
            else if (dx < m.CellWidth - 0.5 && dy < m.CellHeight - 0.5)
                blocked = true;
        }

        // Highlights change only when the target changes, so a drag over the same icon doesn't
        // reset its state on every move.
        if (!ReferenceEquals(onto, _dropTarget))
        {
            _dropTarget?.SetState(IconView.DropState.None);
            onto?.SetState(IconView.DropState.SwapTarget);
            _dropTarget = onto;
        }
        // The red border marks a spot that overlaps a neighbour without being on top of one, which
        // MouseUp will refuse.
        _dragged.BorderBrush = onto is null && blocked
            ? new SolidColorBrush(Color.FromRgb(255, 99, 99))
            : Brushes.Transparent;
    }

    private void Icon_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragged != sender) return;

        IconView view = _dragged;
        // The drag fields are cleared first, so no further move events act on this view.
        _dragged = null;
        view.ReleaseMouseCapture();
        view.Settle();
        _dropTarget?.SetState(IconView.DropState.None);
        _dropTarget = null;
        e.Handled = true;

        Point end = e.GetPosition(IconLayer);
        // A total pointer travel under 4 px counts as a click. For example, 2 right and 1 down
        // gives 3, so the icon springs back to its origin.
        if (Math.Abs(end.X - _dragStart.X) + Math.Abs(end.Y - _dragStart.Y) < 4)
        {
            view.MoveTo(_dragOrigin, enter: true, springMs: 200);
            return;
        }

        IconMetrics m = _scene!.Metrics;
        // The drop uses the icon's own centre, not the pointer, matching the cell test in
        // MouseMove.
        var centre = new Point2f(
            (float)(view.Position.X + m.CellWidth / 2),
            (float)(view.Position.Y + m.CellHeight / 2));
        // Move returns null for a refused spot, or the key of the icon the dragged one swapped
        // with; an empty result or an unknown key gets no toast here.
        string? swapped = _draft!.Move(view.Icon.ParsingName, centre);

        if (swapped is null)
        {
            // bounce back to where it was
            view.MoveTo(_dragOrigin, enter: true, springMs: 750, ease: Motion.Spring);
            Toast("That spot overlaps another icon. Drop right onto an icon to swap the two.", ToastKind.Warning);
        }
        else if (swapped.Length > 0 && _views.TryGetValue(swapped, out IconView? other))
        {
            // the swap animated both icons; this is just the note
            Toast($"Swapped {view.Icon.Name} and {other.Icon.Name}.", ToastKind.Info);
        }
    }

    // ----- toasts and confirm -----

    private void OnDraftChanged()
    {
        // Handler for the draft's Changed event; it is subscribed when Reset builds a new draft.
        PlaceIcons(null, true, 0); // glide everything into its new spots
        UpdateDetails(false);
        UpdateCommands();
    }

    private void Toast(string text, ToastKind kind = ToastKind.Info)
    {
        // Any kind not listed falls back to the blue Info style.
        ToastText.Text = text;
        (ToastGlyph.Text, Brush dot) = kind switch
        {
            ToastKind.Success => ("\uE73E", new SolidColorBrush(Color.FromRgb(108, 203, 95))),
            ToastKind.Warning => ("\uE7BA", new SolidColorBrush(Color.FromRgb(255, 196, 0))),
            ToastKind.Error => ("\uE711", new SolidColorBrush(Color.FromRgb(255, 120, 120))),
            _ => ("\uE946", new SolidColorBrush(Color.FromRgb(96, 205, 255)))
        };
        ToastDot.Fill = dot;
        var slide = (TranslateTransform)ToastCard.RenderTransform;
        // A toast that is mostly hidden first drops 24 px so it slides up into view; one already
        // showing only swaps its text and rises from wherever it is.
        if (ToastCard.Opacity < 0.5) Motion.Set(slide, TranslateTransform.YProperty, 24);
        Motion.To(slide, TranslateTransform.YProperty, 0, 380, ease: Motion.Pop);
        Motion.Fade(ToastCard, 1, 200);
        // Restarting the timer gives each new toast its full time: 7 s for errors and 3.8 s for
        // the rest.
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 7 : 3.8);
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        Motion.Fade(ToastCard, 0, 300);
        // Hiding reverses the entry, fading out while sinking 14 px.
        Motion.To(ToastCard.RenderTransform, TranslateTransform.YProperty, 14, 300);
    }

    // Dialog shown through the card; resolves when the user clicks a button.
    private Task<bool> ConfirmAsync(string text)
    {
        // Opacity and scale are reset before animating, so each call replays the fade-in and the
        // pop from 0.92 to full size.
        ConfirmText.Text = text;
        ConfirmLayer.Visibility = Visibility.Visible;
        Motion.Set(ConfirmLayer, OpacityProperty, 0);
        Motion.Fade(ConfirmLayer, 1, 180);
        var card = (ScaleTransform)ConfirmCard.RenderTransform;
        Motion.Set(card, ScaleTransform.ScaleXProperty, .92);
        Motion.Set(card, ScaleTransform.ScaleYProperty, .92);
        Motion.To(card, ScaleTransform.ScaleXProperty, 1, 320, ease: Motion.Pop);
        Motion.To(card, ScaleTransform.ScaleYProperty, 1, 320, ease: Motion.Pop);
        // A new completion source is made on each call, and the awaiting caller resumes once
        // CloseConfirm sets its result.
        _confirm = new TaskCompletionSource<bool>();
        return _confirm.Task;
    }

    private void CloseConfirm(bool answer)
    {
        Motion.To(ConfirmLayer, OpacityProperty, 0, 150, done: () => ConfirmLayer.Visibility = Visibility.Collapsed);
        // TrySetResult doesn't throw when the task is already resolved, so a second click changes
        // nothing.
        _confirm?.TrySetResult(answer);
    }

    private void ConfirmYes_Click(object sender, RoutedEventArgs e) => CloseConfirm(true);
    private void ConfirmNo_Click(object sender, RoutedEventArgs e) => CloseConfirm(false);

    private async void Analyse_Click(object sender, RoutedEventArgs e) => await AnalyseAsync();

    private async void UseAi_Click(object sender, RoutedEventArgs e)
    {
        // Toggling the AI option re-runs the analysis only when one has already been done.
        if (Analysed) await AnalyseAsync();
    }

    private void Overlay_Click(object sender, RoutedEventArgs e)
    {
        Motion.Fade(SubjectImage, ShowSubject.IsChecked == true ? 1 : 0, 300);
        Motion.Fade(AnchorLayer, ShowAnchors.IsChecked == true ? 1 : 0, 300);
    }

    private void View_Click(object sender, RoutedEventArgs e)
    {
        Hint.Text = ShowCurrent.IsChecked == true
            ? "Where your icons are now"
            : "Drag an icon to move it · drop it on another to swap";
        // The icons are placed again so they show either their current spots or the planned ones.
        PlaceIcons(null, true, 6);
    }

    private async void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Preview another picture",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff|All files|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;

        // The chosen file is kept as the override before re-analysing; Apply later treats a
        // non-null override as a new wallpaper.
        _imageOverride = dlg.FileName;
        await AnalyseAsync();
    }

    private async void UseWallpaper_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the override switches the preview back to the current wallpaper.
        _imageOverride = null;
        await AnalyseAsync();
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _draft is null) return;
        // The toast appears only when Undo reports that it did something.
        if (_draft.Undo()) Toast("Undone.", ToastKind.Info);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _plan is null || _scene is null) return;
        // Reset discards all edits by building a fresh draft. The new draft needs its own Changed
        // subscription, and the refresh steps run here directly.
        _draft = LayoutDraft.FromPlan(_plan, _scene);
        _draft.Changed += OnDraftChanged;
        PlaceIcons(null, true, 6);
        UpdateDetails(false);
        UpdateCommands();
        Toast("Back to the planned layout.", ToastKind.Info);
    }

    // ----- apply -----

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Apply needs a draft and the desktop context recorded at analysis time.
        if (_busy || _draft is null || _desktop is null || BlockedByDemo()) return;

        string? newWallpaper = _imageOverride;
        bool ok = await ConfirmAsync(newWallpaper is null
            ? $"{_draft.Centres.Count} desktop icons will move to these spots. "
              + "Your current layout is saved first, and Restore puts it back."
            : $"This picture becomes your wallpaper and {_draft.Centres.Count} desktop icons move to these spots. "
              + "Your current wallpaper and layout are saved first, and Restore puts both back.");
        if (!ok) return;

        try
        {
            using DesktopView view = DesktopView.Open();
            DesktopContext live = DesktopContext.ForPrimary(view);
            // The planned centres belong to the analysed screen and icon metrics, so a mismatch
            // stops here before any backup or change is made.
            if (live.Metrics != _desktop.Metrics || live.Screen != _desktop.Screen)
            {
                Toast("The screen or icon size changed since the analysis. Analyse again first.", ToastKind.Warning);
                return;
            }

            // capture first, so Restore gives back the wallpaper and the
            // layout together
            LayoutSnapshot snapshot = LayoutSnapshot.Capture(view);
            if (newWallpaper is not null)
            {
                // The old wallpaper is stored in the snapshot before it is saved, so one backup
                // holds both the layout and the wallpaper.
                snapshot.PreviousWallpaper = WallpaperSetting.Current();
                snapshot.Save(LayoutSnapshot.NewBackupPath());
                string stored = WallpaperSource.Install(newWallpaper);
                CopyCredit(newWallpaper, stored);
                new WallpaperSetting(stored, "10", "0").Apply();
                // After a successful switch the override is cleared, so later analyses use the
                // newly set wallpaper.
                _imageOverride = null;
                Subtitle.Text = "Your wallpaper · " + PictureName(newWallpaper);
            }
            else
            {
                snapshot.Save(LayoutSnapshot.NewBackupPath());
            }

            view.EnableFreePlacement();
            // Free placement is switched on before the positions are set; the live context
            // converts the planned centres into view targets, and the count moved is reported.
            int moved = view.SetPositions(live.ToViewTargets(_draft.Centres.Select(kv => (kv.Key, kv.Value))));
            // Re-reading the icons lets the existing views pick up their new positions.
            _icons = view.GetIcons();
            RefreshIcons();
            Celebrate();
            Toast(newWallpaper is null
                ? $"Done: {moved} icons moved. Your previous layout is backed up."
                : $"New wallpaper set and {moved} icons moved. Restore brings the old ones back.", ToastKind.Success);
            if (newWallpaper is not null) UpdateDetails(false);
        }
        catch (Exception ex)
        {
            Toast($"Couldn't apply: {ex.Message}", ToastKind.Error);
        }
        // Runs after a successful apply and after a caught error.
        UpdateCommands();
    }

    private void RefreshIcons()
    {
        foreach (DesktopIcon icon in _icons!)
        {
            // Only icons that already have a view are updated; any others are skipped.
            if (_views.TryGetValue(icon.ParsingName, out IconView? view)) view.Icon = icon;
        }
    }

    private void Celebrate()
    {
        // When motion is off, the success sweep is skipped entirely.
        if (!Motion.Enabled) return;
        double width = Stage.Width;
        // The beam is 30% of the stage width and starts fully off the left edge, at -beam, before
        // crossing to the right.
        double beam = width * .3;
        ScanBeam.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, 108, 203, 95), 0),
            new GradientStop(Color.FromArgb(90, 108, 203, 95), .7),
            new GradientStop(Color.FromArgb(200, 230, 255, 220), .97),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
        }, 0);
        ScanBeam.Width = beam;
        Motion.Set(ScanBeam, OpacityProperty, 1);
        var sweep = new DoubleAnimation(-beam, width, new Duration(TimeSpan.FromMilliseconds(1100)))
        {
            EasingFunction = Motion.Smooth
        };
        sweep.Completed += (_, _) => Motion.Fade(ScanBeam, 0, 200);
        ((TranslateTransform)ScanBeam.RenderTransform).BeginAnimation(TranslateTransform.XProperty, sweep);

        // each icon pops as the beam reaches it
        foreach (IconView view in _views.Values)
        {
            // Only planned icons pulse, timed by horizontal position: on a 1920-wide stage an icon
            // at X 960 gets 150 + 900 × 0.5 = 600.
            if (_draft!.Centres.ContainsKey(view.Icon.ParsingName))
                view.Pulse(150 + 900 * Math.Clamp(view.Position.X / width, 0, 1));
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || BlockedByDemo()) return;
        // Only the newest backup is restored.
        string? backup = LayoutSnapshot.LatestBackup();
        if (backup is null)
        {
            Toast("No backups yet.", ToastKind.Info);
            return;
        }
        try
        {
            LayoutSnapshot snapshot = LayoutSnapshot.Load(backup);
            using DesktopView view = DesktopView.Open();
            // Restore returns the number of icons it moved back, which the toast reports along
            // with the capture time.
            int n = snapshot.Restore(view);
            _icons = view.GetIcons();
            RefreshIcons();
            PlaceIcons(null, true, 6);
            Toast($"Restored {n} icons" + (snapshot.PreviousWallpaper is null ? "" : " and the wallpaper")
                  + $" from {snapshot.CapturedAt.LocalDateTime:g}.", ToastKind.Success);

            // put the wallpaper back in the picture this window shows too
            if (snapshot.PreviousWallpaper is not null)
            {
                // The returned task is discarded, so the restore handler finishes without waiting
                // for the picture to reload.
                if (!Analysed) _ = ShowDesktopAsync();
                else _ = AnalyseAsync();
            }
        }
        catch (Exception ex)
        {
            Toast($"Couldn't restore: {ex.Message}", ToastKind.Error);
        }
    }
}
