using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// Prompts for the client password. When the view model asks for another attempt,
/// the password box gets the focus again.
/// </summary>
public partial class ClientPasswordPromptWindow
{
    public ClientPasswordPromptWindow(ApiConnectionStore api, string nodeId, string what)
    {
        InitializeComponent();

        var vm = ViewBinding.Bind(this, new ClientPasswordPromptViewModel(api, nodeId, what));
        // On a wrong password the view model raises RetryRequested, and the box takes the focus
        // again for the next attempt.
        // PasswordBox cannot bind its password, so it is handed over on every change.
        PasswordBox.PasswordChanged += (_, _) => vm.Password = PasswordBox.Password;
        vm.RetryRequested += () => PasswordBox.Focus();

        Loaded += (_, _) => PasswordBox.Focus();
    }
}
