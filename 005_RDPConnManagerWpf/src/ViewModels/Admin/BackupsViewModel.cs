/*
 * Drives the backups admin page. LoadList and RunAsync call the API store on a worker thread
 * through Task.Run. Show turns the returned BackupInfo list into display rows, an empty flag, a
 * count badge and a relative last-backup text. The first OnLoaded triggers the initial load. The
 * list is reloaded later by PageActivated, a refresh, a finished backup or a return from the
 * offsite window. Preview fills the same properties from given data and keeps OnLoaded from
 * loading from the backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Backups admin page: lists the stored archives, runs a backup on demand and
/// opens the off-site target settings.
/// </summary>
public sealed class BackupsViewModel : WindowViewModel
{
    /// <summary>
    /// One row of the backup archive list: file name, formatted size, local
    /// creation time and path.
    /// </summary>
    public sealed record BackupRow(
        string Name,
        string Size,
        string Created,
        string Path);

    private readonly ApiConnectionStore _api;
    /// <summary>
    /// _loaded makes the initial load happen once and gates PageActivated; _previewMode stops
    /// OnLoaded from replacing preview data.
    /// </summary>
    private bool _loaded;
    private bool _previewMode;

    private bool _isBusy;
    private IReadOnlyList<BackupRow> _rows = Array.Empty<BackupRow>();
    private bool _showEmpty;
    private string? _countBadge;
    private string? _lastDescription;

    public InfoBarState Info { get; } = new();

    public BackupsViewModel(ApiConnectionStore api)
    {
        _api = api;
        RunCommand = new AsyncRelayCommand(RunAsync);
        RefreshCommand = new RelayCommand(LoadList);
        // The list is reloaded after the offsite dialog call returns.
        OffsiteCommand = new RelayCommand(() =>
        {
            Dialogs.ShowDialog(new BackupOffsiteWindow(_api));
            LoadList();
        });
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public IReadOnlyList<BackupRow> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public bool ShowEmpty
    {
        get => _showEmpty;
        private set => Set(ref _showEmpty, value);
    }

    public string? CountBadge
    {
        get => _countBadge;
        private set => Set(ref _countBadge, value);
    }

    public string? LastDescription
    {
        get => _lastDescription;
        private set => Set(ref _lastDescription, value);
    }

    /// <summary>Runs a backup now.</summary>
    public AsyncRelayCommand RunCommand { get; }

    public ICommand RefreshCommand { get; }
    public ICommand OffsiteCommand { get; }

    public override void OnLoaded()
    {
        if (_loaded || _previewMode)
        {
            return;
        }

        _loaded = true;
        LoadList();
    }

    /// <summary>Reloads the archive when the page is shown again.</summary>
    public void PageActivated()
    {
        if (_loaded)
        {
            LoadList();
        }
    }

    /// <summary>
    /// Shows a fixed backup list for the designer, without loading from the
    /// backend.
    /// </summary>
    public void Preview(List<BackupInfo> backups)
    {
        // Set before Show so a later OnLoaded does not load backend data over the preview; the
        // info bar is closed so no earlier message stays visible.
        _previewMode = true;
        Info.IsOpen = false;
        Show(backups);
    }

    private async Task RunAsync()
    {
        IsBusy = true;
        Info.Show(InfoBarSeverity.Informational, L.T("admin.backups.creating.title"), L.T("admin.backups.creating.text"));
        try
        {
            // RunBackup runs on a worker thread so the UI thread is not blocked; the await resumes
            // on the UI context before the info bar and list are updated.
            var created = await Task.Run(_api.RunBackup);
            Info.Show(InfoBarSeverity.Success, L.T("admin.backups.created"), $"{created.Name} ({FormatSize(created.Size)})");
            LoadList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            // Only these three exception types are reported in the info bar; any other exception
            // is not caught here.
            Info.Show(InfoBarSeverity.Error, L.T("admin.backups.createFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Being async void, it returns to its caller at the first await; the rows arrive later, and
    /// exceptions outside the filtered types are not caught here.
    /// </summary>
    private async void LoadList()
    {
        IsBusy = true;
        try
        {
            Show(await Task.Run(_api.GetBackups));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.backups.loadFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Show(List<BackupInfo> backups)
    {
        Rows = backups.Select(b => new BackupRow(
            b.Name,
            FormatSize(b.Size),
            AdminUi.Local(b.CreatedAt, "yyyy-MM-dd HH:mm"),
            b.Path ?? "")).ToList();
        // An empty list sets ShowEmpty and clears both the badge and the last-backup text.
        ShowEmpty = backups.Count == 0;

        CountBadge = backups.Count > 0 ? backups.Count.ToString() : null;
        // Latest CreatedAt across all archives, e.g. the newest of three archive times; null for
        // an empty list.
        var newest = backups.Count > 0 ? backups.Max(b => b.CreatedAt) : null;
        LastDescription = newest != null ? L.F("admin.backups.last", ("when", AdminUi.Relative(newest))) : null;
    }

    /// <summary>
    /// Below 1 MiB the size is shown in KB, otherwise in MB, both as fractional values: 512000
    /// bytes gives 500 KB, and 3145728 bytes gives 3 MB.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024
            ? L.F("admin.backups.sizeKb", ("size", bytes / 1024.0))
            : L.F("admin.backups.sizeMb", ("size", bytes / 1024.0 / 1024.0));
}
