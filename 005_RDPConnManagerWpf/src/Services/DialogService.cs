/*
 * Forwards every message box and prompt to the static Dialogs helpers, passing the owner that the
 * stored delegate returns at the moment of each call. Show and ShowDialog first give the window an
 * owner through Dialogs.Owner, and centre it on screen when none is found.
 */
using System.Windows;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Services;

/// <summary>The concrete dialog service: the owner is resolved at dialog
/// time.</summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// The delegate runs on every Owner read, so a service created early still uses whichever
    /// window the delegate returns when the dialog opens.
    /// </summary>
    readonly Func<Window?> _owner;

    public DialogService(Func<Window?> owner) => _owner = owner;

    /// <summary>A fixed-owner service.</summary>
    public DialogService(Window? owner) : this(() => owner) { }

    /// <summary>
    /// May be null; each forwarding method passes it as is, and the Dialogs helpers resolve it
    /// further through Dialogs.Owner.
    /// </summary>
    public Window? Owner => _owner();

    public void Info(string text, string? title = null) => Dialogs.Info(Owner, text, title);
    public void Warning(string text, string? title = null) => Dialogs.Warning(Owner, text, title);
    public void Error(string text, string? title = null) => Dialogs.Error(Owner, text, title);
    public void Error(string message, Exception ex) => Dialogs.Error(Owner, message, ex);
    public bool Ask(string text, string? title = null, bool destructive = false, DialogKind kind = DialogKind.Question) =>
        Dialogs.Ask(Owner, text, title, destructive, kind);
    public (bool Yes, bool OptionChecked) AskWithOption(string text, string optionText, string? title = null,
        bool defaultNo = false, bool optionChecked = false) =>
        Dialogs.AskWithOption(Owner, text, optionText, title, defaultNo, optionChecked);
    public bool? AskYesNoCancel(string text, string? title = null) => Dialogs.AskYesNoCancel(Owner, text, title);
    public int Choose(string title, string heading, string text, DialogKind kind, IReadOnlyList<string> buttons,
        int defaultIndex = 0, int cancelIndex = -1) =>
        Dialogs.Choose(Owner, title, heading, text, kind, buttons, defaultIndex, cancelIndex);
    public string? Prompt(string title, string prompt, bool required = false, bool multiline = false,
        string? initial = null, string okText = "", string cancelText = "", bool secret = false) =>
        Dialogs.Prompt(Owner, title, prompt, required, multiline, initial, okText, cancelText, secret);

    public bool? ShowDialog(Window window)
    {
        AttachOwner(window);
        return window.ShowDialog();
    }

    public void Show(Window window)
    {
        AttachOwner(window);
        window.Show();
    }

    /// <summary>Gives a window without an owner the resolved one (never
    /// itself); without any owner it opens centered on screen.</summary>
    void AttachOwner(Window window)
    {
        // An owner the caller already set is kept untouched.
        if (window.Owner is null)
        {
            var owner = Dialogs.Owner(Owner);
            // The reference check stops a window from becoming its own owner, which WPF does not
            // allow.
            if (owner is not null && !ReferenceEquals(owner, window))
                window.Owner = owner;
        }
        // This catches both cases where resolution found nothing and where it found only the
        // window itself.
        if (window.Owner is null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
}
