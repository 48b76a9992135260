/*
 * Counts down to a UTC deadline, refreshing a minutes:seconds text every 250 ms. The disconnect
 * action runs at most once, either when the deadline passes or when the user asks to disconnect
 * now; the _done flag guards Finish. Hiding the window does not cancel the disconnect, because
 * OnClosed replaces the fast timer with a one-shot timer due at the deadline.
 */
using System;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>Bei einer Verbindung fällige Wartung: Countdown bis zum Trennen</summary>
public sealed class MaintenanceViewModel : WindowViewModel
{
    private readonly DateTime _untilUtc;
    private readonly Action _disconnect;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool _done;

    public MaintenanceViewModel(DateTime untilUtc, string message, Action disconnect)
    {
        _untilUtc = untilUtc;
        _disconnect = disconnect;
        Message = message;
        DisconnectNowCommand = new RelayCommand(Finish, () => !_done);
        HideCommand = new RelayCommand(() => RequestClose());
        _timer.Tick += (_, _) => Tick();
        // Tick runs before the timer starts so the text is filled at once rather than after 250
        // ms. If the deadline has already passed, Finish runs inside the constructor.
        Tick();
        _timer.Start();
    }

    public string Message { get; }

    private string _countdown = "";
    public string Countdown { get => _countdown; private set => Set(ref _countdown, value); }

    private string _info = "";
    public string Info { get => _info; private set => Set(ref _info, value); }

    public ICommand DisconnectNowCommand { get; }
    public ICommand HideCommand { get; }

    private void Tick()
    {
        var left = _untilUtc - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) { Finish(); return; }
        // With 75 seconds left, TotalMinutes is 1.25, which is cast to 1, and Seconds is 15, so
        // the text is "1:15".
        Countdown = $"{(int)left.TotalMinutes}:{left.Seconds:00}";
        Info = L.T("ui.maintenance.info");
    }

    private void Finish()
    {
        if (_done) return;
        _done = true;
        _timer.Stop();
        Countdown = "0:00";
        Info = L.T("ui.maintenance.closing");
        RelayCommand.Refresh();
        _disconnect();
    }

    public override void OnClosed()
    {
        // Once the dialog has finished, nothing is left to schedule.
        if (_done) return;
        var left = _untilUtc - DateTime.UtcNow;
        // If the deadline has already passed, a 1 ms interval makes Finish run almost at once
        // instead of never.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = left > TimeSpan.Zero ? left : TimeSpan.FromMilliseconds(1) };
        timer.Tick += (_, _) => { timer.Stop(); Finish(); };
        _timer.Stop();
        timer.Start();
    }
}
