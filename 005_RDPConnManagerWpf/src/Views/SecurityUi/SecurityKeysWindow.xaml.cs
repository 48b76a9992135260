/*
 * Hosts a SecurityKeysViewModel for one login, optionally seeded with an already known password.
 * The window passes the typed password to the view model, shows a wait cursor while the view model
 * is busy, exposes KeyAdded to callers, and passes a key overview on through ShowKeys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Security;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.SecurityUi;

namespace RDPConnManager.Wpf.Views.SecurityUi;

public partial class SecurityKeysWindow : Window
{
    private readonly SecurityKeysViewModel _vm;

    public SecurityKeysWindow(ApiConnectionStore api, string login, string? knownPassword = null)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new SecurityKeysViewModel(api, login, knownPassword));
        // A PasswordBox does not bind; the typed password is handed over as it changes.
        PasswordBox.PasswordChanged += (_, _) => _vm.Password = PasswordBox.Password;
        _vm.PropertyChanged += (_, e) =>
        {
            // Setting the cursor back to null drops the override, so the window uses its default
            // cursor again.
            if (e.PropertyName == nameof(SecurityKeysViewModel.IsBusy)) Cursor = _vm.IsBusy ? Cursors.Wait : null;
        };
    }

    public bool KeyAdded => _vm.KeyAdded;

    internal void ShowKeys(SecurityKeyOverview overview) => _vm.Show(overview);
}
