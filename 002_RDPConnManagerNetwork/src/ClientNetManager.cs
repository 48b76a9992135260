/*
 * Manages client-side network attachments for tunnels. It asks the server API for an attachment
 * and hands it, with a relay ticket, to the local network service. It keeps a list of entries that
 * merges the server's state with the service's local state. ConnectAsync checks the service and
 * its version, attaches, then waits for the entry to reach "up". A timer started on the first
 * connect calls RefreshAsync every PollInterval to update or close entries, and DisconnectAsync
 * detaches on both sides and stops the timer once the list is empty.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RDPConnManager.Data.Api;
using RDPConnManager.Link;
using RDPConnManager.Link.ClientNet;
using RDPConnManager.Models;

namespace RDPConnManager.Network;

public sealed class ClientNetServiceMissingException : InvalidOperationException
{
    /// <summary>
    /// Thrown by EnsureServiceAsync when the service's hello returns null.
    /// </summary>
    public ClientNetServiceMissingException() : base(L.T("tunnels.clientNet.serviceMissing")) { }
}

public sealed class ClientNetServiceOutdatedException : InvalidOperationException
{
    /// <summary>
    /// Holds the version string the service reported; set by EnsureServiceAsync when it differs
    /// from Versions.CurrentText.
    /// </summary>
    public string Version { get; init; } = "";
}

/// <summary>本机已接另一台先牌的隧道相关服务 —— <c>owner</c>。</summary>
public sealed class ClientNetOwnerException : InvalidOperationException
{
    /// <summary>
    /// Thrown by SendAttachAsync when the service refuses with code "owner".
    /// </summary>
    public ClientNetOwnerException() : base(L.T("tunnels.clientNet.serviceOwner")) { }
}

/// <summary>一条本机端正在管理的客户端侧网络连接。</summary>
public sealed class ClientNetEntry
{
    /// <summary>
    /// Latest server snapshot; RefreshAsync replaces it on every poll where the status call returns
    /// a snapshot that is neither rejected nor closed.
    /// </summary>
    public required ClientNetAttachment Server { get; set; }

    /// <summary>服务报出的本机状态 —— <c>connecting</c> / <c>up</c> / <c>dropped</c> / <c>closed</c>。</summary>
    public string LocalState { get; set; } = "connecting";

    public string? Error { get; set; }

    /// <summary>
    /// Counters copied from the service's report in RefreshAsync; they stay zero until the service
    /// lists this attachment.
    /// </summary>
    public long BytesUp { get; set; }
    public long BytesDown { get; set; }
    public long Dropped { get; set; }

    /// <summary>
    /// Mapped-to-real network pairs built by MapOf from the server ranges; HintFor translates
    /// addresses through it.
    /// </summary>
    public List<(IPNetwork Mapped, IPNetwork Real)> Map { get; set; } = new();
}

/// <summary>
/// 客户端侧网络：把服务下发的客户端视角放进系统服务并接上去。
/// 管理器是 <see cref="ClientNetAttachment"/> 官方状态与本机 <c>client</c> 状态的
/// 唯一拼合点，并在接入时核对
/// "服务连得上 / 版本是否一致 / 适配器搭符合预期 / 接入成功" 四件事
/// （对应 §4.3.5），给出明确错误而不是沉默。
/// </summary>
public sealed class ClientNetManager : IDisposable
{
    private readonly IClientNetApi _api;
    private readonly INetServiceClient _service;
    /// <summary>
    /// Guarded by lock(_entries); readers go through Entries, which hands out a copy.
    /// </summary>
    private readonly List<ClientNetEntry> _entries = new();
    /// <summary>
    /// Serializes RefreshAsync runs, together with _refreshing, so a tick that arrives during a
    /// refresh returns instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Created by the first ConnectAsync and disposed when the list empties.
    /// </summary>
    private System.Threading.Timer? _timer;
    private int _refreshing;

    /// <summary>断开长连接后的容忍窗口，之后清理残留（§4.3.4）。</summary>
    public TimeSpan TunnelTimeout { get; set; } = TimeSpan.FromSeconds(150);

    /// <summary>轮询本机服务与服务端状态的间隔。</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(1500);

    public ClientNetManager(IClientNetApi api, INetServiceClient service)
    { _api = api; _service = service; }

    public event Action? Changed;
    public event Action<ClientNetEntry, string>? Closed;

    public IReadOnlyList<ClientNetEntry> Entries
    {
        // Returns a copy so callers, including RefreshAsync, can iterate while DisconnectAsync
        // removes entries.
        get { lock (_entries) { return _entries.ToList(); } }
    }

    public bool IsConnected(string tunnelId) => Entries.Any(e => e.Server.TunnelId == tunnelId);

    /// <summary>确认服务在线，并完成四件事中的前两件。</summary>
    public async Task EnsureServiceAsync(CancellationToken cancel = default)
    {
        var info = await _service.HelloAsync(cancel)
                   ?? throw new ClientNetServiceMissingException();
        // Exact string comparison: any difference, older or newer, counts as outdated.
        if (info.Version != Versions.CurrentText)
            throw new ClientNetServiceOutdatedException { Version = info.Version };
    }

    /// <summary>
    /// 申请并接入一条隧道的网络。适配器成功并非网络成功：等到本机服务
    /// 报告已接通，才算接通。
    /// </summary>
    public async Task<ClientNetEntry> ConnectAsync(string nodeId, string mode, string? otp,
        IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        await EnsureServiceAsync(cancel);
        ClientNetAttachment attachment;
        try
        {
            attachment = await Task.Run(() => _api.Attach(nodeId, mode, otp), cancel);
        }
        catch (Exception ex) when (ex.Message == "CLIENTNET_CONFLICT")
        {
            // §01 互斥：占用占满顺带建好这台的隧道；刷新官方状态,
            // 即可沿用通知进度与并存规则。
            _ = RefreshAsync();
            // The refresh is started without awaiting so tracked entries pick up the server's
            // current state, and the original exception still reaches the caller.
            throw;
        }

        var entry = new ClientNetEntry { Server = attachment, Map = MapOf(attachment) };
        lock (_entries)
        {
            // Drops any stale entry with the same attachment id or the same tunnel, keeping at
            // most one entry per tunnel.
            _entries.RemoveAll(e => e.Server.Id == attachment.Id || e.Server.TunnelId == attachment.TunnelId);
            _entries.Add(entry);
        }
        // ??= keeps a single timer across connects; each tick discards the refresh task it starts.
        _timer ??= new System.Threading.Timer(_ => _ = RefreshAsync(), null, PollInterval, PollInterval);

        try
        {
            // 先向服务端持有的新连接发送 attach，再按《协议》§4.4 等待 ready。
            await SendAttachAsync(entry, cancel);

            // Checks come about every 1.4 s plus the status call. With instant calls the loop
            // makes at most about eight status polls, then throws at roughly 11.2 s.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // The loop never sets LocalState itself. It ends only when SendAttachAsync or a
            // concurrent RefreshAsync sets the state to "up".
            while (entry.LocalState != "up")
            {
                progress?.Report(L.T("tunnels.clientNet.connecting"));
                if (DateTime.UtcNow >= deadline)
                    throw new InvalidOperationException(L.T("tunnels.clientNet.connectTimeout"));
                await Task.Delay(1400, cancel);

                var id = attachment.Id;
                // This poll only detects server-side failure; a null snapshot or any other state
                // keeps the loop waiting.
                var snapshot = await Task.Run(() => _api.Status(id), cancel);
                switch (snapshot?.State)
                {
                    case "rejected":
                        throw new InvalidOperationException(
                            L.F("tunnels.clientNet.sendFailed", ("error", snapshot.Message ?? "error")));
                    case "closed":
                        throw new InvalidOperationException(L.T("tunnels.clientNet.connectTimeout"));
                }
            }
        }
        catch
        {
            // Any failure, including cancellation, removes the entry and asks the service and the
            // server to detach. The detaches get no token so they still run after cancellation.
            // Their errors are swallowed so the original exception propagates.
            lock (_entries) _entries.Remove(entry);
            var id = attachment.Id;
            try { await SendDetachAsync(id); } catch { }
            try { await Task.Run(() => _api.Detach(id)); } catch { }
            throw;
        }
        return entry;
    }

    /// <summary>
    /// Skips ranges without a mapped network and pairs where either side fails to parse, so Map may
    /// hold fewer pairs than Ranges.
    /// </summary>
    private static List<(IPNetwork, IPNetwork)> MapOf(ClientNetAttachment a)
        => a.Ranges.Where(r => r.Mapped != null)
                   .Select(r => (Mapped: ClientNetMap.ParseNetwork(r.Mapped), Real: ClientNetMap.ParseNetwork(r.Real)))
                   .Where(p => p.Mapped != null && p.Real != null)
                   .Select(p => (p.Mapped!.Value, p.Real!.Value)).ToList();

    private async Task SendAttachAsync(ClientNetEntry entry, CancellationToken cancel)
    {
        var attachment = entry.Server;
        // A relay ticket is fetched for each attach and carried inside the attach request.
        var ticket = await Task.Run(() => _api.Ticket(attachment.Id), cancel);
        var response = await _service.SendAsync(new NetPipeRequest
        {
            Op = "attach",
            Attach = new NetAttachSpec
            {
                Id = attachment.Id,
                ClientName = attachment.ClientName,
                Ticket = ticket,
                Address = attachment.TechnicianAddress,
                Routes = attachment.Routes,
                Mtu = attachment.Mtu
            }
        }, cancel);
        // Codes other than owner and adapter, such as collision or exists, get the generic refusal
        // message.
        if (!response.Ok)
        {
            // owner / adapter / collision / exists 都属于 §4.3.5 里不可静默忽略的失败
            Exception toThrow = response.Code switch
            {
                "owner" => new ClientNetOwnerException(),
                "adapter" => new InvalidOperationException(
                    L.F("tunnels.clientNet.adapterFailed", ("error", response.Error ?? ""))),
                _ => new InvalidOperationException(
                    L.F("tunnels.clientNet.serviceRefused", ("error", response.Error ?? "")))
            };
            throw toThrow;
        }
        // If the response does not list this attachment, the state falls back to "connecting" and
        // ConnectAsync keeps waiting.
        entry.LocalState = response.Attachments?.FirstOrDefault(s => s.Id == attachment.Id)?.State ?? "connecting";
    }

    /// <summary>
    /// 断开一条：向服务发指令，再通知服务端拆掉会话（§11.9）。
    /// </summary>
    public async Task DisconnectAsync(string id)
    {
        // Unknown ids return without contacting the service or the server.
        var entry = Entries.FirstOrDefault(e => e.Server.Id == id);
        if (entry == null) return;
        try
        {
            // Service errors are ignored except cancellation, which propagates and skips the
            // server detach and the removal.
            await SendDetachAsync(id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        // Server-side detach failures are swallowed, and the entry is removed regardless.
        try { await Task.Run(() => _api.Detach(id)); } catch { }
        lock (_entries) _entries.Remove(entry);
        if (_entries.Count == 0) { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>
    /// Detach carries only the id, with empty name and ticket fields, and ignores cancellation so
    /// cleanup paths still reach the service.
    /// </summary>
    private Task SendDetachAsync(string id) => _service.SendAsync(new NetPipeRequest
    {
        Op = "detach",
        Attach = new NetAttachSpec { Id = id, ClientName = "" },
        Ticket = new NetTicket { Url = "", Up = "", Down = "" }
    }, CancellationToken.None);

    public async Task DisconnectAllAsync()
    {
        // The loop runs over a copy, so removals do not disturb it; the listed exception types are
        // skipped per entry, so one failure does not stop the rest.
        foreach (var e in Entries)
        {
            try { await DisconnectAsync(e.Server.Id); }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                           or System.Net.Http.HttpRequestException or IOException) { }
        }
        // The timer is disposed even if entries remain after skipped failures.
        _timer?.Dispose(); _timer = null;
    }

    public async Task RefreshAsync()
    {
        // Exchange returns the old flag; 1 means another refresh is running, so this call returns
        // at once.
        if (System.Threading.Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        await _gate.WaitAsync();
        try
        {
            // With no entries, nothing is polled and Changed is not raised.
            if (Entries.Count == 0) return;
            // One hello per refresh supplies local states for all entries; a null response makes
            // every local lookup null.
            var response = await _service.HelloAsync();

            foreach (var entry in Entries)
            {
                var local = response?.Attachments?.FirstOrDefault(s => s.Id == entry.Server.Id);
                ClientNetAttachment? snapshot;
                try
                {
                    var id = entry.Server.Id;
                    // A throwing status call is treated like a lost snapshot, which closes the
                    // entry below.
                    snapshot = await Task.Run(() => _api.Status(id));
                }
                catch { snapshot = null; }

                // Example: if the server reports "up" but the service reports "closed", the entry
                // is disconnected and Closed gets the generic service-closed text, because "up"
                // matches neither named case.
                if (snapshot == null || snapshot.State is "rejected" or "closed" || local?.State == "closed")
                {
                    await DisconnectAsync(entry.Server.Id);
                    var reason = snapshot == null
                        ? L.T("tunnels.clientNet.serviceStateLost")
                        : snapshot.State switch
                        {
                            "rejected" => snapshot.Message ?? L.T("tunnels.autoStart.status.rejected"),
                            "closed" => snapshot.Message ?? L.T("tunnels.autoStart.status.closed"),
                            _ => L.T("tunnels.clientNet.serviceClosed")
                        };
                    Closed?.Invoke(entry, reason);
                    continue;
                }

                // The entry adopts the snapshot and rebuilds Map. A missing local report resets
                // LocalState to "connecting" but keeps the previous error and counters.
                entry.Server = snapshot;
                entry.Map = MapOf(snapshot);
                entry.LocalState = local?.State ?? "connecting";
                if (local is not null)
                    (entry.Error, entry.BytesUp, entry.BytesDown, entry.Dropped) =
                        (local.Error, local.BytesUp, local.BytesDown, local.Dropped);
            }
            // Raised once after all entries, even when some were closed in this pass.
            Changed?.Invoke();
        }
        finally
        {
            _gate.Release();
            // The flag is cleared after the gate is released, so the next tick can start a new
            // refresh.
            System.Threading.Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    /// <summary>
    /// 远程桌面客户端在已接入网络时，是否确实在用这一条
    /// （§4.3.1 与排障清单 §9 都强调须区分纯局域网与正确映射）。
    /// 返回真实原生地址（原生模式时）或映射前缀地址。
    /// </summary>
    public string? HintFor(string tunnelId, string realAddress)
    {
        // Only IPv4 literals are handled; host names, IPv6 or unparsable text give null.
        if (!IPAddress.TryParse(realAddress, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return null;
        var entry = Entries.FirstOrDefault(e => e.Server.TunnelId == tunnelId);
        if (entry == null) return null;

        // In "original" mode the real address is returned unchanged if any server route contains
        // it, otherwise null; routes that fail to parse are ignored.
        if (entry.Server.Mode == "original")
        {
            // 原生模式不要求映射，直接地址即可；若落在本机子网里会与局域网冲突，由服务端/会话另判
            var nets = entry.Server.Routes.Select(ClientNetMap.ParseNetwork).ToList();
            return nets.Any(n => n != null && n.Value.Contains(ip)) ? ip.ToString() : null;
        }
        // Other modes translate through the entry's mapped/real pairs and give null when ToMapped
        // finds no match.
        var mapped = ClientNetMap.ToMapped(ip, entry.Map);
        return mapped?.ToString();
    }

    /// <summary>本机全部启用网卡的 IPv4 网段，已规范化、去掉环回。</summary>
    public static List<IPNetwork> LocalNetworks()
    {
        var result = new List<IPNetwork>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.Name == "RDPConnManager") continue; // 自家适配器不算进来
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var prefix = unicast.PrefixLength;
                // Prefix lengths outside 1 to 32 are skipped before building the network.
                if (prefix is <= 0 or > 32) continue;
                result.Add(ClientNetMap.Normalize(new IPNetwork(unicast.Address, unicast.PrefixLength)));
            }
        }
        // Distinct collapses equal networks reported by several addresses or adapters.
        return result.Distinct().ToList();
    }

    /// <summary>客户端真实网段与本机网段的 CIDR 重叠（§5.2 第 5 项 —— 服务端实际上看不到这张表）。</summary>
    public static List<IPNetwork> Collisions(IEnumerable<string> realNetworks,
                                             IEnumerable<IPNetwork> local)
        => realNetworks.Select(ClientNetMap.ParseNetwork).OfType<IPNetwork>()
            .Where(n => local.Any(l => RDPConnManager.Link.Networks.Overlap(l, n))).ToList();

    /// <summary>
    /// Only stops polling; entries stay in the list and nothing is detached.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
