namespace RDPConnManager.Link.Stations;

/// <summary>One entry of a station's directory listing.</summary>
public sealed record StationFileEntry(string Name, bool Directory, long Size, DateTimeOffset? Modified);
