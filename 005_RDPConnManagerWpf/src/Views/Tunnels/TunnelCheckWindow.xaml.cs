/*
 * Dialog that tests whether a tunnel's hosts are reachable. All logic sits in a view model bound
 * at construction, and Preview passes an already finished check result to it.
 */
using System.Windows;
using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Okno testu dostupnosti hostů tunelu.</summary>
public partial class TunnelCheckWindow : Window
{
    private readonly TunnelCheckViewModel _vm;

    public TunnelCheckWindow(ApiConnectionStore api, TunnelDefinition tunnel, bool isAdmin)
    {
        InitializeComponent();
        // The bound view model is kept so Preview can reach it.
        _vm = ViewBinding.Bind(this, new TunnelCheckViewModel(api, tunnel, isAdmin));
    }

    // Zobrazí hotový výsledek testu.
    public void Preview(TunnelCheck result) => _vm.Preview(result);
}
