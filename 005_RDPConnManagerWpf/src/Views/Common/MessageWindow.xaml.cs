using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// Shared modal dialog (replacement for MessageBox): title, icon, heading, message,
/// the buttons passed in and an optional checkbox. Exposes <see cref="Result"/> and
/// <see cref="OptionChecked"/>. Esc activates the button marked as cancel.
/// </summary>
public partial class MessageWindow
{
    private readonly MessageViewModel _vm;

    public int Result => _vm.Result;
    public bool OptionChecked => _vm.OptionChecked;

    public MessageWindow(string title, string heading, string message, DialogKind kind,
        IReadOnlyList<string> buttons, int defaultButton, int cancelButton,
        string? optionText = null, bool optionChecked = false)
    {
        InitializeComponent();

        // The button indices refer to the buttons list, and Result is read from the view model
        // after the dialog closes.
        _vm = ViewBinding.Bind(this, new MessageViewModel(title, heading, message, kind,
            buttons, defaultButton, cancelButton, optionText, optionChecked));

        // Escape presses the "cancel" button when the dialog allows closing with it.
        if (_vm.CloseOnEscape)
            InputBindings.Add(new KeyBinding(_vm.EscapeCommand, Key.Escape, ModifierKeys.None));
    }
}
