using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using DesktopIcons.Analysis;
using DesktopIcons.Core;
using DesktopIcons.Theming;

namespace DesktopIcons.Editor;

/// <summary>
/// One desktop icon on the preview stage, drawn as Explorer draws it: the item's picture over
/// its name, in a cell of the desktop's own size. It lives on a Canvas, so where it stands is
/// its Canvas.Left/Top, which the moves below animate.
/// </summary>
internal sealed class IconView : Border
{
    /// <summary>How an icon shows under a drag: nothing, or the icon a drop would swap with.</summary>
    public enum DropState { None, SwapTarget }

    private readonly Image _picture;
    private readonly TextBlock _label;
    private readonly ImageSource? _original;
    private readonly ScaleTransform _scale = new(1, 1);
    private DesktopIcon _icon;

    public IconView(DesktopIcon icon, IconMetrics metrics, double scale)
    {
        _icon = icon;
        Width = metrics.CellWidth;
        Height = metrics.CellHeight;
        // Transparent rather than null, so the whole cell catches the mouse, not just its pixels.
        Background = Brushes.Transparent;
        BorderBrush = Brushes.Transparent;
        BorderThickness = new Thickness(1.5 * scale);
        CornerRadius = new CornerRadius(4 * scale);
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _scale;
        // A Canvas child with no Left/Top reads NaN, which an animation cannot start from.
        Canvas.SetLeft(this, 0);
        Canvas.SetTop(this, 0);

        _original = ShellIcons.Get(icon.ParsingName, metrics.IconPixels);
        _picture = new Image
        {
            Source = _original, Width = metrics.IconPixels, Height = metrics.IconPixels,
            Margin = new Thickness(0, metrics.IconTop, 0, 2 * scale),
        };
        // Explorer's label: 9 pt Segoe UI, white on a soft shadow, two lines at most.
        _label = new TextBlock
        {
            Text = icon.Name, Foreground = Brushes.White, FontSize = 12 * scale,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 12 * scale * 2.7,
            Margin = new Thickness(2 * scale, 0, 2 * scale, 0),
            Effect = new DropShadowEffect { ShadowDepth = scale, BlurRadius = 3 * scale, Opacity = 0.9 },
        };
        var stack = new StackPanel();
        stack.Children.Add(_picture);
        stack.Children.Add(_label);
        Child = stack;
    }

    /// <summary>The desktop item shown; replaced when the desktop is read again.</summary>
    public DesktopIcon Icon
    {
        get => _icon;
        set { _icon = value; _label.Text = value.Name; }
    }

    /// <summary>The cell's top-left on the stage, where it is right now, mid-move included.</summary>
    public Point Position => new(Canvas.GetLeft(this), Canvas.GetTop(this));

    /// <summary>Only icons the plan placed may be picked up; the cursor says which.</summary>
    public bool Draggable
    {
        get => Cursor == Cursors.SizeAll;
        set => Cursor = value ? Cursors.SizeAll : null;
    }

    /// <summary>
    /// Puts the cell's top-left at <paramref name="at"/>: gliding there when entering a spot,
    /// at once when following the pointer.
    /// </summary>
    public void MoveTo(Point at, bool enter = true, double delayMs = 0, double springMs = 500, IEasingFunction? ease = null)
    {
        if (!enter)
        {
            Motion.Set(this, Canvas.LeftProperty, at.X);
            Motion.Set(this, Canvas.TopProperty, at.Y);
            return;
        }
        Motion.To(this, Canvas.LeftProperty, at.X, springMs, delayMs, ease ?? Motion.Smooth);
        Motion.To(this, Canvas.TopProperty, at.Y, springMs, delayMs, ease ?? Motion.Smooth);
    }

    /// <summary>Halts a glide where it is, so a drag starts from the spot the icon is seen at.</summary>
    public void Stop()
    {
        Motion.Hold(this, Canvas.LeftProperty);
        Motion.Hold(this, Canvas.TopProperty);
    }

    /// <summary>Picked up: above the others, a little larger, with a shadow under it.</summary>
    public void Lift()
    {
        Panel.SetZIndex(this, 1);
        Effect = new DropShadowEffect { ShadowDepth = 6, BlurRadius = 18, Opacity = 0.5 };
        Grow(1.1, 160, 0, Motion.Out);
    }

    /// <summary>Put down again: back in line with the others, and no drop warning left on it.</summary>
    public void Settle()
    {
        Panel.SetZIndex(this, 0);
        Effect = null;
        BorderBrush = Brushes.Transparent;
        Grow(1, 260, 0, Motion.Pop);
    }

    /// <summary>Marks the icon a drop would swap with.</summary>
    public void SetState(DropState state)
    {
        bool swap = state == DropState.SwapTarget;
        Background = swap ? new SolidColorBrush(Color.FromArgb(0x40, 0x60, 0xCD, 0xFF)) : Brushes.Transparent;
        BorderBrush = swap ? new SolidColorBrush(Color.FromRgb(0x60, 0xCD, 0xFF)) : Brushes.Transparent;
    }

    /// <summary>A quick pop after a delay, as the apply sweep passes over the icon.</summary>
    public void Pulse(double delayMs) =>
        Grow(1.18, 150, delayMs, Motion.Out, () => Grow(1, 350, 0, Motion.Pop));

    /// <summary>
    /// Shows themed art in place of the item's own picture, or the own picture again for null,
    /// with a short blink after <paramref name="delayMs"/> so a sweep of changes reads across the desktop.
    /// </summary>
    public void ShowArt(ImageSource? art, double delayMs)
    {
        var source = art ?? _original;
        if (ReferenceEquals(_picture.Source, source)) return;
        Motion.To(_picture, OpacityProperty, 0, 120, delayMs, done: () =>
        {
            _picture.Source = source;
            Motion.Fade(_picture, 1, 180);
        });
    }

    private void Grow(double to, double ms, double delayMs, IEasingFunction ease, Action? done = null)
    {
        Motion.To(_scale, ScaleTransform.ScaleXProperty, to, ms, delayMs, ease, done);
        Motion.To(_scale, ScaleTransform.ScaleYProperty, to, ms, delayMs, ease);
    }
}
