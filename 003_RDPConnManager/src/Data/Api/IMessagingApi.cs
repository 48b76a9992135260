using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>DM, emoji reactions and trash. <i>API mode only.</i></summary>
public interface IMessagingApi
{
    // "who you can write to" — instance-wide directory. Two states: a regular account (CanMessage), or a user
    // of an account you have been granted via "share access" (Share != null).
    List<DirectoryEntry> GetDirectory();
    List<Conversation> GetConversations();
    /// <summary>
    /// before pages backwards from a message; markRead true by default means merely reading clears
    /// unread state.
    /// </summary>
    List<UserMessage> GetMessages(string withUserId, string? before = null, int limit = 100, bool markRead = true);
    UserMessage SendMessage(string toUserId, string text, MessageImageUpload? image = null);
    MessageImageData GetMessageImage(string imageId, bool thumb);
    /// <summary>
    /// Fire-and-forget signal; GetTyping reads the other side's state.
    /// </summary>
    void SetTyping(string toUserId);
    bool GetTyping(string withUserId);
    UserMessage ReactToMessage(string messageId, string emoji);
    List<TrashedMessage> GetTrash();
    /// <summary>
    /// Counts returned are rows actually affected, which may be less than the ids sent.
    /// </summary>
    int TrashMessages(IReadOnlyCollection<string> ids);
    int TrashConversation(string withUserId);
    int RestoreMessages(IReadOnlyCollection<string> ids);
    /// <summary>Permanent, no recovery: removes the payloads, leaves a null-payload tombstone per id.</summary>
    int PurgeMessages(IReadOnlyCollection<string> ids);
    /// <summary>Same purge rules as <see cref="PurgeMessages"/>, but takes no id list — the server takes the
    /// caller's entire trash in one go (including group-chat rows, never returned to the client at all) so it
    /// scales past any single request body size. Purely private to the user, unlike soft-deleting rows.</summary>
    int EmptyTrash();

    // group chat — private messages among a fixed set of users (never the whole instance).
    List<GroupChat> GetGroupChats();
    GroupChat GetGroupChat(string chatId);
    GroupChat CreateGroupChat(string name, string? description, IReadOnlyCollection<string> memberIds);
    GroupChat UpdateGroupChat(string chatId, string? name, string? description);
    GroupChat AddGroupChatMembers(string chatId, IReadOnlyCollection<string> userIds);
    GroupChat RemoveGroupChatMember(string chatId, string userId);
    GroupChat SetGroupChatAdmin(string chatId, string userId, bool admin);
    void LeaveGroupChat(string chatId);
    /// <summary>
    /// Same paging and read-marking rules as the DM overload.
    /// </summary>
    List<UserMessage> GetGroupChatMessages(string chatId, string? before = null, int limit = 100, bool markRead = true);
    UserMessage SendGroupChatMessage(string chatId, string text, MessageImageUpload? image = null);
    void SetGroupChatTyping(string chatId);
    int TrashGroupChat(string chatId);

    /// <summary>Caller's trash across DMs and group chats, one enriched list so the
    /// client can render both kinds side-by-side already sorted newest-first. Distinct from
    /// <see cref="GetTrash"/>, which stays DM-only — every other existing caller of it is DM-specific.</summary>
    List<TrashedMessage> GetTrashWithChats();

    /// <summary>Purges the caller's entire trash (DMs and group-chat rows) in one call, equivalent to
    /// <see cref="EmptyTrash"/> but scoped across both kinds. Unlike <see cref="PurgeMessages"/>, takes no id
    /// list — the client never sees group-chat message ids at all — and the server takes the whole trash
    /// snapshot in one atomic transaction instead of one request per batch, so it can't run out of runway
    /// however large the caller's trash is.</summary>
    int EmptyTrashWithChats();
}
