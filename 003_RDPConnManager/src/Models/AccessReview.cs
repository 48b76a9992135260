/*
 * Holds one access review of a client: the reviewer, state, trigger, dates kept as strings, the
 * admin list, the review items and the caller's permission flags. The three counters do not follow
 * Items by themselves; Count() recomputes them from the items' decisions, so it must run after
 * Items changes and before the counts are read.
 */
namespace RDPConnManager.Models;

public sealed class AccessReview
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";

    /// <summary>Der Administrator, der die Überprüfung erhält.</summary>
    public string ReviewerUserId { get; set; } = "";
    public string? ReviewerName { get; set; }
    public AccessReviewState State { get; set; }

    /// <summary>"scheduled" | "manual".</summary>
    public string Trigger { get; set; } = "manual";
    public string CreatedBy { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string? DueDate { get; set; }
    public string? CompletedAt { get; set; }
    public string? CompletedBy { get; set; }
    public string? Note { get; set; }

    public List<string> Admins { get; set; } = new();
    public List<AccessReviewItem> Items { get; set; } = new();

    public int PendingCount { get; set; }
    public int KeptCount { get; set; }
    public int RevokedCount { get; set; }

    /// <summary>Berechtigungen des aktuellen Aufrufers.</summary>
    public bool CanDecide { get; set; }
    public bool CanManage { get; set; }

    public void Count()
    {
        // Each item lands in at most one counter by its Decision; an item whose Decision is none
        // of these three values is counted nowhere.
        PendingCount = Items.Count(i => i.Decision == AccessReviewDecision.Pending);
        KeptCount = Items.Count(i => i.Decision == AccessReviewDecision.Keep);
        RevokedCount = Items.Count(i => i.Decision == AccessReviewDecision.Revoke);
    }
}
