using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Calls;

namespace RDPConnManager.Wpf.Views.Calls;

/// <summary>
/// The searchable recipient list for a call. Closes when it loses focus — unless a window it owns
/// (such as a confirm prompt) is showing on top of it.
/// </summary>
public partial class CallPickerWindow
{
    private bool _closing;
    private bool _wasActive;

    public CallPickerWindow(CallPickerViewModel vm)
    {
        InitializeComponent();
        ViewModel = this.Bind(vm);
        Loaded += (_, _) => SearchBox.Focus();
        // Activated / Deactivated / Closing are view input wiring, not MVVM:
        Closing += (_, _) => _closing = true;
        // Close-on-deactivate waits until the picker has been active once, so deactivation during
        // startup never closes it.
        Activated += (_, _) => _wasActive = true;
        // Close on focus loss — unless a confirm prompt (or any owned window) opened on top:
        Deactivated += (_, _) =>
        {
            // _closing stops a second Close from the Deactivated event raised while closing.
            if (_wasActive && !_closing && !OwnedWindows.OfType<Window>().Any(w => w.IsVisible))
                Close();
        };
    }

    public CallPickerViewModel ViewModel { get; }

    /// <summary>Opens centred on the owner; returns the window so outside interactions can
    /// close it.</summary>
    public static CallPickerWindow ShowOver(Window owner, CallPickerViewModel vm)
    {
        var win = new CallPickerWindow(vm) { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        win.Show();
        win.Activate();
        return win;
    }

    /// <summary>Positions below the call bar, horizontally centred on it, and shows the picker.</summary>
    public static CallPickerWindow ShowUnder(Window bar, CallPickerViewModel vm)
    {
        var win = new CallPickerWindow(vm) { Owner = bar };
        // Uses the picker's designed Width, since ActualWidth is zero before Show.
        win.Left = bar.Left + ((bar.ActualWidth - win.Width) / 2);
        win.Top = bar.Top + bar.ActualHeight - 6;       // slight overlap with the bar's hairline
        win.Show();
        win.Activate();
        return win;
    }
}
