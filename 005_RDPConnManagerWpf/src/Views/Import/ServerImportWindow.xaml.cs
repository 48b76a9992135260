/*
 * Hosts the server import view by binding a new ServerImportViewModel built from the host, the
 * scope node and the source number. Model casts DataContext back to that view model.
 */
using System.Windows;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Import;

namespace RDPConnManager.Wpf.Views.Import;

public partial class ServerImportWindow : Window
{
    public ServerImportViewModel Model => (ServerImportViewModel)DataContext;

    public ServerImportWindow(IMainHost host, ConnectionNode scope, int source = 0)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new ServerImportViewModel(host, scope, source));
    }
}
