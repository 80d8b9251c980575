using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DesktopIcons.Analysis;
using DesktopIcons.Core;

namespace DesktopIcons.Editor
{
    /// <summary>The manager window: analyse, save, apply, export and import, all from one tidy bar.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keeps the command bar on one line: it starts from everything in full, then applies the
        /// compacting steps in order until the bar fits the room left beside the logo and title.
        /// </summary>
        private void FitCommandBar()
        {
            if (System.Math.Abs(Header.ActualWidth - _fittedWidth) < 0.5) { return; }   // width unchanged: nothing to refit
            _fittedWidth = Header.ActualWidth;

            // Measure returns the cached size unless the tree is invalidated first, and the
            // unbounded size gives the bar's natural width rather than one clipped to the room on
            // offer.
            double Needed()
            {
                Invalidate(CommandBar);
                CommandBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return CommandBar.DesiredSize.Width;
            }

            double room = Header.ActualWidth - HeaderLogo.ActualWidth - TitleRoom;
            if (room <= 0) { return; }

            // Listed once, so both passes below run the same step delegates in the same order.
            var steps = CompactSteps().ToList();
            // Undo every earlier compacting first, so a window that has grown wider gets its
            // labels back.
            foreach (var step in steps) { step(false); }                 // start from everything in full
            // The width is checked before each step, so compacting stops at the first step that
            // makes the bar fit; if none does, every step ends up applied.
            foreach (var step in steps) { if (Needed() <= room) { break; } step(true); }
        }

        /// <summary>A control doesn't notice what it contains changed, so everything beneath it is asked to measure itself again.</summary>
        private static void Invalidate(DependencyObject node)
        {
            // Recurses through the whole visual subtree, not just the direct children.
            if (node is UIElement element) { element.InvalidateMeasure(); }
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            {
                Invalidate(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
            }
        }

        /// <summary>Hides a button's label and fixes up the spacing either side of it.</summary>
        private static void Label(global::System.Windows.Controls.TextBlock label, bool compact, UIElement? extra = null)
        {
            // Collapsed rather than Hidden, so the label gives up its width as well.
            label.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            if (extra != null) { extra.Visibility = label.Visibility; }

            // The first text in the label's panel keeps its gap only while the label shows.
            if (label.Parent is global::System.Windows.Controls.Panel panel &&
                panel.Children is { Count: > 0 } children && children[0] is global::System.Windows.Controls.TextBlock first && first != label)
            {
                // The 8-unit right margin separates that first text from the label; without the
                // label it would leave a stray gap.
                first.Margin = compact ? new Thickness(0) : new Thickness(0, 0, 8, 0);
            }
        }

        /// <summary>Narrows the details panel and hides the hint when the window is narrow.</summary>
        private void FitBody()
        {
            // Two thresholds: below 1100 the columns narrow, and only below 980 is the hint hidden
            // as well.
            bool narrow = ActualWidth < 1100;
            DetailsColumn.Width = new GridLength(narrow ? 300 : 340);
            GapColumn.Width = new GridLength(narrow ? 12 : 18);
            Hint.Visibility = ActualWidth < 980 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---- Screens ---------------------------------------------------------

        private bool Analysed => _scene != null && _draft != null;

        /// <summary>Reads the live desktop and fills the gallery, behind the intro.</summary>
        private async Task ShowDesktopAsync()
        {
            // Guards against a second read starting while one is still running; UpdateCommands
            // reflects the busy state.
            if (_busy) { return; }
            _busy = true;
            UpdateCommands();
            ErrorCard.Visibility = Visibility.Collapsed;

            try
            {
                DesktopContext desktop;
                IReadOnlyList<DesktopIcon> icons;
                // The desktop view is disposed before the wallpaper work is awaited; only the
                // metrics and icons read from it are kept.
                using (var view = DesktopView.Open())
                {
                    desktop = DesktopContext.ForPrimary(view);
                    icons = IconsFrom(view, desktop.Metrics);
                }

                var (path, fit) = CurrentWallpaper();
                _desktop = desktop;
                _icons = icons;
                SizeStage(desktop.Screen);

                // Decoding and fitting run on the thread pool, and both intermediate Mats are
                // disposed there.
                _wallpaper = await Task.Run(() =>
                {
                    using var source = DesktopIcons.Analysis.WallpaperSource.Load(path);
                    using var fitted = DesktopIcons.Analysis.WallpaperSource.RenderToScreen(source, desktop.Screen, fit);
                    return Imaging.FromMat(fitted);
                });

                WallpaperImage.Source = _wallpaper;
                Motion.Fade(WallpaperImage, 1, 500);
                Subtitle.Text = "Your wallpaper · " + System.IO.Path.GetFileName(path);

                // The layer is hidden while icons are built and placed without animation, so they
                // appear together in one fade rather than one by one.
                Motion.Set(IconLayer, OpacityProperty, 0);
                await BuildIconsAsync(icons, desktop.Metrics);
                PlaceCurrentIcons(animate: false);
                Motion.Fade(IconLayer, 1, 450, delayMs: 100);

                ShowCurrent.IsChecked = true;
                Hint.Text = "Your desktop as it is now";
                ShowIntro(true);
            }
            catch (System.Exception ex) { ErrorText.Text = ex.Message; ErrorCard.Visibility = Visibility.Visible; }
            finally { _busy = false; UpdateCommands(); }
        }

        /// <summary>Puts every icon back where the desktop has it now.</summary>
        private void PlaceCurrentIcons(bool animate, double stagger = 0)
        {
            if (_desktop == null) { return; }
            var m = _desktop.Metrics;
            int order = 0;
            // Caps the total spread at 900 ms. For example, 60 icons with a stagger of 40 give
            // min(40, 15) = 15 ms each, so the last icon starts at 885 ms. With no views the step
            // is 0 and there is no division.
            double each = _views.Count > 0 ? System.Math.Min(stagger, 900.0 / _views.Count) : 0;
            foreach (var view in _views.Values)
            {
                var point = _desktop.CenterOf(view.Icon);
                // MoveTo takes the top-left corner, so half a cell is taken off the centre point.
                view.MoveTo(new Point(point.X - m.CellWidth / 2, point.Y - m.CellHeight / 2), animate, order++ * each);
                Motion.Fade(view, 1, animate ? 300 : 0);
                view.ToolTip = view.Icon.Name;
                // The current layout is shown as it is and can't be rearranged.
                view.Draggable = false;
            }
        }

        /// <summary>Shows or hides the intro card; the start card shows until an analysis exists or onboarding is skipped.</summary>
        private void ShowIntro(bool show)
        {
            if (show)
            {
                IntroCard.Visibility = Visibility.Visible;
                // Assumes the card's RenderTransform is a TranslateTransform; any other transform
                // throws here.
                var lift = (System.Windows.Media.TranslateTransform)IntroCard.RenderTransform;
                // The card starts 18 units low and rises as it fades in, both after the same
                // 250 ms delay.
                Motion.Set(lift, System.Windows.Media.TranslateTransform.YProperty, 18);
                Motion.To(lift, System.Windows.Media.TranslateTransform.YProperty, 0, 500, delayMs: 250, ease: Motion.Pop);
                Motion.Set(IntroCard, OpacityProperty, 0);
                Motion.Fade(IntroCard, 1, 350, delayMs: 250);
            }
            else if (IntroCard.Visibility == Visibility.Visible)
            {
                // The card collapses only once the fade has finished, so it stays visible while
                // fading.
                Motion.To(IntroCard, OpacityProperty, 0, 200, done: () => { IntroCard.Visibility = Visibility.Collapsed; });
            }
            // Re-evaluated on both show and hide, so the start card tracks the analysis and
            // settings either way.
            StartCard.Visibility = Analysed || LoadSettings().SkipOnboarding
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Runs work on its own background STA thread and hands back the result.</summary>
        private static Task<T> OnSta<T>(System.Func<T> work)
        {
            // Continuations run asynchronously, so awaiting code doesn't resume inline on the
            // worker thread inside SetResult.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                // Failures are carried into the task rather than ending the thread unobserved.
                try { done.SetResult(work()); }
                catch (System.Exception ex) { done.SetException(ex); }
            }) { IsBackground = true };
            // The apartment state must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }
    }
}
