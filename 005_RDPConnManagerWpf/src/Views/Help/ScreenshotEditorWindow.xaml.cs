using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Help;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// The screenshot editor: a screenshot, a red rectangle frame and, when masking
/// is on, black rectangles over sensitive content. The image belongs to the
/// editor and goes back as <see cref="Result"/>.
/// </summary>
public partial class ScreenshotEditorWindow
{
    private readonly ScreenshotEditorViewModel _vm;
    /// <summary>
    /// Set only while a drag is in progress; null means the mouse is up or the drag has already
    /// been applied.
    /// </summary>
    private Point? _dragStart;

    /// <summary>The edited screenshot; <c>null</c> when canceled.</summary>
    public BitmapSource? Result => _vm.Result;

    public ScreenshotEditorWindow(BitmapSource image)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new ScreenshotEditorViewModel(image));
    }

    private void Surface_Down(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(Surface);
        // Capture keeps Move and Up coming even when the pointer leaves the surface mid-drag.
        Surface.CaptureMouse();
        UpdateDragRect(_dragStart.Value);
        DragRect.Visibility = Visibility.Visible;
    }

    private void Surface_Move(object sender, MouseEventArgs e)
    {
        if (_dragStart is { } from)
            UpdateDragRect(e.GetPosition(Surface));
    }

    private void Surface_Up(object sender, MouseButtonEventArgs e)
    {
        if (_dragStart is not { } from) return;
        // Cleared before the capture is released, so any event raised by the release finds no drag
        // and does nothing.
        _dragStart = null;
        Surface.ReleaseMouseCapture();
        DragRect.Visibility = Visibility.Collapsed;
        // Points are in Surface coordinates; the view model turns them into a frame or a mask.
        _vm.Apply(from, e.GetPosition(Surface));
    }

    /// <summary>Marquee preview: red outline, stroke thickness recalculated
    /// from the frame zoom; mask mode: translucent black preview.</summary>
    private void UpdateDragRect(Point now)
    {
        // Rect from two points normalizes the direction, so dragging up or left still gives a
        // positive width and height.
        var rect = new Rect(_dragStart!.Value, now);
        Canvas.SetLeft(DragRect, rect.X);
        Canvas.SetTop(DragRect, rect.Y);
        DragRect.Width = rect.Width;
        DragRect.Height = rect.Height;
        // The on-screen width of one surface unit gives the zoom. It falls back to 1 before layout
        // or when the surface is detached from a presentation source.
        double dpi = Surface.ActualWidth > 0 && Picture.ActualWidth > 0 &&
                     PresentationSource.FromVisual(Surface) != null
            ? Surface.TransformToAncestor(this).TransformBounds(new Rect(0, 0, 1, 1)).Width
            : 1;

        if (_vm.Masking)
        {
            DragRect.Fill = new SolidColorBrush(Color.FromArgb(170, 0x00, 0x00, 0x00));
            DragRect.Stroke = null;
        }
        else
        {
            DragRect.Fill = null;
            DragRect.Stroke = new SolidColorBrush(Color.FromRgb(0xE6, 0x1E, 0x1E));
            // Divides by the zoom so the outline stays about 2 pixels on screen. At half zoom the
            // thickness is 4; the 0.05 floor caps it at 40.
            DragRect.StrokeThickness = 2 / Math.Max(0.05, dpi);
        }
    }
}
