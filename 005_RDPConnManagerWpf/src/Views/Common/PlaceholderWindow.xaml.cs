using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// "Reserved function" dialog for the function identified by the given id.
/// </summary>
public partial class PlaceholderWindow
{
    public PlaceholderWindow(string id)
    {
        InitializeComponent();

        ViewBinding.Bind(this, new PlaceholderViewModel(id));
    }

    /// <summary>
    /// Shows the dialog modally, owned by the window <see cref="Dialogs.Owner"/> picks
    /// for <paramref name="owner"/>; centered on screen when there is none.
    /// </summary>
    public static void ShowFor(string id, Window? owner)
    {
        // Dialogs.Owner may resolve a different window than the one passed, or none at all.
        var w = new PlaceholderWindow(id) { Owner = Dialogs.Owner(owner) };
        // A window without an owner cannot center on one, so it falls back to centering on the
        // screen.
        if (w.Owner == null)
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog blocks until the dialog closes, and nothing is returned to the caller.
        w.ShowDialog();
    }
}
