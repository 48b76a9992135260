using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels;

/// <summary>What a view model's inline message bar shows; the view binds an <see cref="InfoBar"/> to it.</summary>
public sealed class InfoBarState : ObservableObject
{
    private InfoBarSeverity _severity = InfoBarSeverity.Informational;
    private string? _title;
    private string? _message;
    private bool _isOpen;

    public InfoBarSeverity Severity
    {
        get => _severity;
        private set => Set(ref _severity, value);
    }

    public string? Title
    {
        get => _title;
        private set => Set(ref _title, value);
    }

    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    /// <summary>Two-way: the bar's own close button sets it back to false.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set => Set(ref _isOpen, value);
    }

    /// <summary>Shows a message without a title.</summary>
    public void Show(InfoBarSeverity severity, string message) => Show(severity, null, message);

    private string? _actionText;
    private System.Windows.Input.ICommand? _actionCommand;

    /// <summary>The label of the bar's action button (e.g. "Retry"); null shows no button.</summary>
    public string? ActionText
    {
        get => _actionText;
        private set => Set(ref _actionText, value);
    }

    public System.Windows.Input.ICommand? ActionCommand
    {
        get => _actionCommand;
        private set => Set(ref _actionCommand, value);
    }

    /// <summary>Shows the bar with an action button that runs <paramref name="Command"/>.</summary>
    public void Show(InfoBarSeverity severity, string? title, string? message, string? ActionText,
        System.Windows.Input.ICommand? Command)
    {
        Show(severity, title, message);
        this.ActionText = ActionText;
        ActionCommand = Command;
    }

    /// <summary>Shows the bar with the given severity, title and message.</summary>
    public void Show(InfoBarSeverity severity, string? title, string? message)
    {
        ActionText = null;
        ActionCommand = null;
        Severity = severity;
        Title = title;
        Message = message;
        IsOpen = true;
    }

    /// <summary>Hides the bar.</summary>
    public void Close() => IsOpen = false;
}
