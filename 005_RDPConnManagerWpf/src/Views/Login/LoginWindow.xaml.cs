/*
 * Hosts the login dialog over LoginViewModel. The view model decides whether only the Entra button
 * or the login and password fields show. This code-behind copies the password by hand and moves
 * keyboard focus when the view model raises its events. The caller reads the entered values and
 * the change-database choice after the dialog closes.
 */
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Login;

namespace RDPConnManager.Wpf.Views.Login;

/// <summary>Inloggningsdialog (hybrid, LA7). Visar antingen bara Entra-knappen
/// eller login + lösenord.
/// <see cref="ChangeDatabaseRequested"/> = "Ändra databas…".</summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public string? Login => _vm.Login;
    public string? Password => _vm.Password;
    public bool Remember => _vm.Remember;
    public bool ChangeDatabaseRequested => _vm.ChangeDatabaseRequested;

    public LoginWindow(LoginPromptRequest request)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new LoginViewModel(request));
        Brand.Headline = _vm.Headline;

        // Förifyllt (ihågkommet) lösenord: visa i fältet och för över till vy-modellen (MP6).
        if (_vm.RememberedPassword is { } pw)
        {
            PasswordBox.Password = pw;
            // The PasswordChanged handler is attached only below, so setting the box here does not
            // reach the view model and must be copied by hand.
            _vm.Password = pw;
        }

        // Passworden binds inte (PasswordBox kan det inte) — läs dem manuellt.
        PasswordBox.PasswordChanged += (_, _) => _vm.Password = PasswordBox.Password;
        _vm.PasswordClearRequested += () => PasswordBox.Clear();
        LoginBox.LostKeyboardFocus += (_, e) =>
        {
            // The view model is told the login field was left only when focus moves straight into
            // the password box.
            if (ReferenceEquals(e.NewFocus, PasswordBox))
                _vm.LoginFieldLeft();
        };
        _vm.BreakGlassShown += () => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input, new Func<IInputElement?>(() => Keyboard.Focus(LoginBox)));
        _vm.RetryPasswordRequested += () => { PasswordBox.SelectAll(); PasswordBox.Focus(); };

        // Focus is set after rendering at Input priority so it sticks: the Entra button when the
        // password fields are hidden, else the login box when it is empty, else the password box.
        ContentRendered += (_, _) => { Activate(); Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (!_vm.ShowPasswordFields)
                    Keyboard.Focus(EntraButton);
                else if (string.IsNullOrEmpty(LoginBox.Text))
                    Keyboard.Focus(LoginBox);
                else
                    Keyboard.Focus(PasswordBox);
            })); };
    }
}
