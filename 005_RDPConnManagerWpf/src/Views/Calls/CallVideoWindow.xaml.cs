using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.ViewModels.Calls;

namespace RDPConnManager.Wpf.Views.Calls;

/// <summary>
/// The call's video: the engine's view laid over <see cref="VideoArea"/>, with the call controls
/// below it. Full screen hides the controls' frame; Esc in the view or the window leaves it.
/// </summary>
public partial class CallVideoWindow : Window
{
    private readonly CallEngine? _engine;
    private CallViewHost? _view;

    public CallVideoWindow(CallVideoViewModel vm, CallEngine? engine, Window? owner)
    {
        InitializeComponent();
        ViewModel = this.Bind(vm);
        _engine = engine;
        if (owner is { IsLoaded: true }) Owner = owner;
        Loaded += (_, _) =>
        {
            if (_engine is null) return;
            _view = _engine.AttachView(new WindowInteropHelper(this).Handle, Bounds(), CallViewMode.Call);
            _engine.ViewEscape += OnViewEscape;
        };
        VideoArea.SizeChanged += (_, _) => _view?.Move(Bounds());
        LocationChanged += (_, _) => _view?.Move(Bounds());
        Closed += (_, _) =>
        {
            if (_engine is not null) _engine.ViewEscape -= OnViewEscape;
            _view?.Dispose();
        };
        vm.PropertyChanged += OnModelChanged;
    }

    public CallVideoViewModel ViewModel { get; }

    private void OnViewEscape() => Dispatcher.BeginInvoke(() => ViewModel.IsFullScreen = false);

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CallVideoViewModel.IsFullScreen)) return;
        var full = ViewModel.IsFullScreen;
        WindowStyle = full ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = full ? WindowState.Maximized : WindowState.Normal;
        ControlsBar.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The video area in device pixels, relative to the window's client area.</summary>
    private System.Drawing.Rectangle Bounds()
    {
        if (!VideoArea.IsVisible || PresentationSource.FromVisual(this)?.CompositionTarget is not { } target)
            return System.Drawing.Rectangle.Empty;
        var toDevice = target.TransformToDevice;
        var topLeft = toDevice.Transform(VideoArea.TranslatePoint(new Point(0, 0), this));
        var size = toDevice.Transform(new Point(VideoArea.ActualWidth, VideoArea.ActualHeight));
        return new System.Drawing.Rectangle((int)topLeft.X, (int)topLeft.Y, (int)size.X, (int)size.Y);
    }
}
