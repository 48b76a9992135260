using System.Threading;
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// Window for long operations: shows the title and detail and exposes a
/// <see cref="Token"/> for cancelling the operation.
/// </summary>
public partial class BusyWindow
{
    private readonly BusyViewModel _vm;

    public CancellationToken Token => _vm.Token;
    public bool IsClosed => _vm.IsClosed;

    private BusyWindow(string title, string detail)
    {
        InitializeComponent();

        // The constructor is private, so callers must go through Open, which sets the owner and
        // shows the window.
        _vm = ViewBinding.Bind(this, new BusyViewModel(title, detail));
    }

    /// <summary>
    /// Creates the window owned by <paramref name="owner"/> and shows it non-modally.
    /// The caller closes it when done.
    /// </summary>
    public static BusyWindow Open(Window? owner, string title, string detail)
    {
        var w = new BusyWindow(title, detail) { Owner = owner };
        // Show is non-modal, so the caller keeps running and must close the window itself. Token
        // and IsClosed let the caller notice a cancel.
        w.Show();
        return w;
    }

    /// <summary>Updates the detail text from any thread (marshals to the UI).</summary>
    public void SetDetail(string text) => Dispatcher.BeginInvoke(() => _vm.Detail = text);
}
