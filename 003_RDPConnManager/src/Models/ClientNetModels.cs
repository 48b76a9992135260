using System;
using System.Collections.Generic;

namespace RDPConnManager.Models;

/// <summary>Režimy adresace sítě klienta.</summary>
public static class ClientNetModes
{
    public const string Mapped = "mapped";
    public const string Original = "original";

    /// <summary>
    /// Matching is exact and case-sensitive; any other string, including one in different case, is
    /// rejected.
    /// </summary>
    public static bool IsValid(string mode) => mode is Mapped or Original;
}

/// <summary>Jeden rozsah sítě tunelu; přemapovaná adresa nemusí být vyplněná.</summary>
public sealed class ClientNetRange
{
    /// <summary>
    /// Null means the range has no remapped address, so only Real can be used.
    /// </summary>
    public string? Mapped { get; set; }
    public string Real { get; set; } = "";
}

/// <summary>
/// Připojení technika k síti klienta přes tunel, včetně stavu a statistik provozu.
/// </summary>
public sealed class ClientNetAttachment
{
    public string Id { get; set; } = "";
    public string TunnelId { get; set; } = "";
    public string TunnelName { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    /// <summary>mapped: hosté jsou dostupní na přemapovaných adresách; original: reálné adresy.</summary>
    public string Mode { get; set; } = ClientNetModes.Mapped;
    public string TechnicianAddress { get; set; } = "";
    public List<ClientNetRange> Ranges { get; set; } = [];
    public List<string> Routes { get; set; } = [];
    /// <summary>
    /// Default of 1380 bytes, smaller than a standard 1500-byte Ethernet frame, leaving room for
    /// tunnel overhead.
    /// </summary>
    public int Mtu { get; set; } = 1380;
    public string State { get; set; } = "";
    public string? Message { get; set; }
    public string? Reason { get; set; }
    public string? Login { get; set; }
    public bool Connected { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public long BytesUp { get; set; }
    public long BytesDown { get; set; }
    public long Dropped { get; set; }
    public int PacketsPerSecond { get; set; }
    public int KbitPerSecond { get; set; }
    public int IdleMinutes { get; set; }
}

/// <summary>Pojmenovaný host v síti klienta s reálnou a přemapovanou adresou.</summary>
public sealed class ClientNetHost
{
    public string NodeId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Real { get; set; } = "";
    /// <summary>
    /// Null when the host has no remapped address; Real still identifies it.
    /// </summary>
    public string? Mapped { get; set; }
    public int Port { get; set; }
}

/// <summary>Přehled rozsahů a hostů tunelu pro technika.</summary>
public sealed class ClientNetCheatSheet
{
    public string TunnelId { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string TunnelName { get; set; } = "";
    public List<ClientNetRange> Ranges { get; set; } = [];
    public List<ClientNetHost> Hosts { get; set; } = [];
    /// <summary>
    /// Null when there is nothing to report; otherwise a text describing what the cheat sheet
    /// cannot show.
    /// </summary>
    public string? Unsupported { get; set; }
}
