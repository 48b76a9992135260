using System.Windows;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.RemoteTools;

namespace RDPConnManager.Wpf.Views.RemoteTools;

/// <summary>
/// Remote tools of one machine: services, processes, events, disks, sessions, host information,
/// the last inventory and backups, one tab each.
/// </summary>
public partial class RemoteToolsWindow : Window
{
    /// <summary>The view model bound in the constructor; the feature switches its tab.</summary>
    public RemoteToolsViewModel Model => (RemoteToolsViewModel)DataContext;

    public RemoteToolsWindow(IMainHost host, ConnectionNode node, int tab = RemoteToolsViewModel.TabServices)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new RemoteToolsViewModel(host, node, tab));
    }
}
