namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>Which credential a tree node carries for its badge.</summary>
public enum CredentialBadgeKind { None, Own, Shared, SharedGlobal }
