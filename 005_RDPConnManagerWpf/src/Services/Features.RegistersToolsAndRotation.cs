/*
 * Opens and reuses the main window's tools for certificates, access reviews, password rotation and
 * session recordings, and shows change history. It also sends Wake-on-LAN, refreshes inventory
 * after a connection and keeps a status-bar indicator for missing work notes. Each entry point
 * first checks its precondition, such as a server connection, server version or a usable node, and
 * returns early, silently or with a dialog, when it fails. Modeless windows are kept in static
 * fields or a list, so a repeated request activates the existing window; their Closed handlers
 * drop the reference. Server calls run through Task.Run, and expected network or unknown-method
 * errors are swallowed where repeated error dialogs would only be noise.
 */
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.Services.Registers;
using RDPConnManager.Wpf.Services.Rotation;
using RDPConnManager.Wpf.ViewModels.Registers;
using RDPConnManager.Wpf.ViewModels.Rotation;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Registers;
using RDPConnManager.Wpf.Views.Reports;
using RDPConnManager.Wpf.Views.Rotation;
using RDPConnManager.Wpf.Views.SecurityUi;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Standardní funkce hlavního okna. S hostitelem komunikují jen přes <see cref="IMainHost"/>.
/// </summary>
public static partial class Features
{
    /// <summary>
    /// Keeps a single modeless certificates window. If it is already loaded, it is restored from
    /// minimized and activated. When nodeId matches one of its node filters, the window switches to
    /// that filter; an unknown nodeId leaves the current filter alone.
    /// </summary>
    private static void OpenCertificates(IMainHost host, string? nodeId)
    {
        // The pattern both requires a connected API and captures it as api for the callbacks built
        // below.
        if (!RegistryReady(host, L.T("certs.ui.title")) || host.Api is not { } api)
        {
            return;
        }

        if (_certificatesWindow is { IsLoaded: true } open)
        {
            if (open.WindowState == WindowState.Minimized)
            {
                open.WindowState = WindowState.Normal;
            }

            open.Activate();
            if (nodeId != null)
            {
                RegistryNodeChoice? choice = open.Model.NodeFilters.FirstOrDefault(n => n.Id == nodeId);
                if (choice != null)
                {
                    open.Model.NodeFilter = choice;
                }
            }

            return;
        }

        // The file helper exists before the window, so its Owner is a lambda that reads the field
        // at call time and returns the window assigned just below.
        SystemRegistryFiles files = new();
        CertificatesViewModel model = new(
            new ApiRegistryApi(api),
            files,
            SecretClipboard.CopySecret,
            RegistryNodes(host),
            host.IsAdmin,
            nodeId);
        _certificatesWindow = new CertificatesWindow(model) { Owner = WindowOwnership.Usable(host.Owner) };
        files.Owner = () => _certificatesWindow;
        // These callbacks also read the field, so they must be set after the window is created.
        // ConfirmCode returns ConfirmRegistryCode's answer, where true means the failed operation
        // should be retried.
        model.OpenDialog = vm => RegistryWindows.ShowDialog(vm, _certificatesWindow);
        model.ConfirmCode = (error, id) =>
            ConfirmRegistryCode(_certificatesWindow, api, error, id, L.T("certs.export.what"));
        // Clearing the field on close makes the next call build a fresh window and view model.
        _certificatesWindow.Closed += (_, _) => _certificatesWindow = null;
        _certificatesWindow.Show();
    }

    /// <summary>
    /// Uses the same single-window pattern as certificates, with node choices limited to clients.
    /// For an already open window, only reviewId is reloaded; clientId is used only when a new
    /// window is built.
    /// </summary>
    private static void OpenAccessReviews(IMainHost host, string? reviewId, string? clientId)
    {
        if (!RegistryReady(host, L.T("certs.review.ui.title")) || host.Api is not { } api)
        {
            return;
        }

        if (_reviewsWindow is { IsLoaded: true } open)
        {
            if (open.WindowState == WindowState.Minimized)
            {
                open.WindowState = WindowState.Normal;
            }

            open.Activate();
            // The returned task is not awaited, so this call returns as soon as the window is
            // activated.
            open.Model.LoadAsync(reviewId);
            return;
        }

        SystemRegistryFiles files = new();
        AccessReviewsViewModel model = new(
            new ApiRegistryApi(api), files, RegistryNodes(host, clientsOnly: true), host.IsAdmin, reviewId, clientId);
        _reviewsWindow = new AccessReviewsWindow(model) { Owner = WindowOwnership.Usable(host.Owner) };
        files.Owner = () => _reviewsWindow;
        _reviewsWindow.Closed += (_, _) =>
        {
            _reviewsWindow = null;
            // Closing the window recounts the user's own open reviews in the background. Errors
            // are handled only inside CheckMyPendingAsync.
            _ = CheckMyPendingAsync(api);
        };
        _reviewsWindow.Show();
    }

    /// <summary>
    /// Counts the user's reviews that are still Open and stores the count in _myPendingReviews. An
    /// expected error or an unknown method leaves the previous count unchanged.
    /// </summary>
    private static async Task CheckMyPendingAsync(ApiConnectionStore api)
    {
        try
        {
            List<AccessReview> reviews = await Task.Run(() => api.GetAccessReviews(mine: true));
            _myPendingReviews = reviews.Count(r => r.State == AccessReviewState.Open);
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex) || ApiErrors.IsUnknownMethod(ex))
        {
            // Server starší než 6.2 tuhle metodu nezná - indikátor jen zůstane skrytý.
        }
    }

    /// <summary>
    /// Rozhoduje o nabízeném doplnění po neúspěšném pokusu. Metoda vrací, jestli se má
    /// pokus opakovat.
    /// </summary>
    private static bool ConfirmRegistryCode(Window? owner, ApiConnectionStore api, Exception error, string? nodeId, string what)
    {
        // Cases are tested in order, and any exception not listed gives false, so it is not
        // retried.
        switch (error)
        {
            // Never retries, even if the user finishes the TOTP setup here; the action has to be
            // started again.
            case ConnectCodeSetupRequiredException noCode:
                if (Dialogs.Ask(owner, noCode.Message + "\n\n" + L.T("security.otp.setupQuestion"),
                        L.T("security.otp.connectCodeTitle"), false, DialogKind.Info))
                {
                    new TotpWindow(api, "") { Owner = Dialogs.Owner(owner) }.ShowDialog();
                }
                return false;

            // The client password prompt is offered only when a node id is known; otherwise
            // matching continues with the later cases.
            case ClientPasswordRequiredException when nodeId != null:
                return new ClientPasswordPromptWindow(api, nodeId, what) { Owner = Dialogs.Owner(owner) }.ShowDialog() == true;

            case ConnectCodeRequiredException:
                // Retries only when the dialog result is true; cancelling or closing the prompt
                // gives false.
                return new ConnectCodePromptWindow(api, nodeId, what, 15) { Owner = Dialogs.Owner(owner) }.ShowDialog() == true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Maps a tab keyword to a tab index. Matching is exact, so null, unknown words and case
    /// differences give 0: "disks" gives 3, but "Disks" gives 0.
    /// </summary>
    private static int RemoteTab(string? argument) => argument switch
    {
        "processes" => 1,
        "events" => 2,
        "disks" => 3,
        "sessions" => 4,
        "info" => 5,
        "inventory" => 6,
        "backups" => 7,
        _ => 0,
    };

    /// <summary>
    /// Vrací důvod, proč k uzlu nejde otevřít vzdálené nástroje, nebo null, když to jde.
    /// </summary>
    public static string? RemoteToolsDenied(IMainHost host, ConnectionNode? node)
    {
        // With no node the user is asked to select one; otherwise CannotOpen decides from the
        // node's access, its client's data (null when there is no client node) and the admin flag.
        return node == null
            ? L.T("remote.features.selectRdp")
            : RemoteToolsAccess.CannotOpen(node, host.Access.HasAccess(node), host.Tree.ClientOf(node)?.Client, host.IsAdmin);
    }

    /// <summary>
    /// Po připojení potichu obnoví sběr inventáře, nejvýš jednou za <c>AutoInventoryDays</c> dní.
    /// </summary>
    private static async Task AutoInventoryAsync(IMainHost host, ConnectionNode? node)
    {
        // Only the cache read is guarded here; errors from the later collection are not caught by
        // this method.
        try
        {
            // node! requires callers to pass a node. When no inventory record exists, last is null
            // and collection is treated as due.
            DateTime? last = (await Task.Run(() => RemoteToolsData.GetInventory(host, node!.Id)))?.CollectedUtc;
            // The interval is at least one day, so 0 or a negative setting acts as 1. With 7 days,
            // a collection 3 days old returns here, while one 8 days old goes on to collect.
            if (last != null && DateTime.UtcNow - last.Value < TimeSpan.FromDays(Math.Max(1, host.Config.AutoInventoryDays)))
            {
                return;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or DbException)
        {
            // Bez čteného cache nevíme, jestli je čas na obnovu - raději nic nepouštět,
            // ať se kvůli tomu nezkouší sbírat každé připojení.
            return;
        }

        // Po připojení už spojení využívá toho RDP klienta - sběr by se mu tlačil do kabelu.
        await Task.Delay(TimeSpan.FromSeconds(20));

        // Reached only when the last collection is missing or older than the interval, and only
        // after the 20-second wait.
        await CollectInventoryAsync(host, node!, silent: true);
    }

    /// <summary>
    /// Odešle <c>Wake-on-LAN</c> na cílový stroj. MAC se bere z posledního sběru inventáře, pokud je.
    /// </summary>
    private static async Task WakeAsync(FeatureContext ctx)
    {
        IMainHost host = ctx.Host;
        ConnectionNode? node = ctx.Node;
        // Folders cannot be woken, and no dialog is shown for them.
        if (node == null || node.IsFolder)
        {
            return;
        }

        InventoryData? inventory = null;
        try
        {
            // The inventory is optional: a failed read leaves it null, and the decision below
            // works without it.
            InventoryRecord? record = await Task.Run(() => RemoteToolsData.GetInventory(host, node.Id));
            inventory = record?.Data();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or DbException)
        {
            // Bez cache jde posílat i s adresou ze záznamu.
        }

        // A non-null reason from CannotWake is shown to the user, and nothing is sent.
        string? problem = RemoteToolsData.CannotWake(host, node, inventory);
        if (problem != null)
        {
            Dialogs.Info(ctx.Owner, problem, "Wake-on-LAN");
            return;
        }

        (string mac, string? broadcast) = RemoteToolsData.WakeTarget(node, inventory);
        // The question names the broadcast address only when WakeTarget returned one.
        string question = broadcast == null
            ? L.F("remote.features.wakeQuestion", ("name", node.Name), ("mac", (object)mac))
            : L.F("remote.features.wakeQuestionBroadcast", ("name", node.Name), ("mac", (object)mac), ("broadcast", (object)broadcast));
        // Nothing is sent unless the user confirms.
        if (!Dialogs.Ask(ctx.Owner, question, "Wake-on-LAN"))
        {
            return;
        }

        try
        {
            // Only these two exception types are shown as a warning; any other exception escapes
            // from the returned task.
            string result = await RemoteToolsData.WakeAsync(host, node, inventory);
            host.SetStatus(L.F("remote.features.wakeStatus", ("name", node.Name), ("result", result)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Dialogs.Warning(ctx.Owner, ex.Message, "Wake-on-LAN");
        }
    }

    /// <summary>
    /// Indikátor chybějících pracovních poznámek ve stavovém řádku. První kontrola proběhne
    /// 20 s po připojení, další každé dvě hodiny. Spouští se jen nad serverem.
    /// </summary>
    private static void AttachWorkNotes(IMainHost host)
    {
        // Any earlier timer is stopped first, so a repeated call leaves no older two-hour refresh
        // running, even when the checks end up disabled.
        _notesTimer?.Stop();
        if (host.Api == null || !host.Config.AskWorkNote)
        {
            return;
        }

        // The glyph is drawn with the Rcm.IconFont resource set just below.
        TextBlock icon = new()
        {
            Text = "\uE70F", FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        TextBlock text = new() { VerticalAlignment = VerticalAlignment.Center };
        // Starts collapsed; it appears only after a refresh finds missing notes.
        Button status = new()
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, text } },
            Visibility = Visibility.Collapsed,
            ToolTip = L.T("reports.features.missingNotesTip"),
        };
        status.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.LinkButton");
        status.SetResourceReference(Control.ForegroundProperty, "Rcm.Warning");

        // Shared by the click handler and the refresh function, which clears and refills this same
        // instance instead of replacing it.
        List<MissingWorkNote> missing = [];
        status.Click += (_, _) =>
        {
            // After the modal dialog closes, the indicator is refreshed in the background and
            // command states are re-evaluated.
            new MissingWorkNoteWindow(host.Api!, missing) { Owner = Dialogs.Owner(host.Owner) }.ShowDialog();
            _ = RefreshWorkNoteStatusAsync();
            ViewModels.RelayCommand.Refresh();
        };
        host.AddStatusItem(status);
        _notesStatus = status;

        // The periodic timer ticks every two hours. A separate one-shot timer gives the first
        // check 20 seconds after attaching.
        _notesTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(2) };
        _notesTimer.Tick += async (_, _) => await RefreshWorkNoteStatusAsync();
        _notesTimer.Start();

        DispatcherTimer first = new() { Interval = TimeSpan.FromSeconds(20) };
        first.Tick += async (_, _) =>
        {
            // Stopping before the await keeps the one-shot timer from ticking again while a slow
            // request is still running.
            first.Stop();
            await RefreshWorkNoteStatusAsync();
        };
        first.Start();
        // Ends the setup; the local functions below are used only by the handlers above.
        return;

        // A server without the work-note service does not know the method.
        static bool WorkNoteUnavailable(Exception ex) => ApiErrors.IsUnknownMethod(ex);

        // Continues on the UI thread after the await, so it updates the button and text directly.
        async Task RefreshWorkNoteStatusAsync()
        {
            if (host.Api == null)
            {
                return;
            }

            try
            {
                // The list is emptied before the request. After an expected failure it stays
                // empty, while the button keeps its last visibility and text.
                missing.Clear();
                missing.AddRange(await Task.Run(() => host.Api!.GetMissingWorkNotes()));
                // For example, 3 missing notes make the button visible with a count of 3, and 0
                // collapses it.
                status.Visibility = missing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                text.Text = L.F("reports.features.missingNotes", ("count", missing.Count));
            }
            catch (Exception ex) when (WorkNoteUnavailable(ex))
            {
                // Server bez této služby - hlídání jednoduše vypnout.
                _notesTimer?.Stop();
            }
            catch (Exception ex) when (RegistryText.IsExpected(ex))
            {
                // Výpadek sítě ve dvouhodinové smyčce - byla by to zbytečně častá chybová okna.
            }
        }
    }

    /// <summary>
    /// Takes the session from ctx.Data, or looks it up by the id passed in ctx.Argument.
    /// </summary>
    private static void OpenRecording(FeatureContext ctx)
    {
        SessionInfo? session = ctx.Data as SessionInfo;
        if (session == null && !string.IsNullOrEmpty(ctx.Argument))
        {
            try
            {
                IConnectionStore store = ctx.Host.Db.Store;
                // Searches sessions from the last 91 days first, then active sessions, and takes
                // the first id match.
                session = store.GetSessionsSince(DateTime.UtcNow.AddDays(-91)).FirstOrDefault(s => s.Id == ctx.Argument)
                    ?? store.GetActiveSessions().FirstOrDefault(s => s.Id == ctx.Argument);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or HttpRequestException)
            {
                // A read failure shows an error and stops, so the "session missing" message is not
                // shown as well.
                Dialogs.Error(ctx.Owner, L.T("reports.features.sessionReadFailed"), ex);
                return;
            }
        }

        // Covers having no data and no argument, as well as an id that was not found.
        if (session == null)
        {
            Dialogs.Info(ctx.Owner, L.T("reports.features.recordingSessionMissing"), L.T("reports.features.recordingTitle"));
            return;
        }

        new RecordingWindow(ctx.Host.Db, session, ctx.Host.Access.IsAdmin) { Owner = ctx.Owner }.ShowDialog();
    }

    private static void OpenHistory(FeatureContext ctx)
    {
        IMainHost host = ctx.Host;
        DatabaseSession db = host.Db;

        // `item:` je historie položky klienta, `node:` historie uzlu; bez argumentu vybraný uzel.
        string request = ctx.Argument ?? (ctx.Node != null ? "node:" + ctx.Node.Id : "");
        // Without an argument, selected node "abc" gives "node:abc". With no node either, the
        // request is "" and falls through to the null check on ctx.Node.
        if (request.StartsWith("item:", StringComparison.Ordinal))
        {
            // Drops the five-character "item:" prefix, so "item:42" gives item id "42".
            string itemId = request[5..];
            ConnectionNode? node = ctx.Node;
            string itemTitle;
            try
            {
                // The title falls back to the item id when there is no node, the item is not found
                // or the lookup fails.
                itemTitle = node == null ? itemId : db.Store.GetClientItems(node.Id).FirstOrDefault(i => i.Id == itemId)?.Title ?? itemId;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or HttpRequestException)
            {
                itemTitle = itemId;
            }

            // Computed once, before the window opens; every entry of this item history may be
            // restored only when the node can be edited.
            bool canEdit = node != null && host.Access.CanEdit(node);
            new HistoryWindow(db, itemTitle, () => db.Store.GetHistory("item", itemId), _ => canEdit)
                { Owner = ctx.Owner }.ShowDialog();
            return;
        }

        // A "node:" id that is not in the tree, and any other request text, falls back to
        // ctx.Node.
        ConnectionNode? target = request.StartsWith("node:", StringComparison.Ordinal)
            ? host.Tree.Get(request[5..]) ?? ctx.Node
            : ctx.Node;
        if (target == null)
        {
            return;
        }

        // A client node shows the history of the whole client; any other node shows only its own
        // history.
        ConnectionNode? clientNode = target.IsClient ? target : null;
        HistoryWindow window = new(
            db,
            clientNode != null ? L.F("reports.features.clientHistory", ("name", clientNode.Name)) : host.Tree.PathOf(target),
            () => clientNode != null ? db.Store.GetClientHistory(clientNode.Id) : db.Store.GetHistory("node", target.Id),
            entry =>
            {
                // Položky klienta smí obnovit jen ten, kdo smí upravit klienta.
                if (entry.EntityType != "item")
                {
                    // Entries whose entity is still in the tree need edit rights on that entity.
                    // For others, such as a deleted node, an admin or an editor of the client may
                    // restore them.
                    return host.Tree.Get(entry.EntityId) is { } owner
                        ? host.Access.CanEdit(owner)
                        : host.Access.IsAdmin || (clientNode != null && host.Access.CanEdit(clientNode));
                }

                return clientNode != null && host.Access.CanEdit(clientNode);
            })
        { Owner = ctx.Owner };
        window.ShowDialog();
        // A restore happened, so the tree is reloaded from the store.
        if (window.Restored != null)
        {
            host.ReloadFromStore(true);
        }
    }

    /// <summary>
    /// Jestli server podporuje rotaci hesel (od verze 6.2).
    /// </summary>
    public static bool RotationSupported(IMainHost host) =>
        host.Api is { } api && Versions.ServerSupports62(api.LastInfo?.Version);

    /// <summary>
    /// Jestli se dá k uzlu v této verzi přidat nebo upravit pravidlo.
    /// </summary>
    public static bool RotationAvailableFor(IMainHost host, ConnectionNode? node) =>
        RotationSupported(host) && node != null && !node.IsFolder && string.IsNullOrEmpty(node.Settings.CredentialId)
        && host.Access.HasAccess(node);

    /// <summary>
    /// Pravidlo smí upravit správce, jinak ten, kdo smí upravit uzel, pokud klient nemá
    /// jen hesla pro připojení ani přístup jen přes broker.
    /// </summary>
    public static bool RotationCanEdit(IMainHost host, ConnectionNode? item, ConnectionNode? client) =>
        host.IsAdmin
        || (item != null && host.Access.CanEdit(item)
            && client?.Client is not ({ ConnectOnlyPasswords: true } or { BrokerOnly: true }));

    /// <summary>
    /// Opens one modeless rotation policy window per entity, for either a shared credential or a
    /// node.
    /// </summary>
    private static void OpenRotationPolicy(FeatureContext ctx)
    {
        IMainHost host = ctx.Host;
        if (!RotationSupported(host) || host.Api is not { } api)
        {
            Dialogs.Info(ctx.Owner, L.T("rotation.ui.needsServer"), L.T("rotation.ui.menu"));
            return;
        }

        string entityType;
        string entityId;
        string entityName;
        ConnectionNode? client;
        string scope;
        bool allowed;
        IEnumerable<SharedCredential> credentials;
        // A SharedCredential in ctx.Data takes precedence over the context or selected node.
        switch (ctx.Data)
        {
            case SharedCredential credential:
                entityType = "credential";
                entityId = credential.Id;
                entityName = credential.Name;
                client = host.Tree.Get(credential.ClientId);
                scope = client != null
                    ? L.F("rotation.ui.scopeCredential", ("client", client.Name))
                    : L.T("rotation.ui.scopeGlobal");
                // A global credential, one with no client node in the tree, can be edited only by
                // admins. A client credential is checked with the client as both item and client.
                allowed = client == null ? host.IsAdmin : RotationCanEdit(host, client, client);
                // Offers every credential except this one that is global or belongs to the same
                // client.
                credentials = host.Tree.Credentials.Where(c => c.Id != credential.Id && (c.IsGlobal || c.ClientId == credential.ClientId));
                break;
            default:
                // Falls back to the selected node; no node or a folder returns without a message.
                ConnectionNode? node = ctx.Node ?? host.SelectedNode;
                if (node == null || node.IsFolder)
                {
                    return;
                }

                entityType = "node";
                entityId = node.Id;
                entityName = node.Name;
                client = host.Tree.ClientOf(node);
                scope = host.Tree.PathOf(node);
                allowed = RotationCanEdit(host, node, client);
                credentials = host.Tree.CredentialsFor(node);
                break;
        }

        List<RotationPolicyViewModel.Choice<string>> clients = [];
        // The list holds other non-folder nodes of the same client that the user can access,
        // sorted by path ignoring case, each labelled "Name (Host)".
        if (client != null)
        {
            // Nabízí ostatní servery téhož klienta, ke kterým má uživatel přístup.
            IEnumerable<ConnectionNode> others = host.Tree.Nodes.Values.Where(n => !n.IsFolder
                && host.Tree.ClientOf(n)?.Id == client.Id && n.Id != entityId && host.Access.HasAccess(n));
            foreach (ConnectionNode node in others.OrderBy(n => host.Tree.PathOf(n), StringComparer.CurrentCultureIgnoreCase))
            {
                clients.Add(new RotationPolicyViewModel.Choice<string>(node.Id, node.Name + " (" + node.Host + ")"));
            }
        }

        // Jedno okno na jeden objekt.
        if (RotationWindows.FirstOrDefault(w => w.Model.EntityId == entityId) is { } existing)
        {
            // The existing window is only activated; unlike the certificates window, it is not
            // restored from minimized.
            existing.Activate();
            return;
        }

        // Credentials are sorted by name and labelled "Name (User)" when a display user exists,
        // otherwise just "Name".
        RotationPolicyViewModel model = new(
            new ApiRotationApi(api), entityType, entityId, entityName, scope, clients,
            credentials.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new RotationPolicyViewModel.Choice<string>(
                    c.Id, c.DisplayUser.Length > 0 ? c.Name + " (" + c.DisplayUser + ")" : c.Name)).ToList(),
            host.IsAdmin, allowed);
        // The tree is reloaded only after a successful rotation.
        model.Rotated += ok =>
        {
            if (ok)
            {
                host.ReloadFromStore();
            }
        };

        RotationPolicyWindow window = new(model) { Owner = WindowOwnership.Usable(ctx.Owner) };
        // The window stays in the list until it closes, which is what the duplicate check above
        // relies on.
        RotationWindows.Add(window);
        window.Closed += (_, _) => RotationWindows.Remove(window);
        window.Show();
    }

    /// <summary>
    /// Keeps a single rotation overview window, shown only when the server supports rotation.
    /// </summary>
    private static void OpenRotationOverview(IMainHost host)
    {
        if (!RotationSupported(host) || host.Api is not { } api)
        {
            Dialogs.Info(host.Owner, L.T("rotation.ui.needsServer"), L.T("rotation.ui.overview.title"));
            return;
        }

        if (_rotationOverview is { IsLoaded: true } open)
        {
            open.Activate();
            return;
        }

        _rotationOverview = new RotationOverviewWindow(new RotationOverviewViewModel(new ApiRotationApi(api), fileName =>
        {
            // Owned by the active window when one is found, otherwise shown without an owner. A
            // cancelled dialog returns null.
            SaveFileDialog dialog = new() { Filter = "CSV (*.csv)|*.csv", FileName = fileName };
            return WindowOwnership.ActiveWindow(host.Owner) is { } owner
                ? dialog.ShowDialog(owner) == true ? dialog.FileName : null
                : dialog.ShowDialog() == true ? dialog.FileName : null;
        }, policy =>
        {
            // Pravidlo se otevře u přihlašovacích údajů nebo u uzlu, kterému patří.
            if (policy.EntityType == "credential")
            {
                // Credential policies open through the credential itself; an id not found in the
                // tree is ignored.
                if (host.Tree.GetCredential(policy.EntityId) is { } credential)
                {
                    // Goes through the shared Open entry point with the same feature key as the
                    // node case below.
                    Open("rotation.policy", new FeatureContext(host, null, null, credential));
                }

                return;
            }

            // Other policies open through their node; an unknown node id does nothing.
            if (host.Tree.Get(policy.EntityId) is { } node)
            {
                Open("rotation.policy", new FeatureContext(host, node));
            }
        }))
        { Owner = WindowOwnership.Usable(host.Owner) };
        _rotationOverview.Closed += (_, _) => _rotationOverview = null;
        _rotationOverview.Show();
    }

    /// <summary>
    /// Nejbližší tunel na cestě od uzlu ke kořeni - nejdřív uzel sám, pak jeho předci.
    /// </summary>
    private static TunnelDefinition? TunnelOf(IMainHost host, ConnectionNode? node)
    {
        // A null node has no tunnel.
        if (node == null)
        {
            return null;
        }

        // Checks the node first, then its ancestors, and the first tunnel found wins. For a node B
        // under A with a tunnel only on A, A's tunnel is returned; a tunnel on B itself would take
        // precedence.
        foreach (ConnectionNode candidate in new[] { node }.Concat(host.Tree.Ancestors(node)))
        {
            TunnelStatus? status = host.Tunnels.FirstOrDefault(t => t.Tunnel.NodeId == candidate.Id);
            if (status != null)
            {
                return status.Tunnel;
            }
        }

        return null;
    }
}
