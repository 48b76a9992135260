/*
 * Dialog for creating or editing one authenticator entry, built around an
 * AuthenticatorEntryViewModel that holds the state and commands. The constructor binds that view
 * model to the window and connects view-only behaviour to it: the QR menu, which control gets
 * first focus, scrolling back to the top when an error appears, and a wait cursor while saving.
 * Edit opens the dialog modally and returns the saved entry. PreviewWith fills the view model
 * directly without going through the dialog.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.SecurityUi;

namespace RDPConnManager.Wpf.Views.SecurityUi;

public partial class AuthenticatorEntryWindow
{
    private readonly AuthenticatorEntryViewModel _vm;

    public AuthenticatorEntryWindow(ApiConnectionStore api, AuthenticatorEntry? existing,
        bool isAdmin, IReadOnlyList<(string Id, string Name)> places, string? nodeId,
        bool readQrOnOpen = false,
        List<AppUser>? users = null, List<AccessGroup>? groups = null)
    {
        InitializeComponent();
        // The view model is created with every constructor argument, and the bound instance is
        // kept so later handlers can reach its commands and events.
        _vm = ViewBinding.Bind<AuthenticatorEntryViewModel>(this,
            new AuthenticatorEntryViewModel(api, existing, isAdmin, places, nodeId,
                readQrOnOpen, users, groups));
        OtpUi.QrMenu(QrButton, source => _vm.ReadQrCommand.Execute(source));
        ContentRendered += (_, _) => _vm.OnContentRendered();
        // A new entry starts on the secret field. An existing one starts on its name, because its
        // secret is already set.
        Loaded += (_, _) => (_vm.IsNew ? (IInputElement)SecretBox : NameBox).Focus();
        // Errors are shown at the top of the scrolled form, so the view scrolls there or the
        // message could stay out of sight.
        _vm.ErrorShown += () => Scroll.ScrollToTop();

        // The cursor follows the save command's IsRunning flag: a wait cursor while it runs, and
        // null to go back to the default afterwards.
        _vm.SaveCommand.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(_vm.SaveCommand.IsRunning))
                Cursor = _vm.SaveCommand.IsRunning ? Cursors.Wait : null;
        };
    }

    /// <summary>
    /// The saved entry, or <c>null</c> if nothing was saved.
    /// </summary>
    public AuthenticatorEntry? Saved => _vm.Saved;

    public static AuthenticatorEntry? Edit(Window owner, ApiConnectionStore api,
        AuthenticatorEntry? existing, bool isAdmin,
        IReadOnlyList<(string Id, string Name)> places, string? nodeId,
        bool readQrOnOpen = false)
    {
        var w = new AuthenticatorEntryWindow(api, existing, isAdmin, places, nodeId, readQrOnOpen)
        {
            Owner = Dialogs.Owner(owner),
        };
        // Dialogs.Owner can return null. In that case the dialog is centred on the screen instead
        // of on its owner.
        if (w.Owner is null)
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog returns a nullable bool, and only true yields the entry. Cancelling or
        // closing the window returns null.
        return w.ShowDialog() == true ? w.Saved : null;
    }

    /// <summary>Sets the secret and fills the generators list.</summary>
    internal void PreviewWith(string secret, List<AppUser>? users, List<AccessGroup>? groups)
    {
        _vm.Secret = secret;
        _vm.FillGenerators(users, groups);
    }
}
