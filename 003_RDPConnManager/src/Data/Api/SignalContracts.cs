using System.Text.Json;
using System.Text.Json.Serialization;

namespace RDPConnManager.Data.Api;

/// <summary>Server-Sent Event names. One constant per name so the namespace never ends up with two spellings.</summary>
public static class ServerEventType
{
    /// <summary>
    /// These strings travel on the wire; renaming one silently stops clients that listen for the
    /// old name.
    /// </summary>
    public const string SessionsChanged = "sessions";
    public const string AccessRequest = "access.request";
    public const string AccessResponse = "access.response";
    public const string AccessChanged = "access.changed";
    public const string Feedback = "feedback";
    public const string Message = "message";
    public const string SmsReceived = "sms.received";
    /// <summary>
    /// Dotted names group by area; keep new ones in the same prefix scheme so filters by prefix
    /// keep working.
    /// </summary>
    public const string SessionLockTaken = "session.lock.taken";
    public const string Typing = "typing";
    public const string Reaction = "message.reaction";
    public const string ChatMessage = "chat.message";
    public const string ChatTyping = "chat.typing";
    public const string ChatReaction = "chat.reaction";
    public const string ChatChanged = "chat.changed";
    public const string AccessGrant = "access.grant";
    public const string Avatars = "avatars";
    public const string Presence = "presence";
    public const string UserOnline = "presence.online";
    public const string UserOffline = "presence.offline";
    public const string CallInvite = "call.invite";
    public const string CallState = "call.state";
    public const string CallSignal = "call.signal";
    public const string CallConfigChanged = "call.config";
    public const string CalendarChanged = "calendar.changed";
    public const string CalendarConfigChanged = "calendar.config";
    public const string CalendarMeeting = "calendar.meeting";
    public const string ShareRequest = "share.request";
    public const string ShareResponse = "share.response";
    public const string ShareInvite = "share.invite";
    public const string ShareInviteResponse = "share.invite.response";
    public const string Maintenance = "maintenance";
    public const string FavoritesChanged = "favorites.changed";
    /// <summary>
    /// Value differs from the member name; match on the string, not the constant's name.
    /// </summary>
    public const string PasswordRotated = "rotation.done";
}

/// <summary>
/// RPC error categories. The server sets these on responses and the client branches on them, which means
/// changing a value is a wire-format break: old client + new server would stop reacting to the error.
/// </summary>
public static class RpcErrorKind
{
    /// <summary>
    /// Lowercase, no separators except the dot in ConnectCodeSetup; clients compare these exactly.
    /// </summary>
    public const string Forbidden = "forbidden";
    public const string NotFound = "notfound";
    public const string Invalid = "invalid";
    public const string Concurrency = "concurrency";
    public const string Session = "session";
    public const string Server = "server";
    public const string ConnectCode = "connectcode";
    public const string ConnectCodeSetup = "connectcode.setup";
    public const string ClientPassword = "clientpassword";
    public const string UnknownMethod = "unknownmethod";
}
