/*
 * Runs an update download on a worker thread and shows its progress in a window. Byte counts pass
 * through a Progress<long> that turns them into a 0–1000 bar value and a status text in megabytes.
 * The cancel command and closing the window both cancel the shared token. Success closes the
 * window with true; cancellation or failure closes it with false, and Error keeps any exception
 * other than a cancellation.
 */
using System.Windows.Input;
using RDPConnManager.Data.Api;

namespace RDPConnManager.Wpf.ViewModels.Common;

public sealed class UpdateProgressViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private readonly ClientUpdateInfo _update;
    private readonly string _target;
    private readonly CancellationTokenSource _cancel = new();
    private readonly IProgress<long> _progress;
    private string _status = L.T("ui.update.downloading");
    private double _value;
    private bool _closed;

    public UpdateProgressViewModel(ApiConnectionStore api, ClientUpdateInfo update, string target)
    {
        _api = api;
        _update = update;
        _target = target;
        Title = L.F("ui.update.windowTitle", ("version", update.Version));
        _progress = new Progress<long>(bytes =>
        {
            // The bar runs from 0 to 1000, so 5 MB of 10 MB gives 500. Max(1, …) avoids a division
            // by zero when Size is 0, and Clamp caps the value at 1000 if more bytes arrive than
            // Size states.
            Progress = Math.Clamp(bytes * 1000.0 / Math.Max(1, update.Size), 0, 1000);
            Status = L.F("ui.update.progress",
                ("version", update.Version),
                ("done", (bytes / 1024.0 / 1024).ToString("0.0", L.Culture)),
                ("total", (update.Size / 1024.0 / 1024).ToString("0.0", L.Culture)));
        });
        CancelCommand = new RelayCommand(() => _cancel.Cancel());
    }

    public string Title { get; }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public double Progress
    {
        get => _value;
        private set => Set(ref _value, value);
    }

    public Exception? Error { get; private set; }

    public ICommand CancelCommand { get; }

    public override async void OnLoaded()
    {
        try
        {
            await Task.Run(() => _api.DownloadUpdate(_update, _target, _progress, _cancel.Token));
            Status = L.T("ui.update.verified");
            Finish(true);
        }
        catch (OperationCanceledException)
        {
            Finish(false);
        }
        catch (Exception ex)
        {
            Error = ex;
            Finish(false);
        }
    }

    /// <summary>
    /// Closing the window cancels a running download and is never refused.
    /// </summary>
    public override bool CanClose()
    {
        _cancel.Cancel();
        return true;
    }

    public override void OnClosed()
    {
        _closed = true;
        _cancel.Dispose();
    }

    private void Finish(bool ok)
    {
        // Once OnClosed has run, Finish no longer asks the window to close.
        if (!_closed)
            RequestClose(ok);
    }
}
