/*
 * Window that hosts the authenticator list. It binds its own view model, which only receives the
 * client name, then places a separately created AuthenticatorListView into ListHost.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.SecurityUi;

namespace RDPConnManager.Wpf.Views.SecurityUi;

public partial class AuthenticatorWindow
{
    public AuthenticatorListView List { get; }

    public AuthenticatorWindow(ApiConnectionStore api,
        Func<IReadOnlyList<(string Id, string Name)>> places, bool isAdmin,
        string? scopeNodeId = null, string? clientName = null)
    {
        InitializeComponent();
        ViewBinding.Bind<AuthenticatorViewModel>(this, new AuthenticatorViewModel(clientName));
        // The list view gets the data arguments, not the window's view model. It is exposed
        // through List so callers can drive it directly.
        List = new AuthenticatorListView(api, places, isAdmin, scopeNodeId);
        ListHost.Content = List;
    }
}
