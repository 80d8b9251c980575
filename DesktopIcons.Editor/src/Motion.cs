using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DesktopIcons.Editor;

/// <summary>
/// Timed eases for the editor's micro-interactions.
/// </summary>
internal static class Motion
{
    /// <summary>One timing curve for every tween, so motion reads as a system.</summary>
    public static readonly IEasingFunction Smooth = new CubicEase { EasingMode = EasingMode.EaseInOut };
    public static readonly IEasingFunction Out = new CubicEase { EasingMode = EasingMode.EaseOut };
    /// <summary>Small overshoot, for things arriving.</summary>
    public static readonly IEasingFunction Pop = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 };
    public static readonly IEasingFunction Spring = new ElasticEase
    {
        EasingMode = EasingMode.EaseOut, Oscillations = 2, Springiness = 6,
    };

    /// <summary>
    /// Follows the system's client-area animation setting; when it is off, every duration and delay
    /// below becomes zero.
    /// </summary>
    public static bool Enabled => SystemParameters.ClientAreaAnimation;
    public static Duration Ms(double ms) => new(TimeSpan.FromMilliseconds(Enabled ? ms : 0));
    public static TimeSpan Delay(double ms) => TimeSpan.FromMilliseconds(Enabled ? ms : 0);

    public static void To(IAnimatable target, DependencyProperty property, double to,
        double ms, double delayMs = 0, IEasingFunction? ease = null, Action? done = null)
    {
        var animation = new DoubleAnimation(to, Ms(ms))
        {
            BeginTime = Delay(delayMs),
            EasingFunction = ease ?? Out,
        };
        if (done is not null) animation.Completed += (_, _) => done();
        target.BeginAnimation(property, animation);
    }

    /// <summary>Cut an animation off and leave the value explicit.</summary>
    public static void Set(DependencyObject target, DependencyProperty property, double value)
    {
        ((IAnimatable)target).BeginAnimation(property, null);
        target.SetValue(property, value);
    }

    /// <summary>
    /// Keep the running animation's value and turn it into a plain one.
    /// </summary>
    public static void Hold(DependencyObject target, DependencyProperty property)
        => Set(target, property, (double)target.GetValue(property));

    public static void Fade(UIElement e, double to, double ms = 250, double delayMs = 0)
        => To(e, UIElement.OpacityProperty, to, ms, delayMs);

    /// <summary>Counts a readout up from zero on a 16 ms step.</summary>
    public static void CountUp(TextBlock text, int to, double ms = 800)
    {
        // With animations off or a zero target, write the final value at once and start no timer.
        if (!Enabled || to == 0) { text.Text = to.ToString(); return; }
        var clock = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            // Progress comes from elapsed time, not tick count, so late ticks don't stretch the
            // count; clamping to 1 makes the last tick write exactly to.
            var t = Math.Min(1, clock.ElapsedMilliseconds / ms);
            // Cubic ease-out: at t = 0.5, 1 - 0.5³ = 0.875, so counting to 100 shows 88.
            text.Text = ((int)Math.Round(to * (1 - Math.Pow(1 - t, 3)))).ToString();
            if (t >= 1) timer.Stop();
        };
        timer.Start();
    }

    /// <summary>
    /// Fractional milliseconds are truncated; when animations are off this completes at once.
    /// </summary>
    public static Task Wait(double ms) => Enabled ? Task.Delay((int)ms) : Task.CompletedTask;
}
