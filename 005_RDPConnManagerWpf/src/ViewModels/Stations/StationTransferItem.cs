using System;
using System.Threading;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// One transfer in the browser's progress area. Progress and status move on worker threads, so
/// they raise through the dispatcher like everything else in the view model.
/// </summary>
public sealed class StationTransferItem : ObservableObject
{
    public StationTransferItem(string name, bool upload)
    {
        Name = name;
        Upload = upload;
        _status = "";
        // Each transfer owns its own source, so cancelling one leaves the others running.
        Cancel = new CancellationTokenSource();
    }

    public string Name { get; }

    /// <summary>Up for upload, down for download — Segoe MDL2.</summary>
    public string Direction => Upload ? "\uE898" : "\uE896";

    public double Progress
    {
        get => _progress;
        // Set raises the change notice, which the type relies on to reach the UI from worker
        // threads.
        set => Set(ref _progress, value);
    }

    private double _progress;

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    private string _status;

    public CancellationTokenSource Cancel { get; }

    private readonly bool Upload;
}
