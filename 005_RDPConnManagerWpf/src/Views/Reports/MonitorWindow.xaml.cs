using System.Windows;
using RDPConnManager.Wpf.ViewModels.Reports;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// Monitor — the saved stations and whether each is answering.
/// </summary>
public partial class MonitorWindow : Window
{
    /// <summary>
    /// Kept so SelectClient can forward to the view model after construction.
    /// </summary>
    readonly MonitorViewModel _vm;

    /// <summary>
    /// A null clientId leaves the choice of opening client to MonitorViewModel.
    /// </summary>
    public MonitorWindow(IMainHost host, string? clientId = null)
    {
        InitializeComponent();

        // The monitoring logic lives in MonitorViewModel; this partial
        // only wires DataContext and seeds the opening client.
        _vm = ViewBinding.Bind(this, new MonitorViewModel(host, clientId));
    }

    /// <summary>Switch to <paramref name="clientId"/>.</summary>
    public void SelectClient(string clientId) => _vm.SelectClient(clientId);
}
