/*
 * Connects a tree node by passing it through a chain of checks, choosing how to open it, and then
 * dispatching it. Connect checks access, the host, the broker-only browser fallback, client hours,
 * server secrets, decryption, other sessions on the same account, planned work and the connect
 * reason. It then decides between an embedded tab and an external client, applies the recording
 * and hidden-password rules, takes the session lock, writes the audit entry and calls the Citrix,
 * tunnel or plain launch path. Server calls go through WithConnectCode, which retries an action
 * after prompting for an access code or client password. EnsureConnectCode, ConnectSecrets and
 * ItemSecretEnc all build on it. A verified code sets _connectCodeUntil, and a timer refreshes the
 * countdown text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Citrix;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Terminal;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel : WindowViewModel
{
    /// <summary>Stav na stavovém řádku: „Přístupový kód platný ještě 4 min 52 s."</summary>
    public string ConnectCodeText
    {
        get => _connectCodeText;
        // The setter is private, so only this class changes the text, for example from the code
        // countdown.
        private set => Set(ref _connectCodeText, value);
    }

    /// <summary>Nápověda tlačítka – datum a čas, do kdy přístupový kód platí.</summary>
    public string ConnectCodeToolTip
    {
        get => _connectCodeToolTip;
        // The setter is private, so only this class changes the tooltip.
        private set => Set(ref _connectCodeToolTip, value);
    }

    /// <summary>Otevře připojení k uzlu – ve vestavěné kartě, externím klientem nebo v prohlížeči.</summary>
    public void Connect(ConnectionNode node, bool forceExternal = false)
    {
        FlushNotes();
        // The checks run in a fixed order, and each failure returns before any secret is fetched
        // or any audit entry is written.
        if (!_access.HasAccess(node))
        {
            Dialogs.Warning(L.F("main.connect.noAccess", ("name", node.Name)), WindowTitle);
            return;
        }
        if (string.IsNullOrWhiteSpace(node.Host))
        {
            Dialogs.Warning(L.F("main.connect.noHost", ("name", node.Name)), WindowTitle);
            return;
        }

        // Běžný uživatel u klienta dostupného jen přes broker se připojí v prohlížeči.
        if (Api is not null && _db.User?.Role != UserRole.Admin
            && ClientOf(node)?.Client.BrokerOnly == true)
        {
            // SQL and Citrix have no browser path, so for broker-only clients they stop with an
            // information message instead of opening a web ticket.
            if (node.Settings.Protocol == ConnectionProtocol.Sql)
            {
                Dialogs.Info(L.F("main.connect.brokerSql", ("name", node.Name)), WindowTitle);
                return;
            }
            if (node.Settings.Protocol == ConnectionProtocol.Citrix)
            {
                Dialogs.Info(L.F("main.connect.brokerCitrix", ("name", node.Name)), WindowTitle);
                return;
            }
            OpenInBrowser(node);
            return;
        }

        var client = ClientOf(node);
        // Unlike the broker check above, a missing user counts as admin here. This flag feeds the
        // hours policy and, further down, the recording rule.
        var isAdmin = _db.User is null || _db.User.Role == UserRole.Admin;
        // HoursDenied returns a message when connecting is closed and null otherwise. The same
        // text becomes both the audit detail and the warning.
        var closedAt = ClientPolicy.HoursDenied(client, isAdmin);
        if (closedAt is not null)
        {
            _db.Audit("connect.denied", node.Id, closedAt);
            Dialogs.Warning(closedAt, WindowTitle);
            return;
        }
        // The scope lives until Connect returns, so server-provided encrypted passwords stay in
        // the tree while info is built and the launch calls run. A null result means fetching
        // secrets failed or was cancelled.
        using var secrets = ConnectSecrets(node);
        if (secrets is null) return;
        RdpConnectInfo info;
        try
        {
            var credentials = _tree.ResolveCredentials(node);
            // Item1 is the gateway settings inherited from an ancestor. They are copied in only
            // when they come from a different settings object than the node's own.
            var inheritedGateway = _tree.ResolveGateway(node).Item1;
            // Atributy klienta: vynucené nastavení přebíjí, co si definoval uživatel.
            var settings = inheritedGateway is not null && inheritedGateway != node.Settings
                ? node.Settings.WithGatewayFrom(inheritedGateway) : node.Settings;
            settings = ClientPolicy.Apply(settings, client?.Client);
            // Invisible characters in the gateway fields are cleaned only when the settings
            // actually use a gateway.
            if (settings.HasGateway && (
                CredentialText.HasInvisible(settings.GatewayUsername)
                || CredentialText.HasInvisible(settings.GatewayDomain)
                || CredentialText.HasInvisible(settings.GatewayHost)))
            {
                // The JSON round-trip makes a separate copy before cleaning, because settings may
                // still be the node's own object, and assigning the fields directly would alter
                // the stored node.
                settings = RdpSettings.FromJson(settings.ToJson());
                settings.GatewayHost = CredentialText.Clean(settings.GatewayHost);
                settings.GatewayUsername = CredentialText.Clean(settings.GatewayUsername);
                settings.GatewayDomain = CredentialText.Clean(settings.GatewayDomain);
            }
            info = new RdpConnectInfo(
                node.Id, node.Name, CredentialText.Clean(node.Host) ?? "", node.Port,
                CredentialText.Clean(credentials.Username), CredentialText.Clean(credentials.Domain),
                CredentialText.StripInvisible(_db.Crypto.DecryptOrNull(credentials.PasswordEnc)), settings,
                CredentialText.StripInvisible(_db.Crypto.DecryptOrNull(settings.GatewayPasswordEnc)));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            Dialogs.Error(L.T("main.connect.decryptFailed"), WindowTitle);
            return;
        }

        // Kdo už je stejným účtem připojený k vybranému připojení.
        var rdpUser = RdpUserOf(info);
        // The refresh runs before OtherSessionsOn reads the sessions, so the same-account check
        // sees current data.
        RefreshActiveSessionsNow();
        var sameLogin = OtherSessionsOn(node)
            .Where(s => !string.IsNullOrEmpty(rdpUser)
                && string.Equals(s.RdpUser, rdpUser, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The busy-host dialog appears only when another session uses the same account. A false
        // answer from it cancels the connection.
        if (sameLogin.Count > 0 && !ConfirmBusyHost(node, rdpUser, sameLogin))
            return;

        if (!ConfirmPlannedWork(node)) return;

        // Důvod k připojení, pokud ho klient vyžaduje.
        string reason = null;
        var forClient = ClientOf(node);
        if (forClient?.Client.RequireConnectReason == true)
        {
            reason = Dialogs.Prompt(L.T("main.connect.reasonTitle"),
                L.F("main.connect.reasonPrompt", ("client", forClient.Name), ("name", node.Name)),
                multiline: true);
            // A null prompt result means the user cancelled, so the connection stops. An empty
            // string still counts as an answer.
            if (reason is null) return;
        }

        // This replaces or clears any reason kept earlier for the same node id, so an old reason
        // is never attached to a new connection.
        if (reason is not null) _pendingReasons[node.Id] = reason;
        else _pendingReasons.Remove(node.Id);

        _config.TouchRecent(_db.Store.ProfileKey, node.Id);
        var protocol = node.Settings.Protocol;
        // SSH otevře kartu ve vestavěném okně jen, když runtime terminálu běží.
        bool external = protocol switch
        {
            ConnectionProtocol.Citrix => forceExternal,
            ConnectionProtocol.Sql => false,
            _ => forceExternal || node.Settings.OpenMode == OpenMode.External
                || protocol is not (ConnectionProtocol.Rdp or ConnectionProtocol.Ssh)
                || (protocol == ConnectionProtocol.Ssh && !SshTerminalView.RuntimeAvailable)
        };

        // Klient vyžaduje nahrávání relací: RDP jen ve vestavěné kartě, ostatní přes prohlížeč.
        if (client?.Client?.RecordingRequired == true && !isAdmin
            && (external || protocol is ConnectionProtocol.Ssh or ConnectionProtocol.Citrix))
        {
            // RDP is pulled back into the embedded tab whatever its open mode, and a status line
            // names the client.
            if (protocol == ConnectionProtocol.Rdp)
            {
                external = false;
                SetStatus(L.F("main.connect.recordingTab", ("client", client.Name)));
            }
            else if (Api is not null && protocol is ConnectionProtocol.Ssh or ConnectionProtocol.Telnet)
            {
                OpenInBrowser(node);
                return;
            }
            else
            {
                Dialogs.Warning(L.F("main.connect.recordingUnsupported",
                    ("client", client.Name), ("protocol", protocol)), WindowTitle);
                return;
            }
        }

        // Při skrytých heslech se heslo externímu klientovi nepředává.
        if (PasswordsHidden(node))
        {
            // An external RDP client would need the password, so the connection is moved into the
            // embedded tab instead.
            if (protocol == ConnectionProtocol.Rdp && external)
            {
                external = false;
                SetStatus(L.T("main.connect.passwordsHiddenTab"));
            }
            else if (protocol is ConnectionProtocol.Ssh or ConnectionProtocol.Telnet
                or ConnectionProtocol.Ftp or ConnectionProtocol.Sftp)
            {
                // For these protocols the password is dropped from info whether or not the session
                // is external, and the status line says so.
                info = info with { Password = null };
                SetStatus(L.T("main.connect.passwordsHiddenExternal"));
            }
        }

        // The second argument says whether sessions on the same account were found. If the lock is
        // refused, nothing is launched or audited.
        if (!AcquireSessionLock(node, sameLogin.Count > 0)) return;

        // The audit entry is written only after every check and the lock have passed. A port of 0
        // or 3389 is logged as the protocol's default port, so RDP on port 0 shows
        // DefaultPort(Rdp), while SSH on 2222 shows 2222.
        _db.Audit(external ? "connect.external" : "connect", node.Id,
            $"{protocol} {info.Host}:{(info.Port > 0 && info.Port != 3389 ? info.Port : ProtocolLauncher.DefaultPort(protocol))}"
            + $" jako {rdpUser}" + (reason is null ? "" : $" – powód: {reason}"));
        ShowKnowledgeHint(node);

        // Citrix returns here, before any tunnel lookup. It receives forceExternal rather than the
        // computed external flag.
        if (protocol == ConnectionProtocol.Citrix)
        {
            LaunchCitrix(node, info, forceExternal);
            return;
        }

        // When TunnelFor returns a launch, the connection goes through the tunnel instead of being
        // launched directly.
        var tunnelLaunch = TunnelFor(node);
        if (tunnelLaunch is not null)
        {
            ConnectThroughTunnel(node, info, tunnelLaunch, external, rdpUser);
            return;
        }
        Launch(node, info, external, rdpUser);
    }

    /// <summary>Ve sdíleném úložišti se ne-správci u klienta s připojením bez hesel hesla nezobrazují.</summary>
    private bool PasswordsHidden(ConnectionNode node)
        => _db.Store.IsShared && _db.User?.Role != UserRole.Admin
            && ClientOf(node)?.Client.ConnectOnlyPasswords == true;

    private static string RdpUserOf(RdpConnectInfo info) =>
        string.IsNullOrEmpty(info.Username) ? ""
        : string.IsNullOrEmpty(info.EffectiveDomain)
            ? info.Username
            : $"{info.EffectiveDomain}\\{info.Username}";

    /// <summary>
    /// The SQL and SSH checks come before the external flag. From Connect, SQL is never external,
    /// so whenever external is false at the tab call, the protocol is RDP.
    /// </summary>
    private void Launch(ConnectionNode node, RdpConnectInfo info, bool external, string rdpUser)
    {
        var protocol = info.Settings.Protocol;
        if (protocol == ConnectionProtocol.Sql)
        {
            Features.Open("reports.sql", Context(node, null, info));
            return;
        }
        if (protocol == ConnectionProtocol.Ssh && !external)
        {
            Features.Open("reports.ssh", Context(node, null, info));
            return;
        }
        if (external)
        {
            try
            {
                // ProtocolLauncher may ask for the password on the clipboard. Only then is it
                // copied and a password.copy audit entry recorded.
                var launch = ProtocolLauncher.Launch(info, _config);
                SetStatus(L.F(launch.PasswordToClipboard ? "main.connect.launchedClipboard" : "main.connect.launched",
                    ("what", launch.Message)));
                if (launch.PasswordToClipboard && info.Password is not null)
                {
                    SecretClipboard.CopySecret(info.Password);
                    _db.Audit("password.copy", node.Id, $"{_tree.PathOf(node)} ({protocol})");
                }
                // The external process is registered under "mstsc" for RDP and under the lowercase
                // protocol name otherwise, for example "ssh".
                if (launch.Process is not null)
                    RegisterExternalSession(node, info, launch.Process,
                        protocol == ConnectionProtocol.Rdp ? "mstsc" : protocol.ToString().ToLowerInvariant());
            }
            catch (Exception ex)
            {
                ShowError(L.F("main.connect.launchFailed", ("protocol", protocol)), ex);
            }
            return;
        }

        OpenRdpTab(node, info, rdpUser);
    }

    /// <summary>Otevře Citrix portál – externě v prohlížeči, jinak ve vestavěné relaci
    /// s kopírovatelnými poli.</summary>
    private void LaunchCitrix(ConnectionNode node, RdpConnectInfo info, bool external)
    {
        // A host that does not parse as a portal stops here with a warning, before any browser or
        // session is opened.
        var portal = CitrixPortal.ParsePortal(node.Host);
        if (portal is null)
        {
            Dialogs.Warning(L.F("main.connect.citrixBadPortal", ("name", node.Name)), WindowTitle);
            return;
        }
        if (external)
        {
            try
            {
                // The portal opens through the shell. Process.Start can return null, hence the
                // null-conditional Dispose.
                Process.Start(new ProcessStartInfo(portal.AbsoluteUri) { UseShellExecute = true })?.Dispose();
                SetStatus(L.F("main.connect.launched", ("what", portal.Host)));
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                ShowError(L.F("main.connect.launchFailed", ("protocol", "Citrix")), ex);
            }
            return;
        }
        var settings = node.Settings.Citrix ?? new CitrixSettings();
        // With hidden passwords the copy fields keep their labels but carry null values, and the
        // session is told copying is not allowed.
        var copyAllowed = !PasswordsHidden(node);
        List<CitrixCopyValue> copyFields;
        try
        {
            // The values are decrypted here while ConnectSecrets, called from Connect, still holds
            // the server copies in the fields.
            copyFields = (settings.CopyFields ?? new List<CitrixCopyField>())
                .Select(f => new CitrixCopyValue(f.Label, copyAllowed ? _db.Crypto.DecryptOrNull(f.ValueEnc) : null))
                .ToList();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            Dialogs.Error(L.T("main.connect.decryptFailed"), WindowTitle);
            return;
        }
        // The audit callback captures the id rather than the node, so later entries use the id as
        // it was at launch.
        var nodeId = node.Id;
        var session = new CitrixSession(node.Id, node.Name, node.Host, info.Username, info.Domain,
            info.Password, settings, copyFields, copyAllowed)
        {
            Audit = (action, details) => _db.Audit(action, nodeId, details),
        };
        Features.Open("reports.citrix", Context(node, null, session));
        SetStatus(L.F("main.connect.citrixOpened", ("name", node.Name)));
    }

    /// <summary>Otevře nastavení Citrix pro vybraný uzel.</summary>
    public void OpenCitrixSettings()
    {
        var node = SelectedNode;
        // This returns unless a non-folder Citrix node is selected, which also excludes a null
        // selection.
        if (node is not { IsFolder: false, Settings.Protocol: ConnectionProtocol.Citrix }) return;
        Features.Open("reports.citrix-settings", Context(node));
    }

    /// <summary>Varování před připojením, když je stejný účet už připojený. Vrací false, když se nemá navazovat.</summary>
    private bool ConfirmBusyHost(ConnectionNode node, string rdpUser,
        List<SessionInfo> sameLogin)
    {
        var text = L.F("main.busy.text",
            ("name", node.Name), ("user", rdpUser),
            ("sessions", string.Join("\n", sameLogin.Select(s =>
                L.F("main.busy.session", ("user", s.UserLabel), ("machine", s.Machine), ("since", s.StartedLocal))))));
        // Without an Api there is no one to send a request to, so this is a plain yes or no
        // question.
        if (Api is null)
            return Dialogs.Ask(L.F("main.busy.continue", ("text", text)), L.T("main.busy.title"),
                kind: DialogKind.Warning);

        var choice = Dialogs.Choose(L.T("main.busy.title"),
            L.F("main.busy.heading", ("name", node.Name)), text,
            DialogKind.Warning, [L.T("main.busy.requestAccess"), L.T("main.busy.connectAnyway"), L.T("common.cancel")],
            defaultIndex: 0, cancelIndex: 2);
        // Choosing to request access sends the request but returns false, so the connection is not
        // made. Only the second button continues.
        if (choice == 0) RequestAccess(node);
        return choice == 1;
    }

    /// <summary>Pošle uživatelům připojeným k uzlu žádost o přístup.</summary>
    private void RequestAccess(ConnectionNode node)
    {
        var api = Api;
        if (api is null) return;
        // Each user is listed once, by display name or by login when there is none.
        var who = string.Join(", ", OtherSessionsOn(node).Select(s => s.UserName ?? s.UserLogin).Distinct());
        var message = Dialogs.Prompt(L.T("main.access.requestTitle"),
            L.F("main.access.requestPrompt", ("name", node.Name), ("who", who)),
            false, false, null, L.T("main.access.requestSend"));
        if (message is null) return;
        try
        {
            // The return value is the number of users notified. When it is 0, the status reports
            // that nobody is connected.
            var notified = api.RequestAccess(node.Id, message);
            SetStatus(notified == 0 ? L.F("main.access.nobodyConnected", ("name", node.Name))
                : L.F("main.access.requestSent", ("name", node.Name)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        { ShowError(L.T("main.access.requestFailed"), ex); }
    }

    /// <summary>Otevře připojení v prohlížeči přes webový lístek ze serveru.</summary>
    private async void OpenInBrowser(ConnectionNode node)
    {
        var api = Api;
        if (api is null) return;
        // The access code or client password is checked before the ticket request, which needs the
        // exported key.
        if (!EnsureConnectCode(node, L.F("main.connect.whatConnection", ("name", node.Name))))
            return;
        SetStatus(L.F("main.browser.opening", ("name", node.Name)));
        try
        {
            var key = _db.Crypto.ExportKey();
            // The server call runs on a worker thread. After the await, WPF resumes on the UI
            // thread for Process.Start and SetStatus.
            var ticketUrl = await Task.Run(() => api.CreateWebTicket(node.Id, key));
            Process.Start(new ProcessStartInfo(ticketUrl.ToString()) { UseShellExecute = true });
            SetStatus(L.F("main.browser.opened", ("name", node.Name)));
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or UnauthorizedAccessException or Win32Exception)
        {
            ShowError(L.F("main.browser.openFailed", ("name", node.Name)), ex);
        }
    }

    /// <summary>
    /// Without an Api this is always false. A null node can still require a code through the
    /// user-level flag.
    /// </summary>
    private bool NeedsConnectCode(ConnectionNode node) =>
        Api is not null
        && (_db.User?.RequireConnectCode == true || NeedsClientPassword(node)
            || (node is not null && ClientOf(node)?.Client.RequireConnectCode == true));

    /// <summary>Klient vyžaduje k připojení heslo klienta.</summary>
    private bool NeedsClientPassword(ConnectionNode node) =>
        Api is not null && node is not null && ClientOf(node)?.Client.RequireClientPassword == true;

    /// <summary>Spustí akci; když server žádá přístupový kód nebo heslo klienta, vyžádá ho
    /// a akci zkusí znovu (nejvýš třikrát).</summary>
    private T WithConnectCode<T>(Func<T> action, ConnectionNode node, string what, out bool ok)
    {
        // ok stays false unless action returns normally, so callers can tell a real default result
        // from a failure.
        ok = false;
        var api = Api;
        // For example, if attempt 0 throws ConnectCodeRequiredException and the user enters a
        // valid code, attempt 1 reruns action and sets ok. If the third attempt still throws a
        // prompt exception, the loop ends with ok false.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                var result = action();
                ok = true;
                return result;
            }
            catch (ConnectCodeSetupRequiredException ex)
            {
                // Setup errors are never retried. At most the TOTP setup screen is opened, and the
                // call returns default.
                if (api is not null
                    && Dialogs.Ask(L.F("main.code.setupAsk", ("message", ex.Message)),
                        L.T("main.code.title"), kind: DialogKind.Info))
                    Open("security.totp", null);
                return default;
            }
            catch (ConnectCodeRequiredException) when (api is not null)
            {
                // The user's code lifetime, or 15 minutes when none is known, goes through
                // ConnectCodeWindow.Normalize before being offered in the prompt.
                var minutes = ConnectCodeWindow.Normalize(_db.User?.ConnectCodeMinutes ?? 15);
                var dialog = new ConnectCodePromptWindow(api, node?.Id, what, minutes);
                if (Dialogs.ShowDialog(dialog) != true || dialog.Result is null)
                    return default;
                // After a valid code, the status line shows how long it stays valid, and the loop
                // retries the action.
                ShowConnectCodeValidity(dialog.Result);
            }
            catch (ClientPasswordRequiredException) when (api is not null && node is not null)
            {
                if (Dialogs.ShowDialog(new ClientPasswordPromptWindow(api, node.Id, what)) != true)
                    return default;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                // Other server errors end the loop at once with an error message and ok false.
                ShowError(L.F("main.code.failed", ("what", what)), ex);
                return default;
            }
        }
        return default;
    }

    /// <summary>Ověří přístupový kód (případně heslo klienta) před akcí na serveru.</summary>
    private bool EnsureConnectCode(ConnectionNode node, string what)
    {
        // Returns true right away when no code is needed or no Api is set.
        if (!NeedsConnectCode(node) || Api is not { } api) return true;
        if (NeedsClientPassword(node))
        {
            // Fetching the secrets is done only to trigger the client-password and code prompts.
            // The result is discarded and only the granted flag is used.
            WithConnectCode(() => api.GetConnectSecrets(node.Id), node, what, out var granted);
            return granted;
        }
        WithConnectCode(() =>
        {
            var status = api.GetConnectCodeStatus(node.Id);
            // The status request itself succeeds, so these throws turn an unverified status into
            // the exceptions that WithConnectCode answers with prompts and retries.
            if (status is { Required: true, Verified: false })
            {
                if (!status.TotpConfigured)
                    throw new ConnectCodeSetupRequiredException(L.T("main.code.setupRequired"));
                throw new ConnectCodeRequiredException(L.T("main.code.required"));
            }
            return status;
        }, node, what, out var verified);
        return verified;
    }

    /// <summary>Dočasně dosadí hesla načtená ze serveru; po uvolnění vrátí původní hodnoty.
    /// Vrací null, když se hesla získat nepodařilo.</summary>
    public IDisposable ConnectSecrets(ConnectionNode node)
    {
        var credential = _tree.CredentialFor(node);
        // Even without a code requirement, a credential whose stored password is empty makes the
        // server fetch necessary.
        var missingPassword = credential is not null && string.IsNullOrEmpty(credential.PasswordEnc);
        if (!(NeedsConnectCode(node) || missingPassword) || Api is not { } api)
            return new SecretsScope([]);
        var secrets = WithConnectCode(() => api.GetConnectSecrets(node.Id), node,
            L.F("main.connect.whatConnection", ("name", node.Name)), out var granted);
        if (!granted || secrets is null) return null;
        var restores = new List<Action>();
        foreach (var secret in secrets)
        {
            // Each secret id is matched first against tree nodes, then against shared credentials.
            // Ids matching neither are skipped.
            var target = _tree.Get(secret.Id);
            if (target is null)
            {
                var shared = _tree.GetCredential(secret.Id);
                if (shared is not null)
                {
                    var previousCredential = shared.PasswordEnc;
                    shared.PasswordEnc = secret.PasswordEnc;
                    restores.Add(() => shared.PasswordEnc = previousCredential);
                }
                continue;
            }
            // The previous values are saved before the overwrite, and each change adds its own
            // undo action to restores.
            var password = target.PasswordEnc;
            var gateway = target.Settings.GatewayPasswordEnc;
            target.PasswordEnc = secret.PasswordEnc;
            target.Settings.GatewayPasswordEnc = secret.GatewayPasswordEnc;
            restores.Add(() =>
            {
                target.PasswordEnc = password;
                target.Settings.GatewayPasswordEnc = gateway;
            });
            if (secret.CopyFieldsEnc is { } copyFields
                && target.Settings.Citrix?.CopyFields is { } fields)
            {
                var saved = fields.Select(f => f.ValueEnc).ToList();
                // Fields are overwritten by index, up to the shorter list. A null server entry
                // keeps the existing value. For example, with 3 fields and 2 values, only the
                // first two change.
                for (var i = 0; i < fields.Count && i < copyFields.Count; i++)
                    fields[i].ValueEnc = copyFields[i] ?? fields[i].ValueEnc;
                restores.Add(() =>
                {
                    // Restoring walks every saved value, including fields that were not
                    // overwritten, and writes back what they held before.
                    for (var i = 0; i < fields.Count && i < saved.Count; i++)
                        fields[i].ValueEnc = saved[i];
                });
            }
        }
        return new SecretsScope(restores);
    }

    /// <summary>Zašifrované heslo položky; chybí-li a klient vyžaduje přístupový kód, načte ho ze serveru.</summary>
    public string ItemSecretEnc(ClientItem item)
    {
        // A stored secret is returned as is. The server is asked only when it is empty, an Api is
        // set and the owner needs a code.
        if (!string.IsNullOrEmpty(item.SecretEnc) || Api is not { } api) return item.SecretEnc;
        var owner = _tree.Get(item.ClientId);
        if (!NeedsConnectCode(owner)) return item.SecretEnc;
        // If the prompts fail or are cancelled, this returns null.
        return WithConnectCode(() => api.GetItemSecret(item.Id), owner,
            L.F("main.connect.whatItemPassword", ("title", item.Title)), out _);
    }

    /// <summary>Výsledek ověření: stavový řádek ukáže, do kdy kód platí, a časovač mění odpočet jednou za sekundu.</summary>
    private void ShowConnectCodeValidity(ConnectCodeStatus status)
    {
        // A parsed Until time wins. Otherwise Minutes of -1 means no expiry, and anything else
        // falls back to 120 seconds from now. An unverified status clears the deadline.
        _connectCodeUntil = status.Verified
            ? status.Until is { } u && DateTime.TryParse(u, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                ? dt.ToUniversalTime()
                : status.Minutes == -1 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(120)
            : null;
        if (!_connectCodeTimer.IsEnabled)
        {
            // Removing the handler before adding it keeps at most one subscription when the timer
            // is restarted.
            _connectCodeTimer.Tick -= ConnectCodeTimer_Tick;
            _connectCodeTimer.Tick += ConnectCodeTimer_Tick;
            _connectCodeTimer.Start();
        }
        // The text is updated at once rather than waiting for the first tick.
        UpdateConnectCodeStatus();
    }

    private void ConnectCodeTimer_Tick(object sender, EventArgs e) => UpdateConnectCodeStatus();
}
