/*
 * Backs a general message dialog. The button texts become indexed items flagged as default or
 * cancel, an icon glyph is chosen from the dialog kind, and the chosen index goes into Result
 * before the window closes. Result stays -1 if the window closes without a choice, for example
 * through Escape. Escape closes the dialog only when the cancel index is negative. The option
 * checkbox state can still be read from OptionChecked after closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Common;

public sealed class MessageViewModel : WindowViewModel
{
    private readonly int _cancelButton;
    private bool _optionChecked;

    public int Result { get; private set; } = -1;

    public MessageViewModel(string title, string heading, string message, DialogKind kind,
                            IReadOnlyList<string> buttons, int defaultButton, int cancelButton,
                            string? optionText = null, bool optionChecked = false)
    {
        OptionText      = optionText ?? "";
        // HasOption tests the argument itself, so option text made only of whitespace hides the
        // option even though OptionText keeps that text.
        HasOption       = !string.IsNullOrWhiteSpace(optionText);
        _optionChecked  = optionChecked;
        Title           = title;
        Heading         = heading ?? "";
        HasHeading      = !string.IsNullOrWhiteSpace(heading);
        Message         = message;
        Kind            = kind;
        Glyph           = kind switch
        {
            DialogKind.Error   => "\uEA39", // IncidentTriangle
            DialogKind.Warning => "\uE7BA", // Warning2
            DialogKind.Question=> "\uE9CE", // Unknown / help
            _                  => "\uE946"
        };
        // Each index comes from the button's position. A default or cancel index that is out of
        // range, such as -1, flags no button.
        Buttons         = buttons.Select((text, i) => new ButtonItem(i, text, i == defaultButton, i == cancelButton)).ToList();
        _cancelButton   = cancelButton;
        ChooseCommand   = new RelayCommand<int>(Choose);
        CopyCommand     = new RelayCommand(Copy);
        EscapeCommand   = new RelayCommand(() => RequestClose(), () => CloseOnEscape);
    }

    /// <summary>
    /// With a cancel index of 1, Escape is disabled; with -1, Escape simply closes the dialog.
    /// </summary>
    public bool CloseOnEscape => _cancelButton < 0;

    public string Title { get; }
    public string Heading { get; }
    public bool HasHeading { get; }
    public string Message { get; }
    public bool HasOption { get; }
    public string OptionText { get; }
    public bool OptionChecked { get => _optionChecked; set => Set(ref _optionChecked, value); }
    public DialogKind Kind { get; }
    public string Glyph { get; }
    public IReadOnlyList<ButtonItem> Buttons { get; }
    public ICommand ChooseCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand EscapeCommand { get; }

    private void Choose(int index)
    {
        Result = index;
        RequestClose(true);
    }

    private void Copy()
    {
        // When there is a heading, it is copied on its own line above the message.
        try { Clipboard.SetText((HasHeading ? Heading + Environment.NewLine : "") + Message); }
        catch (System.Runtime.InteropServices.ExternalException) { /* andere Anwendung blockiert die Zwischenablage */ }
    }

    public sealed record ButtonItem(int Index, string Text, bool IsDefault, bool IsCancel);
}
