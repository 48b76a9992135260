using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels;

/// <summary>
/// A command from delegates. <see cref="Refresh"/> asks every command to re-evaluate CanExecute,
/// and so does WPF's own re-query (<see cref="CommandManager.RequerySuggested"/>).
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>Raised for all commands at once by <see cref="Refresh"/>.</summary>
    internal static event EventHandler? RequerySuggested;

    // The UI thread and its context, taken when a view first binds a command (WPF binds on the UI thread).
    private static SynchronizationContext? _uiContext;
    private static int _uiThread;

    /// <summary>Re-evaluates CanExecute of every command bound in the views; called off the UI thread,
    /// it raises the re-query on the UI thread, as the bound controls can be touched only there.</summary>
    public static void Refresh()
    {
        if (_uiContext is null || Environment.CurrentManagedThreadId == _uiThread)
            RequerySuggested?.Invoke(null, EventArgs.Empty);
        else
            _uiContext.Post(_ => Refresh(), null);
    }

    public event EventHandler? CanExecuteChanged
    {
        add => Subscribe(value);
        remove => Unsubscribe(value);
    }

    // WPF's re-query (e.g. after CommandManager.InvalidateRequerySuggested) reaches the handler too.
    // CommandManager holds it weakly: the command source keeps it alive, as with WPF's own commands.
    internal static void Subscribe(EventHandler? handler)
    {
        if (_uiContext is null && SynchronizationContext.Current is { } context)
            (_uiContext, _uiThread) = (context, Environment.CurrentManagedThreadId);
        RequerySuggested += handler;
        CommandManager.RequerySuggested += handler;
    }

    internal static void Unsubscribe(EventHandler? handler)
    {
        RequerySuggested -= handler;
        CommandManager.RequerySuggested -= handler;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute();
        }
    }
}

/// <summary>A command with a typed parameter; a parameter of another type is converted or passed as default.</summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => RelayCommand.Subscribe(value);
        remove => RelayCommand.Unsubscribe(value);
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter)
    {
        var value = Convert(parameter);
        if (_canExecute?.Invoke(value) ?? true)
        {
            _execute(value);
        }
    }

    // XAML hands command parameters over as strings, e.g. CommandParameter="2" for an int.
    private static T Convert(object? parameter)
    {
        if (parameter is T typed)
        {
            return typed;
        }

        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (parameter is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
        {
            return (T)System.Convert.ChangeType(parameter, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        return default!;
    }
}

/// <summary>A command running an asynchronous job; it cannot execute again while the job runs.</summary>
public class AsyncRelayCommand : ObservableObject, ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private readonly Action<Exception>? _onError;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, Action<Exception>? onError = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _onError = onError;
    }

    private bool _isRunning;

    /// <summary>True while the job runs; announced, so a view can follow it (e.g. a wait cursor).</summary>
    public bool IsRunning { get => _isRunning; private set => Set(ref _isRunning, value); }

    public event EventHandler? CanExecuteChanged
    {
        add => RelayCommand.Subscribe(value);
        remove => RelayCommand.Unsubscribe(value);
    }

    public bool CanExecute(object? parameter) => !IsRunning && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync();

    /// <summary>Runs the job unless it cannot execute; errors go to the handler, or up when there is none.</summary>
    public async Task ExecuteAsync()
    {
        if (!CanExecute(null))
        {
            return;
        }

        IsRunning = true;
        RelayCommand.Refresh();
        try
        {
            await _execute();
        }
        catch (Exception ex) when (_onError is not null)
        {
            _onError(ex);
        }
        finally
        {
            IsRunning = false;
            RelayCommand.Refresh();
        }
    }
}
