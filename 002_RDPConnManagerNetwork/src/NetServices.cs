using System;
using System.Collections.Generic;
using System.Net;
using RDPConnManager.Models;

namespace RDPConnManager.Network
{
    /// <summary>Podłączanie klientów do sieci.</summary>
    public interface IClientNetApi
    {
        ClientNetAttachment Attach(string nodeId, string mode, string? otp);
        ClientNetAttachment? Status(string id);
        void Detach(string id);
        ClientNetCheatSheet CheatSheet(string nodeId);
        NetTicket Ticket(string id);
    }

    /// <summary>
    /// Działanie na systemie gospodarza: wirtualny interfejs warstwy 3,
    /// adresy i trasy.
    /// </summary>
    public interface INetPlatform
    {
        IPacketInterface OpenInterface();
        void SetAddress(IPAddress address);
        void RemoveAddress(IPAddress address);
        void AddRoute(IPNetwork network);
        void RemoveRoute(IPNetwork network);
        void SetMtu(int mtu);
        IReadOnlyCollection<IPAddress> Resolve(string host);
    }

    /// <summary>Pojedynczy interfejs warstwy 3 (protokół IP) – adapter Wintun.</summary>
    public interface IPacketInterface : IDisposable
    {
        /// <summary>Czeka do <paramref name="timeoutMs"/> na pakiet; wynik = długość, 0 = brak w czasie, -1 = koniec interfejsu.</summary>
        int Read(byte[] buffer, int timeoutMs);
        /// <summary>Wstrzykuje pakiet do systemu.</summary>
        void Write(ReadOnlySpan<byte> packet);
    }

    /// <summary>Klient usługi przez potok.</summary>
    public interface INetServiceClient
    {
        System.Threading.Tasks.Task<NetPipeResponse> SendAsync(NetPipeRequest request,
            System.Threading.CancellationToken cancel = default);

        /// <summary>Tani sprawdzian: czy usługa działa.</summary>
        System.Threading.Tasks.Task<NetPipeResponse?> HelloAsync(System.Threading.CancellationToken cancel = default);
    }
}
