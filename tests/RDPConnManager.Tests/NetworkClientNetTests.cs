using RDPConnManager.Models;
using RDPConnManager.Network;

namespace RDPConnManager.Tests;

/// <summary>The server's client-network calls, as <see cref="ApiClientNet"/> makes them.</summary>
internal sealed class FakeClientNetApi : IClientNetApi
{
    /// <summary>
    /// One mapped range and one real-only range, so hints can be checked for both.
    /// </summary>
    public ClientNetAttachment Attachment = new()
    {
        Id = "att1", TunnelId = "t1", ClientName = "Acme", Mode = ClientNetModes.Mapped, State = "connecting",
        TechnicianAddress = "100.127.0.2", Routes = ["10.0.5.0/24"], Mtu = 1300,
        Ranges = [new ClientNetRange { Real = "10.0.5.0/24", Mapped = "100.65.1.0/24" }, new ClientNetRange { Real = "10.0.9.0/24" }]
    };
    public NetTicket NetTicket = new() { Url = "ws://localhost/", Up = "", Down = "" };
    public readonly List<string> Detached = new();

    public ClientNetAttachment Attach(string nodeId, string mode, string? otp) => Attachment;
    public ClientNetAttachment? Status(string id) => Attachment;
    public void Detach(string id) { lock (Detached) Detached.Add(id); }
    public ClientNetCheatSheet CheatSheet(string nodeId) => new();
    public NetTicket Ticket(string id) => NetTicket;
}

/// <summary>The service as the pipe client presents it, answering from a function.</summary>
internal sealed class FakeNetService(Func<NetPipeRequest, NetPipeResponse?> answer) : INetServiceClient
{
    public readonly List<NetPipeRequest> Requests = new();

    public Task<NetPipeResponse> SendAsync(NetPipeRequest request, CancellationToken cancel = default)
    {
        lock (Requests) Requests.Add(request);
        // A null answer stands for a missing service; HelloAsync passes it through unrecorded.
        return Task.FromResult(answer(request)!);
    }

    public Task<NetPipeResponse?> HelloAsync(CancellationToken cancel = default) =>
        Task.FromResult(answer(new NetPipeRequest { Op = "hello" }));
}

public class NetworkClientNetTests
{
    /// <summary>
    /// The service at the current version, with the attachment up and 40 bytes sent.
    /// </summary>
    private static NetPipeResponse Up(string id = "att1") => new()
    {
        Ok = true, Version = Versions.CurrentText,
        Attachments = [new NetPipeAttachment { Id = id, State = "up", BytesUp = 40 }]
    };

    [Fact]
    public async Task ConnectHandsTheAttachmentToTheServiceAndDisconnectUndoesIt()
    {
        var api = new FakeClientNetApi();
        var service = new FakeNetService(_ => Up());
        using var manager = new ClientNetManager(api, service);

        var entry = await manager.ConnectAsync("node1", ClientNetModes.Mapped, null);

        // Hello is not recorded, so the attach is the only request.
        var spec = Assert.Single(service.Requests).Attach!;
        // The spec carries the attachment's address, MTU and routes, and the ticket fetched from
        // the server.
        Assert.Equal(("att1", "100.127.0.2", 1300, "10.0.5.0/24"), (spec.Id, spec.Address, spec.Mtu, Assert.Single(spec.Routes)));
        Assert.Same(api.NetTicket, spec.Ticket);
        Assert.Equal("up", entry.LocalState);
        Assert.True(manager.IsConnected("t1"));
        // Only the range with a mapped network is mapped.
        Assert.Equal("100.65.1.7", manager.HintFor("t1", "10.0.5.7"));
        Assert.Null(manager.HintFor("t1", "10.0.9.7"));
        // An unknown tunnel gives no hint.
        Assert.Null(manager.HintFor("t2", "10.0.5.7"));

        await manager.RefreshAsync();
        // Refresh copies the byte counters from the service.
        Assert.Equal(40, entry.BytesUp);

        await manager.DisconnectAsync("att1");
        // Disconnect detaches in the service and on the server and drops the entry.
        Assert.Equal("detach", service.Requests[^1].Op);
        Assert.Equal(["att1"], api.Detached);
        Assert.Empty(manager.Entries);
    }

    [Fact]
    public async Task OriginalModeHintsOnlyAddressesInsideTheRoutes()
    {
        var api = new FakeClientNetApi();
        api.Attachment.Mode = ClientNetModes.Original;
        using var manager = new ClientNetManager(api, new FakeNetService(_ => Up()));
        await manager.ConnectAsync("node1", ClientNetModes.Original, null);

        Assert.Equal("10.0.5.7", manager.HintFor("t1", "10.0.5.7"));
        Assert.Null(manager.HintFor("t1", "10.0.9.7"));
        // In original mode an address inside a route is returned unchanged; one outside, or an
        // IPv6 address, gives null.
        Assert.Null(manager.HintFor("t1", "fe80::1"));
    }

    [Fact]
    public async Task AServerSideCloseEndsTheEntryWithItsReason()
    {
        var api = new FakeClientNetApi();
        using var manager = new ClientNetManager(api, new FakeNetService(_ => Up()));
        await manager.ConnectAsync("node1", ClientNetModes.Mapped, null);
        string? reason = null;
        manager.Closed += (_, why) => reason = why;

        // A closed state from the server raises Closed with its message, removes the entry and
        // detaches on the server.
        api.Attachment = new ClientNetAttachment { Id = "att1", TunnelId = "t1", State = "closed", Message = "idle" };
        await manager.RefreshAsync();

        Assert.Equal("idle", reason);
        Assert.Empty(manager.Entries);
        Assert.Equal(["att1"], api.Detached);
    }

    [Fact]
    public async Task AMissingOutdatedOrRefusingServiceFailsTheConnect()
    {
        var api = new FakeClientNetApi();
        using var missing = new ClientNetManager(api, new FakeNetService(_ => null));
        // A null hello means no service and an older version means outdated; both fail before the
        // server attach, so nothing is detached.
        await Assert.ThrowsAsync<ClientNetServiceMissingException>(() => missing.ConnectAsync("node1", "mapped", null));

        using var outdated = new ClientNetManager(api, new FakeNetService(_ => new NetPipeResponse { Ok = true, Version = "1.0.0" }));
        Assert.Equal("1.0.0", (await Assert.ThrowsAsync<ClientNetServiceOutdatedException>(
            () => outdated.ConnectAsync("node1", "mapped", null))).Version);
        Assert.Empty(api.Detached);

        // Past the service check, a refusal detaches on the server again and leaves no entry.
        using var owned = new ClientNetManager(api, new FakeNetService(r => r.Op == "hello" ? Up() : new NetPipeResponse { Code = "owner" }));
        await Assert.ThrowsAsync<ClientNetOwnerException>(() => owned.ConnectAsync("node1", "mapped", null));
        Assert.Empty(owned.Entries);
        Assert.Equal(["att1"], api.Detached);

        using var adapter = new ClientNetManager(api, new FakeNetService(r => r.Op == "hello" ? Up() : new NetPipeResponse { Code = "adapter", Error = "driver" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.ConnectAsync("node1", "mapped", null));
    }

    [Fact]
    public async Task AServerRejectionEndsTheWaitForTheService()
    {
        var api = new FakeClientNetApi();
        // The service never reports the attachment, so the manager keeps asking the server.
        var service = new FakeNetService(_ => new NetPipeResponse { Ok = true, Version = Versions.CurrentText });
        // With a one-minute interval only the server's rejected state can end the wait within the
        // test.
        using var manager = new ClientNetManager(api, service)
        {
            PollInterval = TimeSpan.FromMinutes(1)
        };
        api.Attachment.State = "rejected";

        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.ConnectAsync("node1", "mapped", null));
        Assert.Empty(manager.Entries);
        Assert.Equal(["att1"], api.Detached);
        // The service, which took the attach, lets it go too.
        Assert.Equal(("detach", "att1"), (service.Requests[^1].Op, service.Requests[^1].Attach?.Id));
    }
}
