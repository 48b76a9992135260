namespace RDPConnManager.Models;

// A live call participant — who they are and their per-peer media state.
public sealed record CallParticipant(string UserId, string Login, string Name,
    CallParticipantState State, bool Muted = false, bool Video = false, bool Screen = false)
{
    // Human-readable name, falling back to the login.
    // Резерв: без display name — логин.
    public string DisplayName => !string.IsNullOrEmpty(Name) ? Name : Login;
}

// A live call on the server. Two engines are possible:
// media:"mesh" — peer-to-peer mesh; media:"sfu" — through an SFU.
// An old server without media is treated as mesh (Media == null).
// Информация о звонке на сервере. Два движка:
// media:"mesh" — P2P-сетка; media:"sfu" — через SFU. Старый
// сервер без media считается сеткой (Media == null).
public sealed record CallInfo(string Id, string StartedBy, string StartedAt,
                              List<CallParticipant> Participants, bool Ended = false,
                              string? Media = null,
                              // Set when the call runs a meeting — the client shows the meeting interface instead
                              // of the 1:1 call. An old server does not send MeetingId.
                              // Задан, если звонок проводит встречу — клиент показывает интерфейс встречи, а не
                              // 1:1-звонок. Старый сервер MeetingId не присылает.
                              string? MeetingId = null,
                              // The human-readable label of the call.
                              // Человеко-читаемая надпись звонка.
                              string? Title = null)
{
    // True when this call runs a meeting — the client switches to the meeting interface.
    // True, если звонок проводит встречу — клиент переключает на интерфейс встречи.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsMeeting => !string.IsNullOrEmpty(MeetingId);
}

// Values of CallInfo.Media. Null — old server, hence the mesh.
public static class CallMedia
{
    /// <summary>
    /// Values are compared with exact, case-sensitive string equality, so the server must send them
    /// in exactly this spelling.
    /// </summary>
    public const string Mesh = "mesh";
    public const string Sfu = "sfu";

    /// <summary>
    /// Only an explicit "sfu" counts; a null call, a null Media (old server) or any other value is
    /// treated as mesh.
    /// </summary>
    public static bool IsSfu(CallInfo? call) => call?.Media == Sfu;
}

// SFU access data: the server URL, the access token and its lifetime.
public sealed record CallSfuAccess(string Url, string Token, int TtlSeconds);

// A call signal: its kind and optional data.
public sealed record CallSignal(string Kind, string? Data);

// An entry of the common call log.
public sealed record CallLogEntry(string CallId, string FromUserId, string StartedAt,
    int DurationSeconds, bool Missed, List<string> ParticipantIds);
