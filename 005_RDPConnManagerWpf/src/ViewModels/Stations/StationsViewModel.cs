/*
 * The view model backs a window that lists one client's stations from the API, lets the user add,
 * claim, delete and configure them, and shows enrollment codes and a link to the station program.
 * Apart from claiming by code, API calls go through RunAsync, which sets IsBusy, runs the call on
 * a thread-pool thread, and turns the listed exception types into an error in the Info bar. Mode
 * and permission setters call Update, which sends the change and then reloads the list on the UI
 * dispatcher, so the controls show the server's state. Preview fills the list without the API and
 * stops OnLoaded from loading it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using RDPConnManager.Data.Api;
using RDPConnManager.Link.Stations;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// Zarządzanie stacjami klienta: lista, tworzenie, tryb pracy, uprawnienia i pobieranie programu stacji.
/// </summary>
public sealed class StationsViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private readonly ConnectionNode _client;
    private readonly Action<StationInfo, string> _open;
    /// <summary>
    /// The row whose mode and permissions are shown; most commands act on it and are disabled while
    /// it is null.
    /// </summary>
    private StationRow? _selected;
    private bool _busy;
    private string? _code;
    private string? _codeValidity;
    private string? _shortCode;
    private string? _shortCodeHint;
    private string? _downloadLink;
    /// <summary>
    /// True only while SelectedStation raises its notifications, so that the setters of
    /// SelectedMode and the Allow properties ignore the values the view writes back and send no
    /// update.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set by Preview, so that OnLoaded keeps the shown rows instead of loading them from the API.
    /// </summary>
    private bool _preview;

    public InfoBarState Info { get; } = new();

    public ObservableCollection<StationRow> Stations { get; } = new();

    public StationsViewModel(ApiConnectionStore api, ConnectionNode client, Action<StationInfo, string> open)
    {
        _api = api;
        _client = client;
        _open = open;
        Title = L.F("stations.manager.title", ("client", client.Name));

        ModeOptions =
        [
            new ModeOption(StationAccessMode.Consent, L.T("stations.manager.modeConsent")),
            new ModeOption(StationAccessMode.Unattended, L.T("stations.manager.modeUnattended")),
        ];

        // Connect and Chat pass the selected station and the view name "desktop" or "chat" to the
        // callback given to the constructor. CanUse runs first and short-circuits, so Online is
        // read only when there is a selection.
        ConnectCommand = new RelayCommand(() => _open(_selected!.Info, "desktop"), () => CanUse() && _selected!.Online);
        ChatCommand = new RelayCommand(() => _open(_selected!.Info, "chat"), () => CanUse() && _selected!.Online);
        AddCommand = new RelayCommand(Add, () => !_busy);
        AddByCodeCommand = new RelayCommand(() => { _ = ClaimAsync(); }, () => !_busy);
        CopyShortCodeCommand = new RelayCommand(() => SecretClipboard.SetText(_shortCode), () => _shortCode is not null);
        // RenewStationCode runs on a thread-pool thread inside RunAsync, which is why ShowCode
        // marshals its results to the UI thread.
        NewCodeCommand = new RelayCommand(
            () => { _ = RunAsync(delegate { ShowCode(_api.RenewStationCode(_selected!.Info.Id)); }); },
            () => CanUse() && _selected!.Info.CanEdit);
        DeleteCommand = new RelayCommand(Delete, () => CanUse() && _selected!.Info.CanEdit);
        RefreshCommand = new RelayCommand(() => { _ = RefreshAsync(); }, () => !_busy);
        DownloadCommand = new RelayCommand(() => { _ = DownloadAsync(); }, () => !_busy);
        CopyCodeCommand = new RelayCommand(() => SecretClipboard.SetText(_code), () => _code is not null);
        CopyDownloadLinkCommand = new RelayCommand(CopyDownloadLink, () => _downloadLink is not null);
        CloseCommand = new RelayCommand(() => RequestClose());
    }

    public string Title { get; }

    /// <summary>
    /// False while busy, so the empty state does not appear during a load.
    /// </summary>
    public bool IsEmpty => Stations.Count == 0 && !_busy;

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Most commands check _busy, so their can-execute state is re-queried, and IsEmpty
            // depends on _busy as well.
            if (Set(ref _busy, value))
            {
                RelayCommand.Refresh();
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public StationRow? SelectedStation
    {
        get => _selected;
        set
        {
            // Assigning the row that is already selected does nothing.
            if (!Set(ref _selected, value)) return;
            _syncing = true;
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(CanEditSelected));
            OnPropertyChanged(nameof(SelectedMode));
            OnPropertyChanged(nameof(AllowControl));
            OnPropertyChanged(nameof(AllowFiles));
            OnPropertyChanged(nameof(AllowClipboard));
            _syncing = false;
            // Commands are refreshed only after _syncing is cleared, because they depend on the
            // new selection.
            RelayCommand.Refresh();
        }
    }

    public bool HasSelection => _selected is not null;
    public bool CanEditSelected => _selected?.Info.CanEdit == true;

    public IReadOnlyList<ModeOption> ModeOptions { get; }

    public ModeOption? SelectedMode
    {
        // First expects the station's mode to be one of the two options built in the constructor.
        get => _selected is null ? null : ModeOptions.First(o => o.Mode == _selected.Info.Mode);
        set
        {
            // The setter ignores the echo during a selection change, a null value, a missing
            // selection and an unchanged mode. Only a real change calls Update, with the mode as
            // its one non-null argument.
            if (_syncing || value is null || _selected is null || value.Mode == _selected.Info.Mode) return;
            Update(mode: value.Mode);
        }
    }

    public bool AllowControl
    {
        get => _selected?.Info.AllowControl == true;
        set
        {
            if (_syncing || _selected is null || value == _selected.Info.AllowControl) return;
            Update(allowControl: value);
        }
    }

    public bool AllowFiles
    {
        get => _selected?.Info.AllowFiles == true;
        set
        {
            if (_syncing || _selected is null || value == _selected.Info.AllowFiles) return;
            Update(allowFiles: value);
        }
    }

    public bool AllowClipboard
    {
        get => _selected?.Info.AllowClipboard == true;
        set
        {
            if (_syncing || _selected is null || value == _selected.Info.AllowClipboard) return;
            Update(allowClipboard: value);
        }
    }

    public string? Code
    {
        get => _code;
        private set
        {
            if (Set(ref _code, value))
            {
                OnPropertyChanged(nameof(HasCode));
                RelayCommand.Refresh();
            }
        }
    }
    public bool HasCode => _code is not null;

    public string? CodeValidity
    {
        get => _codeValidity;
        private set => Set(ref _codeValidity, value);
    }

    public string? ShortCode
    {
        get => _shortCode;
        private set
        {
            if (Set(ref _shortCode, value))
            {
                OnPropertyChanged(nameof(HasShortCode));
                RelayCommand.Refresh();
            }
        }
    }
    public bool HasShortCode => _shortCode is not null;

    public string? ShortCodeHint
    {
        get => _shortCodeHint;
        private set => Set(ref _shortCodeHint, value);
    }

    public string? DownloadLink
    {
        get => _downloadLink;
        private set
        {
            if (Set(ref _downloadLink, value))
            {
                OnPropertyChanged(nameof(DownloadLinkText));
                RelayCommand.Refresh();
            }
        }
    }

    /// <summary>
    /// Raised together with DownloadLink, and null whenever there is no link.
    /// </summary>
    public string? DownloadLinkText =>
        _downloadLink is null ? null : L.F("stations.manager.downloadLink", ("url", _downloadLink));

    public ICommand ConnectCommand { get; }
    public ICommand ChatCommand { get; }
    public ICommand AddCommand { get; }
    public ICommand AddByCodeCommand { get; }
    public ICommand CopyShortCodeCommand { get; }
    public ICommand NewCodeCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand CopyCodeCommand { get; }
    public ICommand CopyDownloadLinkCommand { get; }
    public ICommand CloseCommand { get; }

    public override void OnLoaded()
    {
        if (!_preview) _ = RefreshAsync();
    }

    /// <summary>
    /// Fills the list from the given data, selects the first row and shows the code, if there is
    /// one, without any API call.
    /// </summary>
    public void Preview(IEnumerable<StationInfo> stations, StationEnrollment? code)
    {
        _preview = true;
        Stations.Clear();
        foreach (var s in stations) Stations.Add(new StationRow(s));
        SelectedStation = Stations.FirstOrDefault();
        OnPropertyChanged(nameof(IsEmpty));
        if (code is not null) ShowCode(code);
    }

    /// <summary>
    /// Returns true when the action finishes and false when it throws one of the caught types,
    /// after showing its message. Any other exception propagates. IsBusy is cleared in finally on
    /// every outcome, so the commands are enabled again.
    /// </summary>
    private async Task<bool> RunAsync(Action action)
    {
        IsBusy = true;
        try
        {
            await Task.Run(action);
            return true;
        }
        catch (Exception caught) when (caught is InvalidOperationException or UnauthorizedAccessException
                                               or HttpRequestException or IOException
                                               or System.Security.Cryptography.CryptographicException)
        {
            Info.Show(InfoBarSeverity.Error, Title, caught.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
    public async Task RefreshAsync()
    {
        List<StationInfo> items = [];
        // The delegate fills items on a thread-pool thread, and the list is changed only after the
        // await. On failure the old rows stay.
        if (!await RunAsync(delegate { items = _api.GetStations(_client.Id); })) return;
        // The selected id is kept so that the same station is selected again after the reload.
        // Otherwise the first row is selected, or nothing when the list is empty.
        var selected = _selected?.Info.Id;
        Stations.Clear();
        foreach (var s in items) Stations.Add(new StationRow(s));
        SelectedStation = Stations.FirstOrDefault(s => s.Info.Id == selected) ?? Stations.FirstOrDefault();
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void Update(StationAccessMode? mode = null, bool? allowControl = null, bool? allowFiles = null,
        bool? allowClipboard = null)
    {
        // The id is read here, before the work leaves the calling thread, because the selection
        // can change before the update runs.
        var id = _selected!.Info.Id;
        // The continuation runs whether the update succeeded or failed. The reload then moves the
        // bound controls to the server's values, reverting a rejected change. RefreshAsync changes
        // Stations, so it is dispatched to the UI thread.
        _ = Task.Run(async () => await RunAsync(() => _api.UpdateStation(id, mode: mode, allowControl: allowControl,
                allowFiles: allowFiles, allowClipboard: allowClipboard)))
            .ContinueWith(_ => System.Windows.Application.Current.Dispatcher.BeginInvoke(new Func<Task>(RefreshAsync)));
    }

    // — Kody ———————————————————

    public void ShowEnrollment(StationEnrollment enrollment) => ShowCode(enrollment);

    /// <summary>
    /// Called from thread-pool threads (Add, NewCode) and from the UI thread (Preview,
    /// ShowEnrollment), so the properties are set directly only when this is the dispatcher's
    /// thread.
    /// </summary>
    private void ShowCode(StationEnrollment enrollment)
    {
        // Expires is parsed as a round-trip time, converted to local time and formatted with the
        // short "g" pattern. Text that does not parse is shown as it came.
        var expires = DateTime.TryParse(enrollment.Expires, null, DateTimeStyles.RoundtripKind, out var when)
            ? when.ToLocalTime().ToString("g")
            : enrollment.Expires;
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        if (dispatcher.CheckAccess()) ApplyShownCode();
        else dispatcher.BeginInvoke(new Action(ApplyShownCode));

        void ApplyShownCode()
        {
            Code = enrollment.Code;
            CodeValidity = L.F("stations.manager.codeValidity", ("expires", expires));
            ShortCode = enrollment.ShortCode;
            // The link is built from the enrollment's server, and from the API's server when that
            // yields null.
            DownloadLink = DownloadLinks.For(enrollment.Server, "/pobierz/stacja")
                ?? DownloadLinks.For(_api.ServerUri, "/pobierz/stacja");
            // A hint appears only when there is a short code. A missing server or fingerprint is
            // shown as empty text.
            ShortCodeHint = enrollment.ShortCode is null ? null
                : L.F("stations.manager.shortCodeHint",
                    ("server", enrollment.Server ?? ""), ("fingerprint", enrollment.Fingerprint ?? ""));
        }
    }

    private void Add()
    {
        var name = Dialogs.Prompt(L.T("stations.manager.addTitle"), L.T("stations.manager.addPrompt"));
        // A cancelled prompt or a blank name stops the whole addition.
        if (string.IsNullOrWhiteSpace(name)) return;

        var context = Dialogs.Choose(
            L.T("stations.manager.addTitle"),
            L.T("stations.manager.modeQuestion"),
            L.T("stations.manager.modeQuestionText"),
            DialogKind.Question,
            [L.T("stations.manager.modeConsent"), L.T("stations.manager.modeUnattended"), L.T("common.cancel")],
            0, 2);
        // Choose returns the button index, with 0 as the default and 2 as cancel, so a negative
        // result or 2 stops here. For example, 1 maps to Unattended and 0 to Consent.
        if (context is < 0 or 2) return;
        var mode = context == 1 ? StationAccessMode.Unattended : StationAccessMode.Consent;

        _ = Task.Run(async () =>
        {
            // The list is reloaded on the UI thread only when creation succeeded. A failure is
            // already shown by RunAsync.
            if (await RunAsync(() => ShowCode(_api.CreateStation(_client.Id, name.Trim(), mode))))
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(new Func<Task>(RefreshAsync));
        });
    }

    /// <summary>
    /// IsBusy is set by hand here, because the claim flow is not run through RunAsync.
    /// </summary>
    private async Task ClaimAsync()
    {
        IsBusy = true;
        try
        {
            var station = await StationCodeFlow.ClaimAsync(Dialogs, _api, _client);
            if (station is not null)
            {
                // Lista jest odświeżana, zanim zaznaczana jest nowa stacja.
                IsBusy = false;
                // Busy is cleared first because the reload's RunAsync sets it again and clears it
                // when done.
                await RefreshAsync();
                // If the claimed station is not in the reloaded list, the current selection stays.
                SelectedStation = Stations.FirstOrDefault(s => s.Info.Id == station.Id) ?? SelectedStation;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Delete()
    {
        // The station is captured before the dialog and the thread-pool work, so a later change of
        // selection does not affect which station is deleted.
        var station = _selected!.Info;
        if (!Dialogs.Ask(L.F("stations.manager.deleteQuestion", ("name", station.Name)),
                Title, true, DialogKind.Warning))
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            if (await RunAsync(() => _api.DeleteStation(station.Id)))
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(new Func<Task>(RefreshAsync));
        });
    }

    private void CopyDownloadLink()
    {
        try
        {
            // Clipboard.SetText can throw COMException when the clipboard cannot be opened. That
            // is shown as a warning instead of failing the command.
            Clipboard.SetText(_downloadLink!);
        }
        catch (COMException badclipboard)
        {
            Info.Show(InfoBarSeverity.Warning, Title, badclipboard.Message);
        }
    }

    private async Task DownloadAsync()
    {
        AgentDownloadInfo? download = null;
        // A failure is already reported by RunAsync. A null result means the server offers no
        // program.
        if (!await RunAsync(() => download = _api.GetStationDownload()))
            return;
        if (download is null)
        {
            Info.Show(InfoBarSeverity.Warning, Title, L.T("stations.manager.noProgram"));
            return;
        }
        var dialog = new SaveFileDialog
        {
            FileName = StationShortCode.HintedFileName(download.FileName, _api.ServerUri.ToString()) ?? download.FileName,
            Filter = "RDPConnManager.Station.exe|*.exe"
        };
        // ShowDialog returns a nullable bool, and both null and false mean the user cancelled.
        if (!dialog.ShowDialog(Dialogs.Owner).GetValueOrDefault())
            return;

        Info.Show(InfoBarSeverity.Informational, Title, L.T("stations.manager.downloading"));
        // The download cannot be cancelled. The success message names only the file, not its
        // folder.
        if (await RunAsync(() => _api.DownloadStation(download, dialog.FileName, CancellationToken.None)))
        {
            Info.Show(InfoBarSeverity.Success, Title,
                L.F("stations.manager.saved", ("file", Path.GetFileName(dialog.FileName))));
        }
    }

    private bool CanUse() => _selected is not null && !_busy;

    /// <summary>
    /// A record, so two options with the same mode and label compare equal.
    /// </summary>
    public sealed record ModeOption(StationAccessMode Mode, string Label);
}
