namespace RDPConnManager.Models;

/// <summary>A host's enrollment bundle: the one-time token plus ready-to-run install commands for the host server to hand out.</summary>
public sealed record AgentEnrollment(string Token, string Expires, string Server, string Fingerprint,
    string WindowsCommand, string LinuxCommand, string? Code = null);

/// <summary>One downloadable host build: its OS, file, version, hash, size and signature.</summary>
public sealed record AgentDownloadInfo(string Os, string FileName, string Version, string Sha256, long Size,
    string? Signature = null);
