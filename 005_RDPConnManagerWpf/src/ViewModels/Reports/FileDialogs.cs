using Microsoft.Win32;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// Pomocník pro modální <see cref="CommonDialog"/> z tohoto VM: vlastníkem je okno
/// <see cref="IDialogService.Owner"/>, je-li k dispozici.
/// </summary>
internal static class FileDialogs
{
    public static bool Show(CommonDialog dialog, IDialogService dialogs)
    {
        var owner = dialogs.Owner;
        // ShowDialog returns a nullable bool; only an explicit true counts as confirmed.
        return (owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
    }
}
