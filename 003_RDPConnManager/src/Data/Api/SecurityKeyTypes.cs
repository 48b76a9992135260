using System.Collections.Generic;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Attestation payload sent from WebAuthn credential creation when adding
/// a security key.
/// </summary>
public sealed record SecurityKeyAttestation(
    string Id,
    string ClientDataJson,
    string AttestationObject,
    string? Name = null);

/// <summary>
/// Summary for an enrolled key.
/// </summary>
public sealed record SecurityKeyInfo(
    string Id,
    string Name,
    string? CreatedAt,
    string? LastUsedAt,
    string? Aaguid);

/// <summary>
/// Overview of enrolled security keys and related settings.
/// </summary>
public sealed record SecurityKeyOverview(
    List<SecurityKeyInfo> Keys,
    bool Required,
    bool Enabled,
    string? RpId,
    bool TotpEnabled);

/// <summary>
/// Current connect-code prompt state.
/// </summary>
public sealed record ConnectCodeStatus(
    bool Required,
    bool Verified,
    string? Until,
    bool TotpConfigured,
    int Minutes);

/// <summary>
/// Share settings plus the count of active share codes.
/// </summary>
public sealed record ShareSettingsInfo(RDPConnManager.Models.ShareSettings Settings, int Active);

/// <summary>
/// Summary of one share code.
/// </summary>
public sealed record ShareInfo(
    string Code,
    string NodeId,
    string NodeName,
    string OwnerLogin,
    string OwnerName);
