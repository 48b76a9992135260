using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RDPConnManager.Link;
using RDPConnManager.Link.ClientNet;

namespace RDPConnManager.Network;

/// <summary>
/// The service's work behind the pipe: one virtual interface, shared by the attachments of the one
/// account that owns it, each with its routes and its relay link.
/// </summary>
public sealed class NetService : IDisposable
{
    /// <summary>The program's version; the client insists on the same one.</summary>
    public static string Version => Versions.CurrentText;

    private sealed record Attached(EngineAttachment Engine, NetAttachmentLink Link, List<IPNetwork> Routes);

    private readonly INetPlatform _platform;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, Attached> _attached = new();
    private IPacketInterface? _interface;
    private NetEngine? _engine;
    private IPAddress? _address;
    private string? _owner;

    public NetService(INetPlatform platform, Action<string> log)
    {
        _platform = platform;
        _log = log;
    }

    /// <summary>
    /// Serves one request of <paramref name="requester"/> (the SID read from the pipe, null when it
    /// could not be read). Requests run one at a time.
    /// </summary>
    public async Task<NetPipeResponse> HandleAsync(NetPipeRequest request, string? requester)
    {
        await _gate.WaitAsync();
        try
        {
            // Only the owner of the interface may see or change its attachments.
            if (request.Op != "hello" && (requester is null || _owner is not null && _owner != requester))
                return Fail("owner", requester ?? "");
            return request.Op switch
            {
                "hello" => Ok(requester is not null && requester == _owner),
                "attach" => await AttachAsync(request.Attach, request.Ticket, requester!),
                "detach" => await DetachAsync(request.Attach?.Id),
                _ => Fail("op", request.Op)
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<NetPipeResponse> AttachAsync(NetAttachSpec? spec, NetTicket? ticket, string requester)
    {
        ticket = spec?.Ticket ?? ticket;
        if (spec is null || ticket is null || !IPAddress.TryParse(spec.Address, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
            return Fail("invalid", spec?.Address ?? "");
        var routes = spec.Routes.Select(ClientNetMap.ParseNetwork).OfType<IPNetwork>().ToList();
        // Two attachments claiming the same addresses would make routing depend on their order.
        var clash = _attached.Where(a => a.Key != spec.Id).SelectMany(a => a.Value.Routes)
            .Where(r => routes.Any(n => Networks.Overlap(r, n))).Select(r => r.ToString()).FirstOrDefault();
        if (clash is not null) return Fail("collision", clash);

        // Attaching an id again replaces it, with a new link for the new ticket.
        if (_attached.Remove(spec.Id, out var previous)) await StopAsync(previous);
        try
        {
            if (_engine is null)
            {
                _interface = _platform.OpenInterface();
                _engine = new NetEngine(_interface, IpPacket.ToUInt(address));
            }
            if (!address.Equals(_address))
            {
                if (_address is not null) _platform.RemoveAddress(_address);
                _platform.SetAddress(address);
                _address = address;
                _engine.Technician = IpPacket.ToUInt(address);
            }
            _platform.SetMtu(spec.Mtu);
            foreach (var route in routes) _platform.AddRoute(route);
        }
        catch (Exception ex) when (ex is ExternalException or TypeLoadException or IOException or InvalidOperationException)
        {
            _log("Adapter: " + ex.Message);
            if (_attached.Count == 0) Shutdown();
            return Fail("adapter", ex.Message);
        }

        var attachment = new EngineAttachment(spec.Id, routes);
        var link = new NetAttachmentLink(_engine, attachment);
        _engine.Add(attachment);
        link.Start(ticket);
        _attached[spec.Id] = new Attached(attachment, link, routes);
        _owner = requester;
        _log($"Attach {spec.Id} ({spec.ClientName}): {string.Join(", ", routes)}");
        return Ok(true);
    }

    private async Task<NetPipeResponse> DetachAsync(string? id)
    {
        if (id is not null && _attached.Remove(id, out var gone))
        {
            await StopAsync(gone);
            _log("Detach " + id);
        }
        if (_attached.Count == 0) Shutdown();
        return Ok(true);
    }

    /// <summary>Closes the attachment's link and takes it out of routing.</summary>
    private async Task StopAsync(Attached attached)
    {
        await attached.Link.StopAsync();
        _engine?.Remove(attached.Engine.Id);
        foreach (var route in attached.Routes) _platform.RemoveRoute(route);
    }

    /// <summary>The last attachment is gone: the interface is closed and the next account may own it.</summary>
    private void Shutdown()
    {
        _engine?.Dispose();
        _engine = null;
        if (_address is not null && _interface is not null)
        {
            try { _platform.RemoveAddress(_address); }
            catch (ExternalException ex) { _log("Adapter: " + ex.Message); }
        }
        _address = null;
        _interface?.Dispose();
        _interface = null;
        _owner = null;
    }

    private NetPipeResponse Ok(bool withAttachments) => new()
    {
        Ok = true,
        Version = Version,
        Attachments = withAttachments ? _attached.Select(p => State(p.Key, p.Value)).ToList() : new()
    };

    private static NetPipeAttachment State(string id, Attached attached) => new()
    {
        Id = id,
        State = attached.Link.State switch
        {
            "attached" => "up",
            "retrying" => "dropped",
            var state => state
        },
        Error = attached.Link.Error,
        BytesUp = Interlocked.Read(ref attached.Engine.BytesUp),
        BytesDown = Interlocked.Read(ref attached.Engine.BytesDown),
        Dropped = Interlocked.Read(ref attached.Engine.Dropped)
    };

    private static NetPipeResponse Fail(string code, string error) =>
        new() { Ok = false, Code = code, Error = error, Version = Version };

    public void Dispose()
    {
        Task.WhenAll(_attached.Values.Select(StopAsync)).Wait(TimeSpan.FromSeconds(10));
        _attached.Clear();
        Shutdown();
        _gate.Dispose();
    }
}
