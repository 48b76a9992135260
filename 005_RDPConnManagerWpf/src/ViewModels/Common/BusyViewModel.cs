/*
 * Backs a progress window with a fixed title, a step description that can change while work runs,
 * and a cancel command. Once the window closes, the model is marked closed and its cancellation
 * token fires.
 */
using System.Threading;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>VM okienka postępu – tytuł, opis bieżącego kroku i Anuluj. Zamknięcie okna sygnalizuje anulowanie przez token.</summary>
public sealed class BusyViewModel : WindowViewModel
{
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Volatile, so a thread polling IsClosed sees the flag that OnClosed sets.
    /// </summary>
    private volatile bool _isClosed;
    private string _detail;

    public BusyViewModel(string title, string detail)
    {
        Title = title;
        _detail = detail;
        CancelCommand = new RelayCommand(() => RequestClose(), null);
    }

    public string Title { get; }
    public string Detail { get => _detail; set => Set(ref _detail, value); }
    public CancellationToken Token => _cancel.Token;
    public bool IsClosed => _isClosed;
    public ICommand CancelCommand { get; }

    public override void OnClosed() { _isClosed = true; _cancel.Cancel(); }
}
