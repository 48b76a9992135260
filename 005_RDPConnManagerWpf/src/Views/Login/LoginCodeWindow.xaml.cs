/*
 * Collects a login code through LoginCodeViewModel. The caller reads Value after the dialog
 * closes. The code box takes focus on load and whenever the view model asks for it.
 */
using System.Linq;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Login;

namespace RDPConnManager.Wpf.Views.Login;

/// <summary>Inmatningsdialog för inloggningskoden (LL2). Tillåter bara siffror
/// när vy-modellen anger det.</summary>
public partial class LoginCodeWindow : Window
{
    private readonly LoginCodeViewModel _vm;

    public string? Value => _vm.Value;

    public LoginCodeWindow(CodePromptRequest request)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new LoginCodeViewModel(request));
        Brand.Headline = _vm.Headline;

        // Handled input never reaches the box, so typing "7" goes through but "7a" is rejected as
        // a whole.
        if (_vm.IsDigits)
            // Bara siffror i koden.
            CodeBox.PreviewTextInput += (_, e) =>
                e.Handled = !e.Text.All(char.IsDigit);
        _vm.FocusCodeRequested += () => CodeBox.Focus();
        Loaded += (_, _) => CodeBox.Focus();
    }
}
