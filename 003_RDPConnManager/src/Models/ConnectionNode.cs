using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// One entry of the connection tree: a folder, a client or a connection. The RDP settings and the
/// client card are stored as JSON (<see cref="SettingsJson"/>, <see cref="ClientJson"/>) and read
/// through <see cref="Settings"/> and <see cref="Client"/>; <see cref="SyncJson"/> writes edits back.
/// </summary>
public sealed class ConnectionNode
{
    private RdpSettings? _settings;
    private ClientInfo? _client;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? ParentId { get; set; }
    public NodeKind Kind { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; } = 3389;
    public string? Username { get; set; }
    public string? Domain { get; set; }
    public string? PasswordEnc { get; set; }
    public bool InheritCredentials { get; set; } = true;
    public string? SettingsJson { get; set; }
    public string? Notes { get; set; }
    public string? ClientJson { get; set; }

    /// <summary>Optimistic-concurrency stamp; 0 for a node never saved.</summary>
    public int Version { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>Set by the server for a node the user sees but may not open.</summary>
    public bool Locked { get; set; }

    /// <summary>Folders and clients hold other nodes; only connections are opened.</summary>
    [JsonIgnore] public bool IsFolder => Kind != NodeKind.Connection;
    [JsonIgnore] public bool IsClient => Kind == NodeKind.Client;

    [JsonIgnore]
    public RdpSettings Settings
    {
        get => _settings ??= RdpSettings.FromJson(SettingsJson ?? "");
        set => _settings = value;
    }

    /// <summary>The client card; null for a node that is not a client and has none.</summary>
    [JsonIgnore]
    public ClientInfo? Client
    {
        get => _client ??= IsClient || ClientJson is not null ? ClientInfo.FromJson(ClientJson) : null;
        set => _client = value;
    }

    /// <summary>Writes the parsed settings and client card back into their JSON columns.</summary>
    public void SyncJson()
    {
        if (_settings is not null) SettingsJson = _settings.ToJson();
        if (_client is not null) ClientJson = _client.ToJson();
    }

    /// <summary>Drops the parsed objects so they are read again from the JSON columns.</summary>
    public void ResetCachedJson()
    {
        _settings = null;
        _client = null;
    }

    /// <summary>Syncs the JSON and stamps the change with the time and <paramref name="actor"/>.</summary>
    public void PrepareForSave(string? actor)
    {
        SyncJson();
        ModifiedAt = DateTime.UtcNow.ToString("o");
        ModifiedBy = actor;
    }

    /// <summary>An independent copy: edits to its settings or client card leave this node unchanged.</summary>
    public ConnectionNode Copy()
    {
        SyncJson();
        var copy = (ConnectionNode)MemberwiseClone();
        copy.ResetCachedJson();
        return copy;
    }

    /// <summary>A copy to be saved as a new node beside this one: a fresh id, the given name and
    /// no save stamp.</summary>
    public ConnectionNode Clone(string name)
    {
        var clone = Copy();
        clone.Id = Guid.NewGuid().ToString();
        clone.Name = name;
        clone.Version = 0;
        clone.ModifiedAt = null;
        clone.ModifiedBy = null;
        return clone;
    }
}
