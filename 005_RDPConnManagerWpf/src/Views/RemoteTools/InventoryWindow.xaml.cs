using System.Windows;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.RemoteTools;

namespace RDPConnManager.Wpf.Views.RemoteTools;

/// <summary>
/// The collected inventory of a scope (null = the whole tree) and the software search over it.
/// </summary>
public partial class InventoryWindow : Window
{
    public InventoryWindow(IMainHost host, ConnectionNode? scope, int tab = 0)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new InventoryViewModel(host, scope, tab));
    }
}
