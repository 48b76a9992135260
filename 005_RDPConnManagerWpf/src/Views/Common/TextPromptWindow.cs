using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// Single- or multi-line text-entry dialog. Result string is exposed via <see cref="Value"/>.
/// The behaviour lives in <see cref="TextPromptViewModel"/>; the <see cref="Input"/> element is
/// named so the view can focus it and pre-select its text.
/// </summary>
public partial class TextPromptWindow
{
    private readonly TextPromptViewModel _vm;

    /// <summary>The entered text, as held by the view-model.</summary>
    public string? Value => _vm.Value;

    public TextPromptWindow(string title, string prompt, bool required, bool multiline,
        string? initial = null, string okText = "", string cancelText = "", bool secret = false)
    {
        InitializeComponent();
        // InitializeComponent must run first: Bind sets the DataContext on the loaded tree, and
        // the handlers below touch the named Input element, which exists only after it.
        _vm = this.Bind(new TextPromptViewModel(title, prompt, required, multiline, initial, okText, cancelText));

        if (secret)
        {
            // A secret is typed into the password box (it can't bind), which fills the VM's text.
            Input.Visibility = Visibility.Collapsed;
            SecretInput.Visibility = Visibility.Visible;
            SecretInput.PasswordChanged += (_, _) => _vm.Text = SecretInput.Password;
            _vm.FocusInputRequested += () => { SecretInput.Focus(); };
            Loaded += (_, _) => SecretInput.Focus();
            return;
        }

        // VM asks us to focus the input (pure focus is a view concern, not VM logic)
        _vm.FocusInputRequested += () => { Input.Focus(); };
        // Loaded fires once the template is live; focusing earlier is ignored, and SelectAll lets
        // a pre-filled initial value be replaced by typing.
        Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
    }
}
