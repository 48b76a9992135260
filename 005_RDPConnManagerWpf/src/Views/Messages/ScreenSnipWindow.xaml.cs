/*
 * Shows a frozen screenshot of the whole virtual screen and lets the user drag a rectangle over it
 * to cut out part of it. SnipAsync hides the given window, captures the screen and then opens a
 * borderless topmost dialog sized to the capture. The mouse handlers store the drag start in
 * _start and redraw the selection, size label and shade through Update. On release, ToPixels turns
 * window coordinates into screenshot pixels and the image is cropped. Result stays null if the
 * user cancels with Esc or a right-click.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>Skärmurklipp (VP28): frys skärmen över alla skärmar, dra fram ett område,
/// returnera det som en bild till chatten. Esc/högerklick avbryter.</summary>
public sealed class ScreenSnipWindow : Window
{
    private readonly BitmapSource _shot;
    private readonly System.Drawing.Rectangle _bounds;
    private readonly Canvas _canvas = new();
    private readonly Rectangle _selection = new()
    {
        Stroke = Brushes.White, StrokeThickness = 1.5,
        StrokeDashArray = { 4, 2 }, Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Dark overlay whose geometry has the selection cut out of it; see UpdateShade.
    /// </summary>
    private readonly System.Windows.Shapes.Path _shade = new() { Fill = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)) };
    private readonly Border _size = new()
    {
        Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 20)),
        Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(4),
        Visibility = Visibility.Collapsed,
    };
    private readonly TextBlock _sizeText = new() { Foreground = Brushes.White, FontSize = 12 };
    /// <summary>
    /// Set only between left button down and up; null means no drag is in progress, so MouseMove
    /// does nothing.
    /// </summary>
    private Point? _start;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Det valda området som bild (96 dpi) — eller null om avbrutet.</summary>
    public BitmapSource? Result { get; private set; }

    private ScreenSnipWindow(BitmapSource shot, System.Drawing.Rectangle bounds)
    {
        _shot = shot;
        _bounds = bounds;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Cursor = Cursors.Cross;
        // Alltid mörk bakgrund (samma som bildytan), så inget ljust fönster skymtar innan skärmurklippet laddas in.
        Background = System.Windows.Media.Brushes.Black;
        Title = L.T("main.chat.snip");
        var grid = new Grid();
        // Stretch.Fill makes the image cover the whole window, so window units and image pixels
        // differ only by the scale that ToPixels computes.
        grid.Children.Add(new System.Windows.Controls.Image { Source = shot, Stretch = System.Windows.Media.Stretch.Fill });
        grid.Children.Add(_canvas);
        _canvas.Children.Add(_shade);
        _canvas.Children.Add(_selection);
        _size.Child = _sizeText;
        _canvas.Children.Add(_size);
        // The hint is not hit-testable, so a drag can start on top of it.
        var hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(220, 30, 30, 30)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 24, 0, 0), IsHitTestVisible = false,
            Child = new TextBlock { Text = L.T("main.chat.snipHint"), Foreground = Brushes.White, FontSize = 14 },
        };
        grid.Children.Add(hint);
        Content = grid;

        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Places the window with Win32 over the captured virtual-screen rectangle, using the
            // values that SystemInformation.VirtualScreen returned.
            SetWindowPos(hwnd, new nint(-1), _bounds.Left, _bounds.Top, _bounds.Width, _bounds.Height,
                0x0040 /* SWP_SHOWWINDOW */);
        };
        // The shade covers the whole image until a drag begins, and the window takes focus so that
        // Esc reaches KeyDown.
        Loaded += (_, _) => { UpdateShade(Rect.Empty); Activate(); Focus(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        MouseRightButtonUp += (_, _) => Close();

        MouseLeftButtonDown += (_, e) =>
        {
            _start = e.GetPosition(_canvas);
            // Capturing the mouse keeps move and up events coming to this window for the whole
            // drag.
            CaptureMouse();
            Update(_start.Value);
        };
        MouseMove += (_, e) =>
        {
            if (_start is { } s) Update(e.GetPosition(_canvas));
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_start is not { } start) return;
            _start = null;
            ReleaseMouseCapture();
            // The selection is converted to screenshot pixels before the size check, so the limit
            // of 4 is measured in image pixels.
            var rect = ToPixels(new Rect(start, e.GetPosition(_canvas)));
            // A selection under 4 pixels either way counts as a click: it is cleared and the
            // window waits for a new drag instead of returning a sliver.
            if (rect.Width < 4 || rect.Height < 4)
            {
                UpdateShade(Rect.Empty);
                _selection.Visibility = _size.Visibility = Visibility.Collapsed;
                return;
            }
            var crop = new CroppedBitmap(_shot, rect);
            crop.Freeze();
            Result = FeedbackFiles.To96Dpi(crop);
            Close();
        };
    }

    /// <summary>Fryser alla skärmar och låter användaren dra fram ett område. Null vid avbrott.
    /// Skärmurklippet fångas FÖRE fönstret visas, i stället för att chattfönstret
    /// "kryper fram bakom" ett tomt svart fullskärmsfönster under väntetiden.</summary>
    public static async Task<BitmapSource?> SnipAsync(Window? hide)
    {
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        // Only a window that was visible is hidden, and only that window is shown again.
        var hidden = hide is not null && hide.IsVisible;
        if (hidden) hide!.Hide();
        BitmapSource shot;
        try
        {
            // Kort paus så det dolda fönstret hinner målas bort innan bilden fångas.
            await Task.Delay(220);
            shot = FeedbackFiles.Capture(bounds);
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or ArgumentException)
        {
            if (hidden) hide!.Show();
            return null;
        }
        var win = new ScreenSnipWindow(shot, bounds);
        // ShowDialog blocks until a drag completes or the user cancels; Result is read afterwards.
        win.ShowDialog();
        if (hidden) hide!.Show();
        return win.Result;
    }

    private void Update(Point now)
    {
        // Rect orders the two corners itself, so a drag up and to the left still gives a positive
        // width and height.
        var rect = new Rect(_start!.Value, now);
        Canvas.SetLeft(_selection, rect.X);
        Canvas.SetTop(_selection, rect.Y);
        _selection.Width = rect.Width;
        _selection.Height = rect.Height;
        _selection.Visibility = Visibility.Visible;
        var px = ToPixels(rect);
        // The label shows image pixels: a drag of 100 units on a capture scaled by 2 reads 200.
        _sizeText.Text = $"{px.Width} × {px.Height}";
        _size.Visibility = Visibility.Visible;
        Canvas.SetLeft(_size, rect.X);
        // The label sits 24 units above the selection and stays at the top edge when the selection
        // starts near it.
        Canvas.SetTop(_size, Math.Max(0, rect.Y - 24));
        UpdateShade(rect);
    }

    /// <summary>Mörklägger allt utom markeringen (<see cref="Rect.Empty"/> = mörkt lägg på hela bilden).</summary>
    private void UpdateShade(Rect selection)
    {
        // Max(1, …) gives the shade a non-zero area even before layout has set the window size.
        var full = new RectangleGeometry(new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight)));
        // Exclude removes the selection from the full rectangle, so only the selected area stays
        // undimmed.
        _shade.Data = selection.IsEmpty
            ? (Geometry)full
            : new CombinedGeometry(GeometryCombineMode.Exclude, full, new RectangleGeometry(selection));
    }

    /// <summary>Skärm-punkter (rutan täcker den virtuella skärmen i hela bildens skala → skala till pixlar).</summary>
    private Int32Rect ToPixels(Rect r)
    {
        // This is the scale from window units to image pixels: 3840 pixels over a window 1920
        // units wide gives 2, so an X of 100 becomes 200.
        var sx = _shot.PixelWidth / Math.Max(1, ActualWidth);
        var sy = _shot.PixelHeight / Math.Max(1, ActualHeight);
        var x = (int)Math.Clamp(Math.Round(r.X * sx), 0, _shot.PixelWidth - 1);
        var y = (int)Math.Clamp(Math.Round(r.Y * sy), 0, _shot.PixelHeight - 1);
        // Width and height are clamped to the space left after x and y, so the crop never runs
        // past the edge of the image.
        var w = (int)Math.Clamp(Math.Round(r.Width * sx), 0, _shot.PixelWidth - x);
        var h = (int)Math.Clamp(Math.Round(r.Height * sy), 0, _shot.PixelHeight - y);
        return new Int32Rect(x, y, w, h);
    }
}
