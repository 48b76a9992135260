/*
 * Wraps directory entries as checkable rows for picking chat participants, and defines an
 * immutable row describing a group member's role and allowed admin actions.
 */
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Messages;

public sealed class ChatPickRow : ObservableObject
{
    private bool _isChecked;

    public ChatPickRow(DirectoryEntry person)
    {
        UserId = person.Id;
        Login = person.Login;
        Name = person.Name;
        Detail = person.Position;
        Online = person.Online;
    }

    public string UserId { get; }

    public string Login { get; }

    public string Name { get; }

    public string Detail { get; }

    public bool Online { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Changed fires only when Set reports a real change, so reassigning the same value
            // raises no callback.
            if (Set(ref _isChecked, value)) Changed?.Invoke();
        }
    }

    internal Action? Changed { get; set; }
}

public sealed record ChatMemberRow(
    string UserId,
    string Login,
    string Name,
    string RoleText,
    bool IsMe,
    bool Online,
    bool CanRemove,
    bool CanToggleAdmin,
    bool IsAdmin)
{
    /// <summary>
    /// Offers revoke for current admins and grant otherwise, as localized text.
    /// </summary>
    public string AdminActionText =>
        L.T(IsAdmin ? "main.groupChat.revokeAdmin" : "main.groupChat.makeAdmin");

    /// <summary>
    /// An empty RoleText means the member has no role to show.
    /// </summary>
    public bool HasRole => RoleText.Length > 0;
}
