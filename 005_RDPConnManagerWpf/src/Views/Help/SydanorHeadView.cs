/*
 * Animates a 24-pixel dog head inside a list item. Effects with timestamps (sway, landing hop,
 * bark, hover) are recorded by the event handlers, and each one calls Pulse. Pulse decides whether
 * anything is animating, repaints, and either runs the 33 ms frame timer or sleeps on a one-shot
 * wake timer until the next blink, glance or sway is due. OnRender derives the pose from the
 * current time and those timestamps. Loaded subscribes to the static Landed event and to the
 * parent item's mouse events, and Unloaded removes every subscription, which the static event
 * needs so that it does not keep heads alive.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>The dog's head in an item: blinks, glances, sways now and then, perks up on hover,
/// barks on a press and hops when <see cref="Land"/> is called.</summary>
internal sealed class SydanorHeadView : FrameworkElement
{
    /// <summary>
    /// Effect lengths in seconds: the landing hop, the bark, a sway, and the wiggle after the
    /// pointer enters.
    /// </summary>
    private const double LandTime = 0.9;
    private const double BarkTime = 0.65;
    private const double SwayTime = 1.8;
    private const double HoverActive = 1.6;

    /// <summary>Raised by <see cref="Land"/>.</summary>
    private static event Action? Landed;

    /// <summary>Makes every loaded head hop.</summary>
    public static void Land() => Landed?.Invoke();
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly System.Windows.Threading.DispatcherTimer _frames = new(System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds (33) };
    /// <summary>
    /// Used as a one-shot alarm: Wake restarts it with a new interval, and its tick calls Pulse,
    /// which stops or re-arms it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _wake = new();
    private readonly Random _random = new();

    /// <summary>
    /// Seeded from a per-instance Random, so several heads do not blink or glance in step.
    /// </summary>
    private DogBlinker _blink;
    private DogGlance _glance;
    private double _nextSway;
    /// <summary>
    /// Negative infinity marks an effect that has not run; Within treats it as not running.
    /// </summary>
    private double _swayStart = double.NegativeInfinity;
    private double _landStart = double.NegativeInfinity;
    private double _barkStart = double.NegativeInfinity;

    private double _hoverStart;
    private double _hoverEnd = double.NegativeInfinity;
    private bool _hover;
    /// <summary>
    /// Records the last Pulse result, so one more frame is drawn after an animation ends and the
    /// head returns to its resting pose.
    /// </summary>
    private bool _wasAnimating;
    /// <summary>
    /// The parent element supplies hover and press, so the whole item reacts and not just the small
    /// head.
    /// </summary>
    private UIElement? _item;
    private Popup? _bark;

    /// <summary>The clock the animation runs on: the stopwatch by default, an injected
    /// one in a preview.</summary>
    internal Func<double> Clock { get; set; }

    /// <summary>Set in a preview: no timers run, and the bark is drawn instead of shown
    /// in a popup.</summary>
    internal bool Simulated { get; set; }

    /// <summary>Follows the system's client-area animation setting; when set, the head
    /// neither sways on its own nor hops or shakes.</summary>
    internal bool ReducedMotion { get; set; } = !SystemParameters.ClientAreaAnimation;

    private double Now => Clock();

    public SydanorHeadView()
    {
        Width = Height = 24;
        Clock = () => _stopwatch.Elapsed.TotalSeconds;

        _blink = new DogBlinker (_random.Next(), settle: 0, wink: 1.5);
        _glance = new DogGlance (_random.Next(), settle: 0, min: 6, max: 13);
        // The first sway comes 8 to 14 seconds after the head is created.
        _nextSway = 8 + (_random.NextDouble() * 6);

        _frames.Tick += (_, _) => Pulse();
        _wake.Tick += (_, _) => Pulse();

        Loaded += (_, _) =>
        {
            Landed += OnLanded;
            _item = LogicalTreeHelper.GetParent (this) as UIElement ?? this;
            _item.MouseEnter += OnEnter;
            _item.MouseLeave += OnLeave;
            _item.PreviewMouseLeftButtonDown += OnPress;
            Pulse();
        };
        Unloaded += (_, _) =>
        {
            Landed -= OnLanded;
            _frames.Stop();
            _wake.Stop();
            if (_item is not null)
            {
                _item.MouseEnter -= OnEnter;
                _item.MouseLeave -= OnLeave;
                _item.PreviewMouseLeftButtonDown -= OnPress;
            }
            if (_bark is not null) _bark.IsOpen = false;
        };
    }

    internal void OnLanded()
    {
        _landStart = Now;
        Pulse();
    }

    private void OnEnter(object sender, MouseEventArgs e) => Hover (over: true);
    private void OnLeave(object sender, MouseEventArgs e) => Hover (over: false);
    private void OnPress(object sender, MouseButtonEventArgs e) => Bark();

    internal void Hover(bool over)
    {
        // Repeated enter or leave events are ignored, so the hover start time is not reset while
        // the pointer stays over the item.
        if (over == _hover) return;
        _hover = over;
        if (over)
            _hoverStart = Now;
        else
            _hoverEnd = Now;
        Pulse();
    }

    internal void Bark()
    {
        _barkStart = Now;
        // In a preview the bubble is drawn by OnRender instead of being opened as a popup.
        if (!Simulated) ShowBarkBubble();
        Pulse();
    }

    private void ShowBarkBubble()
    {
        // The popup is built on the first bark and reused after that.
        _bark ??= new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.Left,
            HorizontalOffset = -4,
            VerticalOffset = -2,
            AllowsTransparency = true,
            StaysOpen = true,
            IsHitTestVisible = false,
            Focusable = false,
            PopupAnimation = ReducedMotion ? PopupAnimation.None : PopupAnimation.Fade,
            Child = new System.Windows.Controls.Border
            {
                Background = SpaceDog.Solid (System.Windows.Media.Colors.White),
                BorderBrush = SpaceDog.Solid (BrandColors.Red),
                BorderThickness = new Thickness (1.5),
                CornerRadius = new CornerRadius (9),
                Padding = new Thickness (7, 1, 7, 2),
                Margin = new Thickness (2),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = L.T ("tutorial.sydanor.woof"),
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    Foreground = SpaceDog.Solid (BrandColors.Red)
                }
            }
        };
        _bark.IsOpen = true;

        // Close the bubble shortly after, unless a newer bark keeps it up.
        var close = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds (1.1) };
        close.Tick += (_, _) =>
        {
            close.Stop();
            if (Now - _barkStart >= 1 && _bark is not null) _bark.IsOpen = false;
        };
        close.Start();
    }

    /// <summary>Whether the head should animate: always in a preview, otherwise only while
    /// its window is shown and not minimized and the application has an active window.</summary>
    private bool Awake => Simulated || (Window.GetWindow (this) is { } window
            && window.IsVisible
            && window.WindowState != WindowState.Minimized
            && (Application.Current?.Windows.OfType<Window>().Any (w => w.IsActive) ?? false));

    /// <summary>Whether an animation that began at <paramref name="start"/> is still running
    /// at <paramref name="now"/>. A start in the future counts as not running.</summary>
    private static bool Within(double start, double now, double length)
    {
        // Example: with a start of 5 and a length of 0.65, a time of 5.5 counts as running, and
        // times of 4 or 5.7 do not.
        var since = now - start;
        // The 1e9 bound rejects a start far enough in the past to be meaningless, such as the
        // negative infinity of an effect that has not run yet.
        return since >= 0 && since < 1e9 && now - start < length;
    }

    /// <summary>
    /// Hover animates for 1.6 s after entering and fades for 0.3 s after leaving.
    /// </summary>
    private bool Animating(double now) =>
        _blink.Active (now) || _glance.Active (now) || Within (_swayStart, now, SwayTime)
        || Within (_landStart, now, LandTime) || Within (_barkStart, now, BarkTime)
        || (_hover && Within (_hoverStart, now, HoverActive)) || (!_hover && Within (_hoverEnd, now, 0.3));

    /// <summary>Repaints when needed and schedules the next wake-up.</summary>
    internal void Pulse()
    {
        var now = Now;

        // Nobody can watch him: look again in two seconds.
        if (!Awake)
        {
            _frames.Stop();
            Wake (2);
            return;
        }

        // Each sway schedules the next one 8.8 to 17.8 seconds after it starts; with reduced
        // motion, no sway is started.
        if (!ReducedMotion && now >= _nextSway)
        {
            _swayStart = now;
            _nextSway = now + SwayTime + 7 + (_random.NextDouble() * 9);
        }

        var animating = Animating (now);
        if (animating || _wasAnimating) InvalidateVisual();
        _wasAnimating = animating;

        // In a preview the caller drives the frames, so no timer is started.
        if (Simulated) return;

        if (animating)
        {
            _wake.Stop();
            if (!_frames.IsEnabled) _frames.Start();
            return;
        }

        _frames.Stop();
        // While idle, the head sleeps until the earliest due effect: with a blink due at 12.4 s
        // and the time at 10 s, it wakes in 2.4 s. The wait is at least 0.03 s, and Wake caps it
        // at 30 s.
        var next = Math.Min (_blink.Next, _glance.Next);
        if (!ReducedMotion) next = Math.Min (next, _nextSway);
        Wake (Math.Max (0.03, next - now));
    }

    private void Wake(double seconds)
    {
        _wake.Stop();
        _wake.Interval = TimeSpan.FromSeconds (Math.Min (seconds, 30));
        _wake.Start();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var now = Now;
        // Before layout ActualWidth and ActualHeight are 0, so the set size of 24 is used for a
        // preview drawn directly.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        var calm = ReducedMotion;

        var pose = new DogPose { Eyes = _blink.Eyes (now), Look = _glance.Look (now), Tongue = 2 };
        var lift = 0d;
        var turn = 0d;
        var compress = 0d;

        // The sin(πs) envelope makes the turn zero at both ends of the sway; at s = 0.25 the turn
        // is 7 × 0.707 ≈ 4.9 degrees.
        if (Within (_swayStart, now, SwayTime))
        {
            var s = (now - _swayStart) / SwayTime;
            turn += Math.Sin (s * Math.PI * 2) * 7 * Math.Sin (s * Math.PI);
            pose.HeadTilt = Math.Sin (s * Math.PI * 2) * 6;
        }

        // Hover eases in over 0.25 s and, after the pointer leaves, eases out over 0.3 s.
        var hover = _hover
            ? Ease.OutCubic ((now - _hoverStart) / 0.25)
            : Within (_hoverEnd, now, 0.3) ? 1 - Ease.OutCubic ((now - _hoverEnd) / 0.3) : 0;
        if (hover > 0)
        {
            pose.Ears = hover;
            pose.Happy = hover > 0.6;
            pose.Tongue = 2 + (6 * hover);
            // The wiggle swings at 16 rad/s, and its 9-degree amplitude falls linearly to zero
            // over HoverActive.
            if (_hover && Within (_hoverStart, now, HoverActive) && !calm)
                turn += Math.Sin ((now - _hoverStart) * 16) * 9 * (1 - ((now - _hoverStart) / HoverActive));
        }

        // The landing lifts the head in two bounces of up to 5 pixels (negative y is upward) and
        // squashes it, both fading out over 0.9 s; the ears start fully up and drop as it ends.
        if (Within (_landStart, now, LandTime))
        {
            var fresh = (now - _landStart) / LandTime;
            if (!calm)
            {
                lift -= Math.Abs (Math.Sin (fresh * Math.PI * 2)) * 5 * (1 - fresh);
                compress = Math.Max (0, Math.Cos (fresh * Math.PI * 4)) * 0.12 * (1 - fresh);
            }
            pose.Happy = true;
            pose.Ears = Math.Max (pose.Ears, 1 - fresh);
        }

        var barking = Within (_barkStart, now, BarkTime);
        if (barking)
        {
            // The mouth runs over the first 60% of the bark and the lift of up to 3.5 pixels over
            // the first 45%.
            var fresh = (now - _barkStart) / BarkTime;
            pose.Mouth = Ease.Hop (Math.Min (1, fresh / 0.6));
            pose.Ears = Math.Max (pose.Ears, Ease.Hop (fresh));
            pose.EyeScale = 1.15;
            if (!calm) lift -= Ease.Hop (Math.Min (1, fresh / 0.45)) * 3.5;
        }

        // While animating, the glow pulses between 0.1 and 1.0; at rest it holds at 0.55.
        var glow = Animating (now) ? 0.55 + (0.45 * Math.Sin (now * 8)) : 0.55;

        // The bubble is drawn before the transforms are pushed, so it does not turn or squash with
        // the head.
        if (Simulated && barking) DrawBarkBubble (dc, width, height, fresh: (now - _barkStart) / BarkTime);

        // Both transforms pivot on the bottom centre, so the head rocks and squashes on its base;
        // each push is matched by a Pop below.
        dc.PushTransform (new RotateTransform (turn, width / 2, height));
        dc.PushTransform (new ScaleTransform (1 + compress, 1 - compress, width / 2, height));
        SpaceDog.DrawHead (dc, new Rect (0, lift, width, height), now, pose, glow, icon: true);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>Draws the bark bubble beside the head, for previews where no
    /// <see cref="Popup"/> is shown.</summary>
    private static void DrawBarkBubble(DrawingContext dc, double width, double height, double fresh)
    {
        var text = new FormattedText (L.T ("tutorial.sydanor.woof"), L.Culture, FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface (new System.Windows.Media.FontFamily ("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            12, SpaceDog.Solid (BrandColors.Red), 1.0);
        // The bubble is placed to the left of the head at negative x, outside the element's own
        // bounds.
        var bubble = new Rect (-text.Width - 20, (height / 2) - 10, text.Width + 14, 19);

        // Opacity stays at 1 until 75% of the bark has passed, then fades; at 90% it is 0.4.
        dc.PushOpacity (Math.Min (1, (1 - fresh) * 4));
        dc.DrawRoundedRectangle (SpaceDog.Solid (System.Windows.Media.Colors.White), new System.Windows.Media.Pen (SpaceDog.Solid (BrandColors.Red), 1.5), bubble, 9, 9);
        dc.DrawText (text, new System.Windows.Point (bubble.X + 7, bubble.Y + 1.5));
        dc.Pop();
    }
}
