using System.Globalization;
using System.Windows.Media;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// A badge (glyph &amp; brush) to be shown on a node. Data, not a control.
/// </summary>
public sealed record TreeBadge(string Glyph, Brush Brush, string Tip);

/// <summary>
/// The tree markers of the remote tools: disk, own measurement data, saved credentials. Which marker
/// falls where is decided by the respective assessor (<see cref="InventoryPlanner"/>,
/// <see cref="NodeTree.CredentialFor"/> et al.) - here only what results, as glyph &amp; brush.
/// </summary>
public static class InventoryBadges
{
    public const string DiskGlyph = "\uEDA2";
    public const string StaleGlyph = "\uE81C";
    public const string ErrorGlyph = "\uE7BA";
    public const string KeyGlyph = "\uE8D7";
    public const string SharedGlyph = "\uE716";
    public const string GlobalGlyph = "\uE774";

    private static Brush WarningBrush => NodeVisuals.Themed(NodeVisuals.BrushOf(217, 154, 6));
    private static Brush CriticalBrush => NodeVisuals.Themed(NodeVisuals.BrushOf(220, 38, 38));
    private static Brush NeutralBrush => NodeVisuals.Themed(NodeVisuals.BrushOf(142, 140, 134));
    private static Brush ErrorBrush => NodeVisuals.Themed(NodeVisuals.BrushOf(234, 88, 12));

    /// <summary>Disk fill level: orange at <paramref name="warnPercent"/>, red at <paramref name="criticalPercent"/>;
    /// null if everything is within the limit or has not been measured yet.</summary>
    public static TreeBadge? Disk(InventoryStatus? status, int warnPercent, int criticalPercent)
    {
        // A missing status passes null to the planner, which can only yield a level outside
        // Warning and Critical here, so the dereference below only runs with a status present.
        var level = InventoryPlanner.DiskLevel(status?.MinFreePercent, warnPercent, criticalPercent);
        // Any other level, including not measured yet, produces no badge.
        if (level is not (InventoryDiskLevel.Warning or InventoryDiskLevel.Critical)) return null;
        // Missing disk values show as "?" or 0 rather than failing; "0.#" turns 12.34 GB into
        // "12.3".
        var tip = L.F("remote.badge.disk", ("disk", status!.WorstDisk ?? "?"),
            ("free", (status.WorstFreeGb ?? 0).ToString("0.#", CultureInfo.CurrentCulture)),
            ("percent", (status.MinFreePercent ?? 0).ToString("0", CultureInfo.CurrentCulture)));
        return new TreeBadge(DiskGlyph,
            level == InventoryDiskLevel.Critical ? CriticalBrush : WarningBrush, tip);
    }

    /// <summary>Own measurement data: the last measurement failed (red), or a schedule exists and the data is too
    /// old (neutral). null if everything is in order.</summary>
    public static TreeBadge? Inventory(InventoryStatus? status, bool scheduleEnabled, int intervalDays, DateTime utcNow)
    {
        if (status == null) return null;
        // A current error outranks staleness: a node shows at most one inventory badge.
        if (status.HasCurrentError)
            return new TreeBadge(ErrorGlyph, ErrorBrush,
                L.F("remote.badge.error", ("date", status.LastErrorUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "?"),
                    ("error", status.LastError)));
        // Staleness only counts while a schedule is enabled; without one, old data is expected and
        // gets no badge.
        if (scheduleEnabled && InventoryPlanner.IsStale(status, intervalDays, utcNow))
            return new TreeBadge(StaleGlyph, NeutralBrush,
                L.N("remote.badge.stale", intervalDays,
                    ("date", status.CollectedUtc!.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture))));
        return null;
    }

    public static CredentialBadgeKind CredentialKind(NodeTree tree, ConnectionNode node)
    {
        if (node.IsFolder) return CredentialBadgeKind.None;
        // A reference to a shared credential decides the kind by itself; a dangling reference that
        // resolves to nothing yields no badge rather than falling back to the own username.
        if (!string.IsNullOrEmpty(node.Settings.CredentialId))
        {
            var shared = tree.CredentialFor(node);
            return shared == null ? CredentialBadgeKind.None :
                shared.IsGlobal ? CredentialBadgeKind.SharedGlobal : CredentialBadgeKind.Shared;
        }

        // Own entry only if nothing is inherited from an ancestor - an ancestor credential always wins
        return tree.ResolveCredentials(node).Source == null && !string.IsNullOrWhiteSpace(node.Username)
            ? CredentialBadgeKind.Own
            : CredentialBadgeKind.None;
    }

    /// <summary>Credentials marker as its own badge (key, shared store, global store) - null if nothing is to be
    /// marked (no entry, or inherited from the ancestors).</summary>
    public static TreeBadge? Credential(NodeTree tree, ConnectionNode node)
    {
        // CredentialFor is called again per case; it resolved to non-null inside CredentialKind,
        // which is why the null-forgiving access holds.
        return CredentialKind(tree, node) switch
        {
            CredentialBadgeKind.Shared => new TreeBadge(SharedGlyph, NeutralBrush,
                L.F("remote.badge.credentialShared", ("name", tree.CredentialFor(node)!.Name))),
            CredentialBadgeKind.SharedGlobal => new TreeBadge(GlobalGlyph, NeutralBrush,
                L.F("remote.badge.credentialGlobal", ("name", tree.CredentialFor(node)!.Name))),
            CredentialBadgeKind.Own => new TreeBadge(KeyGlyph, NeutralBrush,
                L.F("remote.badge.credentialOwn", ("user", RemoteToolsSession.AccountOf(node.Username, node.Domain)))),
            _ => null
        };
    }
}
