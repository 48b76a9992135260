using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Entra;

namespace RDPConnManager.Tests.Admin;

/// <summary>The Entra auto-setup run against an in-memory Graph tenant and server.</summary>
public class WpfAdminEntraTests
{
    /// <summary>
    /// A null result stands for a cancelled sign-in.
    /// </summary>
    private sealed class FakeSignIn((string, string)? result) : IEntraAdminSignIn
    {
        public Task<(string AccessToken, string Account)?> SignInAsync(CancellationToken ct) => Task.FromResult(result);
    }

    /// <summary>A tenant with the Graph service principal; applications and grants are kept in memory.</summary>
    private sealed class FakeGraph : IEntraGraph
    {
        public readonly List<GraphApplication> Apps = [];
        /// <summary>
        /// The Graph principal offers two app roles, and the setup has to assign both.
        /// </summary>
        public readonly List<GraphServicePrincipal> Principals =
            [new("graph-sp", EntraAutoSetup.GraphAppId, [new("role-groups", "GroupMember.Read.All"), new("role-users", "User.Read.All")])];
        /// <summary>
        /// Records (principal, role id) pairs, so a rerun can be checked for duplicates.
        /// </summary>
        public readonly List<(string Principal, string Role)> Assigned = [];
        public readonly List<GraphPermissionGrant> Grants = [];
        /// <summary>
        /// Patches are kept per application object id, in the order they are sent.
        /// </summary>
        public readonly Dictionary<string, List<JsonObject>> Patches = [];
        /// <summary>
        /// When this is set, reading the organization fails, as it does for an account without
        /// admin rights.
        /// </summary>
        public Exception? OrganizationError;

        public Task<GraphOrganization> GetOrganizationAsync(CancellationToken ct) =>
            OrganizationError is { } e ? Task.FromException<GraphOrganization>(e)
                : Task.FromResult(new GraphOrganization("tenant-1", "Contoso", ["contoso.example"]));
        public Task<List<GraphApplication>> FindApplicationsAsync(string displayName, CancellationToken ct) =>
            Task.FromResult(Apps.Where(a => a.DisplayName == displayName).ToList());
        public Task<GraphApplication> CreateApplicationAsync(JsonObject body, CancellationToken ct)
        {
            // Ids follow the count, so the first app is obj-1 / app-1.
            var app = new GraphApplication("obj-" + (Apps.Count + 1), "app-" + (Apps.Count + 1), (string)body["displayName"]!, []);
            Apps.Add(app);
            return Task.FromResult(app);
        }
        public Task UpdateApplicationAsync(string id, JsonObject patch, CancellationToken ct)
        {
            (Patches.TryGetValue(id, out var list) ? list : Patches[id] = []).Add(patch);
            return Task.CompletedTask;
        }
        public Task<GraphServicePrincipal?> FindServicePrincipalAsync(string appId, CancellationToken ct) =>
            Task.FromResult(Principals.FirstOrDefault(p => p.AppId == appId));
        public Task<GraphServicePrincipal> CreateServicePrincipalAsync(string appId, CancellationToken ct)
        {
            // The principal id is "sp-" plus the app id, which lets the tests find the new app's
            // own principal.
            var sp = new GraphServicePrincipal("sp-" + appId, appId, []);
            Principals.Add(sp);
            return Task.FromResult(sp);
        }
        /// <summary>
        /// Returns the roles already held, which is how a rerun avoids assigning a role twice.
        /// </summary>
        public Task<List<string>> GetAppRoleAssignmentsAsync(string principalId, CancellationToken ct) =>
            Task.FromResult(Assigned.Where(a => a.Principal == principalId).Select(a => a.Role).ToList());
        public Task AssignAppRoleAsync(string principalId, string resourceId, string appRoleId, CancellationToken ct)
        {
            Assigned.Add((principalId, appRoleId));
            return Task.CompletedTask;
        }
        public Task<List<GraphPermissionGrant>> GetPermissionGrantsAsync(string clientId, CancellationToken ct) =>
            Task.FromResult(Grants.ToList());
        public Task CreatePermissionGrantAsync(string clientId, string resourceId, string scope, CancellationToken ct)
        {
            Grants.Add(new("grant-" + Grants.Count, resourceId, scope));
            return Task.CompletedTask;
        }
        public Task UpdatePermissionGrantAsync(string grantId, string scope, CancellationToken ct) => Task.CompletedTask;
    }

    private sealed class FakeServer : IEntraSetupServer
    {
        public EntraSettings Settings = new();
        public EntraSettings? Saved;
        /// <summary>
        /// Each Test call takes the next queued error, and an empty queue means the test succeeded.
        /// </summary>
        public Queue<string?> TestErrors = new();
        public int Tests;
        public bool DataKeySet;

        public EntraSetupInfo GetSetupInfo() => new() { ScopeName = "access_as_user", LoopbackRedirect = "http://localhost" };
        public EntraCertificateInfo GenerateCertificate(int years) => new("AB12", "2028-01-01T00:00:00Z", "Q0VS");
        public EntraSettings? GetSettings() => Settings;
        public EntraSettings SaveSettings(EntraSettings settings) => Saved = settings;
        public EntraStatus Test()
        {
            Tests++;
            return new EntraStatus { LastError = TestErrors.Count > 0 ? TestErrors.Dequeue() : null };
        }
        public void SetDataKey() => DataKeySet = true;
    }

    private static (EntraAutoSetup Setup, List<(EntraSetupStep Step, EntraStepState State)> Log) Make(
        FakeGraph graph, FakeServer server, bool signedIn = true)
    {
        // No delay and two attempts keep the retry loop short. The factory ignores the token and
        // always hands back the same fake tenant.
        var setup = new EntraAutoSetup(new FakeSignIn(signedIn ? ("token", "admin@contoso.example") : null), _ => graph, server) { TestDelay = TimeSpan.Zero, TestAttempts = 2 };
        var log = new List<(EntraSetupStep, EntraStepState)>();
        // Only the step and its state are logged, and the message is dropped.
        setup.Progress += (step, state, _) => log.Add((step, state));
        return (setup, log);
    }

    /// <summary>
    /// The trailing slash on the public URL must be stripped before it is saved and before the
    /// callback is built. SetMixed asks for the Mixed login mode.
    /// </summary>
    private static readonly EntraAutoSetupOptions Options = new("RDP Manager", "https://rcm.example.test/", SetMixed: true);

    [Fact]
    public async Task RunRegistersTheAppGrantsConsentAndSavesTheTenant()
    {
        var graph = new FakeGraph();
        var server = new FakeServer();
        var (setup, log) = Make(graph, server);
        // Accepts storing the data key when asked.
        setup.AskDataKey = () => true;

        var error = await setup.RunAsync(Options, CancellationToken.None);

        Assert.Null(error);
        var app = Assert.Single(graph.Apps);
        // Every step in the enum reaches Done, in enum order.
        Assert.Equal(Enum.GetValues<EntraSetupStep>(),
            log.Where(l => l.State == EntraStepState.Done).Select(l => l.Step).ToArray());
        // Both configured Graph roles are assigned to the new app's own principal.
        Assert.Equal(["role-groups", "role-users"], graph.Assigned.Where(a => a.Principal == "sp-" + app.AppId).Select(a => a.Role).Order());
        // One permission grant is created for each of the two roles.
        Assert.Equal(2, graph.Grants.Count);
        // The redirect for the public URL is written with the broker and loopback ones.
        var api = graph.Patches[app.Id].First(p => p.ContainsKey("identifierUris"));
        Assert.Equal("https://rcm.example.test/web/auth/entra/callback", (string)api["web"]!["redirectUris"]![0]!);
        var saved = server.Saved!;
        Assert.Equal(("tenant-1", app.AppId, EntraLoginMode.Mixed), (saved.TenantId, saved.ClientId, saved.Mode));
        Assert.Equal(["contoso.example"], saved.Domains);
        Assert.Equal("https://rcm.example.test", saved.PublicUrl);
        Assert.True(server.DataKeySet);
    }

    [Fact]
    public async Task ARerunAdoptsTheExistingAppWithoutDuplicatingRoles()
    {
        var graph = new FakeGraph();
        var server = new FakeServer();
        await Make(graph, server).Setup.RunAsync(Options, CancellationToken.None);
        // The server now reports EntraOnly and a data key that is already held, and AskDataKey is
        // left unset for this run.
        server.Settings = new EntraSettings { Mode = EntraLoginMode.EntraOnly, HasDataKey = true };
        var (setup, log) = Make(graph, server);

        Assert.Null(await setup.RunAsync(Options, CancellationToken.None));

        Assert.Single(graph.Apps);
        // Still two: roles the principal already holds are not assigned again.
        Assert.Equal(2, graph.Assigned.Count);
        // A mode the operator chose is kept; the key already held is not asked for again.
        Assert.Equal(EntraLoginMode.EntraOnly, server.Saved!.Mode);
        Assert.Contains((EntraSetupStep.DataKey, EntraStepState.Done), log);
    }

    [Fact]
    public async Task FailuresStopAtTheirStep()
    {
        // Sign-in cancelled: nothing reaches Graph.
        var graph = new FakeGraph();
        var (setup, log) = Make(graph, new FakeServer(), signedIn: false);
        Assert.Equal(L.T("entraui.setup.signInCancelled"), await setup.RunAsync(Options, CancellationToken.None));
        // log[^1] is the last progress event, meaning the run stopped at this step.
        Assert.Equal((EntraSetupStep.SignIn, EntraStepState.Failed), log[^1]);
        Assert.Empty(graph.Apps);

        // A signed-in account without admin rights.
        graph = new FakeGraph { OrganizationError = new EntraGraphException(HttpStatusCode.Forbidden, "Authorization_RequestDenied", "denied") };
        (setup, log) = Make(graph, new FakeServer());
        Assert.Equal(L.F("entraui.setup.noAdmin", ("account", "admin@contoso.example"), ("error", "denied")),
            await setup.RunAsync(Options, CancellationToken.None));
        Assert.Equal((EntraSetupStep.Tenant, EntraStepState.Failed), log[^1]);

        // The server never gets a token: every attempt is made and no data key is stored.
        var server = new FakeServer { TestErrors = new(["AADSTS700016", "AADSTS700016"]) };
        (setup, log) = Make(new FakeGraph(), server);
        setup.AskDataKey = () => true;
        Assert.NotNull(await setup.RunAsync(Options, CancellationToken.None));
        Assert.Equal(2, server.Tests);
        Assert.Equal((EntraSetupStep.Test, EntraStepState.Failed), log[^1]);
        // Although AskDataKey accepts, a failed test means the key is never stored.
        Assert.False(server.DataKeySet);

        // An app of that name exists and the admin closes the choice.
        graph = new FakeGraph();
        graph.Apps.Add(new("obj-x", "app-x", Options.AppName!, []));
        (setup, _) = Make(graph, new FakeServer());
        // Returning null stands for the admin closing the choice between the existing app and a
        // new one.
        setup.ChooseExisting = _ => null;
        Assert.Equal(L.T("entraui.setup.cancelled"), await setup.RunAsync(Options, CancellationToken.None));
    }

    [Fact]
    public async Task GraphErrorsCarryTheirCodeAndDenial()
    {
        // Every request to this handler fails with 400 and a Graph error body.
        var graph = new HttpEntraGraph("token", new HttpClient(new ErrorHandler()));

        var ex = await Assert.ThrowsAsync<EntraGraphException>(() => graph.GetOrganizationAsync(CancellationToken.None));

        // AccessDenied comes from the error code, because the HTTP status here is 400 and not 403.
        Assert.True(ex.AccessDenied);
        // The message is taken from the Graph error body and not from the HTTP reason.
        Assert.Equal(("Authorization_RequestDenied", "Insufficient privileges"), (ex.Code, ex.Message));
    }

    private sealed class ErrorHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent("""{"error":{"code":"Authorization_RequestDenied","message":"Insufficient privileges"}}""", Encoding.UTF8, "application/json"),
            });
    }
}
