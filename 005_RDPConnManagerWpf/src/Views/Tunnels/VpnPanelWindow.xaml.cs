using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>The VPN panel: every tunnel with its state, leases and statistics, and the actions on it.</summary>
public partial class VpnPanelWindow : Window
{
    /// <summary><paramref name="changed"/> tells the main window to reload its tunnels after an action.</summary>
    public VpnPanelWindow(ApiConnectionStore api, NodeTree tree, bool isAdmin, Action changed, IMainHost? host)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new VpnPanelViewModel(api, tree, isAdmin, changed, host));
    }
}
