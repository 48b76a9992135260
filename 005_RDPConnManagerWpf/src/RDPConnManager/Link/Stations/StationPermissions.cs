namespace RDPConnManager.Link.Stations;

/// <summary>What a station session may do, as the server grants it (<c>StationConnectResult.Permissions</c>).</summary>
[Flags]
public enum StationPermissions
{
    None = 0,
    View = 1,
    Control = 2,
    Chat = 4,
    Files = 8,
    Clipboard = 16,
}
