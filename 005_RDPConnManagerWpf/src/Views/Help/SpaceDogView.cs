/*
 * Hosts the full space dog drawing and repaints it about thirty times a second while the element
 * is visible and Animate is true. Each frame builds a DogPose from the elapsed time, the blink and
 * glance helpers and any recent Cheer call, then passes it to SpaceDog.Draw together with Tilt,
 * Thrust and Squash.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>A WPF host around the <c>SpaceDog.Draw</c> method, repainted at display pace
/// while it is visible and animated.</summary>
internal sealed class SpaceDogView : FrameworkElement
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// The 33 ms interval gives about 30 frames a second, and each tick only invalidates the
    /// visual.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new(System.Windows.Threading.DispatcherPriority.Render)
    { Interval = TimeSpan.FromMilliseconds (33)
    };

    private readonly DogBlinker _blink = new(Environment.TickCount, settle: 0, wink: 0.8);
    private readonly DogGlance _glance = new(Environment.TickCount + 1, settle: 0, min: 3, max: 7);
    /// <summary>
    /// Set when the system turns client-area animation off; it halves the tail swing and removes
    /// the hop.
    /// </summary>
    private readonly bool _calm = !SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// NaN makes every comparison in OnRender false, so no hop is drawn until Cheer is first
    /// called.
    /// </summary>
    private double _cheer = double.NaN;

    public SpaceDogView()
    {
        _timer.Tick += (_, _) => InvalidateVisual();
        // Animate is read only here and on Loaded, so changing it takes effect at the next load or
        // visibility change.
        IsVisibleChanged += (_, _) => _timer.IsEnabled = IsVisible && Animate;
        Unloaded += (_, _) => _timer.Stop();
        Loaded += (_, _) => _timer.IsEnabled = IsVisible && Animate;
    }

    public bool Animate
    {
        get;
        set;
    } = true;

    public bool Waving
    {
        get;
        set;
    } = true;

    public double Tilt
    {
        get;
        set;
    }

    public double Thrust
    {
        get;
        set;
    }

    public double Squash
    {
        get;
        set;
    }

    public double Time => _clock.Elapsed.TotalSeconds;

    public void Cheer() => _cheer = Time;

    protected override void OnRender(DrawingContext dc)
    {
        var now = Time;
        var since = now - _cheer;
        // A hop lasts 0.8 s from the last Cheer; calling Cheer again restarts it.
        var hopping = since >= 0 && since < 0.8;

        // About two seconds of eager waving, then a gentler wave for ever after.
        var attention = Math.Max (0, 1 - now / 2.2);

        // At 0 s attention is 1, so Wave is 1.0 and WaveSpeed 8; from 2.2 s on, attention is 0,
        // giving Wave 0.45 and WaveSpeed 6.
        var pose = new DogPose
        {
            Wave      = Waving ? (0.45 + 0.55 * attention) : 0,
            WaveSpeed = 6 + (2 * attention),
            Squash    = Squash,
            Breathe   = Waving,
            Eyes      = _blink.Eyes (now),
            Look      = _glance.Look (now) * 0.8,
            Tail      = Math.Sin (now * (hopping ? 16 : 6)) * (hopping ? 26 : 12) * (_calm ? 0.5 : 1.0),
            Ears      = Math.Max (0.4 * attention, hopping ? Ease.Hop (since / 0.8) : 0),
            Happy     = hopping && (since > 0.1),
            Mouth     = hopping ? Ease.Hop (since / 0.35) * 0.8 : 0,
            Hop       = hopping && !_calm ? Ease.Hop (since / 0.5) * 26 : 0
        };

        SpaceDog.Draw (dc, new Rect (0, 0, ActualWidth, ActualHeight), now, pose, Tilt, Thrust, flameSway: 0, calm: false);
    }
}
