/*
 * Builds the table that maps feature keys to handlers taking a FeatureContext, hooks feature areas
 * onto the main window, and shows calendar reminder toasts. CreateRegistry fills one
 * FeatureRegistry by calling each area's Register method, and AttachToMainWindow passes the host
 * to each area's Attach method. Handlers read the host, an optional node, a string argument and a
 * data object from the context. Many of them check for a server API first and show an info dialog
 * when it is missing. Several non-modal windows are kept in static fields or a dictionary, so a
 * repeated request brings the open one forward instead of opening another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Network;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.Services.Sounds;
using RDPConnManager.Wpf.ViewModels.Calendar;
using RDPConnManager.Wpf.Views.Admin;
using RDPConnManager.Wpf.Views.Citrix;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Reports;
using RDPConnManager.Wpf.Views.SecurityUi;
using RDPConnManager.Wpf.Views.Sql;
using RDPConnManager.Wpf.Views.Terminal;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Funkcje wysokiego poziomu, które operują na stanie okna i jego liście połączeń.
/// </summary>
public static partial class Features
{
    /// <summary>
    /// Pokazuje przypomnienia z kalendarza: najwyżej trzy dymki, a resztę
    /// zbiera jeden dymek zbiorczy.
    /// </summary>
    private static void ShowCalendarReminders(
        IMainHost host, IReadOnlyList<CalendarReminder> reminders)
    {
        // Only the first three reminders get their own toast. With five reminders, three toasts
        // appear here and the summary toast below reports the remaining two.
        foreach (var r in reminders.Take(3))
        {
            // The occurrence supplies the event title, the time range for the text, the start used
            // as the calendar day and the key used for joining.
            var o = r.Occurrence;
            // Scheduled online meeting: the reminder doubles as a join prompt.
            if (r.IsMeeting && r.Minutes <= 15
                && CalendarService.Current?.SupportsMeetings == true)
            {
                // The meeting toast body is the localized reminder text with the event title
                // filled in, followed by the occurrence's time range on a new line.
                var body = L.F("calendar.meeting.reminderText", ("title", o.Event.Title))
                    + Environment.NewLine + CalendarText.Range(o);
                // The join callback runs later from the toast, so the event id and occurrence key
                // are captured as locals, and a DialogService is created for the host window.
                var eventId = o.Event.Id;
                var key = o.Key;
                ToastWindow.ShowInfo(host.Owner, L.T("calendar.meeting.reminderTitle"),
                    body, CalendarText.Brush(CalendarText.ColorOf(r.Calendar?.Color)),
                    () => CalendarMeetings.JoinAsync(eventId, key, new DialogService(host.Owner)),
                    60, "\uE717");
                // The continue ensures a meeting reminder produces only the join toast. Meetings
                // more than 15 minutes away, or reminders arriving while the calendar service is
                // null or lacks meeting support, fall through to the ordinary toast.
                continue;
            }
            // A lead of zero minutes shows the "starts now" text. Any other value is formatted by
            // CalendarText.Lead and inserted into the "starts in" template.
            var lead = r.Minutes == 0
                ? L.T("calendar.reminder.startsNow")
                : L.F("calendar.reminder.startsIn", ("lead", CalendarText.Lead(r.Minutes)));
            // The calendar's display name is appended after a separator only when the reminder has
            // a calendar. Otherwise the text is just the title and the range.
            var text = o.Event.Title + "\n" + CalendarText.Range(o)
                + (r.Calendar is { } cal ? "  ·  " + cal.DisplayName : "");
            // The day is formatted as yyyy-MM-dd with the invariant culture, so the argument
            // handed to the calendar window does not depend on the user's regional settings.
            var day = o.Start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // The toast callback reopens the calendar through the registry key "calendar.window",
            // passing the occurrence's day as the argument.
            ToastWindow.ShowInfo(host.Owner, lead, text,
                CalendarText.Brush(CalendarText.ColorOf(r.Calendar?.Color)),
                () => Open("calendar.window", new FeatureContext(host, null, Argument: day)),
                20, "\uE787");
        }
        // Any reminders beyond the first three are collapsed into one summary toast. Its count is
        // the total minus three, and it opens the calendar without a day argument.
        if (reminders.Count > 3)
            ToastWindow.ShowInfo(host.Owner, L.T("calendar.reminder.more"),
                L.N("calendar.reminder.moreText", reminders.Count - 3), null,
                () => Open("calendar.window", new FeatureContext(host)),
                20, "\uE787");
        // One sound however many fire together.
        SoundService.Current.Notify(SoundEvent.CalendarReminder);
    }

    /// <summary>
    /// Creates a new registry on every call and lets each area add its keys in the order listed.
    /// The registry is returned fully populated, and no area is added later.
    /// </summary>
    private static FeatureRegistry CreateRegistry()
    {
        var registry = new FeatureRegistry();
        RegisterAdministration(registry);
        RegisterTunnels(registry);
        RegisterSecurity(registry);
        RegisterReports(registry);
        RegisterHelp(registry);
        RegisterMessages(registry);
        RegisterRemoteTools(registry);
        RegisterImport(registry);
        RegisterStations(registry);
        RegisterKnowledge(registry);
        RegisterWizards(registry);
        RegisterCalendar(registry);
        RegisterSms(registry);
        RegisterRotation(registry);
        RegisterRegistries(registry);
        return registry;
    }

    /// <summary>
    /// Attaches area behaviour to the given host window. Tunnels, remote tools, import, stations,
    /// knowledge and wizards are registered in CreateRegistry but have no call in this list.
    /// ErrorReporter and PresenceService are attached here too, although they have no Register
    /// call.
    /// </summary>
    public static void AttachToMainWindow(IMainHost host)
    {
        AttachAdministration(host);
        AttachSecurity(host);
        AttachReports(host);
        AttachHelp(host);
        AttachMessages(host);
        ErrorReporter.Attach(host);
        PresenceService.Attach(host);
        AttachCalendar(host);
        AttachSms(host);
        AttachRotation(host);
        AttachRegistries(host);
    }

    /// <summary>
    /// Administration entries mostly open modal windows owned by ctx.Owner. Windows that need the
    /// server API are built inside WithApi, which supplies the API object to the factory lambda.
    /// </summary>
    private static void RegisterAdministration(FeatureRegistry registry)
    {
        registry.Add("admin.manager", ctx => ShowManager(ctx.Host, ctx.Argument));
        registry.Add("admin.users", ctx =>
            new UsersWindow(ctx.Host.Db, ctx.Host.Tree) { Owner = ctx.Owner }.ShowDialog());
        registry.Add("admin.groups", ctx => ShowGroups(ctx.Host, ctx.Argument));
        registry.Add("admin.groups.new-with", ctx =>
        {
            // The node comes from the context and falls back to the host's selected node. When
            // both are null the command does nothing.
            if ((ctx.Node ?? ctx.Host.SelectedNode) is { } node)
                NewGroupWith(ctx.Host, node);
        });
        registry.Add("admin.who-has-access", ctx =>
        {
            // The same fallback applies here: the explicit node first, then the tree selection,
            // and no action when neither exists.
            if ((ctx.Node ?? ctx.Host.SelectedNode) is { } node)
                ShowWhoHasAccess(ctx.Host, node);
        });
        registry.Add("admin.audit", ctx =>
            new AuditWindow(ctx.Host.Db, ctx.Host.Tree) { Owner = ctx.Owner }.ShowDialog());
        registry.Add("admin.access-grants", ctx => ShowAccessGrants(ctx.Host));
        // The password audit window receives a callback that opens the password age view for the
        // chosen age through the host.
        registry.Add("admin.password-audit", ctx =>
            new PasswordAuditWindow(ctx.Host.Db, ctx.Host.Tree,
                age => OpenPasswordAge(ctx.Host, age)) { Owner = ctx.Owner }.ShowDialog());
        registry.Add("admin.gateways", ctx => WithApi(ctx, api =>
            new GatewaysWindow(api) { Owner = ctx.Owner }.ShowDialog()));
        registry.Add("admin.alerts", ctx => WithApi(ctx, api =>
            new AlertSettingsWindow(api) { Owner = ctx.Owner }.ShowDialog()));
        registry.Add("admin.backups", ctx => WithApi(ctx, api =>
            new BackupsWindow(api) { Owner = ctx.Owner }.ShowDialog()));
        registry.Add("admin.backup-offsite", ctx => WithApi(ctx, api =>
            new BackupOffsiteWindow(api) { Owner = ctx.Owner }.ShowDialog()));
        registry.Add("admin.feedback-list", ctx => ShowFeedbackList(ctx.Host));
        registry.Add("admin.client-errors", ctx => WithApi(ctx, api =>
            new ClientErrorsWindow(api) { Owner = ctx.Owner }.ShowDialog()));
        registry.Add("admin.diagnostics", ctx =>
            new DiagnosticsWindow(ctx.Host) { Owner = ctx.Owner }.ShowDialog());
        registry.Add("admin.entra", ctx => OpenEntra(ctx.Host));
        registry.Add("admin.api-diagnostics", ctx => WithApi(ctx, api =>
            new ApiDiagnosticsWindow(api) { Owner = ctx.Owner }.ShowDialog()));
    }

    private static void RegisterTunnels(FeatureRegistry registry)
    {
        // The VPN panel is a single non-modal window. Without an API the user gets an info dialog
        // and nothing opens.
        registry.Add("vpn.panel", ctx =>
        {
            var host = ctx.Host;
            var api = host.Api;
            if (api == null)
            {
                Dialogs.Info(ctx.Owner, L.T("tunnels.features.vpnNeedsApi"), L.T("tunnels.panel.title"));
                return;
            }
            // An open panel is reused only when it is loaded and belongs to the same owner window.
            // A minimized one is restored to Normal before being activated.
            if (_vpnPanel is { IsLoaded: true } open && open.Owner == host.Owner)
            {
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            // The panel receives the host's LoadTunnels method so it can make the host reload its
            // tunnel list. Its owner goes through WindowOwnership.Usable.
            _vpnPanel = new VpnPanelWindow(api, host.Tree, host.IsAdmin, host.LoadTunnels, host)
            {
                Owner = WindowOwnership.Usable(host.Owner)
            };
            // Clearing the field on Closed makes the next request create a fresh panel instead of
            // activating a closed window.
            _vpnPanel.Closed += (_, _) => _vpnPanel = null;
            _vpnPanel.Show();
        });
        registry.Add("vpn.clientnet", ctx =>
        {
            // Both a client network manager for the host and an API are required. If either is
            // missing, the same "needs API" message is shown under the client network title.
            var manager = ClientNetActions.For(ctx.Host);
            if (manager == null || ctx.Host.Api is not { } api)
            {
                Dialogs.Info(ctx.Owner, L.T("tunnels.features.vpnNeedsApi"), L.T("tunnels.clientNet.window.title"));
                return;
            }
            // Unlike the VPN panel, the client networks window is reused without comparing its
            // owner to the current host window.
            if (_clientNetworks is { IsLoaded: true } open)
            {
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            _clientNetworks = new ClientNetworksWindow(manager, new ApiClientNet(api))
            {
                Owner = WindowOwnership.Usable(ctx.Host.Owner)
            };
            _clientNetworks.Closed += (_, _) => _clientNetworks = null;
            _clientNetworks.Show();
        });
        registry.Add("vpn.clientnet.connect", ctx =>
        {
            // An argument of exactly "original" connects with original addressing. Anything else,
            // including null, uses "mapped".
            if (ctx.Node is { } node)
                ClientNetActions.Connect(ctx.Host, node, ctx.Argument == "original" ? "original" : "mapped");
        });
        registry.Add("vpn.clientnet.disconnect", ctx =>
        {
            if (ctx.Node is { } node)
                ClientNetActions.Disconnect(ctx.Host, node);
        });
        // The node is passed as is and may be null; EditTunnelOf receives null for its third
        // parameter.
        registry.Add("vpn.tunnel", ctx => TunnelActions.EditTunnelOf(ctx.Host, ctx.Node, null));
        registry.Add("vpn.tunnel.connect", ctx =>
        {
            // Connecting happens only for an explicit context node, with null and 0 as the extra
            // arguments. The selected tree node is not used as a fallback here.
            if (ctx.Node is { } node)
                TunnelActions.ConnectTunnelOf(ctx.Host, node, null, 0);
        });
        registry.Add("vpn.tunnel.disconnect", ctx =>
        {
            if (ctx.Node is { } node)
                TunnelActions.DisconnectTunnelOf(ctx.Host, node);
        });
        registry.Add("vpn.tunnel.log", ctx =>
        {
            // When the caller hands over a TunnelDefinition and an API exists, the log window
            // opens for that tunnel directly. Otherwise a context node routes through
            // TunnelActions, and with neither nothing happens.
            if (ctx.Data is TunnelDefinition tunnel && ctx.Host.Api is { } api)
            {
                new TunnelLogWindow(api, tunnel) { Owner = ctx.Owner }.ShowDialog();
                return;
            }
            if (ctx.Node is { } node)
                TunnelActions.ShowTunnelLog(ctx.Host, node);
        });
        registry.Add("vpn.tunnel.check", ctx =>
        {
            // The check window follows the same data-first, node-second order and also receives
            // the host's admin flag.
            if (ctx.Data is TunnelDefinition tunnel && ctx.Host.Api is { } api)
            {
                new TunnelCheckWindow(api, tunnel, ctx.Host.IsAdmin) { Owner = ctx.Owner }.ShowDialog();
                return;
            }
            if (ctx.Node is { } node)
                TunnelActions.ShowTunnelCheck(ctx.Host, node);
        });
        registry.Add("vpn.tunnel.history", ctx =>
        {
            // History uses the same data-first, node-second order. A TunnelDefinition without an
            // API falls back to the node path.
            if (ctx.Data is TunnelDefinition tunnel && ctx.Host.Api is { } api)
            {
                new TunnelHistoryWindow(api, tunnel) { Owner = ctx.Owner }.ShowDialog();
                return;
            }
            if (ctx.Node is { } node)
                TunnelActions.ShowTunnelHistory(ctx.Host, node);
        });
        registry.Add("vpn.tunnel.import", ctx =>
        {
            var api = ctx.Host.Api;
            // Import and export require both an API and an administrator. Otherwise the handler
            // returns silently without a message.
            if (api == null || !ctx.Host.IsAdmin)
                return;
            // The argument "export" exports the settings. Any other argument imports them, and the
            // host reloads its tunnels only when Import returns true.
            if (ctx.Argument == "export")
            {
                // The owner falls back to the host's window when the context carries none.
                TunnelSettingsTransfer.Export(ctx.Owner ?? ctx.Host.Owner, api, ctx.Host.Tree, ctx.Host.Tunnels, null);
                return;
            }
            if (TunnelSettingsTransfer.Import(ctx.Owner ?? ctx.Host.Owner, api, ctx.Host.Tree, ctx.Host.Tunnels))
                ctx.Host.LoadTunnels();
        });
        // The caller passes an Action<object> in Data to receive the chosen FortiClient entry. A
        // cancelled dialog, no selection or a missing callback leave everything unchanged.
        registry.Add("vpn.import.forti", ctx =>
        {
            var dialog = new FortiClientImportWindow { Owner = ctx.Owner };
            if (dialog.ShowDialog() == true && dialog.Selected is { } selected
                && ctx.Data is Action<object> apply)
                apply(selected);
        });
        registry.Add("vpn.import.stormshield", ctx =>
        {
            var dialog = new StormshieldImportWindow { Owner = ctx.Owner };
            // The Stormshield import works the same way, handing the parsed config to the caller's
            // callback.
            if (dialog.ShowDialog() == true && dialog.Config is { } config
                && ctx.Data is Action<object> apply)
                apply(config);
        });
        registry.Add("vpn.agent", ctx => TunnelActions.ShowAgentFor(ctx.Host, ctx.Node, null));
    }

    private static void RegisterSecurity(FeatureRegistry registry)
    {
        registry.Add("security.authenticator", ctx =>
        {
            var host = ctx.Host;
            var api = host.Api;
            if (api == null)
            {
                Dialogs.Info(ctx.Owner, L.T("security.features.authenticatorApiOnly"), "Authenticator");
                return;
            }
            // An empty argument counts as no client. Both null and "" map to the dictionary key
            // "", which holds the single global authenticator window.
            var clientId = string.IsNullOrEmpty(ctx.Argument) ? null : ctx.Argument;
            var key = clientId ?? "";
            // A loaded window under the same key is restored if minimized and activated instead of
            // opening a second one for that client.
            if (AuthenticatorWindows.TryGetValue(key, out var open) && open.IsLoaded)
            {
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            // The client node is looked up only for a per-client window. Its name is passed as the
            // window's label.
            var client = clientId == null ? null : host.Tree.Get(clientId);
            // The places list is given as a factory, so AuthenticatorPlaces is evaluated by the
            // window when it needs it rather than once here.
            var window = new AuthenticatorWindow(api, () => AuthenticatorPlaces(host, client),
                host.IsAdmin, clientId, client?.Name)
            {
                Owner = WindowOwnership.Usable(host.Owner)
            };
            AuthenticatorWindows[key] = window;
            // On close, the entry is removed only if the dictionary still points to this window,
            // so a newer window registered under the same key is not dropped.
            window.Closed += (_, _) =>
            {
                if (AuthenticatorWindows.TryGetValue(key, out var current) && current == window)
                    AuthenticatorWindows.Remove(key);
            };
            window.Show();
        });
        registry.Add("security.authenticator.entry", ctx =>
        {
            var host = ctx.Host;
            var api = host.Api;
            if (api == null)
            {
                Dialogs.Info(ctx.Owner, L.T("security.features.authenticatorApiOnly"), "Authenticator");
                return;
            }
            // Without a request object in Data, the handler uses a default request with null
            // fields and true for its fourth constructor argument.
            var request = ctx.Data as AuthenticatorEntryRequest
                ?? new AuthenticatorEntryRequest(null, null, null, true, null);
            var places = request.Places ?? AuthenticatorPlaces(host, null);
            // The node id of an existing entry takes precedence over the request's own node id.
            var nodeId = request.Entry?.NodeId ?? request.NodeId;
            var saved = AuthenticatorEntryWindow.Edit(ctx.Owner, api, request.Entry, host.IsAdmin,
                places, nodeId, request.ReadQrOnOpen);
            // The caller's Saved callback runs only when the editor returns a saved entry, not on
            // cancel.
            if (saved != null)
                request.Saved?.Invoke(saved);
        });
        registry.Add("security.totp", ctx =>
        {
            var api = ctx.Host.Api;
            if (api == null)
            {
                Dialogs.Info(ctx.Owner, L.T("security.features.totpApiOnly"), L.T("security.features.totpTitle"));
                return;
            }
            // A null user login is passed as an empty string.
            new TotpWindow(api, ctx.Host.Db.UserLogin ?? "") { Owner = ctx.Owner }.ShowDialog();
        });
        registry.Add("security.keys", ctx =>
        {
            var api = ctx.Host.Api;
            if (api == null)
            {
                Dialogs.Info(ctx.Owner, L.T("security.keys.apiOnly"), L.T("security.keys.title"));
                return;
            }
            new SecurityKeysWindow(api, ctx.Host.Db.UserLogin ?? "", null) { Owner = ctx.Owner }.ShowDialog();
        });
        registry.Add("security.qr", ctx =>
        {
            // The argument is matched case-insensitively. For example "Screen" selects Screen,
            // while null or any unknown value falls back to Auto.
            var source = ctx.Argument?.ToLowerInvariant() switch
            {
                "screen" => OtpUi.QrSource.Screen,
                "clipboard" => OtpUi.QrSource.Clipboard,
                "file" => OtpUi.QrSource.File,
                _ => OtpUi.QrSource.Auto,
            };
            var account = OtpUi.PickQr(ctx.Owner, L.T("security.features.qrTitle"), source);
            // A decoded account is delivered only to a callback of the exact
            // Action<QrSecretReader.Account> type.
            if (account != null && ctx.Data is Action<QrSecretReader.Account> apply)
                apply(account);
        });
    }

    private static void RegisterReports(FeatureRegistry registry)
    {
        registry.Add("reports.monitor", ctx =>
        {
            // Reusing the open monitor also calls SelectClient with the new argument, so a second
            // request switches the client shown in the window.
            if (_monitor is { IsLoaded: true } open && open.Owner == ctx.Host.Owner)
            {
                open.SelectClient(ctx.Argument);
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            var window = new MonitorWindow(ctx.Host, ctx.Argument)
            {
                Owner = WindowOwnership.Usable(ctx.Host.Owner)
            };
            // The Closed handler clears the field only if it still refers to this window. That
            // keeps a replacement monitor opened for another owner.
            window.Closed += (_, _) =>
            {
                if (_monitor == window)
                    _monitor = null;
            };
            _monitor = window;
            window.Show();
        });
        registry.Add("reports.work", ctx =>
            new WorkReportWindow(ctx.Host) { Owner = ctx.Owner }.ShowDialog());
        registry.Add("reports.billing", ctx =>
        {
            var api = ctx.Host.Api;
            // Billing checks admin rights through Access.IsAdmin and also needs the API. Either
            // missing shows the admin-only message.
            if (api == null || !ctx.Host.Access.IsAdmin)
            {
                Dialogs.Info(ctx.Owner, L.T("reports.features.billingAdminOnly"), L.T("reports.features.billingTitle"));
                return;
            }
            new BillingWindow(api) { Owner = ctx.Owner }.ShowDialog();
        });
        registry.Add("reports.center", ctx =>
        {
            if (_reports is { IsLoaded: true } open && open.Owner == ctx.Host.Owner)
            {
                // An already open reports center is switched to the requested report before it is
                // restored and activated.
                open.Select(ctx.Argument);
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            var window = new ReportsWindow(ctx.Host, ctx.Argument)
            {
                Owner = WindowOwnership.Usable(ctx.Host.Owner)
            };
            // The field is cleared only while it still refers to this window, as with the monitor.
            window.Closed += (_, _) =>
            {
                if (_reports == window)
                    _reports = null;
            };
            _reports = window;
            window.Show();
        });
        registry.Add("reports.recordings", ctx =>
            new RecordingsWindow(ctx.Host) { Owner = ctx.Owner }.ShowDialog());
        registry.Add("reports.expiring", ctx =>
            new ExpiringWindow(ctx.Host) { Owner = ctx.Owner }.ShowDialog());
        registry.Add("reports.mail", ctx =>
        {
            // Non-administrators get a fixed Polish message instead of the settings window.
            if (!ctx.Host.Access.IsAdmin)
            {
                Dialogs.Info(ctx.Owner, "Przypomnienia e-mail o terminach konfiguruje administrator.", "Przypomnienia e-mail");
                return;
            }
            if (ctx.Host.Api != null)
            {
                // With an API, the request is redirected to the help settings feature, using a
                // copy of the context whose argument is "reminders". Without an API, the local
                // mail settings window edits the database directly.
                Open("help.settings", ctx with { Argument = "reminders" });
                return;
            }
            new MailSettingsWindow(ctx.Host.Db) { Owner = ctx.Owner }.ShowDialog();
        });
        // These entries register existing static methods that take the FeatureContext themselves,
        // so their behaviour lives in those classes.
        registry.Add("reports.recording", OpenRecording);
        registry.Add("reports.history", OpenHistory);
        registry.Add("reports.sql", SqlSessionTab.Open);
        registry.Add("reports.ssh", SshTerminalTab.Open);
        registry.Add("reports.citrix", CitrixPortalWindow.Open);
        registry.Add("reports.citrix-settings", CitrixSettingsWindow.Open);
        registry.Add("reports.shadow", TreeActions.Shadow);
        registry.Add("reports.apply-settings", TreeActions.ApplySettingsToSiblings);
        registry.Add("reports.import", TreeActions.Import);
    }
}
