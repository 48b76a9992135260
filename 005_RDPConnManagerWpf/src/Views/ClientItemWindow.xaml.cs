using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Security;

namespace RDPConnManager.Wpf.Views;

public partial class ClientItemWindow : Window
{
    /// <summary>
    /// Raised with this window as sender so callers can react without reaching into the view model.
    /// </summary>
    public event EventHandler? SecretRevealed;

    public ClientItemWindow(ClientItem item, CryptoService crypto, bool readOnly, bool hideSecret = false)
    {
        InitializeComponent();
        ClientItemViewModel vm = ViewBinding.Bind(this, new ClientItemViewModel(item, crypto, readOnly, hideSecret));
        vm.SecretRevealed += (_, _) => SecretRevealed?.Invoke(this, EventArgs.Empty);
        if (!vm.CanShowSecret)
        {
            // A secret that can't be shown can still be typed: the masked box (it can't bind) fills the VM's secret.
            SecretInput.Visibility = Visibility.Visible;
            SecretInput.PasswordChanged += (_, _) => vm.Secret = SecretInput.Password;
        }
        // Focus waits for Loaded because a window not yet shown cannot take keyboard focus.
        Loaded += (_, _) => TitleBox.Focus();
    }
}
