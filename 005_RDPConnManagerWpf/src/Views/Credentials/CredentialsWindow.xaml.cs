/*
 * Binds a CredentialsViewModel for one client's shared credentials to this window, passing on an
 * optional id that may be null.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Credentials;

namespace RDPConnManager.Wpf.Views.Credentials;

/// <summary>
/// Management of a client's shared credentials.
/// </summary>
public partial class CredentialsWindow
{
    public CredentialsWindow(IMainHost host, ConnectionNode client, string? selectId = null)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new CredentialsViewModel(host, client, selectId));
    }
}
