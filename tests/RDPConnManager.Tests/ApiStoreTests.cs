using System.Security.Cryptography;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Tests;

public class ApiStoreTests
{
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
        server.Methods["LoadAllIfChanged"] = args => FakeApiServer.Ok(!args.TryGetProperty("tree", out _)
            ? new TreeSnapshot("s1", [node]) : new TreeSnapshot("s1", null!));
        server.Methods["Upsert"] = args =>
        {
            sent.Add(args.GetProperty("node").GetProperty("host").GetString()!);
            return new RpcResult(false, null, null, "concurrency", new ConcurrencyInfo("ewa", "2026-01-01T10:00:00Z", false));
        };

        store.EnsureSchema();
        var user = store.Login(" Admin ", FakeApiServer.Password);
        Assert.Equal((FakeApiServer.Account, true), (user.Login, store.IsLoggedIn));

        var first = store.LoadAll();
        first[0].Host = "edited locally";
        // The second load sends the stamp and gets "unchanged": the cache is served, not the caller's edit.
        Assert.Equal("dc01", store.LoadAll().Single().Host);

        first[0].Host = "dc02";
        var conflict = Assert.Throws<ConcurrencyException>(() => store.Upsert(first[0]));
        Assert.Equal(("ewa", false), (conflict.ModifiedBy, conflict.Deleted));
        Assert.Equal(["dc02"], sent);
        Assert.Equal(["LoadAllIfChanged", "LoadAllIfChanged", "Upsert"], server.Calls);
    }

    [Fact]
    public void WrongPasswordAndAServerWithoutTheKeyAreRefused()
    {
        var (store, server) = Connect();
        Assert.True(Assert.Throws<ApiAuthException>(() => store.Login(FakeApiServer.Account, "wrong")).PasswordRejected);

        server.RequireCode = true;
        Assert.Throws<ApiTotpRequiredException>(() => store.Login(FakeApiServer.Account, FakeApiServer.Password));
        store.Login(FakeApiServer.Account, FakeApiServer.Password, "123456");

        // An impostor that accepts any proof still can't prove it knows the key.
        var (other, impostor) = Connect();
        impostor.ForgeServerProof = true;
        Assert.Throws<ApiAuthException>(() => other.Login(FakeApiServer.Account, FakeApiServer.Password));
        Assert.False(other.IsLoggedIn);
        Assert.Throws<InvalidOperationException>(() => other.LoadAll());
    }

    [Fact]
    public void TamperedReplyIsRejected()
    {
        var (store, server) = Connect();
        server.Methods["GetSetting"] = _ => FakeApiServer.Ok("value");
        store.Login(FakeApiServer.Account, FakeApiServer.Password);
        Assert.Equal("value", store.GetSetting("k"));

        server.TamperReplies = true;
        Assert.ThrowsAny<CryptographicException>(() => store.GetSetting("k"));
    }

    [Fact]
    public void ExpiredSessionSignsInAgainOnceAndRetries()
    {
        var (store, server) = Connect();
        server.Methods["GetSetting"] = _ => FakeApiServer.Ok("value");
        store.Login(FakeApiServer.Account, FakeApiServer.Password);

        server.ExpireSessions();
        Assert.Equal("value", store.GetSetting("k"));
        Assert.Equal(2, server.Logins);

        // A relogin that now needs a code, with no one to ask, surfaces as an expired session.
        server.ExpireSessions();
        server.RequireCode = true;
        Assert.Throws<InvalidOperationException>(() => store.GetSetting("k"));
        store.ReloginCodeProvider = _ => "123456";
        Assert.Equal("value", store.GetSetting("k"));

        store.Logout();
        Assert.Throws<InvalidOperationException>(() => store.GetSetting("k"));
    }

    [Fact]
    public void ServerErrorKindsMapToTheirExceptions()
    {
        var (store, server) = Connect();
        server.Methods["GetSetting"] = _ => new RpcResult(false, null, "no", "forbidden", null, "server.errors.forbidden");
        store.Login(FakeApiServer.Account, FakeApiServer.Password);

        Assert.Equal("server.errors.forbidden", Assert.Throws<ApiForbiddenException>(() => store.GetSetting("k")).Code);
        Assert.True(ApiErrors.IsUnknownMethod(Assert.ThrowsAny<Exception>(() => store.GetUsers())));
    }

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
    public void PlainHttpIsAcceptedOnlyForLoopback()
    {
        Assert.Throws<ArgumentException>(() => new ApiConnectionStore("http://rcm.example.test"));
        Assert.Throws<ArgumentException>(() => new ApiConnectionStore("ftp://rcm.example.test"));
        using var local = new ApiConnectionStore("http://localhost:5000");
        Assert.Equal("api:http://localhost:5000", local.ProfileKey);
    }
}
