using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>
/// One accountable role on a client. Anyone at all, user account or not. Linked to
/// a user by id, the stored name and contact are snapshots: the record must keep documenting who
/// was responsible even after their account is deleted.
/// </summary>
public sealed class OwnerRef
{
    public string? UserId { get; set; }
    public string? Name { get; set; }
    public string? Contact { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(UserId) && string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Contact);

    /// <summary>Null when the role is empty, so an unfilled ref is indistinguishable from one never touched.</summary>
    public OwnerRef? Normalized()
    {
        // Each field is trimmed, and a blank field becomes null.
        var result = new OwnerRef
        {
            UserId = string.IsNullOrWhiteSpace(UserId) ? null : UserId.Trim(),
            Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim(),
            Contact = string.IsNullOrWhiteSpace(Contact) ? null : Contact.Trim()
        };
        return result.IsEmpty ? null : result;
    }
}

/// <summary>
/// A client's documented owners and its review schedule.
/// </summary>
public sealed class ClientOwners
{
    public const int DefaultReviewMonths = 12;

    public OwnerRef? Business { get; set; }
    public OwnerRef? Technical { get; set; }
    public OwnerRef? Credentials { get; set; }

    /// <summary>yyyy-MM-dd, empty when never reviewed. Text rather than a date type so a hand-edited value can't break deserialization.</summary>
    public string? LastReview { get; set; }
    public string? NextReview { get; set; }
    public int ReviewMonths { get; set; } = DefaultReviewMonths;
    public string? Notes { get; set; }

    /// <summary>
    /// Takes the first role with a linked user, in the order Business, Technical, Credentials.
    /// Roles with only a name are skipped.
    /// </summary>
    public string? ReviewerUserId()
        => new[] { Business, Technical, Credentials }.Select(o => o?.UserId)
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));

    /// <summary>
    /// Exact invariant yyyy-MM-dd only. Blank, null or other formats return false instead of
    /// throwing.
    /// </summary>
    public static bool TryDate(string? text, out DateOnly date)
        => DateOnly.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    public static string Format(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// An unparsable or empty NextReview is never overdue. A review due today is not yet overdue.
    /// </summary>
    public bool IsOverdue(DateOnly today) => TryDate(NextReview, out var next) && next < today;
}

/// <summary>
/// One row of the owner register: a client, its owners and the groups that may see it.
/// </summary>
public sealed class OwnerRegisterRow
{
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public ClientOwners Owners { get; set; } = new();
    public string? BusinessName { get; set; }
    public string? TechnicalName { get; set; }
    public string? CredentialsName { get; set; }
    public string? BusinessContact { get; set; }
    public string? TechnicalContact { get; set; }
    public string? CredentialsContact { get; set; }
    public List<string> AccessGroups { get; set; } = [];

    /// <summary>Filled roles among Business/Technical/Credentials.</summary>
    public int People { get; set; }

    /// <summary>True when the next review date has passed.</summary>
    public bool Overdue { get; set; }
    public int? DaysToReview { get; set; }

    /// <summary>Set only when the row is shown as an open review task.</summary>
    public string? OpenReviewId { get; set; }
    public bool CanEdit { get; set; }
}

/// <summary>
/// One row of an access review: a user with an effective role on a node, the role coming
/// from <see cref="Source"/>'s <see cref="SourceId"/>/<see cref="SourceName"/>. Frozen in the
/// item when the review is created, so the decision record can't be changed by a later config change.
/// </summary>
public sealed class AccessReviewItem
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, unlike CertificateEntry ids.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string UserId { get; set; } = "";
    public string Login { get; set; } = "";
    public string? DisplayName { get; set; }
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public string? LastLogin { get; set; }

    /// <summary>Node the user can reach at <see cref="Role"/>; carries its path so a review screen lists it without re-resolving every id.</summary>
    public string NodeId { get; set; } = "";
    public string? NodeName { get; set; }
    public string? Path { get; set; }
    /// <summary>
    /// Defaults to 1. The meaning of other values is set by the code that fills the item.
    /// </summary>
    public int Scope { get; set; } = 1;

    public AccessSourceKind Source { get; set; }
    public string? SourceId { get; set; }
    public string? SourceName { get; set; }
    public string? Until { get; set; }

    public AccessReviewDecision Decision { get; set; }
    public string? Justification { get; set; }
    public string? DecidedAt { get; set; }
    public string? DecidedBy { get; set; }

    /// <summary>Outcome text recorded when the decision was carried out.</summary>
    public string? Result { get; set; }
}
