/*
 * Immutable record carrying optional app name and public URL, plus the SetMixed flag, compared by
 * value.
 */
namespace RDPConnManager.Wpf.Services.Entra;

public sealed record EntraAutoSetupOptions(string? AppName, string? PublicUrl, bool SetMixed);
