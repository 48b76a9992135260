namespace RDPConnManager.Data;

/// <summary>
/// Result of the initial administrator account creation: login, display name, password and whether the
/// user chose "Remember".
/// </summary>
public sealed record AdminSetupResult(string? Login, string DisplayName, string Password, bool Remember);
