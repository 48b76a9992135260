using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Login;

namespace RDPConnManager.Wpf.Views.Login;

/// <summary>Dialog för att skapa eller låsa upp huvudlösenordet (MP6).</summary>
public partial class MasterPasswordWindow : Window
{
    private readonly MasterPasswordViewModel _vm;

    /// <summary>
    /// Null until the user has typed into the password box.
    /// </summary>
    public string? Password => _vm.Password;

    /// <summary>Sant om användaren valt att lösenordet ska kommas ihåg.</summary>
    public bool Remember => _vm.Remember;

    public MasterPasswordWindow(MasterPasswordRequest request)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new MasterPasswordViewModel(request));
        // The headline is set in code, from the view model, rather than through binding.
        Brand.Headline = _vm.Headline;

        // Passworden binds inte (PasswordBox kan det inte) — läs dem manuellt för validering.
        PasswordBox.PasswordChanged += (_, _) => _vm.Password = PasswordBox.Password;
        // The confirm text is only forwarded so the view model can compare it with the password.
        ConfirmBox.PasswordChanged += (_, _) => _vm.Confirm = ConfirmBox.Password;
        // After a wrong password, the typed text is selected so the next keystroke replaces it.
        _vm.RetryPasswordRequested += () => { PasswordBox.SelectAll(); PasswordBox.Focus(); };
        Loaded += (_, _) => PasswordBox.Focus();
    }
}
