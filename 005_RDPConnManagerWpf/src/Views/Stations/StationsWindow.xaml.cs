/*
 * Window that binds a StationsViewModel built from the API, the client node and the open callback;
 * double-clicking the list runs ConnectCommand if it can execute.
 */
using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Stations;

namespace RDPConnManager.Wpf.Views.Stations;

public partial class StationsWindow : Window
{
    public StationsViewModel Model { get; }

    public StationsWindow(ApiConnectionStore api, ConnectionNode client, Action<StationInfo, string> open)
    {
        InitializeComponent();
        var vm = Model = ViewBinding.Bind(this, new StationsViewModel(api, client, open));
        List.MouseDoubleClick += (_, _) =>
        {
            if (vm.ConnectCommand.CanExecute(null)) vm.ConnectCommand.Execute(null);
        };
    }
}
