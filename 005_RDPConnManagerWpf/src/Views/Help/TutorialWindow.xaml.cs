using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using RDPConnManager.Data;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// The help for a view shown as cartoon – a space dog flying between the
/// controls of a window and pointing at them.
/// </summary>
public partial class TutorialWindow : Window
{
    private const double IdleThrust = 0.2;
    private const double TypingDelay = 0.18;
    private const double CelebrateTime = 1.55;
    private const double CelebrateCalm = 0.9;

    private const int SWP_NOSIZE = 0x0001;
    private const int SWP_NOMOVE = 0x0002;
    private const int SWP_NOZORDER = 0x0004;
    private const int SWP_NOACTIVATE = 0x0010;

    private static readonly DogGag[] GagOrder = { DogGag.Bone, DogGag.ChaseTail, DogGag.Steam };

    private readonly AppConfig _config;
    private readonly IReadOnlyList<TutorialStep> _steps;
    private readonly Window _host;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    /// <summary>
    /// A fixed seed makes the particles and gags repeat identically from run to run.
    /// </summary>
    private readonly Random _random = new(11);
    private readonly List<Particle> _particles = new();
    private readonly DogBlinker _blinker = new(5, 0, 0.6);
    private readonly DogGlance _glance = new(9, 0, 3.5, 7);

    private SpotlightWindow? _spotlight;
    private int _index;
    private bool _begun;
    private bool _dragged;
    private bool _rendering;
    private TimeSpan _lastRenderingTime;
    private double _lastFrame = double.NaN;

    private Point _pos;
    private bool _velocityValid;
    private Point _flyFrom;
    private Point _flyTo;
    private double _flyStart = double.NaN;
    private double _flyDuration = 0.8;
    private double _arc = 60;
    private double _stepStart;
    private double _landedAt = double.NaN;
    private bool _textComplete;
    private bool _everLanded;
    private double[] _typing = Array.Empty<double>();
    private PointerSide? _pointTo;

    private Vector _velocity;
    private double _tilt;
    private double _thrust = 0.2;
    private double _sparkDebt;
    private double _smokeDebt;
    private Vector _starShift;
    private bool _burst;
    private double _launchAt = double.NaN;

    private DogPose _pose = new();
    private FlightTrick _trick;
    private int _tricks;
    private double _trickDir = 1;
    private EmoteKind _emote;
    private double _emoteAt = double.NaN;
    private DogGag _gag;
    private int _gags;
    private double _gagStart = double.NaN;
    private double _nextGag = double.NaN;
    private bool _stepGagDone;

    private double _celebrateStart = double.NaN;
    private ConfettiField? _finale;
    private double _dockStart = double.NaN;
    private Point _dockFromCenter;
    private Rect _dockTo;
    private bool _docked;
    private bool _userClose;
    private bool _closeNow;

    internal bool ReducedMotion { get; init; } = !SystemParameters.ClientAreaAnimation;

    public TutorialWindow(Window host,
                          AppConfig config,
                          IReadOnlyList<TutorialStep> steps)
    {
        InitializeComponent();
        _host = host;
        _config = config;
        _steps = steps;
        Clock = () => _stopwatch.Elapsed.TotalSeconds;
        Title = L.F("tutorial.window.title", ("name", "Sydanor Ping"));

        // The height is fitted to the step texts and both celebration texts.
        Height = TutorialScene.FitHeight(Width, Height, steps,
            [CelebrationDock, CelebrationStartup]);
        Scene.Owner = this;
        DisableCheck.IsChecked = !config.TutorialEnabled;

        PreviewKeyDown += OnKey;
        // A left press drags the window, like a title bar.
        Scene.MouseLeftButtonDown += (_, e) =>
        {
            // A click also completes the text being typed.
            _textComplete = true;
            if (Flying || Docking || Celebrating)
                return;

            var before = new Point(Left, Top);
            // DragMove throws InvalidOperationException when the left button is no longer down.
            // The press is then simply ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
            // Only a real move counts as dragging and keeps the dog where the user put it.
            if (new Point(Left, Top) != before)
            {
                _dragged = true;
                SyncPosition();
            }
            e.Handled = true;
        };
        Root.SizeChanged += (_, _) => UpdateClip();

        // Placed once the handle exists, before the window is first shown.
        SourceInitialized += (_, _) =>
        {
            // Moving the window here places it before the first frame is shown.
            if (!KeepLocation && !Simulated)
                MoveTo(StartPlace());
        };

        Loaded += (_, _) =>
        {
            if (KeepLocation)
                _pos = new Point(Left, Top);
            else if (Simulated)
                _pos = StartPlace();
            else
                SyncPosition();

            Go(0, fly: true);

            // Not while it stands still (a walkthrough), nor in the tests:
            // neither gets a display to draw onto.
            if (!KeepLocation && !Simulated)
            {
                _rendering = true;
                CompositionTarget.Rendering += OnRendering;
            }
        };
        _host.LocationChanged += HostMoved;
        _host.SizeChanged += HostMoved;
        Closed += (_, _) =>
        {
            if (_rendering)
                CompositionTarget.Rendering -= OnRendering;
            _rendering = false;
            _host.LocationChanged -= HostMoved;
            _host.SizeChanged -= HostMoved;
            _spotlight?.Close();
        };
    }

    public static TutorialWindow Show(Window host,
                                      AppConfig config,
                                      IReadOnlyList<TutorialStep> steps,
                                      Func<Rect?>? dock = null)
    {
        // The owner and the start position are set before Show, so the window opens in place.
        var window = new TutorialWindow(host, config, steps) { DockTarget = dock, Owner = host };
        var start = window.StartPlace();
        window.Left = start.X;
        window.Top = start.Y;
        window.Show();
        return window;
    }

    /// <summary>The walkthrough: the dog stays where the window was put
    /// instead of flying to each control.</summary>
    public bool KeepLocation { get; init; }

    /// <summary>Where to land once the tour is finished – the frame of the
    /// button the dog lives in.</summary>
    public Func<Rect?>? DockTarget { get; init; }

    public bool Docked => _docked;

    /// <summary>Arithmetic without a screen (the tests).</summary>
    internal bool Simulated { get; init; }
    internal Rect? SimulatedHost { get; init; }
    internal Func<double> Clock { get; set; }
    internal IReadOnlyList<TutorialStep> Steps => _steps;
    internal int Index => _index;
    internal double Now => Clock();

    internal bool Docking => !double.IsNaN(_dockStart);
    internal bool Flying => !double.IsNaN(_flyStart);

    /// <summary>After the last click: the dog celebrates – hops, spins and
    /// waves under confetti – before it docks or the window closes.</summary>
    internal bool Celebrating => !double.IsNaN(_celebrateStart);
    internal PointerSide? PointTo => Flying || Celebrating ? null : _pointTo;

    internal IReadOnlyList<Particle> Particles => _particles;
    internal Vector StarShift => _starShift;
    internal Point Position => _pos;
    internal Rect? SpotlightRect { get; private set; }
    internal ConfettiField? Finale => _finale;

    /// <summary>What the dog is doing right now. Stored, not recomputed: the
    /// rendering pass and the running face read the same pose.</summary>
    internal DogPose Pose => _pose;
    internal double DogTilt => _tilt;
    internal double DogThrust => _thrust;

    /// <summary>How far the flame leans against the sideways velocity.</summary>
    internal double FlameSway =>
        Math.Clamp(-_velocity.X * 0.006, -14, 14) * (ReducedMotion ? 0.4 : 1);

    internal (EmoteKind Kind, double Age) CurrentEmote => (_emote, Now - _emoteAt);

    /// <summary>Seconds after landing: the body squashes and straightens
    /// again, dying out within half a second.</summary>
    internal double DogSquash
    {
        get
        {
            var u = Now - _landedAt;
            // One full sine period over 0.45 s, damped by e^(−6u). At u = 0.45 the value is about
            // 0.07 of full, so it is cut to 0 there.
            return ReducedMotion || double.IsNaN(u) || u < 0 || u >= 0.45
                ? 0
                : Math.Sin(u / 0.45 * Math.PI * 2) * Math.Exp(-u * 6);
        }
    }

    /// <summary>The scene's current scale – 1, except while docking, when it
    /// shrinks toward the button.</summary>
    internal double ContentScale => FrameScale.ScaleX;

    /// <summary>Scale of the speech bubble: springs in after landing and
    /// shrinks away when the dog flies off.</summary>
    internal double BubbleScale
    {
        get
        {
            if (KeepLocation)
                return 1;
            // The celebration's bubble springs in afresh.
            if (Celebrating)
                return ReducedMotion ? 1 : Ease.Spring(Now - _celebrateStart);
            if (Flying)
                // Fades out as it leaves – only after the first landing.
                return _everLanded && !ReducedMotion
                    ? Math.Max(0, 1 - (Now - _flyStart) / 0.12)
                    : 0;
            return ReducedMotion
                ? 1
                : Ease.Spring(Now - (double.IsNaN(_landedAt) ? _stepStart : _landedAt));
        }
    }

    private static string CelebrationDock =>
        L.T("tutorial.celebration.dock");

    private static string CelebrationStartup =>
        L.T("tutorial.celebration.startup");

    internal string CelebrationText =>
        DockTarget == null ? CelebrationStartup : CelebrationDock;

    /// <summary>What has been typed so far.
    /// <see cref="TypingDelay"/> is waited out first – and while the dog is
    /// flying nothing has been typed at all, whatever the clock says.</summary>
    internal string ShownText(out bool cursor)
    {
        var text = _steps[_index].Text;
        cursor = false;
        if (_textComplete || KeepLocation)
            return text;

        // The schedule is rebuilt whenever its length no longer matches the text. This covers a
        // step whose text was changed or a schedule that was never made.
        if (_typing.Length != text.Length)
            _typing = TypingSchedule(text);

        // While flying, "since" is −1. The schedule starts at 0, so no character passes the test
        // and the text stays empty. After landing the count runs from the landing time, or from
        // the step start if the dog never flew, minus the typing delay.
        var since = Flying ? -1 : Now - (double.IsNaN(_landedAt) ? _stepStart : _landedAt)
                                  - (ReducedMotion ? 0 : TypingDelay);
        var shown = 0;
        while (shown < _typing.Length && _typing[shown] <= since) shown++;
        if (shown >= text.Length)
        {
            _textComplete = true;
            return text;
        }
        // The cursor toggles every third of a second: (int)(Now·3) changes three times a second,
        // and its parity decides.
        cursor = (int)(Now * 3) % 2 == 0;
        return text[..shown];
    }

    /// <summary>When each character appears, measured from the first: taking
    /// its time inside a sentence, and pausing after a full stop, comma,
    /// colon or dash – so a longer text reads as having been <em>paced</em>,
    /// at any length. Varied from position to position (the same on every
    /// machine), not sped up with every character.</summary>
    private static double[] TypingSchedule(string text)
    {
        var times = new double[text.Length];
        var at = 0.0;
        for (var i = 0; i < text.Length; i++)
        {
            times[i] = at;
            // Each character takes 0.0125 s scaled by a factor from 0.75 to 1.25. (i·7919 % 11)
            // gives 0 to 10, the same on every run. For i = 1 this is 7919 % 11 = 10, so the delay
            // is 0.0125 × 1.25 ≈ 0.0156 s.
            at += 0.0125 * (0.75 + 0.05 * (i * 7919 % 11));
            // The pause is added only when the punctuation is followed by a space, a newline or
            // the end of the text. So "3.5" or "a,b" is typed without stopping.
            if ((i + 1 < text.Length ? text[i + 1] : ' ') is '\n' or ' ')
                at += text[i] switch
                {
                    '.' or '!' or '?' => 0.30,
                    ',' or ':' or ';' => 0.12,
                    '–' or '—' => 0.10,
                    _ => 0.0,
                };
        }
        return times;
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // The first click finishes the sentence; it does not change the slide.
        if (!_textComplete && !KeepLocation)
        {
            _textComplete = true;
            Scene.InvalidateVisual();
            return;
        }
        if (_index == _steps.Count - 1)
            CloseToDock();
        else
            Go(_index + 1);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Go(_index - 1);

    private void Skip_Click(object sender, RoutedEventArgs e) => CloseToDock();

    private void Disable_Click(object sender, RoutedEventArgs e)
    {
        _config.TutorialEnabled = !(DisableCheck.IsChecked ?? false);
        try
        {
            _config.Save();
        }
        catch (IOException ex)
        {
            ErrorLog.Write("Samouczek – zapis ustawień", ex, source: "tutorial-save");
        }
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Escape ends the tour, like the Skip button.
            case Key.Escape:
                CloseToDock();
                break;
            case Key.Enter or Key.Space or Key.Right:
                if (Celebrating || Docking)
                    return;
                Next_Click(this, e);
                break;
            case Key.Left:
                if (_index <= 0 || Celebrating || Docking)
                    return;
                Go(_index - 1);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>The dog finishes its show back where it started – in its
    /// button – before the window goes, like a window closing animation.</summary>
    internal void CloseToDock()
    {
        _userClose = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The flag is read once and cleared, so a later Close from code is not taken for the
        // user's.
        var user = _userClose;
        _userClose = false;
        // The dog's own exit runs only when the user asked to close (Skip, Escape, Finish). It
        // also needs the dog not already docking or docked, no direct close requested, not the
        // walkthrough, and both windows visible. Any other close goes straight through.
        if (user && !_closeNow && !_docked && !Docking && !KeepLocation && IsVisible
            && _host is { IsVisible: true })
        {
            // On the last slide the dog celebrates first; it docks or closes
            // once the celebration is over.
            if (!Celebrating && _begun && _index == _steps.Count - 1)
            {
                e.Cancel = true;
                BeginCelebration();
                return;
            }
            // Skipped earlier: straight back into the button, if there is one.
            var dock = DockTarget?.Invoke();
            // A missing or zero-width button frame means there is nowhere to dock, so the window
            // just closes.
            if (dock is { Width: > 0 })
            {
                e.Cancel = true;
                BeginDock(dock.Value);
                return;
            }
        }
        base.OnClosing(e);
    }

    private void BeginCelebration()
    {
        _celebrateStart = Now;
        _flyStart = double.NaN;
        _gagStart = double.NaN;
        _textComplete = true;

        _spotlight?.Hide();
        SpotlightRect = null;
        // The buttons go: the tour has ended and must not be clicked again.
        Bottom.Visibility = Visibility.Collapsed;
        SetEmote(EmoteKind.Star, Now + 0.35);

        if (ReducedMotion)
            return;
        var dog = DogArea;
        _finale = ConfettiField.Burst(HostRect,
            ToScreen(new Point(dog.X + dog.Width / 2, dog.Y + dog.Height * 0.55)),
            Environment.TickCount);
        if (Simulated)
            return;
        try
        {
            new ConfettiWindow(_finale, HostToDevice) { Owner = _host }.Show();
            BringAboveSpotlight();
        }
        catch (InvalidOperationException)
        {
            // No application (no WPF context in the tests) – the close goes on.
        }
    }

    /// <summary>After the celebration: into the button, if its frame is
    /// still there – otherwise the window simply closes.</summary>
    private void FinishCelebration()
    {
        _celebrateStart = double.NaN;
        if (IsVisible && _host is { IsVisible: true }
            && DockTarget?.Invoke() is { Width: > 0 } dock)
        {
            BeginDock(dock);
            return;
        }
        // This makes the next OnClosing let the close through instead of starting another
        // animation.
        _closeNow = true;
        Close();
    }

    /// <summary>The way back to the button: the spotlight and the buttons of
    /// this window go off immediately, and the dog flies, shrinking, into the
    /// button's frame before the window closes.</summary>
    private void BeginDock(Rect dock)
    {
        _celebrateStart = double.NaN;
        _spotlight?.Hide();
        SpotlightRect = null;
        // The buttons go: the tour has ended and must not be clicked again.
        Bottom.Visibility = Visibility.Collapsed;
        _flyStart = double.NaN;
        _gagStart = double.NaN;
        var dog = WindowSize();
        _dockFromCenter = new Point(_pos.X + dog.Width / 2, _pos.Y + dog.Height / 2);
        _dockTo = dock;
        _dockStart = Now;
        // The flight home starts with a burst from the boots.
        _launchAt = Now;
        _burst = !ReducedMotion;

        Root.Clip = null;
        // A frozen brush cannot be changed, so the opacity is set only on an unfrozen one.
        if (!FrameBackground.IsFrozen)
            FrameBackground.Opacity = 1;
    }

    private void DockStep(double now)
    {
        // Docking lasts 0.8 s with a cubic ease-out. At p = 0.5 the eased value is already 1 −
        // 0.5³ = 0.875, so most of the way is covered early.
        var p = Math.Clamp((now - _dockStart) / 0.8, 0, 1);
        var eased = 1 - Math.Pow(1 - p, 3);
        var dog = WindowSize();

        // The scene shrinks toward the button: at its end it is not only in
        // the right place on screen but of the right size.
        var shrink = Math.Max(1, _dockTo.Height * 2.2) / Math.Max(1, ActualHeight);
        var scale = 1 + (shrink - 1) * eased;
        FrameScale.ScaleX = FrameScale.ScaleY = scale;
        // The dog sits off-centre, so its helmet – not the window's middle –
        // is what lands on the middle of the button.
        var head = (SpaceDog.BodyTransform(TutorialScene.DogRect(
                        new Size(ActualWidth, ActualHeight), true),
                        now, _tilt, 0, false).Transform(SpaceDog.HelmetCenter)
                    - new Point(ActualWidth / 2, ActualHeight / 2))
                   * scale * (dog.Width / Math.Max(1, ActualWidth));
        var target = new Point(_dockTo.X + _dockTo.Width / 2,
                               _dockTo.Y + _dockTo.Height / 2) - head;
        // The dog moves on a straight eased line, lifted by up to 50 px midway (sin p·π), so the
        // way home is a hop.
        var next = _dockFromCenter + (target - _dockFromCenter) * eased
                   - new Vector(0, Math.Sin(p * Math.PI) * 50);
        MoveTo(new Point(next.X - dog.Width / 2, next.Y - dog.Height / 2));

        // The frame fades away early, leaving only the dog.
        if (!FrameBackground.IsFrozen)
            FrameBackground.Opacity = Math.Max(0, 1 - p * 6);

        // Not to zero: a window that has not been visible for one frame does
        // not get shown at all by WPF.
        Opacity = p < 0.8 ? 1 : 1 - (p - 0.8) / 0.2 * 0.85;
        // The window closes only once p has reached 1.
        if (p < 1)
            return;

        _docked = true;
        // Back in its button – the same landing the button makes on its own.
        SydanorHeadView.Land();
        Close();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs frame)
        {
            // A second rendering in the same composition pass must not decay
            // the thrust a second time – or seed another frame's particles.
            if (frame.RenderingTime == _lastRenderingTime)
                return;
            _lastRenderingTime = frame.RenderingTime;
        }
        Advance();
    }

    /// <summary>One frame – time does the advancing, no calls of its own, so
    /// the engine can be rolled up to any moment at all (tests, headless
    /// rendering).</summary>
    internal void Advance()
    {
        var now = Now;
        // The real gap between the two frames, capped so a stall does not
        // make everything jump.
        var dt = double.IsNaN(_lastFrame) ? 1.0 / 60 : Math.Clamp(now - _lastFrame, 0, 0.1);
        _lastFrame = now;
        var pos = _pos;

        if (Simulated)
            _finale?.Update(dt);   // no confetti window there to drive it

        if (Docking)
            DockStep(now);

        // Once DockStep has set the docked flag, the window is closing, and nothing more may be
        // animated or drawn.
        if (_docked)
            return;

        if (Docking)
        {
            _thrust += (1.15 - _thrust) * (1 - Math.Exp(-dt * 12));  // full burn
            var forward = Math.Sign(_dockTo.X + _dockTo.Width / 2 - _dockFromCenter.X);
            _tilt += (forward * 20 * (ReducedMotion ? 0.4 : 1) - _tilt) * (1 - Math.Exp(-dt * 10));
        }
        else if (Celebrating)
        {
            // The celebration runs for a fixed time, shorter with reduced
            // motion, then the dog docks or the window closes.
            if (now - _celebrateStart >= (ReducedMotion ? CelebrateCalm : CelebrateTime))
            {
                FinishCelebration();
                // FinishCelebration may have closed the window already. The rest of the frame must
                // not touch it then.
                if (_closeNow)
                    return;
            }
        }

        if (Flying)
        {
            var p = Math.Clamp((now - _flyStart) / _flyDuration, 0, 1);
            MoveTo(FlightPoint(p));
            if (p >= 1)
                Land(now);
        }

        // While the dog is flying the text is not being typed, so it is not
        // advanced there.
        if (!_textComplete && !Flying && !Celebrating)
            ShownText(out _);

        UpdateGag(now);
        _pose = ComputePose(now);

        // The velocity comes only from the position, smoothed over the real
        // gap between the two frames.
        if (dt > 0)
        {
            var raw = _velocityValid ? (_pos - pos) / dt : new Vector(0, 0);
            // This is an exponential smoothing that does not depend on the frame rate. At 60
            // frames a second it takes about 1 − e^(−16/60) ≈ 23 % of the raw velocity each frame.
            // After a jump the raw velocity is zeroed instead, so the flame gets no kick.
            _velocity += (raw - _velocity) * (1 - Math.Exp(-dt * 16));
        }
        // From the second frame on, position differences count as real motion.
        _velocityValid = true;

        if (!Docking)
        {
            var speed = _velocity.Length;
            // How strongly the boots burn: more the faster the dog flies, and
            // more when it climbs; a steady low flame while it stands.
            var target = Flying
                ? 0.45 + 0.75 * Math.Min(1, speed / 1400) - Math.Min(0, _velocity.Y) / 4000
                : 0.2;
            var since = now - _launchAt;
            if (Flying && !ReducedMotion && since >= 0 && since < 0.35)
                target += 0.85 * (1 - since / 0.35);
            // During the celebration's hop the boots burn at full power.
            if (Celebrating && !ReducedMotion)
            {
                var finale = now - _celebrateStart;
                if (finale is > 0.12 and < 1)
                    target = 1;
            }
            // The flame rises fast (rate 16) and dies down slowly (rate 5), so a burst flares up
            // at once and fades out gently.
            _thrust += (target - _thrust) * (1 - Math.Exp(-dt * (target > _thrust ? 16 : 5)));

            // Banking: drifting right banks right.
            var roll = Flying ? Math.Clamp(_velocity.X * 0.011, -22, 22) * (ReducedMotion ? 0.4 : 1) : 0;
            _tilt += (roll - _tilt) * (1 - Math.Exp(-dt * 10));
        }

        if (!ReducedMotion)
        {
            // The drift of the starry sky is the opposite of where the dog is
            // going – the sky "stands still" while the dog "flies".
            _starShift -= _velocity * dt * 0.12;

            if (_burst)
            {
                _burst = false;
                EmitBurst();
            }
            EmitParticles(dt);
        }
        UpdateParticles(dt);

        Scene.InvalidateVisual();
    }

    private Point FlightPoint(double p)
    {
        // Ease-in-out; a hop over the way (sine).
        var eased = p < 0.5 ? 4 * p * p * p : 1 - Math.Pow(-2 * p + 2, 3) / 2;
        var arc = Math.Sin(p * Math.PI) * _arc;
        return new Point(
            _flyFrom.X + (_flyTo.X - _flyFrom.X) * eased,
            _flyFrom.Y + (_flyTo.Y - _flyFrom.Y) * eased - arc);
    }

    private void StartFlight(Point to)
    {
        _flyFrom = _pos;
        _flyTo = to;
        var distance = (to - _pos).Length;
        // The flight time grows with distance: 900 px gives 0.6 + 0.5 = 1.1 s. The result is kept
        // between 0.65 s and 1.15 s, so from about 990 px on every flight takes 1.15 s, plus 0.2 s
        // with a trick.
        _flyDuration = Math.Clamp(0.6 + distance / 1800, 0.65, 1.15);
        // The arc is 15 % of the distance, from 30 to 110 px. A 400 px flight rises 60 px, and
        // half that with reduced motion.
        _arc = Math.Clamp(distance * 0.15, 30, 110) * (ReducedMotion ? 0.5 : 1);

        _trick = FlightTrick.None;
        _trickDir = to.X >= _pos.X ? 1 : -1;
        if (!ReducedMotion && distance >= 360)
        {
            // Long flights alternate: the first gets a roll, the second a flip, and so on.
            _trick = _tricks++ % 2 == 0 ? FlightTrick.Roll : FlightTrick.Salto;
            _flyDuration += 0.2;
        }

        _flyStart = Now;
        // The flame has to be up as the dog leaves.
        _launchAt = Now;
        _burst = !ReducedMotion;
        _landedAt = double.NaN;
        _gagStart = double.NaN;

        _spotlight?.Hide();
        SpotlightRect = null;
    }

    private void Land(double now)
    {
        MoveTo(_flyTo);
        _flyStart = double.NaN;
        _landedAt = now;
        _everLanded = true;
        _nextGag = double.NaN;
        SetEmote(MoodEmote(Mood), now + 0.12);
        ShowSpotlight();

        if (!ReducedMotion)
        {
            // Dust while braking: at the boots, thrown out to both sides.
            var dog = DogArea;
            var matrix = SpaceDog.BodyTransform(dog, now, _tilt, 0, true);
            var center = matrix.Transform(new Point(0, 130));
            for (var i = 0; i < 16; i++)
            {
                var side = i % 2 == 0 ? 1 : -1;
                _particles.Add(new Particle
                {
                    Position = ToScreen(center) + new Vector(side * _random.NextDouble() * 18,
                                                             _random.NextDouble() * 4),
                    Velocity = new Vector(side * (40 + _random.NextDouble() * 90),
                                          -10 - _random.NextDouble() * 25),
                    Life = 0.5 + _random.NextDouble() * 0.35,
                    Size = 4 + _random.NextDouble() * 3,
                    Smoke = true,
                });
            }
        }
    }

    private Rect DogArea =>
        TutorialScene.DogRect(new Size(Math.Max(1, Scene.ActualWidth),
                                       Math.Max(1, Scene.ActualHeight)), Docking);

    /// <summary>Drawing coordinates → the window's own: the scene is centred
    /// and scaled from its middle, so the offset to the middle is kept.</summary>
    private Point ToScreen(Point scene)
    {
        var center = new Vector(ActualWidth / 2, ActualHeight / 2);
        // Example: scale 0.5 in a 440 × 320 window. Scene point (0, 0) goes to the window position
        // plus (220, 160) + (−220, −160) × 0.5 = (110, 80).
        return _pos + center + ((Vector)scene - center) * ContentScale;
    }

    internal Point FromScreen(Point screen)
    {
        var center = new Vector(ActualWidth / 2, ActualHeight / 2);
        return (Point)(center + (screen - _pos - center) / ContentScale);
    }

    private void EmitParticles(double dt)
    {
        var matrix = SpaceDog.BodyTransform(DogArea, Now, _tilt, _pose);
        // The flame bursts out backwards of the dog, wind behind.
        var back = matrix.Transform(new Vector(0, 1));
        // If the body transform squashes the backward direction to nothing, there is no direction
        // to emit along.
        if (back.Length < 1e-6)
            return;
        back.Normalize();
        var side = new Vector(-back.Y, back.X);

        var burning = Flying || Docking || _thrust > 0.6;
        // Particles are owed fractionally and emitted whole. At full thrust and 60 frames a second
        // that is 80/60 ≈ 1.33 sparks a frame, and the remainder carries over. Standing with a low
        // flame gives 3 sparks a second and no smoke.
        _sparkDebt += dt * (burning ? 80 * _thrust : 3);
        _smokeDebt += dt * (burning ? 36 * _thrust : 0);

        var scale = ContentScale;   // the flame shrinks along with the scene

        while (_sparkDebt >= 1)
        {
            _sparkDebt -= 1;
            var nozzle = ToScreen(matrix.Transform(SpaceDog.Nozzles[_random.Next(2)]));
            _particles.Add(new Particle
            {
                Position = nozzle + back * (6 + _random.NextDouble() * 18) * scale,
                Velocity = (back * (90 + _random.NextDouble() * 170)
                            + side * (_random.NextDouble() - 0.5) * 120) * scale,
                Life = 0.22 + _random.NextDouble() * 0.33,
                Size = (1.3 + _random.NextDouble() * 1.6) * Math.Max(0.5, scale),
            });
        }
        while (_smokeDebt >= 1)
        {
            _smokeDebt -= 1;
            var nozzle = ToScreen(matrix.Transform(
                SpaceDog.Nozzles[_random.Next(2)]));
            _particles.Add(new Particle
            {
                Position = nozzle + back * (24 + _random.NextDouble() * 20) * scale,
                // It drifts up a little – hot air keeps floating away.
                Velocity = (back * (30 + _random.NextDouble() * 50)
                            + side * (_random.NextDouble() - 0.5) * 40
                            + new Vector(0, -12)) * scale,
                Life = 0.6 + _random.NextDouble() * 0.5,
                Size = (3.5 + _random.NextDouble() * 3) * Math.Max(0.4, scale),
                Smoke = true,
            });
        }

        // The list is capped at 420, and the oldest particles at the front are dropped first.
        if (_particles.Count > 420)
            _particles.RemoveRange(0, _particles.Count - 420);
    }

    private void EmitBurst()
    {
        var matrix = SpaceDog.BodyTransform(DogArea, Now, _tilt, _pose);
        var back = matrix.Transform(new Vector(0, 1));
        if (back.Length < 1e-6)
            return;
        back.Normalize();
        var side = new Vector(-back.Y, back.X);
        var scale = ContentScale;

        // Both boots at once: a ring, a gust of sparks and a thick lump of
        // smoke from each.
        foreach (var nozzle in SpaceDog.Nozzles)
        {
            var source = ToScreen(matrix.Transform(nozzle));
            _particles.Add(new Particle
            {
                Position = source + back * 10 * scale,
                Life = 0.38,
                Size = 9 * scale,
                Ring = true,
            });
            for (var i = 0; i < 16; i++)
            {
                _particles.Add(new Particle
                {
                    Position = source + back * (4 + _random.NextDouble() * 10) * scale,
                    Velocity = (back * (220 + _random.NextDouble() * 320)
                                + side * (_random.NextDouble() - 0.5) * 420) * scale,
                    Life = 0.3 + _random.NextDouble() * 0.3,
                    Size = (1.8 + _random.NextDouble() * 1.6) * Math.Max(0.5, scale),
                });
            }
            for (var i = 0; i < 6; i++)
            {
                _particles.Add(new Particle
                {
                    Position = source + back * 16 * scale,
                    Velocity = (back * (50 + _random.NextDouble() * 80)
                                + side * (_random.NextDouble() - 0.5) * 260) * scale,
                    Life = 0.7 + _random.NextDouble() * 0.4,
                    Size = (5 + _random.NextDouble() * 3) * Math.Max(0.4, scale),
                    Smoke = true,
                });
            }
        }
    }

    private void UpdateParticles(double dt)
    {
        // The loop counts down so that RemoveAt does not skip the next element.
        for (var i = _particles.Count - 1; i >= 0; i--)
        {
            var particle = _particles[i];
            particle.Age += dt;
            if (particle.Age >= particle.Life)
            {
                _particles.RemoveAt(i);
                continue;
            }
            particle.Position += particle.Velocity * dt;
            // Air slows them down: sparks shoot off and stop, the smoke hangs
            // in the air longer.
            particle.Velocity *= Math.Exp(-dt * (particle.Smoke ? 1.6 : 2.4));
            if (!particle.Smoke && !particle.Ring)
                particle.Velocity += new Vector(0, 260 * dt);    // gravity pulls on the sparks only
        }
    }

    private DogMood Mood
    {
        get
        {
            var step = _steps[_index];
            if (step.Mood != DogMood.Auto)
                return step.Mood;
            if (_index == 0)
                return DogMood.Wave;
            if (_index == _steps.Count - 1)
                return DogMood.Proud;
            return step.Target is null ? DogMood.Happy : DogMood.Point;
        }
    }

    private static EmoteKind MoodEmote(DogMood mood) => mood switch
    {
        DogMood.Wave => EmoteKind.Bark,
        DogMood.Point => EmoteKind.Exclaim,
        DogMood.Curious => EmoteKind.Question,
        DogMood.Surprised => EmoteKind.Exclaim,
        DogMood.Happy => EmoteKind.Heart,
        DogMood.Proud => EmoteKind.Star,
        _ => EmoteKind.None,
    };

    private void SetEmote(EmoteKind kind, double at)
    {
        _emote = kind;
        _emoteAt = at;
    }

    private void UpdateGag(double now)
    {
        if (!double.IsNaN(_gagStart) && now - _gagStart >= GagLength(_gag))
            _gagStart = double.NaN;

        // The step's own gag first and ahead of everything else: a shorter
        // wait, and not more than once per step.
        var due = !_stepGagDone && _steps[_index].Steam;
        if (KeepLocation || Flying || Docking || Celebrating || _dragged ||
            (!due && (ReducedMotion || !_textComplete)))
            return;

        // The step's steam comes after 1.2 to 1.8 s. A random gag comes after 4 to 7 s.
        if (double.IsNaN(_nextGag))
            _nextGag = now + (due ? 1.2 + _random.NextDouble() * 0.6
                                  : 4 + _random.NextDouble() * 3);
        if (!double.IsNaN(_gagStart) || now < _nextGag)
            return;

        if (due)
        {
            _stepGagDone = true;
            _gag = DogGag.Steam;
        }
        else
        {
            _gag = GagOrder[_gags++ % GagOrder.Length];
        }
        _gagStart = now;
        // After a gag ends, the next one waits another 8 to 13 s.
        _nextGag = now + GagLength(_gag) + 8 + _random.NextDouble() * 5;
        SetEmote(_gag switch
        {
            DogGag.Bone => EmoteKind.Exclaim,
            DogGag.Steam => EmoteKind.Sweat,
            _ => EmoteKind.None,
        }, now + 0.15);
    }

    private static double GagLength(DogGag gag) => gag switch
    {
        DogGag.ChaseTail => 2.4,
        DogGag.Bone => 2.9,
        DogGag.Steam => 2.6,
        _ => 0,
    };

    private DogPose ComputePose(double now)
    {
        var reduced = ReducedMotion;
        var reach = reduced ? 0.5 : 1.0;
        var pose = new DogPose
        {
            Eyes = _blinker.Eyes(now),
            Breathe = !Flying && !Docking,
            // The tail wags all the time – up to 12 degrees.
            Tail = Math.Sin(now * 7) * 12 * reach,
        };

        if (Docking)
        {
            pose.Happy = true;
            pose.Ears = 0.8;
            pose.EarFlap = reduced ? 0 : Math.Sin(now * 30) * 6;
            pose.Tail = Math.Sin(now * 18) * 24 * reach;
            return pose;
        }

        if (Celebrating)
        {
            CelebratePose(pose, now, now - _celebrateStart);
            return pose;
        }

        if (Flying)
        {
            var p = Math.Clamp((now - _flyStart) / _flyDuration, 0, 1);
            pose.Ears = 0.75;
            pose.EarFlap = reduced ? 0 : Math.Sin(now * 32) * 7;
            pose.Mouth = 0.3;
            pose.Look = Math.Clamp(_velocity.X / 700, -1, 1);
            pose.LookUp = Math.Clamp(_velocity.Y / 900, -1, 1);
            pose.Tail = Math.Sin(now * 20) * 20 * reach;

            // The boots push off, then the body stretches in the flight.
            var departed = now - _launchAt;
            if (!reduced && departed >= 0 && departed < 0.22)
                pose.Squash = -0.7 * (1 - departed / 0.22);

            if (_trick != FlightTrick.None)
            {
                // The trick runs over p from 0.18 to 0.78, after take-off and before landing.
                var spin = Ease.Smooth((p - 0.18) / 0.6);
                if (_trick == FlightTrick.Roll)
                    pose.Roll = Math.Cos(spin * Math.PI * 2);
                else
                    pose.Spin = spin * 360 * _trickDir;
                if (spin is > 0.05 and < 0.95)
                {
                    pose.Happy = true;
                    pose.Mouth = 0.6;
                }
            }
            return pose;
        }

        var since = now - (double.IsNaN(_landedAt) ? _stepStart : _landedAt);
        pose.Squash = DogSquash;

        // Looks around once the text is complete.
        pose.Look = _textComplete ? _glance.Look(now) : 0;
        // The ears rise within 0.15 s of landing. From 0.3 s on they settle toward 0.25 at a rate
        // of 1.1 per second.
        pose.Ears = 0.25 + 0.75 * Math.Exp(-Math.Max(0, since - 0.3) * 1.1)
                          * Math.Min(1, since / 0.15);

        // The mouth moves while the text is being typed, once
        // <see cref="TypingDelay"/> has passed.
        if (!_textComplete && since > TypingDelay)
            pose.Mouth = 0.12 + 0.22 * Math.Abs(Math.Sin(now * 13));

        // Points at the control with its paw – reaching in, not shaking it.
        if (PointTo is not null || SpotlightRect is not null)
        {
            pose.Point = PointTo switch
            {
                PointerSide.Left => 180,
                PointerSide.Top => -90,
                PointerSide.Right => 0,
                PointerSide.Bottom => 90,
                _ => -135,     // at the spotlight, from the bottom right
            };
            // Short jabs rather than waving: presenting, not greeting.
            var phase = (since - 0.35) % 2.8;
            pose.PointJab = reduced || since < 0.35 ? 0
                : phase < 0.5 ? Ease.Hop(phase / 0.5) : 0;
        }

        switch (Mood)
        {
            case DogMood.Wave:
                pose.Wave = since < 2.6 ? 1 : 0.3;
                pose.WaveSpeed = since < 2.6 ? 9 : 5;
                if (since is > 0.12 and < 0.5)
                    pose.Mouth = Ease.Hop((since - 0.12) / 0.38);
                pose.Hop = reduced ? 0 : Ease.Hop((since - 0.08) / 0.45) * 22;
                pose.Tail = Math.Sin(now * 15) * 26 * reach;
                break;

            case DogMood.Curious:
                pose.HeadTilt = 15 * Ease.Smooth((since - 0.2) / 0.35) * (reduced ? 0.6 : 1);
                pose.Brows = 2;
                pose.Tail = Math.Sin(now * 5) * 10 * reach;
                break;

            case DogMood.Surprised:
                pose.EyeScale = +1.1 + 0.32 * Math.Exp(-Math.Max(0, since - 0.15) * 1.4)
                                         * Math.Min(1, since / 0.1);
                // The brows stay raised for 2.2 s after landing.
                pose.Brows = since < 2.2 ? 1 : 0;
                pose.Ears = Math.Max(pose.Ears, 0.9 * Math.Exp(-since * 0.6));
                if (since is > 0.1 and < 0.6 && !_textComplete)
                    pose.Mouth = Math.Max(pose.Mouth, 0.5);
                break;

            case DogMood.Happy:
                pose.Happy = since is > 0.1 and < 1.5;
                pose.Hop = reduced ? 0 : Ease.Hop((since - 0.15) / 0.42) * 18;
                pose.Tail = Math.Sin(now * 16) * 26 * reach;
                break;

            case DogMood.Proud:
                pose.Happy = since is > 0.1 and < 1.8;
                pose.Hop = reduced ? 0 : (Ease.Hop((since - 0.1) / 0.4)
                                          + 0.6 * Ease.Hop((since - 0.55) / 0.32)) * 18;
                pose.Tail = Math.Sin(now * 18) * 28 * reach;
                break;
        }

        if (!double.IsNaN(_gagStart))
            GagPose(pose, now, now - _gagStart);
        return pose;
    }

    private void CelebratePose(DogPose pose, double now, double u)
    {
        pose.Happy = u > 0.12;
        pose.Ears = 1;
        pose.Mouth = 0.55;
        pose.Wave = 1;
        pose.WaveSpeed = 12;
        pose.Tail = Math.Sin(now * 20) * 28 * (ReducedMotion ? 0.5 : 1);

        // The boots push off, the dog hops up and spins once, then lands with
        // a squash.
        if (ReducedMotion)
            return;
        // The takeoff squash lasts 0.15 s, which is the first half of a hop curve spanning 0.3 s.
        if (u < 0.15)
            pose.Squash = 0.7 * Ease.Hop(u / 0.3);
        pose.Hop = Ease.Hop((u - 0.15) / 0.85) * 40;
        // One full turn between 0.25 s and 0.85 s. The landing squash follows from 1 s to 1.35 s.
        pose.Spin = -Ease.Smooth((u - 0.25) / 0.6) * 360;
        if (u is >= 1 and < 1.35)
            pose.Squash = Math.Sin((u - 1) / 0.35 * Math.PI) * 0.6;
    }

    private void GagPose(DogPose pose, double now, double g)
    {
        pose.Point = null;
        // A gag takes over the body, so pointing and hopping stop while it runs.
        pose.Hop = 0;
        switch (_gag)
        {
            case DogGag.ChaseTail:
                if (g < 1.55)
                {
                    pose.Spin = Ease.Smooth(g / 1.55) * 720;   // two turns
                    pose.Look = 1;
                    pose.LookUp = 0.6;
                    pose.Tail = Math.Sin(now * 26) * 30;
                    pose.Ears = 0.9;
                    pose.EarFlap = Math.Sin(now * 28) * 8;
                    pose.Mouth = 0.45;
                }
                else
                {
                    pose.Dizzy = true;
                    pose.HeadTilt = Math.Sin((g - 1.55) * 9) * 10;
                    pose.Ears = 0.2;
                }
                break;

            case DogGag.Bone:
                var gone = (g - 0.25) / 0.9;
                if (g < 0.25)
                {
                    // The bone comes out of its mouth.
                    pose.Bone = new Point(27, 66 - g / 0.25 * 16);
                }
                else if (gone < 1)
                {
                    // It is tossed up and comes back down, spinning.
                    var x = 27 - 107 * gone;
                    var y = 50 - 84 * gone - 880 * gone * (1 - gone);
                    pose.Bone = new Point(x, y);
                    pose.BoneSpin = gone * 540;
                    pose.EyeScale = 1.35;
                    pose.Brows = 1;
                    pose.Mouth = 0.5;
                    pose.Look = Math.Clamp(x / 60, -1, 1);
                    pose.LookUp = Math.Clamp((y + 90) / 110, -1, 1);
                    pose.Ears = 1;
                }
                var caught = Ease.Smooth((gone - 0.45) / 0.45)
                             * (1 - Ease.Smooth((g - 2.35) / 0.4));
                // The arm swings from 160° up to 230° to catch the bone, and back down from 2.35 s
                // on.
                pose.LeftArm = 160 + 70 * caught;

                // The same bone is now <em>held</em> in its paw: it comes up
                // with the paw.
                if (gone >= 1 && g < 2.35)
                {
                    var angle = pose.LeftArm.Value * Math.PI / 180;
                    pose.Bone = new Point(-48 + Math.Cos(angle) * 50,
                                          4 + Math.Sin(angle) * 50);
                    pose.BoneSpin = 540 + Math.Sin((g - 1.15) * 10) * 8;
                    pose.Happy = true;
                    pose.Tail = Math.Sin(now * 20) * 28;
                    pose.Ears = 0.8;
                    // The heart is set only once; re-setting it every frame would restart its age.
                    if (_emote != EmoteKind.Heart)
                        SetEmote(EmoteKind.Heart, now);
                }
                break;

            case DogGag.Steam:
                var fogging = 1.0;
                var cleaning = 1.9;
                if (g < fogging)
                {
                    // The helmet fogs up, the dog looks around.
                    pose.Steam = g / fogging;
                    pose.Look = Math.Sin(g * 6) * 0.8;
                    pose.EyeScale = 1.15;
                }
                else if (g < cleaning)
                {
                    // The paw wipes it clear; the face is visible better and
                    // better.
                    pose.Steam = 1;
                    // The wipe runs from −1 to 1 over 0.9 s of the cleaning phase.
                    pose.SteamWipe = -1 + 2 * Ease.Smooth((g - fogging) / 0.9);
                    pose.RightArm = -118 + Math.Sin((g - fogging) * 16) * 22;
                }
                else
                {
                    // Clean again: the dog goes on as if nothing had happened.
                    pose.Happy = true;
                    pose.Tail = Math.Sin(now * 16) * 24;
                    if (_emote != EmoteKind.Note)
                        SetEmote(EmoteKind.Note, now);
                }
                break;
        }
    }

    /// <summary>Logical units → device pixels of the host's screen.</summary>
    private Matrix HostToDevice =>
        PresentationSource.FromVisual(_host)?.CompositionTarget is { } target
            ? target.TransformToDevice
            : Matrix.Identity;

    private void MoveTo(Point place)
    {
        _pos = place;
        if (KeepLocation || Simulated)
            return;
        var handle = new WindowInteropHelper(this).Handle;
        // Before the handle exists, Left and Top are the only way to place the window.
        if (handle == IntPtr.Zero)
        {
            Left = place.X;
            Top = place.Y;
            return;
        }
        // SetWindowPos takes device pixels, while the position is kept in WPF units, so it is
        // converted with the host screen's transform.
        var px = HostToDevice.Transform(place);
        SetWindowPos(handle, IntPtr.Zero,
                     (int)Math.Round(px.X), (int)Math.Round(px.Y), 0, 0,
                     SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    private void SyncPosition()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Without a handle or a native rectangle, it falls back to Left and Top. Unset values
        // (NaN) count as 0.
        if (Simulated || handle == IntPtr.Zero || !GetWindowRect(handle, out var rect))
        {
            _pos = new Point(double.IsNaN(Left) ? 0 : Left,
                             double.IsNaN(Top) ? 0 : Top);
            return;
        }
        var inverse = HostToDevice;
        inverse.Invert();
        _pos = inverse.Transform(new Point(rect.Left, rect.Top));
        // The position jumped, so the next frame must not read it as a velocity.
        _velocityValid = false;    // the jump would give the flame a kick
    }

    private Size WindowSize()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (!Simulated && handle != IntPtr.Zero && GetWindowRect(handle, out var rect)
            && rect.Right > rect.Left)
        {
            var inverse = HostToDevice;
            inverse.Invert();
            var size = inverse.Transform(new Vector(rect.Right - rect.Left,
                                                    rect.Bottom - rect.Top));
            return new Size(size.X, size.Y);
        }
        return new Size(ActualWidth > 0 ? ActualWidth : Width,
                        ActualHeight > 0 ? ActualHeight : Height);
    }

    private Rect HostRect => SimulatedHost
        ?? Tutorials.WindowRect(_host);

    private Rect WorkArea
    {
        get
        {
            var area = SimulatedHost;
            // In the tests the usable area is the host enlarged by 40 on each side.
            return area is { } simulated
                ? Rect.Inflate(simulated, 40, 40)
                : Tutorials.WorkArea(_host);
        }
    }

    /// <summary>Where the dog starts: centred at the bottom of the host,
    /// partly below its edge.</summary>
    private Point StartPlace()
    {
        var host = HostRect;
        var size = WindowSize();
        // A third of the window hangs below the host's bottom edge.
        return new Point(host.Left + (host.Width - size.Width) / 2,
                         host.Bottom - size.Height / 3);
    }

    /// <summary>A spotlight shown later would cover the dog, because the
    /// later topmost window wins. So the dog goes above again, without moving
    /// or being activated.</summary>
    private void BringAboveSpotlight()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero && !Simulated)
            SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0,
                         SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    private void UpdateClip()
    {
        if (Docking)
            return;
        const double corner = 18;
        Root.Clip = new RectangleGeometry(
            new Rect(0, 0, Root.RenderSize.Width, Root.RenderSize.Height), corner, corner);
    }

    private void HostMoved(object? sender, EventArgs e)
    {
        // The host has moved → the dog moves along and stands where its
        // control is now – otherwise the spotlight would land beside it.
        if (IsLoaded && !KeepLocation && !Docking && !Celebrating)
            Go(_index, fly: false);
    }

    private void Go(int index, bool fly = true)
    {
        // This is a new step if the index changes, or if it is the very first call, even for index
        // 0.
        var first = index != _index || !_begun;
        _begun = true;
        // Math.Clamp throws when the maximum is below the minimum, so the step list must not be
        // empty.
        _index = Math.Clamp(index, 0, _steps.Count - 1);
        BackButton.IsEnabled = _index > 0;
        NextText.Text = L.T(_index == _steps.Count - 1 ? "tutorial.button.finish" : "tutorial.button.next");
        NextGlyph.Text = _index == _steps.Count - 1 ? "\uE73E" : "\uE76C";
        SkipButton.Visibility = _index < _steps.Count - 1 ? Visibility.Visible : Visibility.Collapsed;

        if (fly)
        {
            _stepStart = Now;
            _landedAt = double.NaN;
            // Only the walkthrough shows each text complete at once.
            _textComplete = KeepLocation;
            _typing = TypingSchedule(_steps[_index].Text);
            _dragged = false;
            _gagStart = double.NaN;
            _nextGag = double.NaN;
            _stepGagDone = false;
            _emote = EmoteKind.None;
            // The step's own preparation – switching a tab, choosing an
            // entry – runs before its target is looked up.
            _steps[_index].Shown?.Invoke();
        }

        var target = _steps[_index].Target?.Invoke();
        var (place, side) = PlaceFor(target is { Width: > 0, Height: > 0 } ? target : null);

        // A dog the user has dragged keeps its place until the step changes.
        if (KeepLocation)
            _pointTo = side;
        else if (!_dragged || first)
        {
            _pointTo = side;
            // The dog flies only when it can be seen and the new place is more than 1 unit away.
            // Otherwise it is placed directly and counts as landed.
            if (fly && (IsVisible || Simulated) && (place - _pos).Length > 1)
                StartFlight(place);
            else if (Flying)
                _flyTo = place;  // already on the way – only the target has moved
            else
            {
                MoveTo(place);
                _velocityValid = false;
                if (fly)
                {
                    _landedAt = Now;
                    _everLanded = true;
                    SetEmote(MoodEmote(Mood), Now + 0.12);
                }
            }
        }

        if (!Flying)
            ShowSpotlight();

        // The walkthrough renders fewer frames than it updates – so the pose
        // is brought up to date with the slide right away.
        if (KeepLocation)
            _pose = ComputePose(Now);
        Scene.InvalidateVisual();
    }

    /// <summary>Where the dog stands, and which side of the control it is
    /// pointing from: east of the control if it fits, else south, west or
    /// north. Without a control the dog stands in the middle of the
    /// host.</summary>
    private (Point Place, PointerSide? Side) PlaceFor(Rect? target)
    {
        var screen = WorkArea;
        var window = WindowSize();

        if (target is not { } r)
        {
            var host = HostRect;
            var place = new Point(host.Left + (host.Width - window.Width) / 2,
                                  host.Top + (host.Height - window.Height) / 2);
            return (Confine(place, screen, window), null);
        }

        const double gap = 18;
        // The upper bound is never below the lower one, so a window taller or wider than the
        // screen is pinned to the top or left edge instead of making Clamp throw.
        var top = Math.Clamp(r.Top + r.Height / 2 - window.Height / 2,
                             screen.Top, Math.Max(screen.Top, screen.Bottom - window.Height));
        var left = Math.Clamp(r.Left + r.Width / 2 - window.Width / 2,
                              screen.Left, Math.Max(screen.Left, screen.Right - window.Width));
        var candidates = new[]
        {
            (new Point(r.Right + gap, top), PointerSide.Left),                // east – the usual place
            (new Point(left, r.Bottom + gap), PointerSide.Top),               // south, when the east is in the way
            (new Point(r.Left - gap - window.Width, top), PointerSide.Right), // west
            (new Point(left, r.Top - gap - window.Height), PointerSide.Bottom), // north
        };
        foreach (var (place, side) in candidates)
        {
            // The first place that fits wins, in the order east, south, west, north.
            if (!Fits(place, window, screen, r))
                continue;
            return (place, side);
        }
        // If none fits, the dog sits inside the control's bottom-right corner, pushed onto the
        // screen. It then has no pointing side.
        return (Confine(new Point(r.Right - window.Width - gap,
                                  r.Bottom - window.Height - gap), screen, window), null);

        static Point Confine(Point p, Rect screen, Size window) => new(
            Math.Clamp(p.X, screen.Left, Math.Max(screen.Left, screen.Right - window.Width)),
            Math.Clamp(p.Y, screen.Top, Math.Max(screen.Top, screen.Bottom - window.Height)));

        // On screen, and not covering the control; the host window itself is
        // no obstacle.
        static bool Fits(Point p, Size window, Rect screen, Rect r)
        {
            if (!screen.Contains(new Rect(p, window)))
                return false;
            return !new Rect(p, window).IntersectsWith(r);
        }
    }

    private void ShowSpotlight()
    {
        // && binds tighter than ||, so an invisible window is skipped only outside the tests.
        if (KeepLocation || !IsVisible && !Simulated || Docking || Celebrating)
            return;

        var target = _steps[_index].Target?.Invoke();
        // A tab that has just been switched to, or a list that fills up a
        // frame later: no control to shine on <em>yet</em> – and the old
        // spotlight cannot stay.
        if (target is not { Width: > 0, Height: > 0 })
        {
            _spotlight?.Hide();
            SpotlightRect = null;
            return;
        }
        SpotlightRect = target;
        if (Simulated)
            return;

        // A single spotlight window is created on first use and then reused.
        _spotlight ??= new SpotlightWindow { Owner = _host };
        _spotlight.Highlight(target.Value, HostToDevice);
        // The spotlight was just shown and would otherwise cover the dog.
        BringAboveSpotlight();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after,
                                            int x, int y, int cx, int cy, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>One spark, puff of smoke or ring, in window units.</summary>
    internal sealed class Particle
    {
        public Point Position;
        public Vector Velocity;
        public double Age;
        public double Life;
        public double Size;
        public bool Smoke;
        public bool Ring;
    }
}
