using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data.Api;
using RDPConnManager.Link.Stations;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Registers;
using RDPConnManager.Wpf.Services.Sms;
using RDPConnManager.Wpf.ViewModels.Sms;
using RDPConnManager.Wpf.ViewModels.Stations;
using RDPConnManager.Wpf.ViewModels.Wizards;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Import;
using RDPConnManager.Wpf.Views.Knowledge;
using RDPConnManager.Wpf.Views.RemoteTools;
using RDPConnManager.Wpf.Views.Rotation;
using RDPConnManager.Wpf.Views.SecurityUi;
using RDPConnManager.Wpf.Views.Sms;
using RDPConnManager.Wpf.Views.Stations;
using RDPConnManager.Wpf.Views.Wizards;
using SOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Registry di tutte le funzioni del client: aprire l'interfaccia di un'altra funzione
/// passa sempre da qui.
/// </summary>
public static partial class Features
{
    /// <summary>Le cartelle modificabili del nodo scelto e dei suoi discendenti o, senza un
    /// nodo, di tutto l'albero, ciascuna con il proprio percorso, in ordine di percorso.</summary>
    public static IReadOnlyList<(string ClientId, string DisplayPath)> AuthenticatorPlaces(
        IMainHost host, ConnectionNode? client)
    {
        // Without a client the whole tree is scanned, so every editable folder is listed.
        var scope = client != null ? host.Tree.DescendantsAndSelf(client) : host.Tree.Nodes.Values;
        return scope
            .Where(n => n.IsFolder && host.Access.CanEdit(n))
            .Select(n => (n.Id, host.Tree.PathOf(n)))
            .OrderBy(p => p.Item2, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Il pannello dei codici dentro un cliente. Le cartelle di destinazione vengono risolte
    /// ad ogni richiesta, non alla creazione del pannello.
    /// </summary>
    public static FrameworkElement? CreateClientAuthenticator(IMainHost host, string clientId)
    {
        var api = host.Api;
        if (api == null) return null;
        // The places callback looks the client up again on each call, so renames, moves and new
        // folders show up without rebuilding the panel.
        return new AuthenticatorListView(api,
            () => AuthenticatorPlaces(host, host.Tree.Get(clientId)),
            host.IsAdmin, clientId);
    }

    /// <summary>Il modulo SMS e' utilizzabile: il server lo conosce e c'e' almeno una cassetta,
    /// oppure l'utente e' amministratore.</summary>
    public static bool SmsAvailableNow => _sms?.Available ?? false;

    /// <summary>Controlla se ci sono cassette da mostrare o se il server non conosce il
    /// modulo.</summary>
    private static async Task CheckSmsAsync(SmsSession session)
    {
        try
        {
            // The inbox request runs on the thread pool so the caller's thread is not blocked by
            // the network call.
            var inboxes = await Task.Run(session.Api.GetSmsInboxes);
            session.HasInboxes = inboxes.Count > 0;
        }
        catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            session.Supported = false;
        }
        catch (Exception ex) when (SmsText.IsExpected(ex))
        {
        }
    }

    private static void OpenSms(IMainHost host, string? inboxId)
    {
        var session = _sms;
        if (session == null || host.Api == null)
        {
            Dialogs.Info(host.Owner, L.T("smsui.feature.needsServer"), L.T("smsui.window.title"));
            return;
        }
        // Supported starts true and only turns false after the server reports an unknown method.
        if (!session.Supported)
        {
            Dialogs.Info(host.Owner, L.T("smsui.feature.serverTooOld"), L.T("smsui.window.title"));
            return;
        }
        // Only one SMS window is kept: a later request reuses the loaded one instead of opening a
        // second, and Closed clears the field so the next request builds a new one.
        if (_smsWindow is { IsLoaded: true } open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            // Refreshing to the requested inbox is fire-and-forget, so bringing the window forward
            // never waits on the server.
            if (inboxId != null) _ = open.Model.RefreshAsync(inboxId);
            return;
        }
        var settings = WpfSettings.Current;
        void ApplyPopups(bool on)
        {
            settings.SmsPopups = on;
            settings.Save();
        }
        Action? openTools = host.IsAdmin
            ? () => Open("admin.manager", new FeatureContext(host, null, ManagerSmsPage))
            : null;
        _smsWindow = new SmsWindow(
            new SmsViewModel(session.Api, SecretClipboard.CopySecret,
                settings.SmsPopups, ApplyPopups,
                openTools, inboxId))
        { Owner = WindowOwnership.Usable(host.Owner) };
        // Clearing the field on close is what lets the IsLoaded check above fall through to
        // creating a fresh window.
        _smsWindow.Closed += (_, _) => _smsWindow = null;
        _smsWindow.Show();
    }

    /// <summary>Un avviso per ogni messaggio ricevuto, se gli avvisi sono attivi e la finestra
    /// SMS in primo piano non sta gia' mostrando quella cassetta.</summary>
    private static void OnSmsEvents(SmsSession session, IReadOnlyList<ServerEvent> events)
    {
        foreach (var e in events)
        {
            // Events of other types arrive in the same batch and are ignored here.
            if (e.Type != "sms.received") continue;
            // A received message proves there is at least one inbox, so the module becomes
            // available without another server check.
            session.HasInboxes = true;
            var window = _smsWindow;
            // The open window is told about every received message even when the pop-up is then
            // skipped, so its list stays current.
            window?.Model.OnSmsReceivedAsync(e);
            // La finestra attiva che mostra quella cassetta lo fa gia' vedere: niente avviso
            if (window is { IsActive: true } && window.Model.IsShowing(e.Key)) continue;
            if (WpfSettings.Current.SmsPopups) ShowSmsToast(session.Host, e);
        }
    }

    private static void ShowSmsToast(IMainHost host, ServerEvent e)
    {
        // Missing name or text become empty strings so the formatted title and body never receive
        // null.
        var inbox = e.NodeName ?? "";
        var msg = e.Message ?? "";
        var code = e.Code;
        var inboxId = e.Key;
        var title = L.F("smsui.toast.title", ("inbox", inbox));
        string body; Action click;
        // With a code, clicking the pop-up copies it through the secret clipboard and reports
        // success or failure in the status bar; without one, clicking opens the SMS window on that
        // inbox.
        if (!string.IsNullOrEmpty(code))
        {
            body = L.F("smsui.toast.withCode", ("from", msg), ("code", code));
            click = () => host.SetStatus(SecretClipboard.CopySecret(code)
                ? L.F("smsui.window.codeCopied", ("code", code)) : L.T("smsui.copyFailed"));
        }
        else
        {
            body = L.F("smsui.toast.noCode", ("from", msg));
            click = () => OpenSms(host, inboxId);
        }
        // The pop-up stays for 30 and uses the same green brush for every inbox.
        ToastWindow.ShowInfo(host.Owner, title, body, NodeVisuals.BrushOf(22, 163, 74), click,
            30, "\uE8BD");
        Sounds.SoundService.Current.Notify(Sounds.SoundEvent.Message, false, null, true);
    }

    public static string? StationsDenied(IMainHost host, ConnectionNode? node)
    {
        // Access is granted only with a server connected and a node whose client is accessible; a
        // node outside any client is denied.
        if (host.Api != null && node != null)
        {
            var client = host.Tree.ClientOf(node);
            if (client != null && host.Access.HasAccess(client)) return null;
        }
        return L.T("stations.feature.denied");
    }

    public static void OpenStations(IMainHost host, ConnectionNode? node)
    {
        Open("stations.manager", new FeatureContext(host, node));
    }

    /// <summary>
    /// Apre una sessione verso la stazione indicata, nella vista richiesta dal kind.
    /// </summary>
    public static void OpenStationSession(IMainHost host, StationInfo station, string kind = "desktop")
    {
        Open("stations.session", new FeatureContext(host, null, kind, station));
    }

    /// <summary>Apre una sessione verso una stazione indicata con il suo codice breve: se per
    /// lo stesso codice c'e' gia' una finestra aperta, la riporta in primo piano.</summary>
    public static void OpenStationByCode(IMainHost host,
        Action<StationInfo>? assigned = null)
    {
        var caption = L.T("stations.adhoc.title");
        var api = host.Api;
        if (api == null)
        {
            Dialogs.Info(host.Owner, L.T("stations.feature.denied"), caption);
            return;
        }
        string? code = null;
        // The prompt repeats until the code is valid or the user cancels; the last entry is passed
        // back so a rejected code can be corrected rather than retyped.
        while (true)
        {
            code = Dialogs.Prompt(host.Owner, caption, L.T("stations.adhoc.prompt"),
                true, false, code, L.T("stations.adhoc.connect"), "");
            // Null means the prompt was cancelled.
            if (code == null) return;
            var normalized = StationShortCode.Normalize(code);
            if (normalized == null)
            {
                Dialogs.Warning(host.Owner, L.T("stations.code.shortInvalid"), caption);
                continue;
            }
            // The window key uses the normalized code, so two spellings of the same short code
            // reach the same window.
            var key = "adhoc:" + normalized;
            // A window that is still in the map but no longer loaded is replaced instead of
            // activated.
            if (StationWindows.TryGetValue(key, out var open) && open.IsLoaded)
            {
                open.Activate();
                return;
            }
            var win = new StationSessionWindow(
                new StationSessionViewModel(api, normalized, "desktop")
                {
                    AssignHandler = station => AssignStation(host, api, station, assigned),
                })
            {
                Owner = WindowOwnership.Usable(host.Owner),
            };
            StationWindows[key] = win;
            // Removing the entry on close keeps the map from handing back a closed window.
            win.Closed += (_, _) => StationWindows.Remove(key);
            win.Show();
            return;
        }
    }

    /// <summary>Sceglie il cliente in cui includere la stazione raggiunta con il codice e la
    /// assegna. Restituisce la stazione riletta dal server, null se non la si assegna.</summary>
    private static StationInfo? AssignStation(IMainHost host, ApiConnectionStore api,
        StationInfo station, Action<StationInfo>? assigned)
    {
        var caption = L.T("stations.adhoc.assignTitle");
        // I clienti accessibili su cui si puo' scrivere
        var clients = host.Tree.Nodes.Values
            .Where(n => n.IsClient && host.Access.HasAccess(n) && host.Access.CanEdit(n))
            .ToList();
        // Messages are parented to the session window of this station when one is open, otherwise
        // to the main window.
        var owner = StationWindows.Values
                        .FirstOrDefault(w => w.Model.Station.Id == station.Id) as Window
                    ?? host.Owner;
        if (clients.Count == 0)
        {
            Dialogs.Info(owner, L.T("stations.adhoc.noClients"), caption);
            return null;
        }
        // The client containing the current selection is preselected; with no selection nothing
        // is.
        var preselected = host.SelectedNode is { } sel
            ? host.Tree.ClientOf(sel) : null;
        var model = new AssignStationViewModel(station, clients, preselected);
        var win = new AssignStationWindow(model) { Owner = owner };
        if (win.ShowDialog() != true) return null;
        // After a confirmed dialog a client is expected to be selected; the null-forgiving
        // operator assumes the dialog enforces it.
        var target = model.SelectedClient!.Node;
        try
        {
            // The station name is trimmed before it is sent; the server's returned station, not
            // the local one, is reported and passed to the callback.
            var assigned_ = api.AssignStation(station.Id, target.Id,
                model.StationName.Trim(), model.Mode);
            Dialogs.Info(owner,
                L.F("stations.adhoc.assignDone", ("name", assigned_.Name), ("client", target.Name)),
                caption);
            assigned?.Invoke(assigned_);
            return assigned_;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            Dialogs.Error(owner, ex.Message, caption);
            return null;
        }
    }

    /// <summary>
    /// Il pannello delle stazioni dentro un cliente; null senza un server collegato.
    /// </summary>
    public static FrameworkElement? CreateClientStations(IMainHost host, string clientId)
    {
        var api = host.Api;
        if (api == null) return null;
        return new StationsPanel(api, clientId,
            (station, kind) => OpenStationSession(host, station, kind),
            () => OpenStations(host, host.Tree.Get(clientId)));
    }

    /// <summary>
    /// Mostra la procedura guidata come finestra modale, poi esegue l'azione di chiusura del
    /// modello.
    /// </summary>
    private static void ShowWizard(FeatureContext ctx, WizardViewModel model)
    {
        var win = new WizardWindow(model) { Owner = ctx.Owner };
        win.ShowDialog();
        // The close action runs after the modal window returns, whatever the dialog result.
        model.AfterClose?.Invoke();
    }

    private static readonly FeatureRegistry Registry = CreateRegistry();

    /// <summary>
    /// Help state is attached weakly to each window, so it is dropped when the window is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, HelpState> HelpStates = new();

    private static readonly Dictionary<string, ServerImportWindow> ImportWindows = new();
    private static readonly Dictionary<string, KnowledgeWindow> KnowledgeWindows = new();

    /// <summary>
    /// Keys are compared ordinally so case variants count as different entries.
    /// </summary>
    private static readonly Dictionary<string, DateTime> KnowledgeHintShown = new(StringComparer.Ordinal);
    private static readonly TimeSpan KnowledgeHintInterval = TimeSpan.FromMinutes(30);

    private static readonly Dictionary<string, RemoteToolsWindow> RemoteToolsWindows = new();

    private static readonly HashSet<string> InventoryRunning = new();
    private static readonly List<RotationPolicyWindow> RotationWindows = new();
    private static readonly Dictionary<string, AuthenticatorWindow> AuthenticatorWindows = new();

    /// <summary>Finestre delle stazioni gia' aperte, per chiave di sessione: un secondo colpo
    /// le riporta in primo piano invece di aprirne un'altra uguale.</summary>
    private static readonly Dictionary<string, StationSessionWindow> StationWindows = new();
    private static readonly Dictionary<string, StationsWindow> StationListWindows = new();

    /// <summary>Stato della guida per finestra: tutorial, guida con Sydanor e il momento della
    /// sua ultima chiusura.</summary>
    private sealed class HelpState
    {
        public TutorialWindow? Tutorial;
        public SydanorHelpWindow? Sydanor;
        public DateTime SydanorClosed;

        /// <summary>Il pulsante che mostra quante segnalazioni hanno una novita'.</summary>
        public Button? FeedbackStatus;
    }

    /// <summary>Finestre di sistema per scegliere i file da aprire e da salvare, e lettura e
    /// scrittura su disco.</summary>
    private sealed class SystemRegistryFiles : IRegistryFiles
    {
        /// <summary>La finestra proprietaria delle finestre di dialogo, letta ad ogni apertura.</summary>
        public Func<Window?> Owner { get; set; } = () => null;

        public string? Open(string filter)
        {
            var dialog = new SOpenFileDialog { Filter = filter, CheckFileExists = true };
            // Without an owner window the dialog opens unparented; a cancelled dialog returns
            // null.
            return (Owner() is { } o ? dialog.ShowDialog(o) : dialog.ShowDialog()) == true
                ? dialog.FileName : null;
        }

        public string? Save(string fileName, string filter)
        {
            // Overwriting an existing file asks for confirmation first.
            var dialog = new SSaveFileDialog { FileName = fileName, Filter = filter, OverwritePrompt = true };
            return (Owner() is { } o ? dialog.ShowDialog(o) : dialog.ShowDialog()) == true
                ? dialog.FileName : null;
        }

        public byte[] Read(string path) => File.ReadAllBytes(path);
        public void Write(string path, byte[] data) => File.WriteAllBytes(path, data);
    }

    internal sealed class SmsSession
    {
        public SmsSession(IMainHost host, ISmsApi api)
        {
            Host = host;
            Api = api;
            Supported = true;
        }

        public IMainHost Host { get; }
        public ISmsApi Api { get; }
        /// <summary>false solo se il server non espone il modulo SMS (rotta ignota).</summary>
        public bool Supported { get; set; }
        /// <summary>true quando c'e' almeno una cassetta da mostrare. Un amministratore il modulo
        /// lo vede comunque.</summary>
        public bool HasInboxes { get; set; }
        /// <summary>
        /// Admins see the module whenever the server supports it, even with no inboxes; other users
        /// also need at least one inbox.
        /// </summary>
        public bool Available => Supported && (HasInboxes || Host.IsAdmin);
    }
}
