using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>The server's and the gateway's log of one tunnel.</summary>
public partial class TunnelLogWindow : Window
{
    private readonly TunnelLogViewModel _vm;

    public TunnelLogWindow(ApiConnectionStore api, TunnelDefinition tunnel)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new TunnelLogViewModel(api, tunnel));
    }

    // A list's selected items cannot be bound, so the view model's copies follow the selection here.
    private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e) => Sync(_vm.ServerSelected, e);

    private void GatewayList_SelectionChanged(object sender, SelectionChangedEventArgs e) => Sync(_vm.GatewaySelected, e);

    private static void Sync(ObservableCollection<object?> selected, SelectionChangedEventArgs e)
    {
        foreach (var item in e.RemovedItems) selected.Remove(item);
        foreach (var item in e.AddedItems) selected.Add(item);
    }
}
