/*
 * Loads the alert settings from the API into editable string and bool properties, lets the user
 * change them and writes them back, optionally followed by a test send. Fill copies _settings into
 * the properties and clamps numbers to the same ranges that SaveAsync enforces through Number.
 * SaveAsync builds a new AlertSettings from the properties, saves it and calls Fill again with the
 * copy the server returns. Stored secrets are never shown: their input fields are emptied and a
 * hint is set instead. History is fetched from the TabIndex setter when tab 1 is selected. The
 * Preview methods fill the view without OnLoaded calling the API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// správce → admin → Alerty: odesílatelské kanály, co se hlásí, jak se opakuje.
///
/// Záložka Historie se načte až po prvním přepnutí, ne při otevření.
/// </summary>
public sealed class AlertSettingsViewModel : WindowViewModel
{
    /// <summary>
    /// SecretKept becomes SmtpPasswordHint, and SecretKeptM becomes the Teams and Telegram hints.
    /// Both are expression-bodied, so the text is fetched again on every access.
    /// </summary>
    private static string SecretKept   => L.T("admin.alerts.secretKept");
    private static string SecretKeptM  => L.T("admin.alerts.secretKeptM");

    /// <summary>Řádek historie: datum, zpráva, kanály, stav.</summary>
    public sealed class HistoryRow : RDPConnManager.Wpf.Views.Admin.ToneRow
    {
        /// <summary>
        /// Set in ShowHistory from AlertEntry.Resolved: Success when resolved, otherwise Error.
        /// </summary>
        public Views.Admin.Tone StateTone { get; init; }

        public string When     { get; init; } = "";
        public string Title    { get; init; } = "";
        public string Text     { get; init; } = "";
        public string Channels { get; init; } = "";
        public string State    { get; init; } = "";
    }

    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Holds the last settings loaded or saved and is the only source Fill reads. Preview replaces
    /// it without any API call.
    /// </summary>
    private AlertSettings _settings = new();
    /// <summary>
    /// Set by Preview and PreviewHistory. It stops OnLoaded from calling LoadAsync, and together
    /// with _historyLoaded it stops the TabIndex setter from starting LoadHistory.
    /// </summary>
    private bool _previewMode;
    /// <summary>
    /// Only has an effect in preview mode. Outside preview mode the TabIndex guard ignores it, so
    /// every change of TabIndex to 1 starts LoadHistory again.
    /// </summary>
    private bool _historyLoaded;

    public InfoBarState Info { get; } = new();

    private bool _isBusy;
    private string _statusText = "";
    private int _tabIndex;

    private bool _historyBusy;
    private bool _showHistoryEmpty;
    private string? _historyBadge;
    private IReadOnlyList<HistoryRow> _history = [];

    private bool _enabled;
    /// <summary>
    /// Numeric inputs are kept as text for binding. These defaults match the fallbacks that
    /// SaveAsync passes to Number, for example 587 for the port, so an untouched or unparsable
    /// field saves the same value it showed.
    /// </summary>
    private string _smtpServer = "", _smtpPort = "587", _smtpUser = "", _smtpPassword = "";
    private bool _smtpSsl;
    private string? _smtpPasswordHint;
    private string _mailFrom = "", _mailTo = "";
    private string _teamsWebhook = "", _teamsHint = "";
    private string _telegramToken = "", _telegramChat = "", _pushContact = "";
    private bool _pushAlerts;
    private string? _telegramTokenHint;
    private bool _tunnels, _gateways, _agents, _server, _hosts;
    private bool _access, _feedback, _recovery;
    private string _repeat = "12";
    private string _flapCount = "3", _flapMinutes = "60";
    private bool _dailySummary;
    private string _summaryTime = "07:30";
    /// <summary>
    /// Shown only until Fill runs, because Fill overwrites every one of these fields from
    /// _settings.
    /// </summary>
    private bool _budgetAlerts = true;
    private bool _restoreTest = true;
    private bool _anomalies = true;
    /// <summary>
    /// Saved only trimmed. No format is checked here, unlike SummaryTime.
    /// </summary>
    private string _workHours = "pn-pt 6:00-20:00";
    private bool _newIp = true;
    private string _revealCount = "10", _revealMinutes = "15";
    private string _failedCount = "5", _failedMinutes = "10";
    private bool _inventoryDisk = true;
    private bool _passwordAge = true;
    private bool _rotationAlerts = true;
    private bool _inventoryBackup = true;
    private bool _crowdSecBans = true;
    private bool _certificateExpiry = true;
    private bool _accessReviewOverdue = true;

    public AlertSettingsViewModel(ApiConnectionStore api)
    {
        _api = api;
        // Both commands go through SaveAsync. Test saves first and only calls TestAlerts after the
        // save succeeded.
        SaveCommand = new RelayCommand(async () => await SaveAsync(false));
        TestCommand = new RelayCommand(async () => await SaveAsync(true));
    }

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    /// <summary>Vybraná záložka. Historie se donačte až při prvním přesunu; konfigurace (index&nbsp;0) je výchozí.</summary>
    public int TabIndex
    {
        get => _tabIndex;
        set
        {
            // Returns early when Set returns false, when the new tab is not 1, or when preview
            // data is already in place. For example, a change from 0 to 1 with _previewMode false
            // always reaches LoadHistory.
            if (!Set(ref _tabIndex, value) || value != 1 || (_previewMode && _historyLoaded)) return;
            _historyLoaded = true;
            // The task is discarded. LoadHistory catches the three handled exception types itself
            // and reports them through Info.
            _ = LoadHistory();
        }
    }

    /// <summary>Poslední zaznamenané pokusy. Prázdný seznam není chyba — viz <see cref="ShowHistoryEmpty"/>.</summary>
    public IReadOnlyList<HistoryRow> History { get => _history; private set => Set(ref _history, value); }

    public bool HistoryBusy { get => _historyBusy; private set => Set(ref _historyBusy, value); }

    /// <summary>Historie je načtená, ale zatím nic nebylo posláno.</summary>
    public bool ShowHistoryEmpty { get => _showHistoryEmpty; private set => Set(ref _showHistoryEmpty, value); }

    /// <summary>Počet u záložky Historie; u prázdné historie se neukazuje.</summary>
    public string? HistoryBadge { get => _historyBadge; private set => Set(ref _historyBadge, value); }

    public bool Enabled        { get => _enabled;        set => Set(ref _enabled, value); }
    public string SmtpServer   { get => _smtpServer;     set => Set(ref _smtpServer, value); }
    public string SmtpPort     { get => _smtpPort;       set => Set(ref _smtpPort, value); }
    public bool SmtpSsl        { get => _smtpSsl;        set => Set(ref _smtpSsl, value); }
    public string SmtpUser     { get => _smtpUser;       set => Set(ref _smtpUser, value); }
    public string SmtpPassword { get => _smtpPassword;   set => Set(ref _smtpPassword, value); }

    /// <summary>Ukazuje, že uložené heslo už existuje; samotné heslo se do dialogu nevrací.</summary>
    public string? SmtpPasswordHint { get => _smtpPasswordHint; private set => Set(ref _smtpPasswordHint, value); }

    public string MailFrom     { get => _mailFrom;       set => Set(ref _mailFrom, value); }
    public string MailTo       { get => _mailTo;         set => Set(ref _mailTo, value); }
    public string TeamsWebhook { get => _teamsWebhook;   set => Set(ref _teamsWebhook, value); }

    /// <summary>Viz <see cref="SmtpPasswordHint"/> — místo URL webhooku se při uloženém nastavení ukáže,
    /// že je uloženo.</summary>
    public string? TeamsHint { get => _teamsHint; private set => Set(ref _teamsHint, value); }

    public string TelegramToken  { get => _telegramToken;  set => Set(ref _telegramToken, value); }
    public string? TelegramTokenHint { get => _telegramTokenHint; private set => Set(ref _telegramTokenHint, value); }

    public string TelegramChat   { get => _telegramChat;   set => Set(ref _telegramChat, value); }

    /// <summary>Doručování na web/mobil.</summary>
    public bool PushAlerts { get => _pushAlerts; set => Set(ref _pushAlerts, value); }

    /// <summary>Kontakt pro doručení; zobrazuje se bez předpony <c>mailto:</c>.</summary>
    public string PushContact    { get => _pushContact;    set => Set(ref _pushContact, value); }

    // Co se hlásí — provozní poruchy.
    public bool Tunnels { get => _tunnels; set => Set(ref _tunnels, value); }
    public bool Gateways { get => _gateways; set => Set(ref _gateways, value); }
    public bool Agents { get => _agents; set => Set(ref _agents, value); }
    public bool Server { get => _server; set => Set(ref _server, value); }
    public bool Hosts { get => _hosts; set => Set(ref _hosts, value); }

    public bool InventoryDisk      { get => _inventoryDisk;      set => Set(ref _inventoryDisk, value); }
    public bool PasswordAge        { get => _passwordAge;        set => Set(ref _passwordAge, value); }
    public bool RotationAlerts     { get => _rotationAlerts;     set => Set(ref _rotationAlerts, value); }
    public bool InventoryBackup    { get => _inventoryBackup;    set => Set(ref _inventoryBackup, value); }
    public bool CrowdSecBans       { get => _crowdSecBans;       set => Set(ref _crowdSecBans, value); }
    public bool CertificateExpiry  { get => _certificateExpiry;  set => Set(ref _certificateExpiry, value); }
    public bool AccessReviewOverdue { get => _accessReviewOverdue; set => Set(ref _accessReviewOverdue, value); }

    /// <summary>Žádost o přístup a nová zpráva.</summary>
    public bool Access { get => _access; set => Set(ref _access, value); }
    public bool Feedback { get => _feedback; set => Set(ref _feedback, value); }

    /// <summary>Hlášení, že se porucha vyřešila.</summary>
    public bool Recovery { get => _recovery; set => Set(ref _recovery, value); }

    /// <summary>Opakování nevyřešené poruchy, v hodinách.</summary>
    public string Repeat { get => _repeat; set => Set(ref _repeat, value); }

    /// <summary>Opakované výpadky tunelů.</summary>
    public string FlapCount   { get => _flapCount;   set => Set(ref _flapCount, value); }

    /// <summary>Okno, ve kterém se počítají; v minutách.</summary>
    public string FlapMinutes { get => _flapMinutes; set => Set(ref _flapMinutes, value); }

    /// <summary>Jedna denní zpráva o stavu prostředí.</summary>
    public bool DailySummary { get => _dailySummary; set => Set(ref _dailySummary, value); }
    public string SummaryTime { get => _summaryTime; set => Set(ref _summaryTime, value); }

    public bool BudgetAlerts { get => _budgetAlerts; set => Set(ref _budgetAlerts, value); }
    public bool RestoreTest { get => _restoreTest; set => Set(ref _restoreTest, value); }

    /// <summary>Hlášení neobvyklé činnosti.</summary>
    public bool Anomalies { get => _anomalies; set => Set(ref _anomalies, value); }

    public string WorkHours { get => _workHours; set => Set(ref _workHours, value); }
    public bool NewIp { get => _newIp; set => Set(ref _newIp, value); }

    /// <summary>Práh odkrytí — počet a okno, v minutách.</summary>
    public string RevealCount { get => _revealCount; set => Set(ref _revealCount, value); }
    public string RevealMinutes { get => _revealMinutes; set => Set(ref _revealMinutes, value); }

    /// <summary>Práh neúspěšných přihlášení — počet a okno, v minutách.</summary>
    public string FailedCount { get => _failedCount; set => Set(ref _failedCount, value); }
    public string FailedMinutes { get => _failedMinutes; set => Set(ref _failedMinutes, value); }

    public ICommand SaveCommand { get; }
    public ICommand TestCommand { get; }

    /// <summary>
    /// async void override, so only the exception types caught inside LoadAsync are handled. No
    /// load happens after Preview or PreviewHistory.
    /// </summary>
    public override async void OnLoaded()
    {
        if (!_previewMode) await LoadAsync();
    }

    /// <summary>Design pohled — bez spojení na API.</summary>
    public void Preview(AlertSettings settings)
    {
        // Set before Fill so a later OnLoaded does not replace the supplied settings with API
        // data.
        _previewMode = true;
        _settings = settings;
        Fill();
        // Closes any info bar, so the design view shows only the filled form.
        Info.IsOpen = false;
    }

    /// <summary>
    /// Design pohled pro záložku Historie — nahraje zadané položky a rovnou se zobrazí.
    /// </summary>
    public void PreviewHistory(List<AlertEntry> entries)
    {
        // Both flags are set before TabIndex changes, so the setter returns before LoadHistory and
        // the supplied entries stay in place.
        _previewMode = true;
        _historyLoaded = true;
        ShowHistory(entries);
        TabIndex = 1;
    }

    /// <summary>
    /// The default empty text clears the status line when busy ends.
    /// </summary>
    private void SetBusy(bool busy, string text = "")
    {
        IsBusy = busy;
        StatusText = text;
    }

    private async Task LoadAsync()
    {
        try
        {
            // The API call runs on a worker thread. The awaited result is assigned and Fill runs
            // after the await.
            var s = await Task.Run(_api.GetAlertSettings);
            _settings = s;
            Fill();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.alerts.loadFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Number fields are clamped to the ranges SaveAsync uses. For example, SmtpPort 0 shows "1"
    /// and RepeatHours 200 shows "168". Null strings become empty, except DailySummaryTime, which
    /// is copied unchanged.
    /// </summary>
    private void Fill()
    {
        var s = _settings;
        Enabled = s.Enabled;
        SmtpServer = s.SmtpServer ?? "";
        SmtpPort = Math.Clamp(s.SmtpPort, 1, 65535).ToString();
        SmtpSsl = s.SmtpSsl;
        SmtpUser = s.SmtpUser ?? "";
        // Secret inputs are always emptied. Blank turns the empty input into null on the next
        // save, which the save treats as "keep the stored value".
        SmtpPassword = "";
        SmtpPasswordHint = s.HasSmtpPassword ? SecretKept : null;
        MailFrom = s.MailFrom ?? "";
        MailTo = s.MailTo ?? "";
        TeamsWebhook = "";
        // TeamsHint is never null: it is either the stored-secret text or a URL-shaped prompt. The
        // other two hints are null when nothing is stored.
        TeamsHint = s.HasTeamsWebhook ? SecretKeptM : "https://…";
        TelegramToken = "";
        TelegramTokenHint = s.HasTelegramToken ? SecretKeptM : null;
        TelegramChat = s.TelegramChatId ?? "";
        PushAlerts = s.PushAlerts;
        var contact = s.PushContact ?? "";
        // The prefix check ignores case and [7..] cuts the seven characters of "mailto:". For
        // example, "MAILTO:abc" shows "abc", and a contact without the prefix is shown unchanged.
        PushContact = contact.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? contact[7..] : contact;
        Tunnels    = s.TunnelProblems;
        Gateways   = s.GatewayProblems;
        Agents     = s.AgentProblems;
        Server     = s.ServerProblems;
        Hosts      = s.HostProblems;
        InventoryDisk      = s.InventoryDiskAlerts;
        PasswordAge        = s.PasswordAgeAlerts;
        RotationAlerts     = s.RotationAlerts;
        InventoryBackup    = s.InventoryBackupAlerts;
        CrowdSecBans       = s.CrowdSecBans;
        CertificateExpiry  = s.CertificateExpiry;
        AccessReviewOverdue = s.AccessReviewOverdue;
        Access     = s.AccessRequests;
        Feedback   = s.NewFeedback;
        Recovery   = s.SendRecovery;
        Repeat     = Math.Clamp(s.RepeatHours, 0, 168).ToString();
        FlapCount   = Math.Clamp(s.TunnelFlapCount, 0, 50).ToString();
        FlapMinutes = Math.Clamp(s.TunnelFlapMinutes, 5, 1440).ToString();
        DailySummary = s.DailySummary;
        // Copied without a null check, unlike the other strings. Any null here reaches
        // SummaryTime.Trim() on the next save.
        SummaryTime   = s.DailySummaryTime;
        BudgetAlerts = s.BudgetAlerts;
        RestoreTest  = s.BackupRestoreTest;
        Anomalies    = s.AnomalyAlerts;
        WorkHours    = s.AnomalyWorkHours ?? "";
        NewIp        = s.AnomalyNewIp;
        RevealCount   = Math.Clamp(s.AnomalyRevealCount, 0, 1000).ToString();
        RevealMinutes = Math.Clamp(s.AnomalyRevealMinutes, 1, 1440).ToString();
        FailedCount   = Math.Clamp(s.AnomalyFailedCount, 0, 1000).ToString();
        FailedMinutes = Math.Clamp(s.AnomalyFailedMinutes, 1, 1440).ToString();
    }

    /// <summary>Převede text na číslo v rozsahu; neplatný text dá výchozí hodnotu.</summary>
    private static int Number(string text, int min, int max, int fallback) =>
        int.TryParse(text.Trim(), out var n) ? Math.Clamp(n, min, max) : fallback;

    private async Task SaveAsync(bool sendTest)
    {
        // A fresh object is built from the current field values. Text fields go through Blank, so
        // empty or whitespace-only inputs are sent as null.
        var s = new AlertSettings
        {
            Enabled = Enabled,
            SmtpServer = Blank(SmtpServer),
            SmtpPort = Number(SmtpPort, 1, 65535, 587),
            SmtpSsl = SmtpSsl,
            SmtpUser = Blank(SmtpUser),
            SmtpPassword = Blank(SmtpPassword),   // prázdné = beze změny
            MailFrom = Blank(MailFrom),
            MailTo = Blank(MailTo),
            TeamsWebhook = Blank(TeamsWebhook),
            TelegramToken = Blank(TelegramToken),
            TelegramChatId = Blank(TelegramChat),
            PushAlerts = PushAlerts,
            PushContact = Blank(PushContact),
            TunnelProblems   = Tunnels,
            GatewayProblems  = Gateways,
            AgentProblems    = Agents,
            ServerProblems   = Server,
            HostProblems     = Hosts,
            InventoryDiskAlerts  = InventoryDisk,
            PasswordAgeAlerts    = PasswordAge,
            RotationAlerts       = RotationAlerts,
            InventoryBackupAlerts = InventoryBackup,
            CrowdSecBans         = CrowdSecBans,
            CertificateExpiry    = CertificateExpiry,
            AccessReviewOverdue  = AccessReviewOverdue,
            AccessRequests   = Access,
            NewFeedback      = Feedback,
            SendRecovery     = Recovery,
            RepeatHours      = Number(Repeat, 0, 168, 12),
            TunnelFlapCount   = Number(FlapCount, 0, 50, 3),
            TunnelFlapMinutes = Number(FlapMinutes, 5, 1440, 60),
            DailySummary     = DailySummary,
            DailySummaryTime = TimeSpan.TryParse(SummaryTime.Trim(), out var dst) && dst < TimeSpan.FromDays(1)
                ? dst.ToString(@"hh\:mm") : "07:30",
            BudgetAlerts     = BudgetAlerts,
            BackupRestoreTest = RestoreTest,
            AnomalyAlerts    = Anomalies,
            AnomalyWorkHours = WorkHours.Trim(),
            AnomalyNewIp     = NewIp,
            AnomalyRevealCount   = Number(RevealCount, 0, 1000, 10),
            AnomalyRevealMinutes = Number(RevealMinutes, 1, 1440, 15),
            AnomalyFailedCount   = Number(FailedCount, 0, 1000, 5),
            AnomalyFailedMinutes = Number(FailedMinutes, 1, 1440, 10),
        };
        // Busy is set before the try so the finally block always clears it, including after a
        // failed save or test.
        SetBusy(true, sendTest ? L.T("admin.alerts.busy.saveTest") : L.T("admin.alerts.busy.save"));
        try
        {
            // The returned settings replace _settings. Fill then empties any typed secrets and
            // updates the hints from the server's Has flags.
            _settings = await Task.Run(() => _api.SaveAlertSettings(s));
            Fill();
            // The success text includes the local time formatted with the long time pattern "T".
            if (!sendTest) Info.Show(InfoBarSeverity.Success, L.T("admin.alerts.saved.title"), L.F("admin.alerts.saved.text", ("time", DateTime.Now.ToString("T"))));
            else
            {
                // Runs only after the save returned. Each result names one channel. An empty list
                // means no channel was configured, so only a warning is shown.
                var results = await Task.Run(_api.TestAlerts);
                if (results.Count == 0) Info.Show(InfoBarSeverity.Warning, L.T("admin.alerts.noChannel.title"), L.T("admin.alerts.noChannel.text"));
                else Info.Show(results.All(x => x.Ok) ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                               results.All(x => x.Ok) ? L.T("admin.alerts.test.sent") : L.T("admin.alerts.test.partial"),
                               string.Join(" · ", results.Select(x => x.Ok ? L.F("admin.alerts.test.channelOk", ("channel", x.Channel)) : L.F("admin.alerts.test.channelError", ("channel", x.Channel), ("error", x.Message)))));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.alerts.notSaved"), ex.Message);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// ShowHistoryEmpty is reset first so the empty-state notice does not show during the load. On
    /// failure History keeps its previous rows and only the error bar changes.
    /// </summary>
    private async Task LoadHistory()
    {
        HistoryBusy = true;
        ShowHistoryEmpty = false;
        try
        {
            // Runs on a worker thread. ShowHistory runs after the await, setting the bound
            // properties there.
            var entries = await Task.Run(_api.GetAlertHistory);
            ShowHistory(entries);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.alerts.historyFailed"), ex.Message);
        }
        finally { HistoryBusy = false; }
    }

    /// <summary>
    /// Each entry becomes one row in list order. Newlines in Text become spaces so a row fits one
    /// line, while ToolTip keeps the full original text.
    /// </summary>
    private void ShowHistory(List<AlertEntry> entries)
    {
        History = entries.Select(e => new HistoryRow
        {
            When     = RDPConnManager.Wpf.Views.Admin.AdminUi.Local(e.At, "yyyy-MM-dd HH:mm"),
            Title    = e.Title,
            Text     = e.Text.Replace('\n', ' '),   // ve sloupci na jednom řádku
            Channels = e.Channels,
            State    = e.Resolved ? L.T("admin.alerts.history.resolved") : L.T("admin.alerts.history.failure"),
            StateTone = e.Resolved ? Views.Admin.Tone.Success : Views.Admin.Tone.Error,
            ToolTip  = e.Text,                      // plný text v popisku
        }).ToList();
        // Empty and badge state are derived from the same count. With 0 entries the empty notice
        // shows and the badge is null (hidden). With 4 entries the badge reads "4".
        ShowHistoryEmpty = entries.Count == 0;
        HistoryBadge = entries.Count > 0 ? entries.Count.ToString() : null;
    }

    /// <summary>
    /// Whitespace-only or null text gives null, and anything else is trimmed. For example, "  host
    /// " gives "host" and "   " gives null.
    /// </summary>
    private static string? Blank(string? t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();
}
