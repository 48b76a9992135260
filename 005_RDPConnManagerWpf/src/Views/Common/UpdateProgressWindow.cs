using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// Progress dialog for downloading a client update. The work is in
/// <see cref="UpdateProgressViewModel"/>; this owns window chrome and <see cref="Error"/>.
/// </summary>
public partial class UpdateProgressWindow
{
    private readonly UpdateProgressViewModel _vm;

    /// <summary>Set when the download failed, so the caller can show the error.</summary>
    public Exception? Error => _vm.Error;

    public UpdateProgressWindow(ApiConnectionStore api, ClientUpdateInfo update, string target)
    {
        InitializeComponent();
        // Bind returns the view-model, so the field and the DataContext are the same instance that
        // Error reads.
        _vm = this.Bind(new UpdateProgressViewModel(api, update, target));
    }
}
