using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// Prompts for the connection code. When the view model asks for another attempt,
/// the code is selected and the box gets the focus again; <see cref="Result"/> holds
/// the outcome.
/// </summary>
public partial class ConnectCodePromptWindow
{
    private readonly ConnectCodePromptViewModel _vm;

    public ConnectCodeStatus Result => _vm.Result;

    public ConnectCodePromptWindow(ApiConnectionStore api, string nodeId, string what, int minutes)
    {
        InitializeComponent();

        _vm = ViewBinding.Bind(this, new ConnectCodePromptViewModel(api, nodeId, what, minutes));
        _vm.RetryCodeRequested += () =>
        {
            // The code is selected before the box gets the focus, so typing replaces the wrong
            // code instead of appending to it.
            CodeBox.SelectAll();
            CodeBox.Focus();
        };

        Loaded += (_, _) => CodeBox.Focus();
    }
}
