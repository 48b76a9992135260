using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>Turns a server's backup state into the badge the tree paints next to it.</summary>
public static class BackupBadges
{
    /// <summary>The glyph drawn for a server whose backup needs attention.</summary>
    public const string Glyph = "\uE74E";

    public static TreeBadge? Backup(InventoryStatus? status, ClientInfo? client)
    {
        if (status is null) return null;

        var threshold = BackupHealth.WarnHoursFor(status, client);
        var state = BackupHealth.StateOf(status, threshold);
        // Only stale, overdue and unreported backups get a badge; any other state gets none.
        if (state is not (BackupState.Stale or BackupState.Failed or BackupState.Missing)) return null;

        // An unreported backup is drawn amber; stale and overdue are drawn red.
        var color = state == BackupState.Missing
            ? NodeVisuals.Themed(NodeVisuals.BrushOf(0xD9, 0x9A, 0x06))
            : NodeVisuals.Themed(NodeVisuals.BrushOf(0xDC, 0x26, 0x26));

        // The tooltip comes from the same threshold and state that picked the badge, so the text
        // agrees with the color.
        return new TreeBadge(Glyph, color, BackupHealth.Describe(L.Current, status, state, threshold));
    }
}
