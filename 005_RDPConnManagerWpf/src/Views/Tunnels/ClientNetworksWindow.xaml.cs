/*
 * Builds the client network window by binding a ClientNetworksViewModel to it. The view model gets
 * the manager, the API's cheat sheet, a service-install callback owned by this window, and a
 * secret clipboard setter.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Network;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;
using UserControl = System.Windows.Controls.UserControl;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Client network window</summary>
public partial class ClientNetworksWindow : Window
{
    public ClientNetworksWindow(ClientNetManager manager, IClientNetApi api)
    {
        InitializeComponent();
        _ = ViewBinding.Bind(this, new ClientNetworksViewModel(manager, api.CheatSheet,
            () => ClientNetActions.InstallServiceAsync(this, manager),
            text => SecretClipboard.SetText(text)));
    }
}
