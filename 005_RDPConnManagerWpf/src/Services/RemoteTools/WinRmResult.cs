namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Result of a command run on a remote machine over WinRM: its output streams and exit code.
/// </summary>
public sealed record WinRmResult(string StdOut, string StdErr, int ExitCode);
