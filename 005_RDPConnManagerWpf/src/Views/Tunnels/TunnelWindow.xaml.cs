using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Creates or edits the tunnel of a client node.</summary>
public partial class TunnelWindow : Window
{
    private readonly TunnelViewModel _vm;

    public TunnelWindow(ApiConnectionStore api, ConnectionNode node, TunnelDefinition? existing, NodeTree? tree, IMainHost host)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new TunnelViewModel(api, node, existing, tree, host));
        // Password boxes cannot be bound: they start from the model and write back on every change.
        PasswordBox.Password = _vm.Password;
        PskBox.Password = _vm.Psk;
        CertPasswordBox.Password = _vm.CertPassword;
        // Save names the field that failed validation.
        _vm.FocusFieldRequested += field =>
        {
            var box = field switch { "name" => NameBox, "server" => ServerBox, "timeout" => TimeoutBox, _ => null };
            box?.Focus();
            box?.SelectAll();
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _vm.Password = PasswordBox.Password;

    private void PskBox_PasswordChanged(object sender, RoutedEventArgs e) => _vm.Psk = PskBox.Password;

    private void CertPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _vm.CertPassword = CertPasswordBox.Password;
}
