/*
 * Builds reusable pieces for the main window: looping keyframe animations, menu items and the
 * keyboard shortcuts for the connection tree. Key presses are turned into view-model commands, and
 * the tree's right padding is kept matched to its vertical scroll bar. Small nested helpers add
 * the rest: a card adapter for the tabs layer, a drag ghost drawn in an adorner, and two hover
 * animations that swap a calm storyboard for an eager one. One helper hooks the window's render
 * and close events, and another shows or hides tab context-menu items each time the menu opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Main;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.Views;

public partial class MainWindow
{
    /// <summary>
    /// Builds a keyframe animation that loops forever with linear steps between keys. Each At is a
    /// fraction of the cycle in the 0 to 1 range, so with length 2 a key at 0.5 lands at one
    /// second. No target is set, so the caller must call Storyboard.SetTarget and SetTargetProperty
    /// itself before adding it to a storyboard, as BulbAnimation.Flash does.
    /// </summary>
    internal static DoubleAnimationUsingKeyFrames PulseKeys(double length, params (double At, double Value)[] keys)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(length),
            RepeatBehavior = RepeatBehavior.Forever
        };
        // Keys are added in the order given, and every caller lists them in rising At order.
        foreach (var (at, value) in keys)
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(value, KeyTime.FromPercent(at)));
        return animation;
    }

    /// <summary>
    /// The handler unsubscribes itself, so it runs once for each time it is attached. Clearing the
    /// placement values returns the shared tree menu to its default or style placement, so the next
    /// opening is not pinned to the previous target.
    /// </summary>
    private void OnTreeMenuClosed(object? sender, RoutedEventArgs e)
    {
        _treeMenu.Closed -= OnTreeMenuClosed;
        _treeMenu.ClearValue(ContextMenu.PlacementTargetProperty);
        _treeMenu.ClearValue(ContextMenu.PlacementProperty);
    }

    // Keep padding-right in sync with scrollbar visibility so the right edge of the row
    // background and of the hover/selection selector reaches exactly to the scrollbar.
    private void UpdateTreeScrollBarGap()
    {
        // If no scroll viewer is found, the padding is left as it is.
        var sv = FindTreeChild<ScrollViewer>(Tree);
        if (sv is null) return;
        // The gap is reserved only while the scroll bar is shown. For example, with the bar
        // visible the right padding becomes TreeScrollBarGap; once the bar hides it drops to 0.
        double gap = sv.ComputedVerticalScrollBarVisibility == Visibility.Visible
                     ? TreeScrollBarGap
                     : 0.0;
        // Padding is assigned only when it differs, which avoids an extra layout pass on every
        // call.
        if (Tree.Padding.Right != gap)
            Tree.Padding = new Thickness(Tree.Padding.Left, Tree.Padding.Top, gap, Tree.Padding.Bottom);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Ignore while a node is being renamed inline (editor handles its own keys).
        if (_vm.SelectedItem is { IsEditing: true }) return;

        // A selected station uses its own key map instead of the tree-node commands below.
        if (_vm.SelectedItem is { IsStation: true })
        {
            ICommand? cmd = e.Key switch
            {
                Key.Enter    => _vm.StationOpenCommand,
                Key.Delete   => _vm.StationDeleteCommand,
                Key.F2       => _vm.StationRenameCommand,
                _ => null
            };
            // Only Enter passes a parameter: it opens the station with "desktop". Delete and F2
            // pass null.
            object? param  = e.Key == Key.Enter ? (object)"desktop" : null;
            // Unmapped keys return without setting Handled, so they keep routing to other
            // handlers.
            if (cmd is null) return;
            if (cmd.CanExecute(param)) cmd.Execute(param);
            // The key is consumed even when CanExecute refused it.
            e.Handled = true;
            return;
        }

        // Shift changes only the Enter key. Shift+Enter runs ConnectExternalCommand, and a plain
        // Enter runs ConnectCommand.
        ICommand? command = e.Key switch
        {
            Key.Enter => (Keyboard.Modifiers & ModifierKeys.Shift) != 0
                             ? _vm.ConnectExternalCommand
                             : _vm.ConnectCommand,
            Key.Delete => _vm.DeleteCommand,
            Key.F2     => _vm.RenameCommand,
            Key.F4     => _vm.EditNodeCommand,
            _ => (ICommand?)null
        };
        // Keys with no command fall through unhandled.
        if (command is null) return;
        // Disabled commands simply do nothing; the shortcut is still consumed.
        if (command.CanExecute(null)) command.Execute(null);
        e.Handled = true;
    }
/// <summary>
/// Creates a command menu item. The gesture text is only displayed and binds no key, and it is
/// empty when no gesture is given. An icon is made only when a glyph is given.
/// </summary>
internal static MenuItem Item(string header, ICommand command, object? parameter = null, string? gesture = null,
                                 string? glyph = null)
    {
        var m = new MenuItem
        {
            Header           = header,
            InputGestureText = gesture ?? "",
            Command          = command,
            CommandParameter = parameter,
            Icon             = glyph is null ? null : GlyphIcon(glyph)
        };
        return m;
    }

    /// <summary>
    /// Items are added in the order passed and may be any objects a menu accepts, such as menu
    /// items or separators.
    /// </summary>
    internal static MenuItem Submenu(string header, string glyph, params object[] items)
    {
        var m = new MenuItem { Header = header, Icon = GlyphIcon(glyph) };
        foreach (var i in items) m.Items.Add(i);
        return m;
    }

    /// <summary>
    /// Collapsed is used rather than Hidden, so a hidden control takes no layout space.
    /// </summary>
    internal static void Show(Control c, bool visible) => c.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Builds a menu item exactly as Item does, from the same parameters.
    /// </summary>
    internal static MenuItem Menu(string header, ICommand command, object? parameter = null,
                                 string? gesture = null, string? glyph = null)
    {
        var m = new MenuItem
        {
            Header           = header,
            InputGestureText = gesture ?? "",
            Command          = command,
            CommandParameter = parameter,
            Icon             = glyph is null ? null : GlyphIcon(glyph)
        };
        return m;
    }

    /// <summary>
    /// Like PulseKeys but with eased keyframes. It also sets the target and property path, so the
    /// result can go straight into a storyboard. The property is a path string such as
    /// "RenderTransform.Angle", resolved against the target when the storyboard begins.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames Pulse(double seconds, DependencyObject target, string property,
                                                       params (double At, double Value)[] keys)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(seconds),
            RepeatBehavior = RepeatBehavior.Forever
        };
        foreach (var (at, value) in keys)
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(value, KeyTime.FromPercent(at), new KeySpline(0.4, 0, 0.2, 1)));
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));
        return animation;
    }

    private void OnToolbarLoaded(object sender, RoutedEventArgs e) => Motion.PlayEntrance(MainGrid, 10);

    private void OnTabPreview(object sender, RoutedEventArgs e)
    {
        RestoreDetailTab();
    }

    /// <summary>
    /// State is saved only if no earlier handler has cancelled the close.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!e.Cancel) SaveWindowState();
    }

    /// <summary>
    /// The icon update is queued onto the dispatcher, so it runs on the window's thread whatever
    /// thread raised the change. _closed is checked when the queued work runs, because the window
    /// may close in between.
    /// </summary>
    private void OnStatusChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (!_closed) _vm.UpdateTreeIcons(); // icons follow connection state

    });

    /// <summary>Adapts a client card to what the tabs layer needs from one.</summary>
    private sealed class ClientCardAdapter : IClientCard
    {
        /// <summary>
        /// The wrapped card. Every interface member forwards to it directly.
        /// </summary>
        private readonly RDPConnManager.Wpf.Controls.ClientCardView _card;

        /// <summary>
        /// The card's events are raised again with the adapter as sender, so listeners receive the
        /// IClientCard they know about.
        /// </summary>
        public ClientCardAdapter(RDPConnManager.Wpf.Controls.ClientCardView card)
        {
            _card = card;
            card.TitleChanged   += (_, e) => TitleChanged?.Invoke(this, e);
            card.CloseRequested += (_, e) => CloseRequested?.Invoke(this, e);
        }

        public event EventHandler? TitleChanged;
        public event EventHandler? CloseRequested;

        public string ClientId                                => _card.ClientId;
        public bool IsDirty                                  => _card.IsDirty;
        public bool Save()                                   => _card.Save();
        public void ReloadAll(bool force = false)            => _card.ReloadAll(force);
        public void FocusName()                              => _card.FocusName();
        public void Reveal(string kind, string id, string? entityType = null, string? entityId = null) =>
            _card.Reveal(kind, id, entityType, entityId);
    }

    // A copy of the dragged row riding under the cursor. It lives in an adorner on the window
    // itself, so it can be laid out anywhere, not only inside the tree's bounds.
    private sealed class DragGhost : System.Windows.Documents.Adorner
    {
        /// <summary>
        /// A live view of the source row through a VisualBrush, so it shows the row as it currently
        /// renders.
        /// </summary>
        private readonly System.Windows.Shapes.Rectangle _image;
        /// <summary>
        /// The pointer's offset inside the row at drag start, kept so the ghost stays under the
        /// same spot of the row.
        /// </summary>
        private readonly System.Windows.Vector _grab;
        /// <summary>
        /// The last cursor position, in the adorned element's coordinates.
        /// </summary>
        private System.Windows.Point _at;

        public DragGhost(System.Windows.UIElement adorned, System.Windows.FrameworkElement source,
                         System.Windows.Vector grab) : base(adorned)
        {
            // Transparent to hit testing: the drop target must be the node *under* the ghost.
            IsHitTestVisible = false;
            _grab = grab;

            // Painted from the row itself through a visual brush.
            _image = new System.Windows.Shapes.Rectangle
            {
                Width  = source.ActualWidth,
                Height = source.ActualHeight,
                Fill   = new System.Windows.Media.VisualBrush(source)
                {
                    Stretch = System.Windows.Media.Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top
                },
                RadiusX = 4,
                RadiusY = 4
            };
            // Outlined in the indicator colour and slightly transparent so it reads as lifted off the list.
            _image.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Rcm.Indicator");
            _image.StrokeThickness = 1;
            // Registering the rectangle as a visual child works together with VisualChildrenCount
            // and GetVisualChild to get it rendered.
            AddVisualChild(_image);
            // Opacity applies to the whole adorner, stroke included.
            Opacity = 0.85;
        }

        /// <summary>
        /// Only the arrange step is invalidated, because the size never changes while dragging.
        /// </summary>
        public void MoveTo(System.Windows.Point point)
        {
            _at = point;
            InvalidateArrange();
        }

        /// <summary>
        /// There is exactly one child, so GetVisualChild returns the rectangle for any index.
        /// </summary>
        protected override int VisualChildrenCount => 1;
        protected override System.Windows.Media.Visual GetVisualChild(int index) => _image;

        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            _image.Measure(constraint);
            return _image.DesiredSize;
        }

        // Follows the cursor, keeping the grab point, offset ten pixels right and six down.
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            // For example, a cursor at (200, 150) with a grab of (30, 12) puts the ghost's
            // top-left corner at (180, 144).
            _image.Arrange(new System.Windows.Rect(
                new System.Windows.Point(_at.X - _grab.X + 10, _at.Y - _grab.Y + 6),
                new System.Windows.Size(_image.Width, _image.Height)));
            return finalSize;
        }
    }

    /// <summary>
    /// Holds a wand and up to three stars on a canvas, plus two storyboards that are swapped on
    /// hover. All fields are filled in by the code that creates it, and canvas must be set before
    /// Star is called.
    /// </summary>
    private sealed class SparkleAnimation
    {
        public Canvas canvas;
        public Canvas wand;
        /// <summary>
        /// Each star's path with its scale and rotate transforms, in the order Build expects.
        /// </summary>
        public (System.Windows.Shapes.Path node, ScaleTransform scale, RotateTransform spin)[] stars;
        public Storyboard eager;
        public Storyboard calm;
        /// <summary>
        /// Set only by Play. While it is enabled, leaving the pointer does not calm the animation.
        /// </summary>
        public DispatcherTimer? showTimer;
        public bool hovering;

        /// <summary>
        /// Draws a four-pointed star as four quadratic curves through points r from the centre on
        /// each axis. The curves bend toward control points set diagonally at waist = 0.22·r. For r
        /// = 10 the tips sit 10 out and the control points 2.2 out on both axes, giving thin
        /// points.
        /// </summary>
        public (System.Windows.Shapes.Path node, ScaleTransform scale, RotateTransform spin) Star(double cx, double cy, double r, Color color)
        {
            var waist = r * 0.22;
            // Invariant formatting keeps a dot as the decimal separator in every culture, which
            // Geometry.Parse requires.
            var star  = Geometry.Parse(FormattableString.Invariant(
                $"M{cx},{cy - r} Q{cx + waist},{cy - waist} {cx + r},{cy} Q{cx + waist},{cy + waist} {cx},{cy + r} Q{cx - waist},{cy + waist} {cx - r},{cy} Q{cx - waist},{cy - waist} {cx},{cy - r}Z"));
            // Freezing makes the geometry read-only, so it can be shared and rendered without
            // change tracking.
            star.Freeze();
            // Each star scales and turns about its own centre.
            var scale = new ScaleTransform(1, 1, cx, cy);
            var spin  = new RotateTransform(0, cx, cy);
            var node = new System.Windows.Shapes.Path
            {
                Data      = star,
                Fill      = Frozen(new SolidColorBrush(color)),
                RenderTransform = new TransformGroup { Children = { scale, spin } }
            };
            canvas.Children.Add(node);
            return (node, scale, spin);
        }

        /// <summary>
        /// Builds one cycle lasting seconds, in which every animation loops forever on its own. The
        /// wand needs a RenderTransform with an Angle, and the canvas an Effect with Opacity and
        /// BlurRadius, when the storyboard begins.
        /// </summary>
        public Storyboard Build(double seconds)
        {
            var flash = new Storyboard();
            // A brief wiggle with an overshoot and springy settle; it comes to rest upright so
            // the repeat has no jump at the end.
            flash.Children.Add(Pulse(seconds, wand, "RenderTransform.Angle",
                (0.0, 0), (0.78, 0), (0.82, -16), (0.87, 9), (0.91, -3), (0.95, 0), (1.0, 0)));
            // Each star twinkles on its own staggered schedule, then flares, grows and turns a
            // quarter turn near the end of the cycle.
            double[] baseAngle = { 0.00, 0.23, 0.47 };
            for (var i = 0; i < stars.Length; i++)
            {
                var star = stars[i];
                var b = baseAngle[i];
                // p is 0.85, 0.88 and 0.91 for the three stars, so the last flare ends at p + 0.09
                // = 1.00, inside the cycle. For star 1 (b = 0.23), the opacity dips at 0.215,
                // rises at 0.365, flares at 0.90 and settles at 0.96.
                var p = 0.85 + i * 0.03; // small per-star time jitter
                flash.Children.Add(Pulse(seconds, star.node, "Opacity",
                    (0.00, 0.75), (0.10 + b * 0.5, 0.30), (0.25 + b * 0.5, 0.80), (0.45 + b * 0.4, 0.35),
                    (0.70,         0.60), (p - 0.02,         0.40), (p + 0.02,         1.00), (p + 0.08, 0.75),
                    (1.0,          0.75)));
                // Both axes get identical keys, so the star grows evenly and peaks at 1.45 at p +
                // 0.03.
                foreach (var axis in new[] { "ScaleX", "ScaleY" })
                    flash.Children.Add(Pulse(seconds, star.node, $"RenderTransform.Children[0].{axis}",
                        (0.00, 0.85), (0.25 + b * 0.5, 0.70), (0.50 + b * 0.3, 0.90), (p - 0.02, 0.60),
                        (p + 0.03, 1.45), (p + 0.09, 0.85), (1.0, 0.85)));
                // The spin ends at 90 degrees. The star looks the same after a quarter turn, so
                // the snap back to 0 on repeat cannot be seen.
                flash.Children.Add(Pulse(seconds, star.node, "RenderTransform.Children[1].Angle",
                    (0.00, 0), (p - 0.02, 0), (p + 0.09, 90), (1.0, 90)));
            }
            // The glow blooms with the flare.
            flash.Children.Add(Pulse(seconds, canvas, "Effect.Opacity",
                (0.00, 0.35), (0.84, 0.35), (0.88, 0.95), (0.96, 0.35), (1.0, 0.35)));
            flash.Children.Add(Pulse(seconds, canvas, "Effect.BlurRadius",
                (0.00, 6), (0.84, 6), (0.88, 14), (0.96, 6), (1.0, 6)));
            return flash;
        }

        /// <summary>
        /// Each swap stops the other storyboard first. Both are begun controllable, because Stop on
        /// the canvas only affects storyboards begun that way.
        /// </summary>
        public void Calm()
        {
            eager.Stop(canvas);
            calm.Begin(canvas, isControllable: true);
        }

        public void Eager()
        {
            calm.Stop(canvas);
            eager.Begin(canvas, isControllable: true);
        }

        public void OnLoaded(object sender, RoutedEventArgs e) => Calm();

        /// <summary>
        /// Both storyboards and any pending timer are stopped, so nothing keeps running after the
        /// canvas leaves the tree.
        /// </summary>
        public void OnUnloaded(object sender, RoutedEventArgs e)
        {
            calm.Stop(canvas);
            eager.Stop(canvas);
            showTimer?.Stop();
        }

        public void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            hovering = true;
            Eager();
        }

        /// <summary>
        /// While a Play timer is running, leaving does not calm the animation; the timer's tick
        /// does that instead.
        /// </summary>
        public void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            hovering = false;
            if (showTimer is not { IsEnabled: true })
                Calm();
        }

        /// <summary>
        /// Each call replaces the timer. The old one is stopped first, so its tick cannot calm the
        /// animation early.
        /// </summary>
        public void Play()
        {
            Eager();
            // Keep the eager animation running for a fixed time, then calm down unless the
            // pointer is still over it.
            showTimer?.Stop();
            showTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.9) };
            showTimer.Tick += OnShowTimerTick;
            showTimer.Start();
        }

        public void OnShowTimerTick(object? sender, EventArgs e)
        {
            // The timer is one-shot: it stops on its first tick after 3.9 seconds.
            showTimer!.Stop();
            if (!hovering)
                Calm();
        }
    }

    private sealed class WindowLifetime
    {
        /// <summary>
        /// Guards the attach step, so it runs once even if ContentRendered is raised again.
        /// </summary>
        public bool attached;
        public Action clientNetChanged;
        public MainWindow window;

        public void OnContentRendered(object? sender, EventArgs e)
        {
            // Close the splash first so the main window comes to the front.
            RDPConnManager.Wpf.Services.SplashService.Hide();
            // The splash is hidden on every call, ahead of the guard.
            if (attached) return;
            attached = true;
            RDPConnManager.Wpf.Services.Features.AttachToMainWindow(window);
            window._vm.OnContentRendered();
        }

        public void OnClosed(object? sender, EventArgs e)
        {
            // Queued status updates check this flag and skip their work after close.
            window._closed = true;
            // Drop the service facade so nothing leaks past the window.
            RDPConnManager.Wpf.Services.LocalizationService.Api = null;
            // Unsubscribing needs the same delegate instance that was subscribed.
            ClientNetActions.Changed -= clientNetChanged;
            ClientNetActions.CloseSession();
        }
    }

    private sealed class BulbAnimation
    {
        public TextBlock bulb;
        public Storyboard calm;
        public Storyboard eager;

        /// <summary>
        /// Builds three looping animations on the bulb: its opacity, its glow opacity and its blur.
        /// With seconds = 4, the flickers fall at 2.64 s and 2.96 s, and the glow peaks at 3.2 s
        /// before settling by 3.68 s.
        /// </summary>
        public Storyboard Flash(double seconds)
        {
            var flash = new Storyboard();
            // The bulb flickers twice, then its glow blooms and settles.
            var opacity = PulseKeys(seconds,
                (0.0, 1), (0.62, 1), (0.66, 0.25), (0.70, 1), (0.74, 0.25), (0.80, 1), (1.0, 1));
            Storyboard.SetTarget(opacity, bulb);
            Storyboard.SetTargetProperty(opacity, new PropertyPath(UIElement.OpacityProperty));
            var glow = PulseKeys(seconds,
                (0.0, 0.5), (0.62, 0.5), (0.66, 0), (0.70, 0.9), (0.74, 0), (0.80, 1), (0.92, 0.5), (1.0, 0.5));
            Storyboard.SetTarget(glow, bulb);
            Storyboard.SetTargetProperty(glow, new PropertyPath("Effect.Opacity"));
            var blur = PulseKeys(seconds,
                (0.0, 6), (0.74, 6), (0.80, 14), (0.92, 6), (1.0, 6));
            Storyboard.SetTarget(blur, bulb);
            Storyboard.SetTargetProperty(blur, new PropertyPath("Effect.BlurRadius"));
            flash.Children.Add(opacity);
            flash.Children.Add(glow);
            flash.Children.Add(blur);
            return flash;
        }

        /// <summary>
        /// The calm storyboard starts when the bulb loads. It is begun controllable so the hover
        /// handlers can stop it.
        /// </summary>
        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            calm.Begin(bulb, isControllable: true);
        }

        // Stopped outright rather than rewound.
        public void OnUnloaded(object sender, RoutedEventArgs e)
        {
            calm.Stop(bulb);
            eager.Stop(bulb);
        }

        /// <summary>
        /// Hovering swaps calm for eager, and leaving swaps back.
        /// </summary>
        public void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            calm.Stop(bulb);
            eager.Begin(bulb, isControllable: true);
        }

        public void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            eager.Stop(bulb);
            calm.Begin(bulb, isControllable: true);
        }
    }

    /// <summary>Builds the tab context menu and shows only the items that apply to the tab it opened on.</summary>
    private sealed class TabMenuItems
    {
        public MainWindow window;
        public MainViewModel vm;
        public MenuItem reconnect;
        public MenuItem fullScreen;
        public MenuItem disconnect;
        public MenuItem record;
        public MenuItem share;

        /// <summary>
        /// Appends a plain command item to the window's tab menu and returns it, so the caller can
        /// keep it for later toggling.
        /// </summary>
        public MenuItem Add(string header, ICommand command)
        {
            var mi = new MenuItem { Header = header, Command = command };
            window._tabMenu.Items.Add(mi);
            return mi;
        }

        /// <summary>
        /// Runs on every opening, reading the state of the tab recorded in window._tabMenuTab.
        /// </summary>
        public void OnOpened(object sender, RoutedEventArgs e)
        {
            MainViewModel.TabMenuState state = vm.GetTabMenuState(window._tabMenuTab);
            // The connection items show only for session tabs.
            MenuItem[] connectionOps = [reconnect, fullScreen, disconnect, record];
            foreach (MenuItem mi in connectionOps)
                mi.Visibility = state.IsSession ? Visibility.Visible : Visibility.Collapsed;
            // Share additionally needs vm.IsApi to be true.
            share.Visibility = state.IsSession && vm.IsApi ? Visibility.Visible : Visibility.Collapsed;
            // The record item's header and glyph switch with the recording state, so one item both
            // starts and stops recording.
            record.Header = L.T(state.Recording ? "main.menu.stopRecording" : "main.menu.record");
            record.Icon = GlyphIcon(state.Recording ? "\uE73B" : "\uE7C8");
        }
    }
}
