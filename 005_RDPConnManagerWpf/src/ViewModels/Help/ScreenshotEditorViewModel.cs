using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.ViewModels.Help;

/// <summary>Edit a picture: <b>mark</b> and <b>black out</b>.<br/>
/// Black out is <i>irreversible in the picture itself</i> (the pixels are painted over, not hidden) and so survives saving, PNG compression and sharing.</summary>
public sealed class ScreenshotEditorViewModel : WindowViewModel
{
    private BitmapSource _image;
    private bool _masking;
    private readonly Stack<BitmapSource> _undo = new();

    public ScreenshotEditorViewModel(BitmapSource image)
    {
        // Normalised to 96 DPI so pixel and picture coordinates match, which Apply and the render
        // at 96 DPI rely on.
        _image = FeedbackFiles.To96Dpi(image);
        MarkCommand = new RelayCommand(() => SelectTool(false));
        MaskCommand = new RelayCommand(() => SelectTool(true));
        UndoCommand = new RelayCommand(Undo, () => _undo.Count > 0);
        OkCommand = new RelayCommand(() => { Result = _image; RequestClose(true); });
    }

    /// <summary>The edited picture; <see langword="null"/> when cancelled.</summary>
    public BitmapSource? Result { get; private set; }

    public BitmapSource Image { get => _image; private set => Set(ref _image, value); }
    public bool Masking => _masking;
    public bool Marking => !_masking;

    public ICommand MarkCommand { get; }
    public ICommand MaskCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand OkCommand { get; }

    private void SelectTool(bool masking)
    {
        _masking = masking;
        OnPropertyChanged(nameof(Masking));
        OnPropertyChanged(nameof(Marking));
    }

    /// <param name="start">The two corners (picture coordinates).</param>
    public void Apply(Point start, Point end)
    {
        var rect = new Rect(start, end);
        // The rectangle is clipped to the picture; one drawn partly outside keeps only its inside
        // part.
        rect.Intersect(new Rect(0, 0, _image.PixelWidth, _image.PixelHeight));
        // Areas under 4 pixels in either direction are ignored, so a stray click adds no mark and
        // no undo step.
        if (rect.IsEmpty || rect.Width < 4 || rect.Height < 4) return;

        // The previous frozen picture is kept whole for undo; every step holds a full copy.
        _undo.Push(_image);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(_image, new Rect(0, 0, _image.PixelWidth, _image.PixelHeight));
            if (_masking)
                context.DrawRectangle(Brushes.Black, null, rect);
            else
            {
                // The stroke grows with width: a 2000 pixel wide picture gets 5, anything under
                // 1600 gets 3.
                var stroke = Math.Max(3, _image.PixelWidth / 400);
                // Half the stroke to the *inside*, so the red frame stays within the marked area.
                var frame = new Rect(rect.X + stroke / 2.0, rect.Y + stroke / 2.0, Math.Max(0, rect.Width - stroke), Math.Max(0, rect.Height - stroke));
                context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(230, 30, 30)), stroke), frame);
            }
        }
        // The result is a new bitmap with the black area rendered into its pixels, so nothing
        // underneath remains.
        var bitmap = new RenderTargetBitmap(_image.PixelWidth, _image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Frozen so it can be shared with the list, the undo stack and other threads.
        bitmap.Freeze();
        Image = bitmap;
        RelayCommand.Refresh();
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        Image = _undo.Pop();
        RelayCommand.Refresh();
    }
}
