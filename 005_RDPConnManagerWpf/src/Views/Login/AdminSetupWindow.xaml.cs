using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Login;

namespace RDPConnManager.Wpf.Views.Login;

/// <summary>Första start på en databas utan konton (VP66). Den som startar programmet blir admin med lösenord.</summary>
public partial class AdminSetupWindow : Window
{
    private readonly AdminSetupViewModel _vm;

    public string Login => _vm.Login;
    public string DisplayName => _vm.DisplayName;
    public string? Password => _vm.Password;
    public bool Remember => _vm.Remember;

    public AdminSetupWindow(string databaseDescription)
    {
        InitializeComponent();
        // The database description is passed through so the view model can state which database
        // gets its first admin.
        _vm = ViewBinding.Bind(this, new AdminSetupViewModel(databaseDescription));
        Brand.Headline = _vm.Headline;

        // Passworden binds inte (PasswordBox kan det inte) — läs manuellt för validering.
        PasswordBox.PasswordChanged += (_, _) => _vm.Password = PasswordBox.Password;
        // Password and confirmation are copied on every change so validation stays current while
        // typing.
        ConfirmBox.PasswordChanged += (_, _) => _vm.Confirm = ConfirmBox.Password;
        // Focus starts on the display name, the first field to fill in.
        Loaded += (_, _) => DisplayNameBox.Focus();
    }
}
