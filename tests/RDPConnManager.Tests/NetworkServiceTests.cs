using System.Text;
using RDPConnManager.Network;

namespace RDPConnManager.Tests;

public class NetworkServiceTests
{
    /// <summary>
    /// The service ties the interface to the SID of the account that attached it.
    /// </summary>
    private const string Alice = "S-1-5-21-1-2-3-1001", Bob = "S-1-5-21-1-2-3-1002";

    private static NetPipeRequest Attach(string id, string address, params string[] routes) => new()
    {
        Op = "attach",
        Attach = new NetAttachSpec
        {
            Id = id, ClientName = "Client " + id, Address = address, Routes = [.. routes], Mtu = 1300,
            // No relay to reach: the link keeps retrying, which is all these tests need.
            Ticket = new NetTicket()
        }
    };

    [Fact]
    public async Task AttachBringsUpInterfaceAndDetachTearsItDown()
    {
        var platform = new FakePlatform();
        using var service = new NetService(platform, _ => { });

        var attached = await service.HandleAsync(Attach("a1", "100.127.0.2", "10.0.5.0/24"), Alice);
        Assert.True(attached.Ok);
        // Setup runs in order: address, then MTU, then routes.
        Assert.Equal(["address 100.127.0.2", "mtu 1300", "route 10.0.5.0/24"], platform.Calls);
        var hello = await service.HandleAsync(new NetPipeRequest { Op = "hello" }, Alice);
        Assert.Equal(NetService.Version, hello.Version);
        Assert.Equal("a1", Assert.Single(hello.Attachments!).Id);
        // Attachments are listed only to their owning account.
        Assert.Empty((await service.HandleAsync(new NetPipeRequest { Op = "hello" }, null)).Attachments!);

        // A detach needs only the id.
        var detached = await service.HandleAsync(new NetPipeRequest { Op = "detach", Attach = new NetAttachSpec { Id = "a1", ClientName = "" } }, Alice);
        Assert.True(detached.Ok);
        // Teardown reverses setup, removing routes before the address.
        Assert.Equal(["-route 10.0.5.0/24", "-address 100.127.0.2"], platform.Calls[^2..]);
        Assert.True(platform.Interface.Disposed);
        // With the interface released, another account may take it.
        Assert.True((await service.HandleAsync(Attach("b1", "100.127.0.3", "10.0.6.0/24"), Bob)).Ok);
    }

    [Fact]
    public async Task RequestsThatCannotBeServedSayWhy()
    {
        var platform = new FakePlatform();
        using var service = new NetService(platform, _ => { });
        Assert.True((await service.HandleAsync(Attach("a1", "100.127.0.2", "10.0.0.0/16"), Alice)).Ok);

        Assert.Equal("owner", (await service.HandleAsync(Attach("b1", "100.127.0.3", "10.9.0.0/16"), Bob)).Code);
        // A caller with no account is refused as well.
        Assert.Equal("owner", (await service.HandleAsync(Attach("b1", "100.127.0.3", "10.9.0.0/16"), null)).Code);
        Assert.Equal("collision", (await service.HandleAsync(Attach("a2", "100.127.0.2", "10.0.5.0/24"), Alice)).Code);
        // An IPv6 address is refused as invalid.
        Assert.Equal("invalid", (await service.HandleAsync(Attach("a2", "fe80::1", "10.9.0.0/16"), Alice)).Code);
        Assert.Equal("op", (await service.HandleAsync(new NetPipeRequest { Op = "format" }, Alice)).Code);

        var broken = new FakePlatform { FailOpen = true };
        using var other = new NetService(broken, _ => { });
        var refused = await other.HandleAsync(Attach("a1", "100.127.0.2", "10.0.0.0/16"), Alice);
        Assert.Equal("adapter", refused.Code);
        // When the adapter fails to open, no address or route is set.
        Assert.Empty(broken.Calls);
    }

    [Fact]
    public void OnlyTheServiceCommandsAreTaken()
    {
        Assert.False(NetCommands.TryRun([], out var none));
        // A command that is not the first argument is not taken.
        Assert.False(NetCommands.TryRun(["--minimized", "network-install"], out var other));
        Assert.Equal((0, 0), (none, other));
        // Taken in any case; away from Windows the service manager is missing, which is a failure code.
        Assert.True(NetCommands.TryRun(["Network-Uninstall"], out var code));
        Assert.NotEqual(0, code);
    }

    [Fact]
    public async Task PipeLinesAreJsonObjectsAndOverlongOnesAreRefused()
    {
        var stream = new MemoryStream();
        await NetPipe.WriteLineAsync(stream, new NetPipeRequest { Op = "hello" }, default);
        stream.Position = 0;
        // The line is camelCase JSON, and null members are written out.
        Assert.Equal("{\"op\":\"hello\",\"attach\":null,\"ticket\":null}", await NetPipe.ReadLineAsync(stream, default));
        // The end of the stream reads as null.
        Assert.Null(await NetPipe.ReadLineAsync(stream, default));

        // A line one character over MaxLine throws instead of being read without bound.
        var overlong = new MemoryStream(Encoding.UTF8.GetBytes(new string('x', NetPipe.MaxLine + 1) + "\n"));
        await Assert.ThrowsAsync<InvalidDataException>(() => NetPipe.ReadLineAsync(overlong, default));
    }
}
