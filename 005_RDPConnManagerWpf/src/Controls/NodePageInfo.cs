using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.Controls;

/// <summary>The header of the node page: what the node is, where it points, its live state and
/// which of the page's buttons apply.</summary>
public sealed record NodePageInfo(
    ConnectionNode Node,
    string Glyph,
    Brush Brush,
    string Kind,
    string? Address,
    IReadOnlyList<string> Path,
    bool? Reachable,
    string? ReachableNote,
    IReadOnlyList<PresencePerson>? PresencePeople,
    string? PresenceText,
    string? TunnelText,
    Brush? TunnelBrush,
    bool IsActive,
    bool CanEdit,
    bool HasAccess,
    bool IsFavorite,
    bool HasClient,
    bool CanEmbed,
    int AllowedCount,
    bool IsEditing);
