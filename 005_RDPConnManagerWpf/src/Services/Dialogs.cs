using System.Windows;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Services;

/// <summary>Dialog entry points: every dialog is owned by the window
/// that WindowOwnership resolves, or centered on screen when there is
/// none — message boxes and prompts alike.</summary>
public static class Dialogs
{
    /// <summary>The app's own name, the default message-box caption.</summary>
    public const string AppTitle = "RDPConnManager";

    /// <summary>The dialog owner as resolved by WindowOwnership from the
    /// given owner.</summary>
    public static Window? Owner(Window? owner) => WindowOwnership.OwnerFor(owner);

    /// <summary>An information message.</summary>
    public static void Info(Window? owner, string text, string? title = null) =>
        Show(owner, title ?? AppTitle, null, text, DialogKind.Info, new[] { L.T("common.ok") }, 0, 0);

    /// <summary>
    /// A warning with a single OK button.
    /// </summary>
    public static void Warning(Window? owner, string text, string? title = null) =>
        Show(owner, title ?? AppTitle, null, text, DialogKind.Warning, new[] { L.T("common.ok") }, 0, 0);

    /// <summary>
    /// An error with a single OK button.
    /// </summary>
    public static void Error(Window? owner, string text, string? title = null) =>
        Show(owner, title ?? AppTitle, null, text, DialogKind.Error, new[] { L.T("common.ok") }, 0, 0);

    /// <summary>An error message followed by the exception's own
    /// message.</summary>
    public static void Error(Window? owner, string message, Exception ex) =>
        Error(owner, message + "\n\n" + ex.Message);

    /// <summary>Yes/No question; true = yes. destructive designates No as
    /// the focused default.</summary>
    public static bool Ask(Window? owner, string text, string? title = null, bool destructive = false,
        DialogKind kind = DialogKind.Question) =>
        Show(owner, title ?? AppTitle, null, text, kind,
            new[] { L.T("common.yes"), L.T("common.no") }, destructive ? 1 : 0, cancelButton: 1) == 0;

    /// <summary>A yes/no question with a checkbox above the buttons.</summary>
    public static (bool Yes, bool OptionChecked) AskWithOption(Window? owner, string text, string optionText,
        string? title = null, bool defaultNo = false, bool optionChecked = false)
    {
        // Built here rather than through Show because the checkbox state has to be read after the
        // dialog closes.
        var window = new MessageWindow(title ?? AppTitle, null, text, DialogKind.Question,
            new[] { L.T("common.yes"), L.T("common.no") }, defaultNo ? 1 : 0, cancelButton: 1,
            optionText, optionChecked) { Owner = Owner(owner) };
        if (window.Owner is null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
        // Any result other than 0 counts as No, including Esc and the X.
        return (window.Result == 0, window.OptionChecked);
    }

    /// <summary>null = cancelled (also Esc and the X).</summary>
    public static bool? AskYesNoCancel(Window? owner, string text, string? title = null)
    {
        // Cancel (index 2) is also what Esc and the X return.
        int result = Show(owner, title ?? AppTitle, null, text, DialogKind.Question,
            new[] { L.T("common.yes"), L.T("common.no"), L.T("common.cancel") }, 0, 2);
        return result switch { 0 => true, 1 => false, _ => null };
    }

    /// <summary>Fully specified message box: explicit heading and button
    /// labels; returns the clicked button's index.</summary>
    public static int Choose(Window? owner, string title, string? heading, string text,
        DialogKind kind, IReadOnlyList<string> buttons, int defaultButton = 0, int cancelButton = -1) =>
        Show(owner, title, heading, text, kind, buttons, defaultButton, cancelButton);

    /// <summary>Text input, masked when <paramref name="secret"/>; null when cancelled.</summary>
    public static string? Prompt(Window? owner, string title, string prompt, bool required = false,
        bool multiline = false, string? initial = null, string okText = "", string cancelText = "", bool secret = false)
    {
        var window = new TextPromptWindow(title, prompt, required, multiline, initial, okText, cancelText, secret);
        window.Owner = Owner(owner);
        if (window.Owner is null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Value is only read when the prompt was accepted.
        return window.ShowDialog() == true ? window.Value : null;
    }

    /// <summary>The one MessageWindow construction path: owner-resolved,
    /// CenterScreen when no owner is found.</summary>
    static int Show(Window? owner, string title, string? heading, string text, DialogKind kind,
        IReadOnlyList<string> buttons, int defaultButton, int cancelButton)
    {
        var window = new MessageWindow(title, heading, text, kind, buttons, defaultButton, cancelButton) { Owner = Owner(owner) };
        if (window.Owner is null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
        return window.Result;
    }
}
