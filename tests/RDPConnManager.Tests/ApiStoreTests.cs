using System.Security.Cryptography;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Tests;

public class ApiStoreTests
{
    /// <summary>
    /// The trailing slash in the URL must be handled by the store.
    /// </summary>
    private static (ApiConnectionStore Store, FakeApiServer Server) Connect(FakeApiServer? server = null)
    {
        server ??= new FakeApiServer();
        return (new ApiConnectionStore("https://rcm.example.test/", server), server);
    }

    [Fact]
    public void LoginHandshakeThenSealedCallsLoadAndSaveTheTree()
    {
        var (store, server) = Connect();
        var node = new ConnectionNode { Kind = NodeKind.Connection, Name = "DC01", Host = "dc01", Version = 4 };
        var sent = new List<string>();
        // Without a "tree" stamp the full tree is returned. With a stamp, null nodes mean
        // "unchanged".
        server.Methods["LoadAllIfChanged"] = args => FakeApiServer.Ok(!args.TryGetProperty("tree", out _)
            ? new TreeSnapshot("s1", [node]) : new TreeSnapshot("s1", null!));
        server.Methods["Upsert"] = args =>
        {
            sent.Add(args.GetProperty("node").GetProperty("host").GetString()!);
            // Every upsert is refused as a concurrency conflict that names who modified the node.
            return new RpcResult(false, null, null, "concurrency", new ConcurrencyInfo("ewa", "2026-01-01T10:00:00Z", false));
        };

        store.EnsureSchema();
        // The login is sent with surrounding spaces and still comes back as the fake account.
        var user = store.Login(" Admin ", FakeApiServer.Password);
        Assert.Equal((FakeApiServer.Account, true), (user.Login, store.IsLoggedIn));

        var first = store.LoadAll();
        first[0].Host = "edited locally";
        // The second load sends the stamp and gets "unchanged": the cache is served, not the caller's edit.
        Assert.Equal("dc01", store.LoadAll().Single().Host);

        first[0].Host = "dc02";
        // The node is sent before the conflict is raised, as the sent list shows.
        var conflict = Assert.Throws<ConcurrencyException>(() => store.Upsert(first[0]));
        Assert.Equal(("ewa", false), (conflict.ModifiedBy, conflict.Deleted));
        Assert.Equal(["dc02"], sent);
        // Only the method calls are recorded, not the login handshake.
        Assert.Equal(["LoadAllIfChanged", "LoadAllIfChanged", "Upsert"], server.Calls);
    }

    [Fact]
    public void ImportTakesTheServersVersionsAndOlderServersGetSingleCalls()
    {
        var (store, server) = ChannelTests.SignedIn();
        // The server's version and ModifiedBy must be copied onto the caller's own node objects.
        server.Methods["ImportNodes"] = args => FakeApiServer.Ok(args.GetProperty("nodes").EnumerateArray()
            .Select(n => new ConnectionNode { Id = n.GetProperty("id").GetString()!, Version = 7, ModifiedBy = "server" }).ToList());
        var imported = new ConnectionNode { Kind = NodeKind.Connection, Name = "DC01" };
        store.ImportNodes([imported], "import");
        Assert.Equal((7, "server"), (imported.Version, imported.ModifiedBy));

        // A server without the batch or stamp methods is served one call at a time.
        server.Methods.Remove("ImportNodes");
        server.Methods["Upsert"] = args => FakeApiServer.Ok(new ConnectionNode { Version = 1 });
        server.Methods["LoadAll"] = _ => FakeApiServer.Ok(new List<ConnectionNode> { imported });
        var single = new ConnectionNode { Kind = NodeKind.Connection, Name = "DC02" };
        store.UpsertMany([single]);
        Assert.Equal(1, single.Version);
        Assert.Equal("DC01", store.LoadAll().Single().Name);
        store.LoadAll();
        // Each removed method is tried once before the fallback is used, and the second LoadAll
        // goes straight to LoadAll.
        Assert.Equal(["ImportNodes", "ImportNodes", "Upsert", "LoadAllIfChanged", "LoadAll", "LoadAll"], server.Calls);
    }

    [Fact]
    public void WrongPasswordAndAServerWithoutTheKeyAreRefused()
    {
        var (store, server) = Connect();
        // A wrong password is marked PasswordRejected, so it can be told apart from other auth
        // failures.
        Assert.True(Assert.Throws<ApiAuthException>(() => store.Login(FakeApiServer.Account, "wrong")).PasswordRejected);

        // Once a code is required, a login without one asks for it, and the same login with a code
        // succeeds.
        server.RequireCode = true;
        Assert.Throws<ApiTotpRequiredException>(() => store.Login(FakeApiServer.Account, FakeApiServer.Password));
        store.Login(FakeApiServer.Account, FakeApiServer.Password, "123456");

        // An impostor that accepts any proof still can't prove it knows the key.
        var (other, impostor) = Connect();
        impostor.ForgeServerProof = true;
        Assert.Throws<ApiAuthException>(() => other.Login(FakeApiServer.Account, FakeApiServer.Password));
        // A failed handshake leaves the store signed out, and calls are refused with
        // InvalidOperationException.
        Assert.False(other.IsLoggedIn);
        Assert.Throws<InvalidOperationException>(() => other.LoadAll());
    }

    [Fact]
    public void TamperedReplyIsRejected()
    {
        var (store, server) = ChannelTests.SignedIn();
        server.Methods["GetSetting"] = _ => FakeApiServer.Ok("value");
        Assert.Equal("value", store.GetSetting("k"));

        server.TamperReplies = true;
        // A modified sealed reply fails to open, so the altered value is never returned.
        Assert.ThrowsAny<CryptographicException>(() => store.GetSetting("k"));
    }

    [Fact]
    public void ExpiredSessionSignsInAgainOnceAndRetries()
    {
        var (store, server) = ChannelTests.SignedIn();
        server.Methods["GetSetting"] = _ => FakeApiServer.Ok("value");

        server.ExpireSessions();
        Assert.Equal("value", store.GetSetting("k"));
        // One sign-in at the start and one after expiry: the expired call is retried once.
        Assert.Equal(2, server.Logins);

        // A relogin that now needs a code, with no one to ask, surfaces as an expired session.
        server.ExpireSessions();
        server.RequireCode = true;
        // The relogin needs a code and no provider is set, so the call fails.
        Assert.Throws<InvalidOperationException>(() => store.GetSetting("k"));
        store.ReloginCodeProvider = _ => "123456";
        Assert.Equal("value", store.GetSetting("k"));

        store.Logout();
        // After Logout an expired session is not restored.
        Assert.Throws<InvalidOperationException>(() => store.GetSetting("k"));
    }

    [Fact]
    public void SecurityKeyIsAskedForOnlyForThisServersRelyingParty()
    {
        var (store, server) = Connect();
        // The RP id is a parent domain of the server host, with an origin on the host itself. A
        // key request does not allow TOTP instead.
        server.KeyRequest = new SecurityKeyRequest("ch1", "example.test", "https://rcm.example.test", [], "required", 60000);
        var asked = Assert.Throws<ApiTotpRequiredException>(() => store.Login(FakeApiServer.Account, FakeApiServer.Password));
        Assert.Equal(("ch1", false), (asked.Key!.Challenge, asked.TotpAllowed));
        // The fake server accepts a signature over the challenge it issued.
        store.Login(FakeApiServer.Account, FakeApiServer.Password, key: new SecurityKeyAssertion("id", "{}", "ad", "signed:ch1"));
        Assert.True(store.IsLoggedIn);

        // A relying party or origin that isn't this server's is refused before any key is touched.
        server.KeyRequest = server.KeyRequest with { RpId = "evil.test" };
        // The refusal is an auth error and not a prompt for a key.
        Assert.IsNotType<ApiTotpRequiredException>(Assert.ThrowsAny<ApiAuthException>(() => store.Login(FakeApiServer.Account, FakeApiServer.Password)));
    }

    /// <summary>
    /// The RP id must be the host or a parent domain of it, on a label boundary, and not a public
    /// suffix. IP addresses are refused. The origin must be https, have no path, and sit under the
    /// RP id. A null result from Check means trusted.
    /// </summary>
    [Theory]
    [InlineData("rcm.example.test", "example.test", "https://login.example.test", true)]
    [InlineData("rcm.example.test", "rcm.example.test", "https://rcm.example.test/", true)]
    [InlineData("localhost", "localhost", "https://localhost", true)]
    [InlineData("rcm.evilexample.test", "example.test", "https://example.test", false)]
    [InlineData("rcm.acme.com.pl", "com.pl", "https://acme.com.pl", false)]
    [InlineData("rcm.example.test", "test", "https://example.test", false)]
    [InlineData("10.0.0.5", "10.0.0.5", "https://10.0.0.5", false)]
    [InlineData("rcm.example.test", "example.test", "http://rcm.example.test", false)]
    [InlineData("rcm.example.test", "example.test", "https://rcm.example.test/login", false)]
    [InlineData("rcm.example.test", "example.test", "https://other.test", false)]
    public void SecurityKeyTrustMatchesRelyingPartyAndOriginToTheServer(string host, string rpId, string origin, bool trusted)
        => Assert.Equal(trusted, SecurityKeyTrust.Check(host, rpId, origin) is null);

    [Fact]
    public void EntraLoginChecksTheDeploymentSignatureAndRefreshesTheTokenOnExpiry()
    {
        var (store, server) = Connect();
        server.Methods["GetSetting"] = _ => FakeApiServer.Ok("value");
        Assert.Equal("jan@acme.example", store.LoginEntra(server.EntraToken).Login);
        // An Entra login also gives the client a 32-byte data key.
        Assert.Equal(32, store.EntraDataKey!.Length);
        Assert.Equal("value", store.GetSetting("k"));

        // Expired: the session comes back through a fresh token, not a password.
        server.ExpireSessions();
        server.EntraToken = "entra-token-2";
        // The silent, non-interactive request gets the fresh token, so the session comes back
        // without a prompt.
        store.EntraTokenProvider = interactive => interactive ? null : "entra-token-2";
        Assert.Equal("value", store.GetSetting("k"));
        Assert.Equal(2, server.Logins);

        // A server that can't sign as the advertised deployment is refused.
        var (other, impostor) = Connect();
        // A fresh P-256 key stands in for a server that lacks the deployment's signing key.
        impostor.SigningIdentity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<ApiAuthException>(() => other.LoginEntra(impostor.EntraToken));
        // A token the fake server doesn't know is refused as well.
        Assert.Throws<ApiAuthException>(() => other.LoginEntra("stolen"));
        // The domain suffix of the login is compared without regard to case.
        Assert.True(EntraCrypto.IsEntraLogin("Jan@ACME.example", ["@acme.example"]));
        // Here the login has nothing before the @ and the domain is listed without one, and the
        // pair doesn't match.
        Assert.False(EntraCrypto.IsEntraLogin("@acme.example", ["acme.example"]));
    }

    [Fact]
    public void EventChannelPollsSealedBatchesFromItsBookmark()
    {
        var (store, server) = ChannelTests.SignedIn();
        // The channel opens with bookmark 1, so event 1 is skipped and Seq ends at 3.
        server.Methods["OpenEventChannel"] = _ => FakeApiServer.Ok(new EventChannelInfo(server.LastSid!, 1));
        server.Queued.AddRange([new ServerEvent(1, "old", "t"), new ServerEvent(2, "access.request", "t", FromLogin: "ewa"), new ServerEvent(3, "nodes", "t")]);

        var events = store.OpenEvents();
        Assert.Equal(["access.request", "nodes"], events.Poll(CancellationToken.None).Select(e => e.Type));
        Assert.Equal(3, events.Seq);
        // Nothing new arrived, so the poll returns nothing and Seq stays at 3.
        Assert.Empty(events.Poll(CancellationToken.None));

        // A reply that fails to open leaves the bookmark where it was.
        server.Queued.Add(new ServerEvent(4, "nodes", "t"));
        server.TamperReplies = true;
        Assert.ThrowsAny<CryptographicException>(() => events.Poll(CancellationToken.None));
        // Seq stays at 3, so event 4 is asked for again on the next poll.
        Assert.Equal(3, events.Seq);
        server.ExpireSessions();
        // On the event channel an expired session surfaces as UnauthorizedAccessException.
        Assert.Throws<UnauthorizedAccessException>(() => events.Poll(CancellationToken.None));
    }

    [Fact]
    public void UpdateDownloadKeepsOnlyASignedFileWithTheAnnouncedHash()
    {
        var installer = "MZ installer bytes"u8.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(installer));
        var port = NetworkRelayTests.FreePort();
        using var web = new System.Net.HttpListener();
        web.Prefixes.Add($"http://localhost:{port}/api/update/");
        web.Start();
        // Answers every request under /api/update/ with the same installer bytes. The loop is left
        // running.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await web.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(installer);
                context.Response.Close();
            }
        });
        using var store = new ApiConnectionStore($"http://localhost:{port}", new FakeApiServer());
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var folder = Directory.CreateTempSubdirectory("rcm-update-");
        var target = Path.Combine(folder.FullName, "setup.exe");
        // The signature covers the file name, version and hash of the installer.
        var signed = new ClientUpdateInfo("9.0.0", hash, installer.Length, UpdateSignature.Sign(publisher, "RDPConnManager.exe", "9.0.0", hash));

        // Signed by a key other than the publisher's: refused and removed.
        Assert.ThrowsAny<CryptographicException>(() => store.DownloadUpdate(signed, target, null, CancellationToken.None));
        Assert.False(File.Exists(target));
        // A different announced hash is refused too, and the file is again removed.
        Assert.ThrowsAny<CryptographicException>(() => store.DownloadUpdate(signed with { Sha256 = new string('0', 64) }, target, null, CancellationToken.None));
        Assert.False(File.Exists(target));

        // Trusts the test key for this one download only, and the finally block resets it so other
        // tests see the default.
        UpdateSignature.TestPublisherKey = Convert.ToBase64String(publisher.ExportSubjectPublicKeyInfo());
        try { store.DownloadUpdate(signed, target, null, CancellationToken.None); }
        finally { UpdateSignature.TestPublisherKey = null; }
        Assert.Equal(installer, File.ReadAllBytes(target));
        folder.Delete(true);
    }

    [Fact]
    public void ServerErrorKindsMapToTheirExceptions()
    {
        var (store, server) = ChannelTests.SignedIn();
        // A failure of kind "forbidden" that carries a localization code.
        server.Methods["GetSetting"] = _ => new RpcResult(false, null, "no", "forbidden", null, "server.errors.forbidden");

        Assert.Equal("server.errors.forbidden", Assert.Throws<ApiForbiddenException>(() => store.GetSetting("k")).Code);
        // GetUsers has no handler on the fake server, which yields an unknown-method error.
        Assert.True(ApiErrors.IsUnknownMethod(Assert.ThrowsAny<Exception>(() => store.GetUsers())));
    }

    /// <summary>
    /// Compared with this client, a higher protocol or schema, or a minimum client version above
    /// it, means the client must update. An old server version or a lower protocol means the server
    /// must update.
    /// </summary>
    [Theory]
    [InlineData("6.3.0", 2, 8, "6.0.0", true)]
    [InlineData("6.3.0", 1, 8, "99.0.0", true)]
    [InlineData("6.3.0", 1, 9, "6.0.0", true)]
    [InlineData("1.0.0", 1, 8, "6.0.0", false)]
    [InlineData("6.3.0", 0, 8, "6.0.0", false)]
    public void IncompatibleServersAreRefusedNamingTheSideToUpdate(string version, int protocol, int schema, string minClient, bool updateClient)
    {
        var info = new ServerInfo("fake", version, protocol, false, schema, minClient);
        Assert.Equal(updateClient, Assert.Throws<VersionMismatchException>(() => ApiConnectionStore.CheckCompatibility(info)).ClientTooOld);
    }

    [Fact]
    public void UpgradeRequiredAndRateLimitAnswersAreReportedAsSuch()
    {
        var (store, server) = Connect();
        server.ForcedStatus = System.Net.HttpStatusCode.UpgradeRequired;
        var tooOld = Assert.Throws<VersionMismatchException>(() => store.EnsureSchema());
        // A 426 answer means the client is too old, and the message comes from the fake server's
        // body.
        Assert.Equal((true, "forced 426"), (tooOld.ClientTooOld, tooOld.Message));

        server.ForcedStatus = System.Net.HttpStatusCode.TooManyRequests;
        // 429 on login is reported as an authentication failure.
        Assert.Throws<ApiAuthException>(() => store.Login(FakeApiServer.Account, FakeApiServer.Password));
        server.ForcedStatus = System.Net.HttpStatusCode.InternalServerError;
        // Other error statuses keep the server's text in the exception message.
        Assert.Contains("forced 500", Assert.Throws<InvalidOperationException>(() => store.GetInfo()).Message);
    }

    [Fact]
    public void PlainHttpIsAcceptedOnlyForLoopback()
    {
        // Only https is accepted, except for loopback, which may use plain http.
        Assert.Throws<ArgumentException>(() => new ApiConnectionStore("http://rcm.example.test"));
        Assert.Throws<ArgumentException>(() => new ApiConnectionStore("ftp://rcm.example.test"));
        using var local = new ApiConnectionStore("http://localhost:5000");
        // The profile key is "api:" followed by the server URL.
        Assert.Equal("api:http://localhost:5000", local.ProfileKey);
    }
}
