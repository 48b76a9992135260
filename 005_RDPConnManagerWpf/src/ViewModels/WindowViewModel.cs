using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels;

/// <summary>
/// Base of the view models that drive a window or page: title, life-cycle hooks called by
/// <see cref="ViewBinding.Bind"/>, and the close request the view answers.
/// </summary>
public abstract class WindowViewModel : ObservableObject
{
    private string _title = "";
    private IDialogService? _dialogs;

    public virtual string Title
    {
        get => _title;
        set => Set(ref _title, value);
    }

    /// <summary>Dialogs owned by the bound window; unbound models get an owner resolved at call time.</summary>
    public IDialogService Dialogs
    {
        get => _dialogs ??= CreateDialogs();
        set => _dialogs = value;
    }

    // Kept out of the getter so a model that never shows a dialog never loads WPF types.
    private static IDialogService CreateDialogs() => new DialogService(() => null);

    /// <summary>Raised by <see cref="RequestClose"/>: the dialog result, or null for a plain close.</summary>
    public event Action<bool?>? CloseRequested;

    /// <summary>Asks the view to close, with the dialog result when shown as a dialog.</summary>
    protected void RequestClose(bool? result = null) => CloseRequested?.Invoke(result);

    /// <summary>Runs once, when the view has loaded.</summary>
    public virtual void OnLoaded()
    {
    }

    /// <summary>Runs after the view has closed.</summary>
    public virtual void OnClosed()
    {
    }

    /// <summary>Asked before the view closes; false keeps it open.</summary>
    public virtual bool CanClose() => true;
}
