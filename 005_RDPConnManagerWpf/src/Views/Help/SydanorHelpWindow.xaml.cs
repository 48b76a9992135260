using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Help;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// Sydanor Ping's help flyout under his menu button: a greeting or tip and the ways into the
/// tutorial, the keyboard shortcuts and the manual. It closes when it loses focus.
/// </summary>
public partial class SydanorHelpWindow : Window
{
    private readonly Rect _slot;
    private readonly Rect _workArea;
    private bool _closing;

    /// <param name="slot">Screen rect of the button it opens under.</param>
    /// <param name="workArea">Working area of the owner's monitor; the flyout stays inside it.</param>
    public SydanorHelpWindow(Rect slot, Rect workArea, Action tutorial, Action shortcuts, Action manual)
    {
        InitializeComponent();
        _slot = slot;
        _workArea = workArea;
        // A first place before layout, refined once the height is known.
        Left = slot.Right - Width;
        Top = slot.Bottom;
        var model = ViewBinding.Bind(this, new SydanorHelpViewModel(tutorial, shortcuts, manual));
        // Each new tip makes him hop.
        model.TipShown += Dog.Cheer;
        SizeChanged += (_, _) => Place();
        Closing += (_, _) => _closing = true;
        Deactivated += (_, _) =>
        {
            if (!_closing)
            {
                Close();
            }
        };
    }

    /// <summary>Right-aligned under the button, flipped above it when there is no room below, and
    /// kept inside the work area.</summary>
    private void Place()
    {
        var left = _slot.Right - ActualWidth;
        var top = _slot.Bottom + ActualHeight > _workArea.Bottom ? _slot.Top - ActualHeight : _slot.Bottom;
        Left = Math.Max(_workArea.Left, Math.Min(left, _workArea.Right - ActualWidth));
        Top = Math.Max(_workArea.Top, Math.Min(top, _workArea.Bottom - ActualHeight));
    }
}
