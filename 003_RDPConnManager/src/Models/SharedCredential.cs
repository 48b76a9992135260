using System;
using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// A named credential set that one or more connections reference by <see cref="ClientId"/>.
/// ClientId empty = global (visible everywhere). Otherwise scoped to a customer.
/// </summary>
public sealed class SharedCredential
{
    /// <summary>
    /// A new GUID is assigned on construction; deserialized values replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>Empty for global credentials; customer id for scoped.</summary>
    public string? ClientId { get; set; }

    public string Name { get; set; } = "";
    public string? Username { get; set; }
    public string? Domain { get; set; }
    public string? PasswordEnc { get; set; }
    public string? Description { get; set; }

    /// <summary>Incremented on every change; connections referencing this credential update their stamp.</summary>
    public int Version { get; set; }

    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Derived from ClientId and excluded from JSON, so it is never persisted or read back.
    /// </summary>
    [JsonIgnore]
    public bool IsGlobal => string.IsNullOrEmpty(ClientId);

    [JsonIgnore]
    public string? DisplayUser => string.IsNullOrWhiteSpace(Username)
        ? ""
        : string.IsNullOrWhiteSpace(Domain)
            ? Username
            : $"{Domain}\\{Username}";

    /// <summary>
    /// Shallow copy: strings are immutable, so changing the copy's fields never alters this
    /// instance.
    /// </summary>
    public SharedCredential Copy() => (SharedCredential)MemberwiseClone();
}
