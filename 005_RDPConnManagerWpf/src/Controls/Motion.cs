using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// The program's motion: shared durations and easing, the entrance of panels and bars, and whether
/// animation runs at all (off when Windows turns client-area animation off, or in a remote session).
/// </summary>
public static class Motion
{
    public static readonly TimeSpan Normal = TimeSpan.FromMilliseconds(167);
    public static readonly TimeSpan Slow = TimeSpan.FromMilliseconds(333);
    public static readonly IEasingFunction Decelerate = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>False when the system asks for no animation.</summary>
    public static bool Enabled { get; private set; } = true;

    /// <summary>Reads the system setting now and whenever it changes.</summary>
    public static void Initialize(Application app)
    {
        Update();
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
            {
                app.Dispatcher.BeginInvoke(Update);
            }
        };
    }

    private static void Update() =>
        Enabled = SystemParameters.ClientAreaAnimation && !SystemParameters.IsRemoteSession;

    /// <summary>A random span up to the given seconds, so repeating timers don't tick in step.</summary>
    public static TimeSpan RandomSpan(double seconds) => TimeSpan.FromSeconds(Random.Shared.NextDouble() * seconds);

    /// <summary>Fades the element in while it rises by <paramref name="offset"/> pixels (a negative offset drops it in).</summary>
    public static void PlayEntrance(UIElement element, double offset = 8)
    {
        if (!Enabled)
        {
            return;
        }

        var shift = new TranslateTransform(0, offset);
        element.RenderTransform = shift;
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, Slow) { EasingFunction = Decelerate, FillBehavior = FillBehavior.Stop });
        shift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(offset, 0, Slow) { EasingFunction = Decelerate });
    }

    /// <summary>True when the content holds a native child window, which cannot be faded or moved by WPF.</summary>
    public static bool ContainsHwndHost(object? content)
    {
        if (content is HwndHost)
        {
            return true;
        }

        if (content is not DependencyObject node || node is not Visual)
        {
            return false;
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            if (ContainsHwndHost(VisualTreeHelper.GetChild(node, i)))
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// An idle wiggle: every <c>pace</c> seconds (with a little randomness) the transform swings by
    /// <c>amplitude</c> degrees and back, alternating sides, while the element is visible.
    /// </summary>
    public sealed class Reel : IDisposable
    {
        private readonly UIElement _target;
        private readonly RotateTransform _spin;
        private readonly Func<double> _amplitude;
        private readonly Func<double> _pace;
        private readonly DispatcherTimer _timer;
        private bool _left;

        public Reel(UIElement target, RotateTransform spin, Func<double> amplitude, Func<double> pace)
        {
            _target = target;
            _spin = spin;
            _amplitude = amplitude;
            _pace = pace;
            _timer = new DispatcherTimer { Interval = NextInterval() };
            _timer.Tick += (_, _) =>
            {
                Swing(_amplitude());
                _timer.Interval = NextInterval();
            };
            _timer.Start();
        }

        /// <summary>One livelier swing, at twice the amplitude.</summary>
        public void Spark() => Swing(_amplitude() * 2);

        /// <summary>Stops swinging and lets the transform rest at its own angle.</summary>
        public void Stop()
        {
            _timer.Stop();
            _spin.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        public void Dispose() => Stop();

        private TimeSpan NextInterval() => TimeSpan.FromSeconds(Math.Max(0.2, _pace())) + RandomSpan(0.3);

        private void Swing(double degrees)
        {
            if (!Enabled || !_target.IsVisible)
            {
                return;
            }

            _left = !_left;
            _spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(_spin.Angle, _spin.Angle + (_left ? -degrees : degrees), Normal)
            {
                AutoReverse = true,
                EasingFunction = Decelerate,
                FillBehavior = FillBehavior.Stop,
            });
        }
    }
}
