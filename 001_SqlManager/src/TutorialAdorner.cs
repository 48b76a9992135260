/*
 * Draws a guided tour over a root element: it dims everything except a padded, rounded hole around
 * the current step's target, and places a drawn, animated figure with a speech bubble beside that
 * hole. The constructor builds one Canvas layer that holds the figure and the bubble. Once the
 * adorner is loaded, it hooks the window's keys and size changes and calls Go(0). Go picks the
 * step, fills the bubble's text and invalidates layout. ArrangeOverride then finds the hole and
 * positions the figure and bubble, and OnRender paints the dim layer from that same hole. Finish
 * detaches the adorner and reports the "don't show" checkbox through the callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SqlManager;

/// <summary>
/// An animated mascot, a speech bubble and a spotlight hole over the element being explained.
/// </summary>
public sealed class TutorialAdorner : Adorner
{
    /// <summary>
    /// Layout sizes in device-independent pixels, shared by BuildMascot, ArrangeOverride and the
    /// bubble's fixed width.
    /// </summary>
    const double MascotWidth = 120, MascotHeight = 178, BubbleWidth = 400, Gap = 10, HolePadding = 6;

    readonly IReadOnlyList<TutorialStep> _steps;
    readonly Action<bool> _finished;
    readonly VisualCollection _visuals;
    FrameworkElement _mascot;
    readonly Border _bubble;
    readonly TextBlock _title, _text, _counter;
    readonly Button _back, _next;
    readonly CheckBox _dontShow;
    readonly Canvas _layer = new();
    int _index;
    /// <summary>
    /// Target bounds in root coordinates, inflated by HolePadding; null means no spotlight.
    /// ArrangeOverride sets it and OnRender reads it, so rendering uses the last arrange's value.
    /// </summary>
    Rect? _hole;

    public TutorialAdorner(UIElement root, IReadOnlyList<TutorialStep> steps, bool showAtStartup, Action<bool> finished)
        : base(root)
    {
        _steps = steps;
        _finished = finished;
        // The layer is the adorner's only visual child, so every other element lives inside it.
        _visuals = new VisualCollection(this) { _layer };
        _mascot = BuildMascot();
        _layer.Children.Add(_mascot);

        _title = new TextBlock { FontSize = 15.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Resource references follow theme swaps automatically, unlike the figure, whose colours
        // are fixed when it is built.
        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), LineHeight = 19 };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        _counter = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5 };
        _counter.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        _back = new Button { Content = "Wstecz", Style = Application.Current.TryFindResource("ToolButton") as Style, Margin = new Thickness(0, 0, 4, 0) };
        _back.Click += (_, _) => Go(_index - 1);
        _next = new Button { Content = "Dalej", Style = Application.Current.TryFindResource("PrimaryButton") as Style, MinWidth = 90 };
        _next.Click += (_, _) => Go(_index + 1);
        var close = new Button
        {
            Content = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 10 },
            Style = Application.Current.TryFindResource("ToolButton") as Style, ToolTip = "Zamknij samouczek (Esc)",
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(6)
        };
        close.Click += (_, _) => Finish();
        _dontShow = new CheckBox
        {
            Content = new TextBlock { Text = "Nie pokazuj przy starcie" },
            IsChecked = !showAtStartup, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
            ToolTip = "Samouczek można zawsze uruchomić ponownie: Narzędzia › Samouczek"
        };

        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(_title);
        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        var nav = new StackPanel { Orientation = Orientation.Horizontal };
        nav.Children.Add(_back);
        nav.Children.Add(_next);
        DockPanel.SetDock(nav, Dock.Right);
        buttons.Children.Add(nav);
        buttons.Children.Add(_counter);
        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(_text);
        content.Children.Add(buttons);
        var separator = new Border { Height = 1, Margin = new Thickness(0, 12, 0, 8), Opacity = .6 };
        content.Children.Add(separator);
        separator.SetResourceReference(Border.BackgroundProperty, "BorderSoftBrush");
        content.Children.Add(_dontShow);

        _bubble = new Border
        {
            Width = BubbleWidth,
            Child = content,
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1.5),
            Padding = new Thickness(18, 14, 14, 12),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .35 }
        };
        _bubble.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _bubble.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        _layer.Children.Add(_bubble);

        Focusable = true;
        // The first step is shown only after load, when the targets have layout sizes that IsShown
        // can test.
        Loaded += (_, _) =>
        {
            if (Window.GetWindow(this) is { } w)
            {
                // PreviewKeyDown on the window catches arrows, Enter and Esc before the focused
                // control can consume them.
                w.PreviewKeyDown += OnKey;
                // The layer is measured against the window, so resizing it has to re-arrange too.
                w.SizeChanged += OnWindowChanged;
            }
            Go(0);
        };
        Unloaded += (_, _) =>
        {
            // The window is found through AdornedElement because this adorner has already left the
            // tree once Finish removes it.
            if (Window.GetWindow(AdornedElement) is { } w)
            {
                w.PreviewKeyDown -= OnKey;
                w.SizeChanged -= OnWindowChanged;
            }
        };
        // Finish drops this subscription; OnThemeChanged rebuilds the figure so its
        // theme-dependent colours update.
        ThemeManager.Changed += OnThemeChanged;
    }

    /// <summary>
    /// Moves to a step. Any index past the end finishes the tour, and a negative index clamps to 0.
    /// Interior steps whose target exists but isn't shown are skipped in the direction of travel,
    /// but the first and last steps are always shown. For example, with 5 steps, going forward from
    /// 1 to 2 when steps 2 and 3 are hidden stops at 4, the last step.
    /// </summary>
    void Go(int index)
    {
        if (index >= _steps.Count)
        {
            Finish();
            return;
        }

        index = Math.Max(0, index);
        // The direction is judged before _index is updated, so Go(0) on the first load counts as
        // forward.
        var step = index >= _index ? 1 : -1;
        while (index > 0 && index < _steps.Count - 1)
        {
            var target = _steps[index].Target();
            // A null target marks a window-level step, which is always shown.
            if (target is null || IsShown(target))
            {
                break;
            }
            index += step;
        }
        _index = index;
        var s = _steps[index];
        _title.Text = s.Title;
        _text.Text = s.Text;
        _counter.Text = $"{index + 1} / {_steps.Count}";
        _back.Visibility = index == 0 ? Visibility.Hidden : Visibility.Visible;
        // The button label changes for the last step and for the first step; the last step's Next
        // click finishes, through the index >= Count check.
        _next.Content = index == _steps.Count - 1 ? "Zakończ" : index == 0 ? "Zaczynamy" : "Dalej";
        InvalidateArrange();
        InvalidateVisual();
        _next.Focus();
    }

    /// <summary>
    /// Both visibility and a non-zero actual size are needed, since an element can report IsVisible
    /// while collapsed to zero by layout.
    /// </summary>
    static bool IsShown(FrameworkElement e) => e.IsVisible && e.ActualWidth > 0 && e.ActualHeight > 0;

    /// <summary>
    /// Unsubscribes, removes itself from the adorner layer and then reports the checkbox state; the
    /// Unloaded handler then unhooks the window events.
    /// </summary>
    void Finish()
    {
        ThemeManager.Changed -= OnThemeChanged;
        AdornerLayer.GetAdornerLayer(AdornedElement)?.Remove(this);
        _finished(_dontShow.IsChecked == true);
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Finish();
                e.Handled = true;
                break;
            case Key.Right or Key.Enter:
                Go(_index + 1);
                e.Handled = true;
                break;
            case Key.Left:
                // Left on the first step does nothing but is still marked handled, so the key
                // doesn't reach the focused control.
                if (_index > 0)
                {
                    Go(_index - 1);
                }
                e.Handled = true;
                break;
        }
    }

    void OnWindowChanged(object sender, SizeChangedEventArgs e)
    {
        InvalidateArrange();
        InvalidateVisual();
    }

    void OnThemeChanged()
    {
        // The new figure is inserted at index 0 so it stays beneath the bubble, because Canvas
        // draws its children in order.
        _layer.Children.Remove(_mascot);
        var fresh = BuildMascot();
        _layer.Children.Insert(0, fresh);
        _mascot = fresh;
        InvalidateArrange();
        InvalidateVisual();
    }

    protected override int VisualChildrenCount => _visuals.Count;
    protected override Visual GetVisualChild(int index) => _visuals[index];

    protected override Size MeasureOverride(Size constraint)
    {
        _layer.Measure(constraint);
        // The adorner claims the adorned element's full size, so the dim layer covers all of it.
        return AdornedElement.RenderSize;
    }

    protected override Size ArrangeOverride(Size size)
    {
        _layer.Arrange(new Rect(size));
        // The bubble is measured at its fixed width with unlimited height to learn how tall its
        // wrapped text makes it.
        _bubble.Measure(new Size(BubbleWidth, double.PositiveInfinity));
        var bubbleHeight = _bubble.DesiredSize.Height;
        var clusterWidth = MascotWidth + Gap + BubbleWidth;
        // The figure and bubble form one cluster, BubbleWidth+MascotWidth+Gap = 530 wide and as
        // tall as the taller of the two.
        var cluster = Math.Max(MascotHeight, bubbleHeight);

        _hole = null;
        if (_index < _steps.Count)
        {
            var target = _steps[_index].Target();
            if (target is not null && IsShown(target))
            {
                try
                {
                    // The target's own bounds are mapped into the adorned element's coordinates so
                    // the hole and the layout share one space.
                    var rect = target.TransformToAncestor(AdornedElement).TransformBounds(new Rect(target.RenderSize));
                    rect.Inflate(HolePadding, HolePadding);
                    _hole = rect;
                }
                catch (InvalidOperationException)
                {
                    // No common ancestor (e.g. the tab is not in this tree) — treated as the window-level step.
                }
            }
        }

        double mascotY, x;
        if (_hole is { } h)
        {
            // Prefers the space below the hole and then above it, each with a 14 px gap and an 8
            // px edge margin. Otherwise it centres the cluster on the hole vertically, clamped to
            // the window. Example: hole bottom 140, cluster 178, height 800 gives 140+14+178 = 332
            // ≤ 792, so the cluster sits at y 154.
            mascotY = h.Bottom + Gap * 1.4 + cluster <= size.Height - 8
                ? h.Bottom + Gap * 1.4
                : h.Top - Gap * 1.4 - cluster >= 8
                    ? h.Top - Gap * 1.4 - cluster
                    : Math.Clamp(h.Top + (h.Height - cluster) / 2, 8, Math.Max(8, size.Height - cluster - 8));
            // When the cluster fits below or above, it aligns with the hole's left edge, clamped
            // inside the width. Otherwise it goes right of the hole with a 16 px gap, or else to
            // its left, but never past x 8.
            x = h.Bottom + Gap * 1.4 + cluster <= size.Height - 8 || h.Top - Gap * 1.4 - cluster >= 8
                ? Math.Clamp(h.Left, 8, Math.Max(8, size.Width - clusterWidth - 8))
                : h.Right + Gap * 1.6 + clusterWidth <= size.Width - 8
                    ? h.Right + Gap * 1.6
                    : Math.Max(8, h.Left - Gap * 1.6 - clusterWidth);
        }
        else
        {
            x = (size.Width - clusterWidth) / 2;
            mascotY = (size.Height - cluster) / 2;
        }

        Canvas.SetLeft(_mascot, x);
        // The figure is bottom-aligned within the cluster height.
        Canvas.SetTop(_mascot, mascotY + cluster - MascotHeight);
        Canvas.SetLeft(_bubble, x + MascotWidth + Gap);
        // The bubble is vertically centred in the cluster and lifted by Gap. Example: cluster 178,
        // bubble 150 and y 154 give 154+14-10 = 158.
        Canvas.SetTop(_bubble, mascotY + Math.Max(0, (cluster - bubbleHeight) / 2) - Gap);
        return size;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The dim layer with a hole over the element.
        Geometry full = new RectangleGeometry(new Rect(AdornedElement.RenderSize));
        Geometry geometry = full;
        if (_hole is { } h)
        {
            var spot = new RectangleGeometry(h, 8, 8);
            // Excluding the rounded spot from the full rectangle leaves a transparent hole that
            // the target shows through.
            geometry = new CombinedGeometry(GeometryCombineMode.Exclude, full, spot);
        }
        // The dim layer is more opaque in the dark theme.
        var dim = new SolidColorBrush(Color.FromArgb(ThemeManager.IsDark ? (byte)175 : (byte)110, 0, 0, 0));
        dc.DrawGeometry(dim, null, geometry);
        if (_hole is { } r)
        {
            var accent = ThemeManager.Brush("AccentBrush");
            // The outline uses the same corner radius as the cut-out, so it traces the hole's
            // edge.
            dc.DrawRoundedRectangle(null, new Pen(accent, 2.5), r, 8, 8);
        }
    }

    /// <summary>
    /// Builds a fresh 120×178 vector figure with its own running animations. The outline colour and
    /// accent are read from the current theme at build time, which is why a theme change calls this
    /// again.
    /// </summary>
    static FrameworkElement BuildMascot()
    {
        var line = ThemeManager.IsDark ? new SolidColorBrush(Color.FromRgb(232, 236, 242)) : new SolidColorBrush(Color.FromRgb(31, 41, 55));
        var yellow = new SolidColorBrush(Color.FromRgb(246, 201, 69));
        var yellowShade = new SolidColorBrush(Color.FromRgb(201, 150, 26));
        var skin = new SolidColorBrush(Color.FromRgb(255, 227, 200));
        var accent = ThemeManager.Brush("AccentBrush");

        var canvas = new Canvas { Width = MascotWidth, Height = MascotHeight };

        // Local helper for round-capped lines that default to the theme outline brush and a width
        // of 4.
        Line B(double x1, double y1, double x2, double y2, Brush? b = null, double w = 4) => new()
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = b ?? line, StrokeThickness = w, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };

        canvas.Children.Add(B(60, 118, 44, 168));
        canvas.Children.Add(B(60, 118, 76, 168));
        canvas.Children.Add(B(44, 168, 34, 170));
        canvas.Children.Add(B(76, 168, 86, 170));
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M 50,64 L 70,64 L 74,104 L 46,104 Z"),
            Fill = accent, Stroke = line, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round
        });

        canvas.Children.Add(B(60, 100, 60, 118));

        canvas.Children.Add(B(52, 70, 34, 100));
        var staffTop = new Canvas();
        staffTop.Children.Add(B(68, 70, 90, 46));
        staffTop.Children.Add(B(90, 46, 98, 30));
        // The rotation pivots at (68,70), where the lines in staffTop start, so the animated angle
        // swings them around that point.
        var staffRotate = new RotateTransform(0, 68, 70);
        staffTop.RenderTransform = staffRotate;
        canvas.Children.Add(staffTop);

        var head = new Ellipse { Width = 40, Height = 42, Fill = skin, Stroke = line, StrokeThickness = 3 };
        Canvas.SetLeft(head, 40);
        Canvas.SetTop(head, 22);
        canvas.Children.Add(head);

        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M 39,36 L 26,22 L 41,24 L 31,4 L 47,17 L 47,-6 L 56,13 L 61,-10 L 65,12 L 74,-6 L 73,15 L 89,3 L 80,22 L 95,21 L 81,35 C 80,24 72,18 60,18 C 48,18 40,25 39,36 Z"),
            Fill = yellow, Stroke = yellowShade, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Miter
        });

        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M 39,40 C 38,25 48,18 60,18 C 72,18 82,25 81,40 L 77,32 L 73,38 L 69,29 L 65,36 L 61,27 L 57,35 L 53,27 L 49,36 L 45,29 L 42,38 Z"),
            Fill = yellow, Stroke = yellowShade, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round
        });

        foreach (double x in new[] { 52, 66 })
        {
            var dot = new Ellipse { Width = 4.5, Height = 5.5, Fill = new SolidColorBrush(Color.FromRgb(31, 41, 55)) };
            Canvas.SetLeft(dot, x - 2);
            Canvas.SetTop(dot, 42);
            canvas.Children.Add(dot);

            var cheek = new Ellipse { Width = 6, Height = 3.5, Fill = new SolidColorBrush(Color.FromArgb(112, 244, 122, 122)) };
            // The cheek sits 7 px left of the left dot (x < 60) and 1 px right of the right dot.
            Canvas.SetLeft(cheek, x - (x < 60 ? 7 : -1));
            Canvas.SetTop(cheek, 50);
            canvas.Children.Add(cheek);
        }
        var eyeLine = new SolidColorBrush(Color.FromRgb(31, 41, 55));
        foreach (double x in new[] { 52, 67 })
        {
            var eye = new Ellipse { Width = 14, Height = 13, Stroke = eyeLine, StrokeThickness = 2.2, Fill = new SolidColorBrush(Color.FromArgb(56, 156, 201, 245)) };
            Canvas.SetLeft(eye, x - 7);
            Canvas.SetTop(eye, 38.5);
            canvas.Children.Add(eye);
            canvas.Children.Add(new Line { X1 = x - 3.5, Y1 = 41.5, X2 = x - 1, Y2 = 40.5, Stroke = Brushes.White, StrokeThickness = 1.4, Opacity = .8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        }
        canvas.Children.Add(B(59, 44, 60, 44, eyeLine, 2));
        canvas.Children.Add(B(45, 44, 40.5, 42, eyeLine, 1.8));
        canvas.Children.Add(B(74, 44, 79.5, 42, eyeLine, 1.8));
        canvas.Children.Add(new Path { Data = Geometry.Parse("M 53,53 Q 60,59 67,53"), Stroke = new SolidColorBrush(Color.FromRgb(31, 41, 55)), StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });

        // Swings between -18 and 16 degrees, then back, over 520 ms each way, forever.
        var sway = new DoubleAnimation(-18, 16, TimeSpan.FromMilliseconds(520))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        staffRotate.BeginAnimation(RotateTransform.AngleProperty, sway);

        // Breathing: the whole figure bobs up and down.
        var body = new TranslateTransform();
        // The transform is on the whole canvas, so it moves every part, the swinging group
        // included.
        canvas.RenderTransform = body;
        body.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -4, TimeSpan.FromMilliseconds(900))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });

        return canvas;
    }
}
