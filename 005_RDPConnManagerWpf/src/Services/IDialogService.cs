using System.Windows;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Message boxes, prompts and owned windows, shown with a resolved owner.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Each member forwards to Dialogs with the owner resolved at call time.
    /// </summary>
    void Info(string text, string? title = null);
    void Warning(string text, string? title = null);
    void Error(string text, string? title = null);
    void Error(string message, Exception ex);
    bool Ask(string text, string? title = null, bool destructive = false, DialogKind kind = DialogKind.Question);
    /// <summary>Yes/No plus a checkbox above the buttons. The default
    /// implementation drops the checkbox: it asks a plain question and
    /// reports the option as passed in.</summary>
    (bool Yes, bool OptionChecked) AskWithOption(string text, string optionText, string? title = null,
        bool defaultNo = false, bool optionChecked = false) =>
        (Ask(text, title, defaultNo, DialogKind.Question), optionChecked);
    bool? AskYesNoCancel(string text, string? title = null);
    /// <summary>
    /// Returns the clicked button's index, or cancelIndex for Esc and the X.
    /// </summary>
    int Choose(string title, string heading, string text, DialogKind kind, IReadOnlyList<string> buttons,
        int defaultIndex = 0, int cancelIndex = -1);
    /// <summary>Text input; <paramref name="secret"/> masks what is typed. Null when cancelled.</summary>
    string? Prompt(string title, string prompt, bool required = false, bool multiline = false,
        string? initial = null, string okText = "", string cancelText = "", bool secret = false);
    /// <summary>
    /// Shows a window that's open outside the form flow, owned as above.
    /// </summary>
    bool? ShowDialog(Window window);
    /// <summary>
    /// Shows the window modelessly, with the same owner resolution as ShowDialog.
    /// </summary>
    void Show(Window window);
    /// <summary>
    /// The owner as currently supplied, before any resolution by WindowOwnership.
    /// </summary>
    Window? Owner { get; }
}
