using System.Windows;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.Services.Registers;
using RDPConnManager.Wpf.Services.Sms;
using RDPConnManager.Wpf.Services.Stations;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Wizards;
using RDPConnManager.Wpf.Views.Appearance;
using RDPConnManager.Wpf.Views.Calendar;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Knowledge;
using RDPConnManager.Wpf.Views.Messages;
using RDPConnManager.Wpf.Views.Rotation;
using RDPConnManager.Wpf.Views.Registers;
using RDPConnManager.Wpf.Views.RemoteTools;
using RDPConnManager.Wpf.Views.Import;
using RDPConnManager.Wpf.Views.Reports;
using RDPConnManager.Wpf.Views.Sms;
using RDPConnManager.Wpf.Views.Stations;
using RDPConnManager.Wpf.Views.Wizards;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Registers the shell's catalog features on a host's <see cref="FeatureRegistry"/>
/// and attaches the background services behind them.
/// </summary>
public static partial class Features
{

    private static void RegisterHelp(FeatureRegistry registry)
    {
        registry.Add("help.about", ctx => { new AboutWindow(ctx.Host.Db) { Owner = ctx.Owner }.ShowDialog(); });
        registry.Add("help.tutorial", ctx => { HelpShowTutorial(ctx.Host); });
        registry.Add("help.sydanor", ctx => { HelpShowSydanorHelp(ctx.Host); });
        registry.Add("help.feedback", ctx => { HelpReportFeedback(ctx.Host); });
        registry.Add("help.avatar", ctx => { HelpEditAvatar(ctx.Host); });
        registry.Add("help.appearance", ctx => { new AppearanceWindow(ctx.Host.Config) { Owner = ctx.Owner }.ShowDialog(); });
        registry.Add("help.icon-picker", ctx => { HelpPickIcon(ctx.Host, ctx.Node ?? ctx.Host.SelectedNode); });
        registry.Add("help.settings", ctx => { new SettingsWindow(ctx.Host.Config, ctx.Host, ctx.Argument) { Owner = ctx.Owner }.ShowDialog(); });
        registry.Add("help.download-page", ctx =>
        {
            // Without a server API this feature does nothing, because the download page needs the
            // server address.
            if (ctx.Host.Api is { } api) new DownloadLinksWindow(api.ServerUri) { Owner = ctx.Owner }.ShowDialog();
        });
    }

    private static void RegisterMessages(FeatureRegistry registry)
    {
        registry.Add("help.messages", ctx =>
        {
            // Without a messenger service, meaning there is no server, an explanation is shown
            // instead.
            if (MessengerService.Current is { } messenger) messenger.Show(ctx.Argument);
            else Dialogs.Info(ctx.Owner, L.T("main.msg.needsApi"), L.T("main.feature.messages"));
        });
        registry.Add("help.team", ctx =>
        {
            if (MessengerService.Current is { } messenger) messenger.ShowTeam(ctx.Argument);
            else Dialogs.Info(ctx.Owner, L.T("main.team.needsApi"), L.T("main.team.title"));
        });
        registry.Add("help.profile", ctx =>
        {
            if (MessengerService.Current is { } messenger) messenger.ShowProfile();
        });

        // Administration › Positions: the user directory's vocabulary of
        // positions — on the server when connected, else a stored setting.
        registry.Add("admin.positions", ctx =>
        {
            var host = ctx.Host;
            try
            {
                // Positions are read from the server when connected and otherwise from the stored
                // setting; saving goes back to the same place.
                var loaded = host.Api is { } liveApi
                    ? liveApi.GetPositions()
                    : PositionsWindow.Parse(host.Db.Store.GetSetting("users.positions"));
                var dialog = new PositionsWindow(loaded, host.Db.Store.GetUsers()) { Owner = ctx.Owner };
                // A cancelled dialog saves nothing and sets no status.
                if (dialog.ShowDialog() != true) return;
                if (host.Api is { } saveTo) saveTo.SavePositions(dialog.Result);
                else host.Db.Store.SetSetting("users.positions", PositionsWindow.ToJson(dialog.Result));
                host.SetStatus(L.F("main.positions.saved", ("count", dialog.Result.Count)));
            }
            catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or IOException or HttpRequestException)
            {
                Dialogs.Error(ctx.Owner, L.T("main.positions.saveFailed"), e);
            }
        });
    }

    /// <summary>The <b>Remote Tools</b> catalog features: one tools window per
    /// node (a second invocation focuses it and may switch its tab), the
    /// software inventory with its on-demand refresh, Wake-on-LAN and the
    /// automatic inventory collection.</summary>
    private static void RegisterRemoteTools(FeatureRegistry registry)
    {
        registry.Add("remote.tools", ctx =>
        {
            var host = ctx.Host;
            if (RemoteToolsDenied(host, ctx.Node) is { } denied)
            {
                Dialogs.Info(ctx.Owner, denied, L.T("remote.tools.titlePlain"));
                return;
            }
            var node = ctx.Node;
            // Windows are keyed by node id. A window still in the map but already unloaded is
            // replaced instead of being reused.
            if (RemoteToolsWindows.TryGetValue(node.Id, out var existing) && existing.IsLoaded)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                // Relaunching with a tab argument on the already-open window
                // switches to that tab instead of just surfacing it.
                if (ctx.Argument is not null) existing.Model.SelectedTab = RemoteTab(ctx.Argument);
                existing.Activate();
                return;
            }
            var window = new RemoteToolsWindow(host, node, RemoteTab(ctx.Argument))
            {
                Owner = WindowOwnership.Usable(host.Owner),
            };
            RemoteToolsWindows[node.Id] = window;
            // Remove the entry on close so the next invocation creates a fresh window.
            window.Closed += (_, _) => RemoteToolsWindows.Remove(node.Id);
            window.Show();
        });

        // The software inventory of a folder, or of the client a node belongs to.
        registry.Add("remote.inventory", ctx =>
        {
            var host = ctx.Host;
            // A folder is used as its own scope. Any other node resolves to its client, and with
            // no node the scope stays null.
            var parts = ctx.Node?.IsFolder == true ? ctx.Node
                : ctx.Node is { } target ? host.Tree.ClientOf(target) : null;
            // The argument "search" opens the window on its second view (index 1); anything else
            // opens the first.
            new InventoryWindow(host, parts, ctx.Argument == "search" ? 1 : 0)
            { Owner = WindowOwnership.Usable(host.Owner) }.Show();
        });
        // Re-collect now — ignores the auto-inventory toggle, so a client whose
        // refresh is off can still be updated on demand.
        registry.Add("remote.inventory.refresh", ctx =>
        {
            if (RemoteToolsDenied(ctx.Host, ctx.Node) is { } denied)
            {
                Dialogs.Info(ctx.Owner, denied, L.T("remote.inventory.title"));
                return;
            }
            // The false flag marks the manual path; the toggle is not consulted here.
            CollectInventoryAsync(ctx.Host, ctx.Node, false);
        });
        // Wake-on-LAN for the focused node.
        registry.Add("remote.wol", ctx => { WakeAsync(ctx); });
        // One automatic collection for a node — unless auto-inventory is off
        // or remote tools are denied for it.
        registry.Add("remote.inventory.auto", ctx =>
        {
            var host = ctx.Host;
            // The auto-inventory setting is checked first, so a disabled setting skips even the
            // access check.
            if (!host.Config.AutoInventory || ctx.Node is not { } node
                || RemoteToolsDenied(host, node) is not null)
                return;
            // On a server, a user or client that requires a connect code or a
            // client password collects by hand instead.
            var parts = host.Tree.ClientOf(node);
            // On a server, either the signed-in user or the node's client requiring a connect code
            // or a client password suppresses the background collection. A manual refresh stays
            // possible.
            if (host.Api is not null && (host.Db.User?.RequireConnectCode == true
                || parts?.Client is { RequireConnectCode: true } or { RequireClientPassword: true }))
                return;
            AutoInventoryAsync(host, node);
        });
    }

    /// <summary>The <b>Import Servers</b> catalog feature: one window per client
    /// scope, a second invocation focuses it and optionally switches its source
    /// tab.</summary>
    private static void RegisterImport(FeatureRegistry registry)
    {
        registry.Add("import.servers", ctx =>
        {
            var host = ctx.Host;
            var scope = ImportScope(host, ctx.Node);
            // The target client isn't known without a node: never open unscoped.
            if (scope is null)
            {
                Dialogs.Info(ctx.Owner, L.T("remote.import.selectScope"), L.T("remote.import.windowTitle"));
                return;
            }
            // Unknown or missing arguments fall back to source 0; "hyperv" is 1 and "scan" is 2.
            var source = ctx.Argument switch { "hyperv" => 1, "scan" => 2, _ => 0 };
            if (ImportWindows.TryGetValue(scope.Id, out var existing) && existing.IsLoaded)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                // Like the remote tools window, the source switches only for an explicit argument.
                if (ctx.Argument is not null) existing.Model.SourceIndex = source;
                existing.Activate();
                return;
            }
            var window = new ServerImportWindow(host, scope, source)
            {
                Owner = WindowOwnership.Usable(host.Owner),
            };
            ImportWindows[scope.Id] = window;
            window.Closed += (_, _) => ImportWindows.Remove(scope.Id);
            window.Show();
        });
    }

    /// <summary>The <b>Stations</b> catalog features: the station manager — one
    /// per client, scoped from any node under it — plus a station's session
    /// window (<c>stations.session</c>), one per station.</summary>
    private static void RegisterStations(FeatureRegistry registry)
    {
        registry.Add("stations.manager", ctx =>
        {
            var host = ctx.Host;
            if (StationsDenied(host, ctx.Node) is { } denied)
            {
                Dialogs.Info(ctx.Owner, denied, L.T("stations.feature.manager"));
                return;
            }
            // The null-forgiving operator relies on StationsDenied having rejected any node
            // without a client.
            var client = host.Tree.ClientOf(ctx.Node)!;
            if (StationListWindows.TryGetValue(client.Id, out var existing) && existing.IsLoaded)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                // Relaunching with an enrollment payload focuses the open
                // manager on that request — and refreshes the list.
                if (ctx.Data is StationEnrollment on)
                {
                    existing.Model.ShowEnrollment(on);
                    existing.Model.RefreshAsync();
                }
                return;
            }
            // The API is assumed non-null here for the same reason.
            var window = new StationsWindow(host.Api!, client,
                    (station, kind) => OpenStationSession(host, station, kind))
            {
                Owner = WindowOwnership.Usable(host.Owner),
            };
            if (ctx.Data is StationEnrollment request) window.Model.ShowEnrollment(request);
            StationListWindows[client.Id] = window;
            window.Closed += (_, _) => StationListWindows.Remove(client.Id);
            window.Show();
        });
        registry.Add("stations.session", ctx =>
        {
            // Without a server or a StationInfo payload there is nothing to connect to, so this is
            // reported as denied.
            if (ctx.Host.Api is null || ctx.Data is not StationInfo station)
            {
                Dialogs.Info(ctx.Owner, L.T("stations.feature.denied"), L.T("stations.feature.session"));
                return;
            }
            if (StationWindows.TryGetValue(station.Id, out var existing) && existing.IsLoaded)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }
            // Only "chat", "files" and "view" are accepted; any other value, including null, opens
            // the desktop tab.
            var tab = ctx.Argument is "chat" or "files" or "view" ? ctx.Argument : "desktop";
            var window = new StationSessionWindow(ctx.Host.Api, station, tab)
            {
                Owner = WindowOwnership.Usable(ctx.Host.Owner),
            };
            StationWindows[station.Id] = window;
            window.Closed += (_, _) => StationWindows.Remove(station.Id);
            window.Show();
        });
    }

    /// <summary>The <b>Knowledge base</b> catalog features: the client's
    /// knowledge window (<c>knowledge.base</c>), plus the opt-in hint for a
    /// node.</summary>
    private static void RegisterKnowledge(FeatureRegistry registry)
    {
        registry.Add("knowledge.base", ctx =>
        {
            var host = ctx.Host;
            if (KnowledgeDenied(host, ctx.Node) is { } denied)
            {
                Dialogs.Info(ctx.Owner, denied, L.T("knowledge.feature.base"));
                return;
            }
            var node = ctx.Node!;
            // A client node scopes to itself; any other node scopes to its client, and that node
            // is also passed as the focus.
            var client = (node.IsClient ? node : host.Tree.ClientOf(node))!;
            if (KnowledgeWindows.TryGetValue(client.Id, out var existing) && existing.IsLoaded)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                // Open-to-article: an already-open window reloads onto the
                // named article.
                if (ctx.Argument is { Length: > 0 } article)
                    existing.Model.ReloadAsync(article);
                return;
            }
            var window = new KnowledgeWindow(host, client, node.IsClient ? null : node, ctx.Argument)
            {
                Owner = WindowOwnership.Usable(host.Owner),
            };
            KnowledgeWindows[client.Id] = window;
            window.Closed += (_, _) => KnowledgeWindows.Remove(client.Id);
            window.Show();
        });
        registry.Add("knowledge.hint", ctx =>
        {
            // Hints apply only to non-folder nodes, only when the setting is on, and never where
            // knowledge access is denied.
            if (ctx.Node is not { IsFolder: false } node || !WpfSettings.Current.KnowledgeHints
                || KnowledgeDenied(ctx.Host, node) is not null)
                return;
            ShowKnowledgeHintAsync(ctx.Host, node);
        });
    }

    /// <summary>The <b>New ▸ …</b> wizard features: a hub plus one wizard per
    /// kind — client, connection, user, offboarding, tunnel, station, gateway —
    /// each gated on the host's wizard access.</summary>
    private static void RegisterWizards(FeatureRegistry registry)
    {
        registry.Add("wizards.hub", ctx =>
        {
            if (!WizardAccess.Allowed(ctx.Host)) return;
            var hub = new CreateHubWindow(ctx.Host) { Owner = ctx.Owner };
            // The hub opens the chosen wizard only when the dialog is confirmed and a card was
            // picked.
            if (hub.ShowDialog() == true && hub.Chosen is { } card) Open(card, ctx);
        });
        registry.Add("wizards.client", ctx =>
        {
            if (WizardAccess.Allowed(ctx.Host))
                ShowWizard(ctx, new ClientWizardViewModel(ctx.Host, ctx.Node ?? ctx.Host.SelectedNode));
        });
        registry.Add("wizards.connection", ctx =>
        {
            if (!WizardAccess.Allowed(ctx.Host)) return;
            // Parsing ignores case, and an unparsable or missing argument leaves the protocol
            // unset for the wizard to choose.
            var protocol = Enum.TryParse<ConnectionProtocol>(ctx.Argument, true, out var p) ? (ConnectionProtocol?)p : null;
            ShowWizard(ctx, new ConnectionWizardViewModel(ctx.Host, ctx.Node ?? ctx.Host.SelectedNode, protocol));
        });
        registry.Add("wizards.user", ctx =>
        {
            if (WizardAccess.CanCreateUsers(ctx.Host))
                ShowWizard(ctx, new UserWizardViewModel(ctx.Host));
        });
        registry.Add("wizards.offboard", ctx =>
        {
            if (WizardAccess.CanCreateUsers(ctx.Host))
                ShowWizard(ctx, new OffboardingWizardViewModel(ctx.Host, ctx.Argument));
        });
        registry.Add("wizards.tunnel", ctx =>
        {
            if (WizardAccess.CanUseServerWizards(ctx.Host))
                ShowWizard(ctx, new TunnelWizardViewModel(ctx.Host, ctx.Node ?? ctx.Host.SelectedNode));
        });
        registry.Add("wizards.station", ctx =>
        {
            if (WizardAccess.CanUseServerWizards(ctx.Host))
                ShowWizard(ctx, new StationWizardViewModel(ctx.Host, ctx.Node ?? ctx.Host.SelectedNode));
        });
        registry.Add("wizards.gateway", ctx =>
        {
            if (WizardAccess.CanUseServerWizards(ctx.Host))
                ShowWizard(ctx, new GatewayWizardViewModel(ctx.Host));
        });
    }

    #region Calendar

    /// <summary>The shell's heartbeat: refresh ~every 5 min, check reminders
    /// ~every 30 s while the switch is on and reminders are enabled, and stop
    /// with the shell.</summary>
    private static void AttachCalendar(IMainHost host)
    {
        // Attaching again stops the previous timer and resets the tick count first, so two timers
        // never drive the same static state.
        _calendarTimer?.Stop();
        _calendarTicks = 0;
        _calendarHost = host;
        if (host.Api is null)
        {
            // With no server back-end, the current service is cleared, so the calendar feature
            // reports that it needs a server instead of using a service from an earlier host.
            CalendarService.Current = null;
            return;
        }
        var service = new CalendarService(new ApiCalendarApi(host.Api), clock: CalendarDemoClock);
        CalendarService.Current = service;
        host.ServerEvents += service.OnServerEvents;
        service.RemindersDue += reminders => ShowCalendarReminders(host, reminders);
        service.RefreshConfigAsync();   // the on/off switch up-front
        _calendarTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _calendarTimer.Tick += (_, _) =>
        {
            if (!service.IsOn) return;
            // The timer ticks every 30 s, so every tenth tick is a refresh about every 5 min;
            // reminders are still checked on each tick. While the service is off, neither happens,
            // and the tick count does not advance.
            if (++_calendarTicks % 10 == 0) service.RefreshAsync(force: false);
            if (WpfSettings.Current.CalendarReminders) service.CheckReminders();
        };
        _calendarTimer.Start();
        host.Owner.Closed += (_, _) =>
        {
            _calendarTimer?.Stop();
            // Clear the static only if it still holds this service; a later attach may already
            // have installed a newer one, and that one must stay.
            if (ReferenceEquals(CalendarService.Current, service)) CalendarService.Current = null;
            _calendarWindow?.Close();
        };
    }

    /// <summary>The <b>Calendar</b> head window, optionally focused on a date
    /// and/or a node's event editor — singleton: reuses the open one.</summary>
    private static void RegisterCalendar(FeatureRegistry registry)
    {
        registry.Add("calendar.window", ctx =>
        {
            var service = CalendarService.Current;
            // Both a missing service and a switched-off one land here; the message depends on
            // whether a server API exists at all.
            if (service is not { IsOn: true })
            {
                Dialogs.Info(ctx.Owner, L.T(CalendarService.Current?.Api is null
                    ? "calendar.feature.needsServer" : "calendar.feature.off"), L.T("calendar.window.title"));
                return;
            }
            // Only an exact invariant yyyy-MM-dd date is used; a null or malformed argument leaves
            // the day unset rather than failing.
            var day = DateTime.TryParseExact(ctx.Argument, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed)
                ? parsed : (DateTime?)null;
            if (_calendarWindow is { IsLoaded: true } open)
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
                if (day is { } d) open.Model.GoTo(d);
            }
            else
            {
                _calendarWindow = new CalendarWindow(service, ctx.Host, day)
                {
                    Owner = WindowOwnership.Usable(ctx.Host.Owner),
                };
                _calendarWindow.Closed += (_, _) => _calendarWindow = null;
                _calendarWindow.Show();
            }
            // "New appointment" from a node: open the new-event editor aimed
            // at it, once the grid is up.
            if (ctx.Node is { } node && ctx.Argument is null)
                _calendarWindow!.Dispatcher.BeginInvoke(
                    () => _calendarWindow?.Model.NewEventFor(node), DispatcherPriority.ApplicationIdle);
        });
    }

    #endregion

    #region SMS

    /// <summary>The <b>SMS</b> catalog feature: the SMS console window, opened
    /// with the feature's argument.</summary>
    private static void RegisterSms(FeatureRegistry registry)
    {
        registry.Add("sms.window", ctx => OpenSms(ctx.Host, ctx.Argument));
    }

    /// <summary>Hook the SMS bridge: create its session on a server back-end,
    /// feed server events to it and check its state. Inert on a file
    /// back-end.</summary>
    private static void AttachSms(IMainHost host)
    {
        // Reset first, so a file back-end never keeps a session from a previous host.
        _sms = null;
        if (host.Api is not { } api) return;
        var session = new SmsSession(host, new ApiSmsApi(api));
        _sms = session;
        host.ServerEvents += events => OnSmsEvents(session, events);
        CheckSmsAsync(session);
        host.Owner.Closed += (_, _) =>
        {
            _smsWindow?.Close();
            // Clear only if no newer session has replaced this one since.
            if (ReferenceEquals(_sms, session)) _sms = null;
        };
    }

    #endregion

    #region Rotation

    /// <summary>The <b>Rotation</b> features: a connection's policy window, and
    /// the overview of all rotations.</summary>
    private static void RegisterRotation(FeatureRegistry registry)
    {
        registry.Add("rotation.policy", ctx => OpenRotationPolicy(ctx));
        registry.Add("rotation.overview", ctx => OpenRotationOverview(ctx.Host));
    }

    /// <summary>Server rotation events: reload the tree when a rotated node or
    /// credential is known, and notify the open policy windows and the
    /// overview.</summary>
    private static void AttachRotation(IMainHost host)
    {
        if (host.Api is null) return;
        host.ServerEvents += events =>
        {
            // Only completed rotations that name a node are used; any other event type is ignored.
            var done = events.Where(e => e.Type == "rotation.done" && e.NodeId is not null).ToList();
            if (done.Count == 0) return;
            // Reload the tree only when a rotated id matches a node or credential known here, not
            // for rotations elsewhere on the server. The reload is silent.
            if (done.Any(e => host.Tree.Get(e.NodeId!) is not null || host.Tree.GetCredential(e.NodeId!) is not null))
                host.ReloadFromStore();
            // Iterate over a copy, because policy windows can leave the set while the events are
            // being handled.
            foreach (var window in RotationWindows.ToList())
                foreach (var evt in done) window.Model.OnServerRotated(evt.NodeId!);
            _rotationOverview?.Model.OnServerRotated();
        };
        host.Owner.Closed += (_, _) =>
        {
            // Close from a copy, since closing a window can remove it from the set being
            // enumerated.
            foreach (var window in RotationWindows.ToList()) window.Close();
            _rotationOverview?.Close();
        };
    }

    #endregion

    #region Registers (certificates, access reviews)

    /// <summary>The <b>Registers</b> catalog features: the certificate register
    /// (optionally scoped to the focused node) and the access-review desk
    /// (focusing a client pre-selects it).</summary>
    private static void RegisterRegistries(FeatureRegistry registry)
    {
        registry.Add("registers.certificates", ctx => OpenCertificates(ctx.Host, ctx.Node?.Id ?? ctx.Argument));
        registry.Add("registers.reviews", ctx =>
            OpenAccessReviews(ctx.Host, ctx.Argument, ctx.Node is { IsClient: true } w ? w.Id : null));
    }

    /// <summary>Reset the pending-review count; when the registers are available
    /// on a server back-end, count my pending reviews and close the register
    /// windows with the shell.</summary>
    private static void AttachRegistries(IMainHost host)
    {
        _registryHost = host;
        _myPendingReviews = 0;
        // The pending-review count and host are reset even when registers are unavailable, so a
        // stale count never carries over.
        if (!RegistriesAvailableNow || host.Api is not { } api) return;
        CheckMyReviewsAsync(host, new ApiRegistryApi(api));
        host.Owner.Closed += (_, _) =>
        {
            _certificatesWindow?.Close();
            _reviewsWindow?.Close();
            // Clear the host only if it is still this one, so a later attach keeps its own host.
            if (ReferenceEquals(_registryHost, host)) _registryHost = null;
        };
    }
    #endregion

    /// <summary>Attach the shell's administration state.</summary>
    private static void AttachAdministration(IMainHost host) => AdminState.Attach(host);

    /// <summary>Re-login care on a server back-end: answer the tunnel's
    /// one-time-code challenges and provide the server client's re-login code
    /// and security-key prompts.</summary>
    private static void AttachSecurity(IMainHost host)
    {
        if (host.Api is not { } api) return;
        TunnelRelay.OtpProvider = async (prompt, invalidAttempt) =>
        {
            string text;
            // A non-empty invalid attempt takes precedence: the prompt gets the rejection note and
            // asks for a fresh code.
            if (!string.IsNullOrEmpty(invalidAttempt))
                text = $"{prompt}\n\nThe one-time code was rejected or expired. Request a fresh 2FA Code, enter it, and continue.";
            else if (prompt.Equals("The host is requesting confirmation.", StringComparison.OrdinalIgnoreCase))
                text = "The host requests an authentication code for this connection.\n\nCheck the email or SMS the host team holds for it, enter the 2FA Code, and select OK.";
            else
                text = $"{prompt}\n\nCheck the email or SMS the host team holds for it, enter the 2FA Code, and select OK.";
            // The prompt runs on a separate task instead of the calling thread, and its result
            // becomes the provider's answer.
            return await Task.Run(() => host.Owner.Dispatcher.Invoke(() =>
                Dialogs.Prompt(host.Owner, "Host authentication code", text, required: true) ?? ""));
        };
        api.ReloginCodeProvider = OnCredentialExpired;
        api.ReloginKeyProvider = OnSecurityKeyRequired;
    }

    /// <summary>An expired session signs back in with an authenticator code, asked on the UI
    /// thread through the program's login prompts; null declines.</summary>
    private static string? OnCredentialExpired(string? error) =>
        Application.Current.Dispatcher.Invoke(() => new WpfSessionPrompts().Code(
            new CodePromptRequest(L.T("main.relogin.codeTitle"), L.T("main.relogin.codeMessage"), error)));

    /// <summary>An expired session's re-sign-in asks for a security key through the program's
    /// login prompts; null declines.</summary>
    private static SecurityKeyAssertion? OnSecurityKeyRequired(SecurityKeyRequest request) =>
        Application.Current.Dispatcher.Invoke(() =>
            ((ISessionPrompts)new WpfSessionPrompts()).SecurityKey(request, "", null)?.Assertion);

    #region Reports

    /// <summary>Attach the work notes; on the file back-end, send the due
    /// reminder mail in the background and show its result in the status
    /// line.</summary>
    private static void AttachReports(IMainHost host)
    {
        AttachWorkNotes(host);
        // With a server back-end only the work notes are attached. The reminder mail runs on the
        // file back-end alone.
        if (host.Api is not null) return;
        // File back-end: send in the background.
        var db = host.Db;
        var dispatcher = host.Owner.Dispatcher;
        Task.Run(() =>
        {
            try
            {
                // The send runs off the UI thread, so its status text is marshalled back through
                // the owner's dispatcher.
                if (ReminderMailer.Send(db, false) is { } reminder) dispatcher.BeginInvoke(() => host.SetStatus(reminder));
            }
            catch (Exception) { }
        });
    }

    #endregion
}
