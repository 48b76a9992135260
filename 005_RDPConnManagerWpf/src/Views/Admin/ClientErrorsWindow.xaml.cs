/*
 * Window for client error groups. The constructor binds a view model built on the API store, and
 * Preview passes a given list of groups to that same view model.
 */
using System.Collections.Generic;
using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class ClientErrorsWindow : Window
{
    private readonly ClientErrorsViewModel _vm;

    public ClientErrorsWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        _vm = this.Bind(new ClientErrorsViewModel(api));
    }

    /// <summary>Screenshot entry: fills the panel as the loaded state.</summary>
    public void Preview(List<ClientErrorGroup> groups) => _vm.Preview(groups);
}
