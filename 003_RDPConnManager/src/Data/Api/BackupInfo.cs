namespace RDPConnManager.Data.Api;

/// <summary>Describes one backup file.</summary>
public sealed record BackupInfo(string Name, long Size, string CreatedAt, string Path);
