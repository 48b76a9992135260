using System.Windows;
using System.Windows.Controls;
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
        _vm = ViewBinding.Bind(this, new VpnPanelViewModel(api, tree, isAdmin, changed, host));
    }

    private readonly VpnPanelViewModel _vm;

    /// <summary>Add: the folders without a tunnel drop down, and the picked one goes to NewTunnelCommand.</summary>
    private void NewTunnel_Click(object sender, RoutedEventArgs e)
    {
        _vm.RefreshNewTargets();
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var target in _vm.NewTargets)
        {
            var glyph = new TextBlock { Text = target.Glyph, Foreground = target.Brush };
            glyph.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
            menu.Items.Add(new MenuItem { Header = target.Header, Icon = glyph, Command = _vm.NewTunnelCommand, CommandParameter = target });
        }
        menu.IsOpen = true;
    }
}
