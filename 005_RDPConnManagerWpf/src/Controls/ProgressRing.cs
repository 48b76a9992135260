/*
 * Draws a circular track with a 100-degree arc on top and spins the whole element by animating a
 * RotateTransform. The spin runs only while IsActive is true and the element is visible. It is
 * recomputed when IsActive changes, when visibility changes and on Loaded, and it is cleared on
 * Unloaded. Foreground and track brushes follow dynamic resources set in the constructor.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RDPConnManager.Wpf.Controls;

// Kleiner Kreis-Fortschrittsring.
public class ProgressRing : FrameworkElement {
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(ProgressRing),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((ProgressRing)d).UpdateSpin()));
    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(ProgressRing),
        new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(ProgressRing),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TrackProperty = DependencyProperty.Register(
        nameof(Track), typeof(Brush), typeof(ProgressRing),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public Brush? Track { get => (Brush?)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    /// <summary>
    /// The rotation is applied as the RenderTransform, so animating its angle turns the drawn arc.
    /// </summary>
    readonly RotateTransform _rotation = new();
    public ProgressRing() {
        Width = 32; Height = 32;
        RenderTransform = _rotation;
        RenderTransformOrigin = new Point(0.5, 0.5);
        SetResourceReference(ForegroundProperty, "AccentFillColorDefaultBrush");
        SetResourceReference(TrackProperty, "Rcm.Stroke.Default");
        IsVisibleChanged += (_, _) => UpdateSpin();
        Loaded += (_, _) => UpdateSpin();
        // Passing null removes the animation, so it stops running once the element leaves the
        // tree.
        Unloaded += (_, _) => _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
    }
    void UpdateSpin() {
        if (IsActive && IsVisible) {
            // Each call starts a fresh 0 to 360 degree turn lasting 1.1 s and repeated forever,
            // replacing any running one.
            _rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.1))) { RepeatBehavior = RepeatBehavior.Forever });
        } else _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
    }
    protected override void OnRender(DrawingContext dc) {
        double size = Math.Min(ActualWidth, ActualHeight);
        // Nothing is drawn unless the size exceeds twice the stroke; with the default thickness of
        // 3 the size must exceed 6.
        if (size <= Thickness * 2) return;
        Point c = new(ActualWidth / 2, ActualHeight / 2);
        // The radius is inset by half the stroke so the stroke stays inside the bounds: 32 by 32
        // with thickness 3 gives r = 16 - 1.5 = 14.5.
        double r = size / 2 - Thickness / 2;
        if (Track != null) dc.DrawEllipse(null, new Pen(Track, Thickness), c, r, r);
        if (IsActive) {
            Point start = new(c.X, c.Y - r);
            double rad = 100.0 * Math.PI / 180;
            // The arc runs 100 degrees clockwise from the top. The y term subtracts because screen
            // y grows downward. With r = 14.5 the end lies about 14.28 right of and 2.52 below the
            // center.
            Point end = new(c.X + r * Math.Sin(rad), c.Y - r * Math.Cos(rad));
            StreamGeometry geo = new();
            using (StreamGeometryContext gc = geo.Open()) {
                gc.BeginFigure(start, false, false);
                // The large-arc flag is false because the sweep is under 180 degrees.
                gc.ArcTo(end, new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            }
            // Gray is used if Foreground is null.
            dc.DrawGeometry(null, new Pen(Foreground ?? Brushes.Gray, Thickness) {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
            }, geo);
        }
    }
}
