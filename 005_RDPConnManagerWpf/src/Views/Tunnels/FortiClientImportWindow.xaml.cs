/*
 * Window for picking a connection from a third-party VPN client import. Its view model is bound at
 * construction, and the chosen connection is read from the view model's Result through Selected.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;
using UserControl = System.Windows.Controls.UserControl;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Third-party VPN client import enumeration modal.</summary>
public partial class FortiClientImportWindow : Window
{
    readonly FortiClientImportViewModel _vm;

    /// <summary>Selected reusable tunnel profile.</summary>
    internal FortiClientImport.Connection? Selected => _vm.Result;

    public FortiClientImportWindow()
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new FortiClientImportViewModel());
    }
}
