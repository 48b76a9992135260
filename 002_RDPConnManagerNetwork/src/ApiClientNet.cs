/*
 * Adapts ApiConnectionStore to IClientNetApi. Each member forwards to one store call, and Ticket
 * turns the store's relay preparation into a NetTicket.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Network;

/// <summary>
/// 服务端 API 的 Core/Network 端实现；当前取 <see cref="ApiConnectionStore"/>，
/// 因为隧道接入状态与票据准备都在那里。其它传输层可各自直接实现。
/// </summary>
public sealed class ApiClientNet : IClientNetApi
{
    private readonly ApiConnectionStore api;

    public ApiClientNet(ApiConnectionStore api) => this.api = api;

    /// <summary>
    /// Exposes the wrapped store for callers that need more than the interface offers.
    /// </summary>
    public ApiConnectionStore Store => api;

    public ClientNetAttachment Attach(string nodeId, string mode, string? otp)
        => api.ClientNetAttach(nodeId, mode, otp);

    public ClientNetAttachment Status(string id) => api.ClientNetStatus(id);

    public void Detach(string id) => api.ClientNetDetach(id);

    public ClientNetCheatSheet CheatSheet(string nodeId) => api.ClientNetCheatSheet(nodeId);

    public NetTicket Ticket(string id)
    {
        // The up and down values come back as byte arrays and are Base64-encoded, so the ticket
        // carries only strings, with the URL as text.
        var (url, up, down) = api.PrepareNetRelay(id);
        return new NetTicket
        {
            Url = url.ToString(),
            Up = System.Convert.ToBase64String(up),
            Down = System.Convert.ToBase64String(down)
        };
    }
}
