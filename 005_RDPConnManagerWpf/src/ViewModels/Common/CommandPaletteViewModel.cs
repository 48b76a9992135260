/*
 * Holds the state of a searchable command palette: a static, rebuilt-on-demand catalogue of
 * commands, plus a per-window list of local items gathered from the given sources and ranked
 * against the typed query. Each query change runs Filter, which ranks the local items
 * synchronously and shows them at once. It also starts a debounced, cancellable scan of the
 * sources that can search, and each result that arrives is folded into the same row list without
 * resetting the user's selection. Accept or Cancel records the outcome and raises RequestClose,
 * and the shared _closing flag then stops late search results from touching the rows. CanClose
 * also sets that flag.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Wpf.ViewModels.Main;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>Paleta komend - wyszukiwanie komend, węzłów i trafień "w treści".</summary>
public sealed class CommandPaletteViewModel : WindowViewModel
{
    /// <summary>Maksymalna liczba wyników palety (komendy i węzły).</summary>
    public const int Limit = 30;

    /// <summary>Maksymalna liczba wyników "w treści" (dopasowania w wartościach pól węzła).</summary>
    public const int ContentLimit = 15;

    /// <summary>Minimalny wynik trafienia "w treści" w rankingu.</summary>
    public const int FoundScore = 20;

    /// <summary>Opóźnienie (debounce) przed wyszukiwaniem "w treści".</summary>
    public static readonly TimeSpan ContentDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Static cache shared by every palette instance. It is filled lazily by the Commands getter
    /// and replaced whenever L.Language no longer matches _commandsLanguage.
    /// </summary>
    private static PaletteCommand[] _commands;
    /// <summary>
    /// Value of L.Language when _commands was last built; a mismatch on the next read forces
    /// BuildCommands to run again.
    /// </summary>
    private static string _commandsLanguage;

    /// <summary>
    /// Every item from every source's LocalItems, flattened once in the constructor; Rank reads it
    /// on every query change and excludes Content-kind entries itself.
    /// </summary>
    private readonly IReadOnlyList<PaletteItem> _items;
    /// <summary>
    /// Only the sources whose CanSearch is true at construction; when this is empty,
    /// StartContentSearch never starts a background scan.
    /// </summary>
    private readonly IReadOnlyList<IPaletteSource> _searchSources;
    /// <summary>
    /// Token source of the scan now running, or null when none runs; StartContentSearch cancels it
    /// before replacing it, and CanClose cancels it on close.
    /// </summary>
    private CancellationTokenSource _contentCancel;
    /// <summary>
    /// Count of all name matches before Search cut the list to Limit; ShowRows compares it with the
    /// rows shown to choose between the "shown of total" and the plain count text.
    /// </summary>
    private int _baseTotal;
    private bool _searchingContent;
    /// <summary>
    /// Ranked name results from the last Rank call, at most Limit long.
    /// </summary>
    private IReadOnlyList<PaletteItem> _baseRows = [];
    /// <summary>
    /// Non-Content items returned by the content scan for the current query; Rank passes them to
    /// Search so they can join the name ranking. Filter clears it on every query change.
    /// </summary>
    private IReadOnlyList<PaletteItem> _foundRows = [];
    /// <summary>
    /// Content-kind hits collected so far for the current query, in arrival order; ShowRows appends
    /// up to ContentLimit of them after the name rows.
    /// </summary>
    private IReadOnlyList<PaletteItem> _contentRows = [];
    private string _query = "";
    /// <summary>
    /// The list the view shows: _baseRows alone, or _baseRows followed by merged content hits.
    /// </summary>
    private IReadOnlyList<PaletteItem> _rows = [];
    /// <summary>
    /// -1 means nothing is selected; ShowRows keeps it at -1 only when there are no rows.
    /// </summary>
    private int _selectedIndex = -1;
    private string _countText = "";
    private string _emptyDescription = "";
    /// <summary>
    /// Set once by Accept, Cancel or CanClose and never cleared; it blocks a second Accept or
    /// Cancel and makes a running scan drop its results.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// Group labels are read through L.T on each access rather than stored, so a rebuilt catalogue
    /// picks up the current L.Language.
    /// </summary>
    private static string Plik => L.T("main.palette.group.file");
    private static string Polaczenie => L.T("main.palette.group.connection");
    private static string Sesja => L.T("main.palette.group.session");
    private static string Widok => L.T("main.palette.group.view");
    private static string Raporty => L.T("main.palette.group.reports");
    private static string Administracja => L.T("main.palette.group.administration");
    private static string Pomoc => L.T("main.palette.group.help");
    private static string Konto => L.T("main.palette.group.account");

    /// <summary>Pełny katalog komend; cache zależny od języka.</summary>
    public static PaletteCommand[] Commands
    {
        // The catalogue is rebuilt only when it was never built or L.Language changed since the
        // last build; otherwise every caller gets the same array instance.
        get
        {
            if (_commands is null || _commandsLanguage != L.Language)
            {
                _commands = BuildCommands();
                _commandsLanguage = L.Language;
            }
            return _commands;
        }
    }

    /// <summary>
    /// Each entry gives, in order: group label, title, icon glyph, search keywords, the
    /// PaletteScope flags passed to IsAvailable, an optional shortcut text, and a factory that
    /// takes the main view model and returns the ICommand to run. Some entries add a trailing
    /// argument such as a NodeKind, feature key, theme name or import format. Entries that need two
    /// arguments build a RelayCommand that calls OpenFeatureWith instead. The array order is the
    /// order Available yields them in.
    /// </summary>
    private static PaletteCommand[] BuildCommands() =>
    [
        // Połączenie
        new(Polaczenie, L.T("main.palette.cmd.quickConnect.title"), "\uE945", L.T("main.palette.cmd.quickConnect.keywords"),
            PaletteScope.All, "Ctrl+P", vm => vm.QuickConnectCommand),
        new(Polaczenie, L.T("stations.adhoc.menu"), "\uE7F8", L.T("stations.adhoc.keywords"),
            PaletteScope.Api, "Ctrl+Shift+O", vm => vm.ConnectByCodeCommand),
        new(Polaczenie, L.T("main.palette.cmd.newClient.title"), "\uE710", L.T("main.palette.cmd.newClient.keywords"),
            PaletteScope.All, "Ctrl+Alt+K", vm => vm.AddNodeCommand, NodeKind.Client),
        new(Polaczenie, L.T("main.palette.cmd.newConnection.title"), "\uE710", L.T("main.palette.cmd.newConnection.keywords"),
            PaletteScope.All, "Ctrl+N", vm => vm.AddNodeCommand, NodeKind.Connection),
        new(Polaczenie, L.T("main.palette.cmd.newFolder.title"), "\uE8F4", L.T("main.palette.cmd.newFolder.keywords"),
            PaletteScope.All, "Ctrl+Shift+N", vm => vm.AddNodeCommand, NodeKind.Folder),
        new(Polaczenie, L.T("wizards.palette.hubTitle"), "\uE710", L.T("wizards.palette.hubKeywords"),
           PaletteScope.All, "Ctrl+Alt+N", vm => vm.NewHubCommand),
        new(Polaczenie, L.T("wizards.palette.clientTitle"), "\uE731", L.T("wizards.palette.clientKeywords"),
            PaletteScope.All, null, vm => vm.NewClientWizardCommand),
        new(Polaczenie, L.T("wizards.palette.connectionTitle"), "\uE7F4", L.T("wizards.palette.connectionKeywords"),
            PaletteScope.All, null, vm => vm.NewConnectionWizardCommand),
        new(Administracja, L.T("wizards.palette.userTitle"), "\uE77B", L.T("wizards.palette.userKeywords"),
            PaletteScope.Admin, null, vm => vm.NewUserWizardCommand),
        new(Administracja, L.T("wizards.palette.offboardTitle"), "\uE8F8", L.T("wizards.palette.offboardKeywords"),
            PaletteScope.Admin, null, vm => vm.OffboardWizardCommand),
        new(Polaczenie, L.T("main.palette.cmd.clientCard.title"), "\uE779", L.T("main.palette.cmd.clientCard.keywords"),
            PaletteScope.All, "Ctrl+L", vm => vm.OpenClientCardCommand),
        new(Polaczenie, L.T("main.palette.cmd.history.title"), "\uE81C", L.T("main.palette.cmd.history.keywords"),
            PaletteScope.All, "Ctrl+H", vm => vm.ShowHistoryCommand),
        new(Polaczenie, L.T("main.palette.cmd.duplicate.title"), "\uE8C8", L.T("main.palette.cmd.duplicate.keywords"),
            PaletteScope.All, "Ctrl+D", vm => vm.DuplicateCommand),
        new(Polaczenie, L.T("main.palette.cmd.connect.title"), "\uE768", L.T("main.palette.cmd.connect.keywords"),
            PaletteScope.All, "Enter", vm => vm.ConnectCommand),
        new(Polaczenie, L.T("main.palette.cmd.connectExternal.title"), "\uE8A7", L.T("main.palette.cmd.connectExternal.keywords"),
            PaletteScope.All, "Shift+Enter", vm => vm.ConnectExternalCommand),
        new(Polaczenie, L.T("main.palette.cmd.notes.title"), "\uE70B", L.T("main.palette.cmd.notes.keywords"),
            PaletteScope.All, "Ctrl+M", vm => vm.ShowNotesCommand),
        new(Polaczenie, L.T("main.palette.cmd.accessRequest.title"), "\uE823", L.T("main.palette.cmd.accessRequest.keywords"),
            PaletteScope.Api | PaletteScope.NotAdmin, null, vm => vm.OpenFeatureCommand, "admin.access-grants"),
        new(Sesja, L.T("main.palette.cmd.monitor.title"), "\uE7F4", L.T("main.palette.cmd.monitor.keywords"),
            PaletteScope.All, "Ctrl+Shift+M", vm => vm.MonitorCommand),
        new(Sesja, L.T("main.palette.cmd.shadow.title"), "\uE7B3", L.T("main.palette.cmd.shadow.keywords"),
            PaletteScope.All, null, vm => vm.OpenFeatureForSelectedCommand, "reports.shadow"),
        new(Sesja, L.T("main.palette.cmd.vpnPanel.title"), "\uE968", L.T("main.palette.cmd.vpnPanel.keywords"),
            PaletteScope.Api, "Ctrl+Shift+V", vm => vm.VpnPanelCommand),
        new(Sesja, L.T("main.palette.cmd.authenticator.title"), "\uE72E", L.T("main.palette.cmd.authenticator.keywords"),
            PaletteScope.Api, "Ctrl+Shift+A", vm => vm.AuthenticatorCommand),
        new(Sesja, L.T("main.palette.cmd.messages.title"), "\uE8BD", L.T("main.palette.cmd.messages.keywords"),
            PaletteScope.Api, null, vm => vm.OpenFeatureCommand, "help.messages"),
        new(Sesja, L.T("smsui.palette.window.title"), "\uE8BD", L.T("smsui.palette.window.keywords"),
            PaletteScope.Api, null, vm => vm.OpenFeatureCommand, "sms.window"),
        new(Sesja, L.T("certs.palette.certificates.title"), "\uEB95", L.T("certs.palette.certificates.keywords"),
            PaletteScope.Api, null, vm => vm.OpenFeatureCommand, "registers.certificates"),
        new(Sesja, L.T("certs.palette.reviews.title"), "\uE9D5", L.T("certs.palette.reviews.keywords"),
            PaletteScope.Api, null, vm => vm.OpenFeatureCommand, "registers.reviews"),
        new(Sesja, L.T("main.palette.cmd.fullScreen.title"), "\uE740", L.T("main.palette.cmd.fullScreen.keywords"),
            PaletteScope.All, "F11", vm => vm.FullScreenCommand),
        new(Sesja, L.T("main.palette.cmd.recording.title"), "\uE7C8", L.T("main.palette.cmd.recording.keywords"),
            PaletteScope.All, "Ctrl+Shift+F9", vm => vm.ToggleRecordingCommand),
        new(Sesja, L.T("main.palette.cmd.shareSession.title"), "\uE72D", L.T("main.palette.cmd.shareSession.keywords"),
            PaletteScope.Api, null, vm => vm.ShareSessionCommand),
        new(Sesja, L.T("main.palette.cmd.joinShare.title"), "\uE7B3", L.T("main.palette.cmd.joinShare.keywords"),
            PaletteScope.Api, null, vm => vm.JoinShareCommand),
        new(Sesja, L.T("main.palette.cmd.reconnect.title"), "\uE72C", L.T("main.palette.cmd.reconnect.keywords"),
            PaletteScope.All, null, vm => vm.ReconnectCommand),
        new(Sesja, L.T("main.palette.cmd.disconnect.title"), "\uE711", L.T("main.palette.cmd.disconnect.keywords"),
            PaletteScope.All, null, vm => vm.DisconnectCommand),
        new(Sesja, L.T("main.palette.cmd.closeTab.title"), "\uE8BB", L.T("main.palette.cmd.closeTab.keywords"),
            PaletteScope.All, "Ctrl+W", vm => vm.CloseTabCommand),
        new(Sesja, L.T("main.palette.cmd.closeAll.title"), "\uE8BB", L.T("main.palette.cmd.closeAll.keywords"),
            PaletteScope.All, null, vm => vm.CloseAllSessionsCommand),

        // Widok
        new(Widok, L.T("main.palette.cmd.themeLight.title"), "\uE790", L.T("main.palette.cmd.themeLight.keywords"),
            PaletteScope.All, null, vm => vm.SetThemeCommand, "Light"),
        new(Widok, L.T("main.palette.cmd.themeDark.title"), "\uE790", L.T("main.palette.cmd.themeDark.keywords"),
            PaletteScope.All, null, vm => vm.SetThemeCommand, "Dark"),
        new(Widok, L.T("main.palette.cmd.themeSystem.title"), "\uE790", L.T("main.palette.cmd.themeSystem.keywords"),
            PaletteScope.All, null, vm => vm.SetThemeCommand, "System"),
        new(Widok, L.T("main.palette.cmd.accentGaltevik.title"), "\uE790", L.T("main.palette.cmd.accentGaltevik.keywords"),
            PaletteScope.All, null, vm => vm.SetAccentCommand, "galtevik"),
        new(Widok, L.T("main.palette.cmd.accentSystem.title"), "\uE790", L.T("main.palette.cmd.accentSystem.keywords"),
            PaletteScope.All, null, vm => vm.SetAccentCommand, "system"),
        new(Widok, L.T("main.palette.cmd.alwaysOnTop.title"), "\uE718", L.T("main.palette.cmd.alwaysOnTop.keywords"),
            PaletteScope.All, null, vm => new RelayCommand(() => vm.AlwaysOnTop = !vm.AlwaysOnTop)),
        new(Widok, L.T("main.palette.cmd.detailsUnderTree.title"), "\uE8A0", L.T("main.palette.cmd.detailsUnderTree.keywords"),
            PaletteScope.All, null, vm => vm.ToggleDetailsUnderTreeCommand),
        new(Widok, L.T("main.palette.cmd.home.title"), "\uE80F", L.T("main.palette.cmd.home.keywords"),
            PaletteScope.All, "Ctrl+Home", vm => vm.ShowHomeCommand),
        new(Widok, L.T("main.palette.cmd.showAll.title"), "\uE8FD", L.T("main.palette.cmd.showAll.keywords"),
            PaletteScope.Admin, null, vm => vm.ToggleShowAllCommand),
        new(Widok, L.T("main.palette.cmd.settings.title"), "\uE713", L.T("main.palette.cmd.settings.keywords"),
            PaletteScope.All, null, vm => vm.SettingsCommand),
        new(Widok, L.T("main.palette.cmd.registerLinks.title"), "\uE71B", L.T("main.palette.cmd.registerLinks.keywords"),
            PaletteScope.All, null, vm => vm.RegisterLinksCommand),

        // Raporty
        new(Raporty, L.T("main.palette.cmd.reports.title"), "\uE9D2", L.T("main.palette.cmd.reports.keywords"),
            PaletteScope.Api, "Ctrl+Shift+Y", vm => vm.OpenFeatureCommand, "reports.center"),
        new(Raporty, L.T("main.palette.cmd.reportWorkClients.title"), "\uE823", L.T("main.palette.cmd.reportWorkClients.keywords"),
            PaletteScope.Api, null, vm => new RelayCommand(() => vm.OpenFeatureWith("reports.center", "builtin.work.clients"))),
        new(Raporty, L.T("main.palette.cmd.reportTunnelAvailability.title"), "\uE968", L.T("main.palette.cmd.reportTunnelAvailability.keywords"),
            PaletteScope.Api, null, vm => new RelayCommand(() => vm.OpenFeatureWith("reports.center", "builtin.tunnels.availability"))),
        new(Raporty, L.T("main.palette.cmd.reportTunnelProblems.title"), "\uE7BA", L.T("main.palette.cmd.reportTunnelProblems.keywords"),
            PaletteScope.Api, null, vm => new RelayCommand(() => vm.OpenFeatureWith("reports.center", "builtin.tunnels.problems"))),
        new(Raporty, L.T("main.palette.cmd.reportDeadlines.title"), "\uE787", L.T("main.palette.cmd.reportDeadlines.keywords"),
            PaletteScope.Api, null, vm => new RelayCommand(() => vm.OpenFeatureWith("reports.center", "builtin.clients.deadlines"))),
        new(Raporty, L.T("main.palette.cmd.reportBudgets.title"), "\uE9D2", L.T("main.palette.cmd.reportBudgets.keywords"),
            PaletteScope.Api, null, vm => new RelayCommand(() => vm.OpenFeatureWith("reports.center", "builtin.work.budgets"))),
        new(Raporty, L.T("main.palette.cmd.billing.title"), "\uE8EF", L.T("main.palette.cmd.billing.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "reports.billing"),
        new(Raporty, L.T("main.palette.cmd.workReport.title"), "\uE823", L.T("main.palette.cmd.workReport.keywords"),
            PaletteScope.All, "Ctrl+Shift+R", vm => vm.OpenFeatureCommand, "reports.work"),
        new(Raporty, L.T("main.palette.cmd.recordings.title"), "\uE714", L.T("main.palette.cmd.recordings.keywords"),
            PaletteScope.All, "Ctrl+Shift+W", vm => vm.OpenFeatureCommand, "reports.recordings"),
        new(Raporty, L.T("main.palette.cmd.expiring.title"), "\uE787", L.T("main.palette.cmd.expiring.keywords"),
            PaletteScope.All, "Ctrl+Shift+T", vm => vm.ExpiringCommand),

        // Administracja
        new(Administracja, L.T("main.palette.cmd.manager.title"), "\uE8FD", L.T("main.palette.cmd.manager.keywords"),
            PaletteScope.Admin, "Ctrl+Shift+P", vm => vm.ManagerCommand),
        new(Administracja, L.T("main.palette.cmd.diagnostics.title"), "\uE9D9", L.T("main.palette.cmd.diagnostics.keywords"),
            PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.diagnostics"),
        new(Administracja, L.T("main.palette.cmd.users.title"), "\uE716", L.T("main.palette.cmd.users.keywords"),
            PaletteScope.Admin, "Ctrl+Shift+U", vm => vm.UsersCommand),
        new(Administracja, L.T("main.palette.cmd.groups.title"), "\uE716", L.T("main.palette.cmd.groups.keywords"),
            PaletteScope.Admin, "Ctrl+Shift+G", vm => vm.GroupsCommand),
        new(Administracja, L.T("main.palette.cmd.positions.title"), "\uE77B", L.T("main.palette.cmd.positions.keywords"),
            PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.positions"),
        new(Administracja, L.T("main.palette.cmd.audit.title"), "\uE81C", L.T("main.palette.cmd.audit.keywords"),
            PaletteScope.Admin, "Ctrl+Shift+E", vm => vm.AuditCommand),
        new(Administracja, L.T("main.palette.cmd.passwordAudit.title"), "\uE8D7", L.T("main.palette.cmd.passwordAudit.keywords"),
            PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.password-audit"),
        new(Administracja, L.T("main.palette.cmd.serverMail.title"), "\uE715", L.T("main.palette.cmd.serverMail.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.ServerSettingsCommand),
        new(Administracja, L.T("main.palette.cmd.serverReminders.title"), "\uE787", L.T("main.palette.cmd.serverReminders.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => new RelayCommand(() => vm.OpenFeatureWith("help.settings", "reminders"))),
        new(Administracja, L.T("main.palette.cmd.serverShare.title"), "\uE7B3", L.T("main.palette.cmd.serverShare.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => new RelayCommand(() => vm.OpenFeatureWith("help.settings", "share"))),
        new(Administracja, L.T("main.palette.cmd.serverAdmin.title"), "\uE713", L.T("main.palette.cmd.serverAdmin.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => new RelayCommand(() => vm.OpenFeatureWith("help.settings", "admin"))),
        new(Administracja, L.T("main.palette.cmd.backups.title"), "\uE753", L.T("main.palette.cmd.backups.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.backups"),
        new(Administracja, L.T("main.palette.cmd.alerts.title"), "\uEA8F", L.T("main.palette.cmd.alerts.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.alerts"),
        new(Administracja, L.T("main.palette.cmd.feedbackList.title"), "\uE939", L.T("main.palette.cmd.feedbackList.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.feedback-list"),
        new(Administracja, L.T("main.palette.cmd.clientErrors.title"), "\uEBE8", L.T("main.palette.cmd.clientErrors.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.client-errors"),
        new(Administracja, L.T("main.palette.cmd.apiDiagnostics.title"), "\uE9D9", L.T("main.palette.cmd.apiDiagnostics.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.api-diagnostics"),
        new(Administracja, L.T("main.palette.cmd.accessGrants.title"), "\uE823", L.T("main.palette.cmd.accessGrants.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.access-grants"),
        new(Administracja, L.T("smsui.palette.admin.title"), "\uE8BD", L.T("smsui.palette.admin.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => new RelayCommand(() => vm.OpenFeatureWith("admin.manager", "sms"))),
        new(Administracja, L.T("entraui.palette.title"), "\uE77B", L.T("entraui.palette.keywords"),
            PaletteScope.Api | PaletteScope.Admin, null, vm => vm.OpenFeatureCommand, "admin.entra"),

        // Plik
        new(Plik, L.T("main.palette.cmd.switchDatabase.title"), "\uE8AB", L.T("main.palette.cmd.switchDatabase.keywords"),
            PaletteScope.All, null, vm => vm.SwitchDatabaseCommand),
        new(Plik, L.T("main.palette.cmd.importMremoteng.title"), "\uE8B5", L.T("main.palette.cmd.importMremoteng.keywords"),
            PaletteScope.All, null, vm => vm.ImportCommand, "mremoteng"),
        new(Plik, L.T("main.palette.cmd.importRdcman.title"), "\uE8B5", L.T("main.palette.cmd.importRdcman.keywords"),
            PaletteScope.All, null, vm => vm.ImportCommand, "rdcman"),
        new(Plik, L.T("main.palette.cmd.importRdp.title"), "\uE8B5", L.T("main.palette.cmd.importRdp.keywords"),
            PaletteScope.All, null, vm => vm.ImportCommand, "rdp"),
        new(Plik, L.T("main.palette.cmd.reload.title"), "\uE72C", L.T("main.palette.cmd.reload.keywords"),
            PaletteScope.All, "F5", vm => vm.ReloadCommand),
        new(Plik, L.T("main.palette.cmd.exit.title"), "\uE7E8", L.T("main.palette.cmd.exit.keywords"),
            PaletteScope.All, "Alt+F4", vm => vm.ExitCommand),

        // Pomoc
        new(Pomoc, L.T("main.palette.cmd.manual.title"), "\uE897", L.T("main.palette.cmd.manual.keywords"),
            PaletteScope.All, "F1", vm => vm.ManualCommand),
        new(Pomoc, L.T("main.palette.cmd.checkUpdate.title"), "\uE896", L.T("main.palette.cmd.checkUpdate.keywords"),
            PaletteScope.Api, null, vm => vm.CheckUpdateCommand),
        new(Pomoc, L.T("main.palette.cmd.tutorial.title"), "\uE7BE", L.T("main.palette.cmd.tutorial.keywords"),
            PaletteScope.All, null, vm => vm.OpenFeatureCommand, "help.tutorial"),
        new(Pomoc, L.T("main.palette.cmd.shortcuts.title"), "\uE765", L.T("main.palette.cmd.shortcuts.keywords"),
            PaletteScope.All, "Shift+F1", vm => vm.ShortcutsCommand),
        new(Pomoc, L.T("main.palette.cmd.feedback.title"), "\uE82F", L.T("main.palette.cmd.feedback.keywords"),
            PaletteScope.Api, "Ctrl+Shift+F1", vm => vm.FeedbackCommand),
        new(Pomoc, L.T("main.palette.cmd.sydanor.title"), "\uE9CE", L.T("main.palette.cmd.sydanor.keywords"),
            PaletteScope.All, null, vm => vm.OpenFeatureCommand, "help.sydanor"),
        new(Pomoc, L.T("main.palette.cmd.about.title"), "\uE946", L.T("main.palette.cmd.about.keywords"),
            PaletteScope.All, null, vm => vm.OpenFeatureCommand, "help.about"),

        // Konto
        new(Konto, L.T("main.palette.cmd.myProfile.title"), "\uE77B", L.T("main.palette.cmd.myProfile.keywords"),
            PaletteScope.Api, null, vm => vm.OpenFeatureCommand, "help.profile"),
        new(Konto, L.T("main.palette.cmd.team.title"), "\uE716", L.T("main.palette.cmd.team.keywords"),
            PaletteScope.Api, null, vm => vm.OpenFeatureCommand, "help.team"),
        new(Konto, L.T("main.palette.cmd.totp.title"), "\uE72E", L.T("main.palette.cmd.totp.keywords"),
            PaletteScope.Api, null, vm => vm.OpenFeatureCommand, "security.totp"),
        new(Konto, L.T("main.palette.cmd.changePassword.title"), "\uE8D7", L.T("main.palette.cmd.changePassword.keywords"),
            PaletteScope.All, null, vm => vm.ChangePasswordCommand),
        new(Konto, L.T("main.palette.cmd.appearance.title"), "\uE790", L.T("main.palette.cmd.appearance.keywords"),
            PaletteScope.All, null, vm => vm.AppearanceCommand),
        new(Konto, L.T("main.palette.cmd.forgetPassword.title"), "\uE74D", L.T("main.palette.cmd.forgetPassword.keywords"),
            PaletteScope.All, null, vm => vm.ForgetPasswordCommand),
        new(Konto, L.T("main.palette.cmd.logout.title"), "\uE7E8", L.T("main.palette.cmd.logout.keywords"),
            PaletteScope.Shared, "Ctrl+Shift+L", vm => vm.LogoutCommand),
    ];

    /// <summary>Widoczny dla trybu (oferta + odpowiednie uprawnienie).</summary>
    public static IEnumerable<PaletteCommand> Available(bool api, bool shared, bool admin) =>
        Commands.Where(c => c.IsAvailable(api, shared, admin));

    /// <summary>
    /// Convenience form for a single item list: the list and the optional content-search delegate
    /// are wrapped in one DelegatePaletteSource named "items". This goes through the main
    /// constructor, so the same loading and filtering apply.
    /// </summary>
    public CommandPaletteViewModel(IReadOnlyList<PaletteItem> items,
        Func<string, CancellationToken, Task<IReadOnlyList<PaletteItem>>>? contentSearch = null)
        : this([new DelegatePaletteSource("items", () => items, contentSearch)])
    { }

    /// <summary>
    /// Items are loaded once here and never reloaded; Filter runs at the end so Rows, CountText and
    /// SelectedIndex already hold the empty-query listing before the view binds to them.
    /// </summary>
    public CommandPaletteViewModel(IReadOnlyList<IPaletteSource> sources)
    {
        // LocalItemsOf guards each source separately, so one source that throws contributes no
        // items and does not stop the others from loading.
        _items = sources.SelectMany(LocalItemsOf).ToList();
        _searchSources = [.. sources.Where(s => s.CanSearch)];

        // Enter and double-click ignore the command parameter and accept the current SelectedIndex
        // in Default mode; other modes come through direct calls to Accept.
        OpenCommand = new RelayCommand<PaletteItem?>(_ => Accept(PaletteRunMode.Default));
        Filter();
    }

    /// <summary>Pozyskanie pozycji źródła z niewrażliwym na jego awarię katalogiem - reszta palety dalej działa.</summary>
    private static IEnumerable<PaletteItem> LocalItemsOf(IPaletteSource source)
    {
        try
        {
            // The collection expression forces the enumeration inside the try, so an exception
            // thrown by a lazy LocalItems sequence is caught here and not later in Rank.
            return [.. source.LocalItems()];
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException gives an empty list for this source;
            // out-of-memory still propagates.
            return [];
        }
    }

    /// <summary>Zaakceptowana pozycja (null, gdy anulowano).</summary>
    public PaletteItem? Selected { get; private set; }

    /// <summary>Tryb skrótu użyty przy zatwierdzeniu.</summary>
    public PaletteRunMode Mode { get; private set; }

    public string Query
    {
        get => _query;
        // A null query is stored as an empty string, and Filter runs only when Set returns true,
        // so assigning the same text again triggers no new search.
        set { if (Set(ref _query, value ?? "")) Filter(); }
    }

    /// <summary>
    /// Replaced as a whole by ShowRows and never changed in place; IndexOf relies on this to find
    /// an item by reference.
    /// </summary>
    public IReadOnlyList<PaletteItem> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set => Set(ref _selectedIndex, value);
    }

    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    /// <summary>
    /// Derived from _rows with no setter of its own, so ShowRows raises its change notification by
    /// hand after each Rows assignment.
    /// </summary>
    public bool IsEmpty => _rows.Count == 0;

    /// <summary>Opis stanu pustej listy (brak dopasowań do frazy).</summary>
    public string EmptyDescription
    {
        get => _emptyDescription;
        private set => Set(ref _emptyDescription, value);
    }

    /// <summary>Enter / dwuklik - bieżący tryb skrótu (Default / Shift / Ctrl+Shift).</summary>
    public ICommand OpenCommand { get; }

    /// <summary>Zadanie bieżącego wyszukiwania "w treści" (zakończone, gdy nic nie trwa).</summary>
    public Task ContentTask { get; private set; } = Task.CompletedTask;

    /// <summary>Trwa wyszukiwanie "w treści" (debounce + skan źródeł) - osobny znacznik dla skeletonu.</summary>
    public bool IsSearchingContent
    {
        get => _searchingContent;
        private set => Set(ref _searchingContent, value);
    }

    /// <summary>
    /// Order matters here. The found and content lists are cleared before Rank so hits from the
    /// previous query cannot stay in the ranking. StartContentSearch runs before ShowRows so the
    /// count text already carries the "searching" suffix. resetSelection moves the highlight to the
    /// first row for each new query.
    /// </summary>
    private void Filter()
    {
        _foundRows = [];
        _contentRows = [];
        Rank();
        EmptyDescription = L.F("main.palette.noMatch", ("query", _query.Trim()));
        StartContentSearch();
        ShowRows(resetSelection: true);
    }

    /// <summary>Ranking po nazwie/adresie/opisie - dorzuca trafienia "w treści" bez dopasowania po nazwie, uciete do Limit.</summary>
    private void Rank()
    {
        // Content-kind local items never compete by name; they reach the list only through
        // _contentRows and MergeContent. _foundRows is passed along so name hits from the scan are
        // ranked together with local ones.
        _baseRows = Search(_items.Where(i => i.Kind != PaletteKind.Content), _query, Limit, out _baseTotal, _foundRows);
    }

    private void ShowRows(bool resetSelection)
    {
        // The item selected before the refresh is captured by reference so it can keep its
        // highlight when rows arrive and shift positions.
        int index = _selectedIndex;
        var selected = index >= 0 && index < _rows.Count ? _rows[index] : null;
        var rows = _contentRows.Count == 0 ? _baseRows : MergeContent(_baseRows, _contentRows, ContentLimit);
        Rows = rows;
        OnPropertyChanged(nameof(IsEmpty));
        int kept = selected is null ? -1 : IndexOf(rows, selected);
        // With no rows the index is -1. On reset, or when nothing was selected, it is 0. Otherwise
        // the previously selected item keeps its highlight at its new position, and if that item
        // is gone the old index is clamped: old index 5 with 3 new rows gives 2.
        SelectedIndex = rows.Count == 0 ? -1 : resetSelection || index < 0 ? 0 : kept >= 0 ? kept : Math.Min(index, rows.Count - 1);
        // Name rows and content rows are counted apart, so a content hit does not inflate the
        // "shown of total" figure, which only ever refers to name matches.
        int content = rows.Count(r => r.Kind == PaletteKind.Content);
        int name = rows.Count - content;
        // Example: 45 name matches cut to 30 rows, plus 4 content rows, while the scan is still
        // running, gives the countOf text with shown 30 and total 45, then the content count 4,
        // then the searching suffix.
        CountText = (_baseTotal > name ? L.F("main.quickConnect.countOf", ("shown", name), ("total", _baseTotal))
            : L.N("main.quickConnect.count", name))
            + (content > 0 ? " " + L.F("main.palette.countContent", ("count", content)) : "")
            + (_searchingContent ? " " + L.T("main.palette.searchingContent") : "");
    }

    /// <summary>Pozycja wg referencji (Rows to lista immutable - nie ma IndexOf(item)).</summary>
    private static int IndexOf(IReadOnlyList<PaletteItem> rows, PaletteItem item)
    {
        // Linear search comparing references, not values: two distinct items that compare equal
        // are still different rows here.
        for (int i = 0; i < rows.Count; i++)
        {
            if (ReferenceEquals(rows[i], item)) return i;
        }
        return -1;
    }

    /// <summary>Odpala wyszukiwanie "w treści" po zmianie frazy (z debounce w środku), anulując poprzednie.</summary>
    private void StartContentSearch()
    {
        // The earlier scan is cancelled before anything else, so an old query can never deliver
        // results after the text has changed, even when the new query starts no scan.
        _contentCancel?.Cancel();
        _contentCancel = null;

        // When ContentSearch.Normalize yields null, or no source can search, no scan runs. The
        // flag is cleared and ContentTask is set to an already completed task, so callers waiting
        // on it return at once.
        string query = ContentSearch.Normalize(_query);
        if (_searchSources.Count == 0 || query is null)
        {
            IsSearchingContent = false;
            ContentTask = Task.CompletedTask;
            return;
        }

        // A fresh token source per query; SearchSourcesAsync gets only its token and checks it
        // after every awaited result.
        var cts = new CancellationTokenSource();
        _contentCancel = cts;
        IsSearchingContent = true;
        // The task is kept in ContentTask so callers can await the whole debounce and scan; it
        // finishes quietly when cancelled.
        ContentTask = SearchSourcesAsync(query, cts.Token);
    }

    /// <summary>Debounce, potem skan wszystkich źródeł treści równolegle - każdy dopłynięty wynik zasila listę od razu.</summary>
    private async Task SearchSourcesAsync(string query, CancellationToken cancel)
    {
        try
        {
            // Debounce: typing again within ContentDelay (300 ms) cancels this token. The
            // cancellation exception is caught below and the method returns before any source is
            // queried.
            await Task.Delay(ContentDelay, cancel);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // All searchable sources start at once with the same token; SearchSource turns failures
        // into empty lists, so awaiting a finished task here never throws.
        var pending = _searchSources.Select(s => SearchSource(s, query, cancel)).ToList();
        while (pending.Count > 0)
        {
            // Results are handled in completion order, so a fast source updates the list without
            // waiting for a slow one.
            var done = await Task.WhenAny(pending);
            pending.Remove(done);
            var found = await done;
            // Checked after each await: a newer query or a closing window discards this result
            // without touching the row fields.
            if (cancel.IsCancellationRequested || _closing) return;
            // An empty result triggers no refresh unless it is the last one, in which case the
            // loop goes on to clear IsSearchingContent and redraw the count.
            if (found.Count == 0 && pending.Count > 0) continue; // puste źródło nie wymusza przebudowy

            var contentHits = found.Where(i => i.Kind == PaletteKind.Content).ToList();
            var nameHits = found.Where(i => i.Kind != PaletteKind.Content).ToList();
            // New lists are built instead of adding to the old ones, because Filter replaces these
            // fields outright and Rows must stay immutable.
            if (contentHits.Count > 0) _contentRows = [.. _contentRows, .. contentHits];
            if (nameHits.Count > 0)
            {
                _foundRows = [.. _foundRows, .. nameHits];
                // Name hits change the name ranking and _baseTotal, so Rank runs again;
                // content-only hits need only the merge done in ShowRows.
                Rank(); // nowe trafienia w nazwie przesuwają ranking nazwowy
            }
            // The "searching" flag is cleared just before the last ShowRows, so the final count
            // text no longer carries the searching suffix.
            if (pending.Count == 0) IsSearchingContent = false;
            // resetSelection is false, so late results do not move the highlight away from the row
            // the user is on.
            ShowRows(resetSelection: false);
        }
    }

    /// <summary>Skan jednego źródła z wyciszoną awarią (anulowanie nie jest awarią).</summary>
    private static async Task<IReadOnlyList<PaletteItem>> SearchSource(IPaletteSource source, string query, CancellationToken cancel)
    {
        try
        {
            // Awaited inside the try so that faults of the returned task, and not only synchronous
            // throws, are caught below.
            return await source.SearchAsync(query, cancel);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means a newer query or a close, and the caller drops the result anyway,
            // so an empty list is enough.
            return [];
        }
        catch (Exception)
        {
            // Any other failure of one source counts as "no hits", so the Task.WhenAny loop keeps
            // going for the remaining sources.
            return []; // zepsute źródło nie psuje reszty wyników
        }
    }

    /// <summary>Dosypuje do rankingu trafienia "w treści" - tylko te, które nie trafiły w nazwę, max contentLimit, wg ContentRank.</summary>
    public static IReadOnlyList<PaletteItem> MergeContent(IReadOnlyList<PaletteItem> main, IEnumerable<PaletteItem> content, int contentLimit)
    {
        // Node ids already present in the name rows, compared ordinally, used to avoid showing the
        // same node twice.
        var listed = main.Where(i => i.NodeId is not null).Select(i => i.NodeId!).ToHashSet(StringComparer.Ordinal);
        // A content hit is dropped only if its ContentRank is 0, it has a NodeId, and that node is
        // already listed. The rest are sorted by ContentRank ascending, with arrival order kept
        // for equal ranks. Example: ranks 2, 1, 2 arriving as a, b, c give b, a, c, and only the
        // first contentLimit are kept.
        var extra = content
            .Where(i => i.ContentRank != 0 || i.NodeId is null || !listed.Contains(i.NodeId))
            .Select((item, index) => (item, index))
            .OrderBy(i => i.item.ContentRank)
            .ThenBy(i => i.index)
            .Select(i => i.item)
            .Take(contentLimit);
        // Name rows always come first and are never cut here; the result can be longer than Limit
        // by up to contentLimit rows.
        return [.. main, .. extra];
    }

    /// <summary>Filtrowanie czystą funkcją (testowalne): frazę tokenizujemy po spacji, token musi trafić w tytuł/adres, wynik sumuje trafienia.</summary>
    /// <param name="found">Opcjonalne trafienia "w treści" - trafiają do rankingu z wynikiem co najmniej <see cref="FoundScore"/>, tylko gdy węzeł nie dopasował się po nazwie, by go nie dublować.</param>
    public static IReadOnlyList<PaletteItem> Search(IEnumerable<PaletteItem> items, string query, int limit, out int total, IReadOnlyCollection<PaletteItem>? found = null)
    {
        // Splitting on spaces with empty entries removed means leading, trailing or repeated
        // spaces create no empty tokens, and a query of only spaces counts as empty.
        string[] tokens = PolishText.Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            // With no tokens, items that have a Tag come first, then untagged Command items;
            // untagged items of other kinds are left out. total counts this whole list before the
            // cut to limit. items is enumerated twice, once for each group.
            var all = items.Where(i => i.Tag is not null).Concat(items.Where(i => i.Tag is null && i.Kind == PaletteKind.Command)).ToList();
            total = all.Count;
            return all.Take(limit).ToList(); // pusta fraza - komendy i węzły
        }

        // The whole folded, trimmed query is kept for the multi-word bonus below, which needs the
        // phrase as typed and not the separate tokens.
        string folded = PolishText.Fold(query).Trim();
        var scored = new List<(PaletteItem Item, int Score)>();
        foreach (var item in items)
        {
            // Any token matching nothing makes the score -1 and drops the item, so every token
            // must match somewhere.
            int score = Score(item, tokens);
            if (score < 0) continue;
            // Bonus 50 only for queries of two or more tokens whose whole phrase starts the folded
            // title. Example: tokens "abc" and "de" with folded title "abc def" score 100 + 70 =
            // 170, plus 50 = 220, plus 5 if the item has a Tag.
            if (tokens.Length > 1 && item.FoldTitle.StartsWith(folded, StringComparison.Ordinal)) score += 50;
            if (item.Tag is not null) score += 5;
            scored.Add((item, score));
        }

        // Trafienia "w treści" - jedna pozycja na węzeł, bez dublowania trafień w nazwę.
        if (found is not null && found.Count > 0)
        {
            // Node ids already scored by name. The set also records found nodes as they are added,
            // so each node appears at most once.
            var listed = scored.Where(m => m.Item.NodeId is not null)
                .Select(m => m.Item.NodeId!).ToHashSet(StringComparer.Ordinal);
            foreach (var item in found)
            {
                if (item.NodeId is not null && !listed.Add(item.NodeId)) continue;
                // Found items rank by their own Score when it is higher, but never below
                // FoundScore (20), even when no token appears in their title or other text and
                // Score returns -1.
                scored.Add((item, Math.Max(Score(item, tokens), FoundScore)));
            }
        }

        // The count of all candidates, including found items, before the cut to limit; ShowRows
        // uses it for the "shown of total" text.
        total = scored.Count;
        // Ties on score are broken by Kind in enum order, then shorter titles, then title text
        // compared without case in the current culture, so equal results keep a fixed order.
        return scored.OrderByDescending(m => m.Score).ThenBy(m => m.Item.Kind).ThenBy(m => m.Item.Title.Length).ThenBy(m => m.Item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Take(limit).Select(m => m.Item)
            .ToList();
    }

    /// <summary>Wynik dopasowania (-1 brak). Każdy token liczony najlepiej nazwa > słowo w nazwie > ciąg w nazwie > słowo w adresie > ciąg w adresie. Dane już po <see cref="PolishText.Fold"/>, więc porównanie zwykłe.</summary>
    internal static int Score(PaletteItem item, string[] tokens)
    {
        // Each token takes only its best match level, not the sum of all levels. Example: title
        // "remote desk": token "re" gives 100 for the title prefix, token "de" gives 70 for a
        // title word prefix, total 170.
        int score = 0;
        foreach (string token in tokens)
        {
            int value;
            if (item.FoldTitle.StartsWith(token, StringComparison.Ordinal)) value = 100;
            else if (item.TitleWords.Any(w => w.StartsWith(token, StringComparison.Ordinal))) value = 70;
            else if (item.FoldTitle.Contains(token, StringComparison.Ordinal)) value = 40;
            else if (item.OtherWords.Any(w => w.StartsWith(token, StringComparison.Ordinal))) value = 25;
            else if (item.FoldOther.Contains(token, StringComparison.Ordinal)) value = 10;
            else return -1;
            // The total grows with the number of tokens, so a longer query can give scores above
            // 100 per match kind; only the relative order matters to the ranking.
            score += value;
        }
        return score;
    }

    /// <summary>
    /// Moves the highlight by delta, clamped so it stops at the first and last rows without
    /// wrapping; returns false only when there are no rows, meaning nothing was moved.
    /// </summary>
    public bool Move(int delta)
    {
        if (_rows.Count == 0) return false;
        SelectedIndex = Math.Clamp(_selectedIndex + delta, 0, _rows.Count - 1);
        return true;
    }

    public void Accept(PaletteRunMode mode)
    {
        // Accepts nothing when no valid row is highlighted or the palette is already closing, so a
        // double Enter cannot accept twice or close twice.
        if (_selectedIndex < 0 || _selectedIndex >= _rows.Count || _closing) return;
        // Selected and Mode are set before RequestClose, so anything reacting to the close already
        // sees the result.
        Selected = _rows[_selectedIndex];
        Mode = mode;
        // Setting _closing here also makes a scan still in progress drop its results instead of
        // changing Rows after the choice.
        _closing = true;
        RequestClose(true);
    }

    public void Cancel()
    {
        // Cancel after Accept is ignored, so the accepted Selected is kept and RequestClose is not
        // raised a second time.
        if (_closing) return;
        _closing = true;
        RequestClose(false);
    }

    /// <summary>
    /// Runs however the window is closed. It stops the scan and marks the palette closing, and it
    /// never blocks the close.
    /// </summary>
    public override bool CanClose()
    {
        _closing = true;
        _contentCancel?.Cancel();
        return true;
    }
}
