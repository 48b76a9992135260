using System.Windows;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.ViewModels.Calls;

namespace RDPConnManager.Wpf.Views.Calls;

/// <summary>
/// The floating call status bar. Positioned hanging from the top edge of its anchor window, or
/// of the work area when there is none (see <see cref="Place"/>).
/// </summary>
public partial class CallBarWindow
{
    private readonly Window? _anchor;            // main window or remote view, whichever is on top

    public CallBarWindow(CallBarViewModel vm, Window? anchor)
    {
        InitializeComponent();
        ViewModel = this.Bind(vm);
        _anchor = anchor;
        if (anchor != null)
        {
            Owner = anchor;
            // The bar follows the anchor by re-placing on move, resize and state change; the
            // Closed handler detaches them so the anchor does not keep a closed bar alive.
            anchor.LocationChanged += OnAnchorMoved;
            anchor.SizeChanged += OnAnchorMoved;
            anchor.StateChanged += OnAnchorMoved;
            Closed += (_, _) =>
            {
                anchor.LocationChanged -= OnAnchorMoved;
                anchor.SizeChanged -= OnAnchorMoved;
                anchor.StateChanged -= OnAnchorMoved;
            };
        }
        SizeChanged += (_, _) => Place();            // the bar shrinks/grows as its state changes
        Loaded += (_, _) =>
        {
            Place();
            if (Content is FrameworkElement content)
                Motion.PlayEntrance(content, -12);
        };
    }

    public CallBarViewModel ViewModel { get; }

    private void OnAnchorMoved(object? sender, EventArgs e) => Place();

    /// <summary>
    /// Docks the bar, horizontally centred, at the top of the anchor window's content area
    /// (<see cref="ChatDock.ContentAreaOf"/>); does nothing while the anchor is minimized.
    /// </summary>
    public void Place()
    {
        if (!IsLoaded) return;
        Rect area;
        if (_anchor is { IsLoaded: true })
        {
            // While minimized the bar keeps its last position rather than jumping to the work
            // area.
            if (_anchor.WindowState == WindowState.Minimized) return;
            area = ChatDock.ContentAreaOf(_anchor);
        }
        else
        {
            area = SystemParameters.WorkArea;
        }
        // Clamped at zero so a bar wider than the area starts at its left edge: a 300-wide bar in
        // a 1000-wide area sits 350 in.
        Left = area.Left + Math.Max(0, (area.Width - ActualWidth) / 2);
        Top = area.Top + 2;
    }
}
