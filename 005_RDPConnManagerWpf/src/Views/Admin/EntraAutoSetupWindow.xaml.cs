/*
 * Window for Entra automatic setup that binds a view model built from the setup object, server
 * name and public URL. It exposes that view model's Succeeded flag so the caller can read the
 * outcome.
 */
using System.Windows;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Entra;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class EntraAutoSetupWindow : Window
{
    public bool Succeeded => _vm.Succeeded;

    private readonly EntraAutoSetupViewModel _vm;

    public EntraAutoSetupWindow(EntraAutoSetup setup, string serverName, string publicUrl)
    {
        InitializeComponent();

        _vm = this.Bind(new EntraAutoSetupViewModel(setup, serverName, publicUrl));
    }
}
