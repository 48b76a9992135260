using System.Net;
using System.Text.Json.Nodes;
using QRCoder;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>
/// Entra automatic setup (v6.2.0). Replaces the ~25 manual steps of manual.md:
/// creates the app registration (with scope, redirect URIs, client certificate
/// of the data key), grants the Graph permissions admin-consented, saves the
/// tenant settings on the server and verifies it works. The operator only signs
/// in as an Entra administrator; everything else comes from the wizard.
///
/// Works identically locally (server rule: direct server API when the server is
/// local) and remotely (/api/admin/entra*). Fully idempotent: an existing
/// object/role/grant is reused, not duplicated. No client secret is
/// created - the auto setup is certificate-only (the operator may add one
/// manually afterwards under the app, manual.md section 7).
/// </summary>
public sealed class EntraAutoSetup
{
    private readonly IEntraAdminSignIn _signIn;
    private readonly Func<string, IEntraGraph> _graphFactory;   // accessToken -> Graph client
    private readonly IEntraSetupServer _server;

    /// <summary>Microsoft Graph service app (fixed Microsoft id, all tenants).</summary>
    public const string GraphAppId = "00000003-0000-0000-c000-000000000000";
    /// <summary>
    /// Delegated "User.Read" scope id (fixed Microsoft id, identical in every
    /// tenant) - World-key login profile endpoint (/web/api/login-entra/profile).
    /// </summary>
    private const string GraphUserReadScopeId = "e1fe6dd8-ba31-4d61-89e7-88639da4683d";

    /// <summary>
    /// Delegated Graph scopes for the ON-BEHALF-OF open flow: the RDPConnManager
    /// API sends the signed-in user's token to the Entra controller client, which
    /// exchanges it for a Graph token. Same delegated User.Read consent as the
    /// World-key flow; these can never fail (unlike application permissions).
    /// </summary>
    private const string GraphDelegatedScopes = "openid profile offline_access User.Read";

    /// <summary>Current step, reported with every progress event.</summary>
    private EntraSetupStep _step;

    /// <summary>Step progress events for the dialog: (step, state, optional detail).</summary>
    public event Action<EntraSetupStep, EntraStepState, string?>? Progress;

    /// <summary>
    /// Adoption dialog hook: an existing app registration matches the name.
    /// Returns true = reuse it, false = create new, null = cancel.
    /// </summary>
    public Func<GraphApplication, bool?> ChooseExisting { get; set; } = _ => true;

    /// <summary>
    /// Data-key step when no key is held (console flow). Returns whether an
    /// unattended data key should be generated.
    /// </summary>
    public Func<bool> AskDataKey { get; set; } = () => false;

    /// <summary>Final token-exchange retries (new servers resolve some seconds later).</summary>
    public int TestAttempts { get; set; } = 10;
    public TimeSpan TestDelay { get; set; } = TimeSpan.FromSeconds(20);

    public EntraAutoSetup(IEntraAdminSignIn signIn, Func<string, IEntraGraph> graphFactory, IEntraSetupServer server)
    {
        _signIn = signIn;
        _graphFactory = graphFactory;
        _server = server;
    }

    private void Report(EntraStepState state, string? detail = null)
        => Progress?.Invoke(_step, state, detail);

    /// <summary>Enters a step and reports it as running.</summary>
    private void Begin(EntraSetupStep step)
    {
        _step = step;
        Report(EntraStepState.Running);
    }

    /// <summary>
    /// Runs the whole setup. Returns null on success, otherwise a localized
    /// failure message (the dialog shows it and the steps).
    /// </summary>
    public async Task<string?> RunAsync(EntraAutoSetupOptions options, CancellationToken ct)
    {
        string? account = null;
        try
        {
            // 1 - sign in as an administrator.
            Begin(EntraSetupStep.SignIn);
            var signIn = await _signIn.SignInAsync(ct);
            if (signIn is not { } s) { Report(EntraStepState.Failed, L.T("entraui.setup.signInCancelled")); return L.T("entraui.setup.signInCancelled"); }
            account = s.Account;
            Report(EntraStepState.Done, L.F("entraui.setup.detail.signedIn", ("account", account)));
            var graph = _graphFactory(s.AccessToken);

            // 2 - prerequisites readable from the server (always local).
            var info = await Task.Run(() => _server.GetSetupInfo(), ct);
            var scopeName = string.IsNullOrWhiteSpace(info.ScopeName) ? "access_as_user" : info.ScopeName;
            var loopbackRedirect = string.IsNullOrWhiteSpace(info.LoopbackRedirect) ? "http://localhost" : info.LoopbackRedirect;
            var webRedirect = info.WebRedirectUri ?? WebRedirectFrom(options.PublicUrl);
            // Fallback roles apply only when the server reports none or an empty list; each name
            // is later resolved against Graph's app roles, and a name Graph does not offer is
            // dropped silently at the role-id lookup.
            var graphRoles = info.RequiredGraphAppRoles is { Count: > 0 } r ? r : ["GroupMember.Read.All", "User.Read.All"];

            // 3 - tenant.
            Begin(EntraSetupStep.Tenant);
            var org = await graph.GetOrganizationAsync(ct);
            Report(EntraStepState.Done, L.F("entraui.setup.detail.tenant", ("name", org.Name), ("id", org.Id), ("domains", string.Join(", ", org.VerifiedDomains))));

            // 4 - application registration.
            Begin(EntraSetupStep.App);
            var existing = (await graph.FindApplicationsAsync(options.AppName, ct)).FirstOrDefault();
            GraphApplication? app = null;
            if (existing is not null)
            {
                var adopt = ChooseExisting(existing);
                if (adopt is null) { Report(EntraStepState.Failed, L.T("entraui.setup.cancelled")); return L.T("entraui.setup.cancelled"); }
                if (adopt == true) app = existing;
            }
            // Reusing the id of an already exposed scope with the same value keeps the scope
            // stable across runs; a fresh GUID is only minted for a new app or a scope not yet
            // present, so repeated runs do not stack duplicate scopes.
            var scopeId = app?.Scopes.FirstOrDefault(s => s.Value == scopeName)?.Id ?? Guid.NewGuid().ToString();
            if (app is null)
            {
                // At creation time app is still null, so ApiNode emits only the one new scope; the
                // same scopeId is reused later so step 5 rewrites that scope instead of adding a
                // second one.
                app = await graph.CreateApplicationAsync(new JsonObject
                {
                    ["displayName"] = options.AppName,
                    ["signInAudience"] = "AzureADMyOrg",          // single tenant
                    ["api"] = ApiNode(app, scopeId, scopeName),   // the app EXPOSES its own scope (write-only, no Graph consent needed)
                }, ct);
                Report(EntraStepState.Done, L.F("entraui.setup.detail.appCreated", ("name", app.DisplayName), ("appId", app.AppId)));
            }
            else
            {
                Report(EntraStepState.Done, L.F("entraui.setup.detail.appExisting", ("name", app.DisplayName), ("appId", app.AppId)));
            }

            // 5 - api (exposed scope, application ID URI) + FRESH redirect URIs
            // (idempotent: the brokered URI appears only now, with the real
            // AppId - ADR 0042).
            Begin(EntraSetupStep.Api);
            // Both "{ClientId}" and "{0}" are replaced so either placeholder style in the server
            // template yields the same URI; the AppId only exists after step 4, which is why
            // redirects are written here and not at creation.
            var brokerUri = (info.BrokerRedirectTemplate ?? "ms-appx-web://microsoft.aad.brokerplugin/{ClientId}").Replace("{ClientId}", app.AppId).Replace("{0}", app.AppId);
            var api = new JsonObject
            {
                ["identifierUris"] = new JsonArray(("api://" + app.AppId)),
                ["api"] = ApiNode(app, scopeId, scopeName),   // expose the delegated scope (write)
                ["publicClient"] = new JsonObject { ["redirectUris"] = new JsonArray(loopbackRedirect, brokerUri) },
            };
            // Without a public URL no web platform redirect is written, leaving the app usable
            // only through the loopback and broker redirects.
            if (webRedirect is not null)
                api["web"] = new JsonObject { ["redirectUris"] = new JsonArray(webRedirect) };
            await graph.UpdateApplicationAsync(app.Id, api, ct);

            // 6 - required permissions: Graph application roles + delegated
            // User.Read (World-key flow) and the app's own delegated scope.
            var graphSp = await graph.FindServicePrincipalAsync(GraphAppId, ct)
                ?? throw new EntraGraphException(HttpStatusCode.NotFound, null, "Microsoft Graph");
            // OfType drops the nulls from role names Graph does not know, so roleIds may be
            // shorter than graphRoles; the consent report still lists every configured name.
            var roleIds = graphRoles.Select(v => graphSp.AppRoles.FirstOrDefault(a => a.Value == v)?.Id).OfType<string>().ToList();
            // Application roles are typed "Role" and delegated scopes "Scope"; the fixed User.Read
            // id is appended after the roles so the World-key profile endpoint is covered too.
            var graphAccess = new JsonArray(roleIds.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["type"] = "Role" }).ToArray());
            graphAccess.Add(new JsonObject { ["id"] = GraphUserReadScopeId, ["type"] = "Scope" });
            // requiredResourceAccess is written as a whole, so any other resource entries on a
            // reused app are replaced by exactly these two.
            await graph.UpdateApplicationAsync(app.Id, new JsonObject
            {
                ["requiredResourceAccess"] = new JsonArray(
                    new JsonObject { ["resourceAppId"] = GraphAppId, ["resourceAccess"] = graphAccess },
                    new JsonObject
                    {
                        ["resourceAppId"] = app.AppId,
                        ["resourceAccess"] = new JsonArray(new JsonObject { ["id"] = scopeId, ["type"] = "Scope" }),
                    }),
            }, ct);
            var uris = new List<string> { loopbackRedirect, brokerUri };
            if (webRedirect is not null)
                uris.Add(webRedirect);
            Report(EntraStepState.Done, L.F("entraui.setup.detail.api", ("scope", "api://" + app.AppId + "/" + scopeName), ("uris", string.Join(", ", uris))));

            // 7 - service principal of the app.
            Begin(EntraSetupStep.Principal);
            var appSp = await graph.FindServicePrincipalAsync(app.AppId, ct);
            var spCreated = appSp is null;
            // A service principal is needed before any role assignment or consent grant in step 9,
            // since both are made against appSp.Id.
            appSp ??= await graph.CreateServicePrincipalAsync(app.AppId, ct);
            Report(EntraStepState.Done, spCreated ? L.T("entraui.setup.detail.principalCreated") : L.T("entraui.setup.detail.principalExisting"));

            // 8 - the data key as client certificate.
            Begin(EntraSetupStep.Certificate);
            // keyCredentials is sent as a whole array, so on a reused app any earlier certificates
            // are replaced by this single one.
            var cert = await Task.Run(() => _server.GenerateCertificate(2), ct);
            await graph.UpdateApplicationAsync(app.Id, new JsonObject
            {
                ["keyCredentials"] = new JsonArray(new JsonObject
                {
                    ["type"] = "AsymmetricX509Cert",
                    ["usage"] = "Verify",
                    ["key"] = cert.CerBase64,
                    ["displayName"] = "RDPConnManager " + DateTime.UtcNow.ToString("yyyy-MM-dd"),
                }),
            }, ct);
            Report(EntraStepState.Done, L.F("entraui.setup.detail.cert", ("thumbprint", cert.Thumbprint), ("expires", LocalDate(cert.Expires))));

            // 9 - Graph consent.
            Begin(EntraSetupStep.Consent);
            var assigned = await graph.GetAppRoleAssignmentsAsync(appSp.Id, ct);
            // Only roles not already assigned are added, so rerunning the setup creates no
            // duplicate assignments.
            foreach (var id in roleIds.Where(id => !assigned.Contains(id)))
                await graph.AssignAppRoleAsync(appSp.Id, graphSp.Id, id, ct);
            var grants = await graph.GetPermissionGrantsAsync(appSp.Id, ct);
            // The app is both client and resource here: its own service principal is consented to
            // its exposed scope.
            await Grant(graph, grants, appSp.Id, appSp.Id, scopeName, ct);                 // app -> its API
            await Grant(graph, grants, appSp.Id, graphSp.Id, GraphDelegatedScopes, ct);    // app -> Graph
            Report(EntraStepState.Done, L.F("entraui.setup.detail.consent", ("roles", string.Join(", ", graphRoles)), ("scope", scopeName)));

            // 10 - save the tenant settings on the server.
            Begin(EntraSetupStep.Save);
            var settings = await Task.Run(() => _server.GetSettings(), ct);
            settings.TenantId = org.Id;
            settings.ClientId = app.AppId;
            settings.Scope = scopeName;
            // Domains are seeded from the tenant only when none are configured, so an operator's
            // own list survives a rerun.
            if (settings.Domains.Count == 0) settings.Domains = [.. org.VerifiedDomains];
            if (!string.IsNullOrWhiteSpace(options.PublicUrl))
                settings.PublicUrl = options.PublicUrl.Trim().TrimEnd('/');
            // SetMixed only lifts the mode out of RcmOnly; a mode the operator already chose is left
            // as it is.
            if (options.SetMixed && settings.Mode == EntraLoginMode.RcmOnly)
                settings.Mode = EntraLoginMode.Mixed;
            // These secret fields are cleared before the save so nothing read through GetSettings
            // is written back; the auto setup relies on the certificate only.
            settings.ClientSecret = null;      // never in the UI DTOs
            settings.CertificatePfx = null;
            settings.CertificatePassword = null;
            settings = await Task.Run(() => _server.SaveSettings(settings), ct);
            Report(EntraStepState.Done, L.F("entraui.setup.detail.save", ("mode", EntraSettingsText.ModeName(settings.Mode)), ("domains", string.Join(", ", settings.Domains))));

            // 11 - verification: token exchange + Graph token + Graph call.
            Begin(EntraSetupStep.Test);
            string? lastError = null;
            for (var attempt = 1; attempt <= TestAttempts; attempt++)
            {
                Report(EntraStepState.Running, L.F("entraui.setup.detail.testWaiting", ("attempt", attempt), ("max", TestAttempts)));
                var status = await Task.Run(() => _server.Test(), ct);
                // A blank LastError counts as success, so whitespace from the server is treated
                // the same as no error.
                lastError = string.IsNullOrWhiteSpace(status.LastError) ? null : status.LastError;
                if (lastError is null) break;
                // No delay follows the last attempt, so a full failure waits (TestAttempts - 1)
                // delays, e.g. 9 x 20 s with the defaults.
                if (attempt < TestAttempts) await Task.Delay(TestDelay, ct);
            }
            if (lastError is not null)
            {
                // The reported wait is delay times attempts, rounded and at least one minute: 20 s
                // x 10 gives 3.33 minutes, shown as 3.
                var minutes = Math.Max(1, (int)Math.Round(TestDelay.TotalMinutes * TestAttempts));
                Report(EntraStepState.Failed, L.F("entraui.setup.testFailed", ("minutes", minutes), ("error", lastError)));
                return L.F("entraui.setup.testFailed", ("minutes", minutes), ("error", lastError));
            }
            Report(EntraStepState.Done, L.T("entraui.setup.detail.testDone"));

            // 12 - data key in the unattended store (optional).
            Begin(EntraSetupStep.DataKey);
            // The data key step runs only after a passing test; a test failure returns before any
            // key is stored.
            if (settings.HasDataKey)
            {
                Report(EntraStepState.Done, L.T("entraui.setup.detail.dataKeyHas"));
            }
            else if (AskDataKey())
            {
                await Task.Run(() => _server.SetDataKey(), ct);
                Report(EntraStepState.Done, L.T("entraui.setup.detail.dataKeyDone"));
            }
            else
            {
                Report(EntraStepState.Skipped, L.T("entraui.setup.detail.dataKeySkipped"));
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation can come from the token at any await, including the delays between test
            // attempts, and is reported on whichever step was running.
            Report(EntraStepState.Failed, L.T("entraui.setup.cancelled"));
            return L.T("entraui.setup.cancelled");
        }
        catch (EntraGraphException ge) when (ge.AccessDenied)
        {
            // account is null when access is denied before sign-in finished, hence the "?"
            // placeholder.
            var msg = L.F("entraui.setup.noAdmin", ("account", account ?? "?"), ("error", ge.Message));
            Report(EntraStepState.Failed, msg);
            return msg;
        }
        catch (Exception ex) when (ex is EntraGraphException or EntraSignInException or InvalidOperationException
            or UnauthorizedAccessException or HttpRequestException or ApiAuthException)
        {
            var msg = L.F("entraui.setup.failed", ("error", ex.Message));
            Report(EntraStepState.Failed, msg);
            return msg;
        }
    }

    /// <summary>Web app platform redirect derived from the public URL, or null local-only.</summary>
    public static string? WebRedirectFrom(string? publicUrl)
        => string.IsNullOrWhiteSpace(publicUrl) ? null : publicUrl.Trim().TrimEnd('/') + "/web/auth/entra/callback";

    /// <summary>
    /// The app EXPOSES its own delegated access token (no Microsoft Graph
    /// consent at all): a single scope "access_as_user" the WPF app requests
    /// against its own AppId. Used by ENTRA mode (controller or committer role).
    /// </summary>
    private static JsonObject ApiNode(GraphApplication? app, string scopeId, string scopeName)
    {
        var scopes = new JsonArray();
        // Scopes other than the managed one are copied back because oauth2PermissionScopes is
        // replaced as a whole; every copied scope is written enabled with its value as the admin
        // consent text.
        foreach (var s in app?.Scopes.Where(x => x.Id != scopeId) ?? Array.Empty<GraphScope>())
            scopes.Add(new JsonObject { ["id"] = s.Id, ["value"] = s.Value, ["isEnabled"] = true, ["type"] = "User", ["adminConsentDisplayName"] = s.Value, ["adminConsentDescription"] = s.Value });
        scopes.Add(new JsonObject
        {
            ["id"] = scopeId,
            ["value"] = scopeName,
            ["type"] = "User",
            ["isEnabled"] = true,
            ["adminConsentDisplayName"] = "Access RDPConnManager",
            ["adminConsentDescription"] = "Sign in to RDPConnManager with your organization account.",
            ["userConsentDisplayName"] = "Access RDPConnManager",
            ["userConsentDescription"] = "Sign in to RDPConnManager with your organization account.",
        });
        // Version 2 makes the API's access tokens use the v2 token format.
        return new JsonObject { ["requestedAccessTokenVersion"] = 2, ["oauth2PermissionScopes"] = scopes };
    }

    /// <summary>
    /// Makes a service principal able to use a resource through a consent grant
    /// (idempotent). When a grant for this client→resource already exists the
    /// missing scopes are merged (union); otherwise a fresh "consentType
    /// AllPrincipals" (admin consent for everyone) grant is created.
    /// </summary>
    private static async Task Grant(IEntraGraph graph, List<GraphPermissionGrant> grants,
        string clientId, string resourceId, string scope, CancellationToken ct)
    {
        // Grants are matched by resource only; the list comes from the client's own grants, so the
        // client id is not compared again.
        var grant = grants.FirstOrDefault(g => g.ResourceId == resourceId);
        if (grant is not null)
        {
            // Scope comparison ignores case, so "user.read" and "User.Read" count as the same
            // scope and no update is sent for that difference alone.
            var existing = grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var wanted = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (wanted.All(existing.Contains))
                return;                                     // already covers what is needed
            // The union keeps every scope already granted and adds the missing ones; no scope is
            // ever removed here.
            await graph.UpdatePermissionGrantAsync(grant.Id, string.Join(' ', existing.Union(wanted, StringComparer.OrdinalIgnoreCase)), ct);
            return;
        }
        await graph.CreatePermissionGrantAsync(clientId, resourceId, scope, ct);
    }

    /// <summary>
    /// An unparseable or null expiry string is shown as it came, so the report never fails on the
    /// date.
    /// </summary>
    private static string? LocalDate(string? iso)
        => DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime().ToString("d")
            : iso;
}
