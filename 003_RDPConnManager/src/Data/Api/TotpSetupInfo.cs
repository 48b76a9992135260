namespace RDPConnManager.Data.Api;

/// <summary>TOTP enrollment material (Secret + URI).</summary>
public sealed record TotpSetupInfo(string Secret, string Uri);
