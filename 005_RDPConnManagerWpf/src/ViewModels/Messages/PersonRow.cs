/*
 * Immutable display row for one entry in the messages list, either a person or, when ChatId is
 * set, a group chat. It includes small derived flags for trash, group and unread state.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Messages;

public sealed record PersonRow(string UserId, string Group, string Name, string Detail, string Time, string? UnreadText,
    bool Online, string Initials, System.Windows.Media.Brush AvatarBrush, System.Windows.FontWeight NameWeight,
    string ToolTip, string Login = "", bool IsTrash = false, string? ChatId = null, int Members = 0)
{
    public bool CanTrash => Group == MessagesViewModel.ConversationsGroup;

    public bool IsGroup => ChatId is not null;

    /// <summary>
    /// Counts above 99 are capped, so 150 shows "99+" and 42 shows "42".
    /// </summary>
    public string MembersText => Members > 99 ? "99+" : Members.ToString(System.Globalization.CultureInfo.CurrentCulture);

    public bool HasUnread => UnreadText is not null;
}
