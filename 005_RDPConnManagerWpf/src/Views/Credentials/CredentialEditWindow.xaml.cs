/*
 * Hosts the credential editor: the constructor binds a CredentialEditViewModel built from all five
 * arguments and re-raises its SecretRevealed with the window as sender. PasswordChanged reads
 * straight through to the view model, so it can be checked after the dialog closes.
 */
using System;
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.Wpf.ViewModels.Credentials;

namespace RDPConnManager.Wpf.Views.Credentials;

public partial class CredentialEditWindow
{
    private readonly CredentialEditViewModel _vm;

    /// <summary>True when "Save" changed the password.</summary>
    public bool PasswordChanged => _vm.PasswordChanged;

    /// <summary>Fired when the view model reveals the stored secret.</summary>
    public event EventHandler? SecretRevealed;

    public CredentialEditWindow(SharedCredential credential, CryptoService crypto, string scopeText,
        bool readOnly, bool hideSecret)
    {
        InitializeComponent();

        _vm = ViewBinding.Bind(this, new CredentialEditViewModel(credential, crypto, scopeText, readOnly, hideSecret));
        _vm.SecretRevealed += (_, _) => SecretRevealed?.Invoke(this, EventArgs.Empty);

        // Focus waits for Loaded because the name box cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => NameBox.Focus();
    }
}
