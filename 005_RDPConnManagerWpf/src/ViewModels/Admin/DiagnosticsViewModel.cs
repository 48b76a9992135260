using System.Windows.Input;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

#pragma warning disable CA1416 // plataformas Windows-only (packaging com -p:TargetOsVersion)

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Central "Diagnóstico" — só links curados para as diagnósticas já existentes.
/// </summary>
public sealed class DiagnosticsViewModel : WindowViewModel
{
    private IMainHost _host;

    public DiagnosticsViewModel(IMainHost host)
    {
        _host = host;
        OpenFeatureCommand = new RelayCommand<string>(id =>
        {
            if (id is null) return;
            // A new FeatureContext is built on every call, so each open sees the current host.
            Features.Open(id, new FeatureContext(_host));
        });
        // The manager console opens on the page named by the parameter.
        OpenManagerPageCommand = new RelayCommand<string>(page =>
            Features.Open("admin.manager", new FeatureContext(_host, null, page)));
    }

    /// <summary>
    /// Read from the host on each access, so the value follows whether the host currently has an
    /// API connection.
    /// </summary>
    public bool HasApi => _host.Api is not null;

    public ICommand OpenFeatureCommand { get; }
    public ICommand OpenManagerPageCommand { get; }
}
