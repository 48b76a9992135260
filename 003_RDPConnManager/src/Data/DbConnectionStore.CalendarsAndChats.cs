/*
 * Stores and reads calendars, calendar events, session history and group chats through Dapper
 * queries, and each public method opens its own connection. Writes that touch more than one table
 * run in a single transaction, so a failure part-way leaves nothing changed. Event saves use a
 * Version counter for optimistic concurrency, and participant rows are always written or removed
 * together with their event. Large id lists are split into chunks of 500 and passed to InList, and
 * the results from all chunks are merged in memory.
 */
using System.Data.Common;
using System.Globalization;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public abstract partial class DbConnectionStore : IConnectionStore
{
    // ── Calendar ──────────────────────────────────────────────

    public CalendarInfo? GetCalendar(string calendarId)
    {
        using var con = Open();
        return con.QueryFirstOrDefault<CalendarRow>("SELECT Id, Kind, Name, Color, OwnerUserId, Everyone, GroupIdsJson, SortOrder, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy FROM RcmCalendars WHERE Id = @calendarId", new { calendarId })?.ToModel();
    }

    /// <summary>
    /// Returns the user's stored personal calendar if there is one. Otherwise it inserts a new one
    /// with an empty name and a fixed colour, and returns that object as built.
    /// </summary>
    public CalendarInfo EnsurePersonalCalendar(string userId)
    {
        using var con = Open();
        var existing = con.QueryFirstOrDefault<CalendarRow>("SELECT Id, Kind, Name, Color, OwnerUserId, Everyone, GroupIdsJson, SortOrder, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy FROM RcmCalendars WHERE Kind = @kind AND OwnerUserId = @userId", new { kind = "personal", userId });
        if (existing is not null) return existing.ToModel();
        var now = DateTime.UtcNow.ToString("o");
        var cal = new CalendarInfo { Kind = "personal", Name = "", Color = "#4F7CFF", OwnerUserId = userId, Everyone = false, CreatedAt = now, CreatedBy = Actor, UpdatedAt = now, UpdatedBy = Actor };
        con.Execute("INSERT INTO RcmCalendars (Id, Kind, Name, Color, OwnerUserId, Everyone, GroupIdsJson, SortOrder, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy) VALUES (@Id, @Kind, @Name, @Color, @OwnerUserId, @Everyone, @GroupIdsJson, @SortOrder, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy)", CalendarRow.From(cal));
        return cal;
    }

    /// <summary>
    /// Inserts the calendar when its Id has no row, and otherwise updates it. The caller's object
    /// is changed in place: audit fields are stamped, and on update CreatedAt/CreatedBy are copied
    /// from the stored row. The UPDATE leaves Kind and OwnerUserId as they are in the database,
    /// even if the caller changed them.
    /// </summary>
    public CalendarInfo SaveCalendar(CalendarInfo calendar)
    {
        var now = DateTime.UtcNow.ToString("o");
        using var con = Open();
        var existing = con.QueryFirstOrDefault<CalendarRow>("SELECT Id, Kind, Name, Color, OwnerUserId, Everyone, GroupIdsJson, SortOrder, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy FROM RcmCalendars WHERE Id = @Id", new { calendar.Id });
        calendar.UpdatedAt = now;
        calendar.UpdatedBy = Actor;
        if (existing is null)
        {
            calendar.CreatedAt = now;
            calendar.CreatedBy = Actor;
            con.Execute("INSERT INTO RcmCalendars (Id, Kind, Name, Color, OwnerUserId, Everyone, GroupIdsJson, SortOrder, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy) VALUES (@Id, @Kind, @Name, @Color, @OwnerUserId, @Everyone, @GroupIdsJson, @SortOrder, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy)", CalendarRow.From(calendar));
        }
        else
        {
            calendar.CreatedAt = existing.CreatedAt;
            calendar.CreatedBy = existing.CreatedBy;
            con.Execute("UPDATE RcmCalendars SET Name = @Name, Color = @Color, Everyone = @Everyone, GroupIdsJson = @GroupIdsJson, SortOrder = @SortOrder, UpdatedAt = @UpdatedAt, UpdatedBy = @UpdatedBy WHERE Id = @Id", CalendarRow.From(calendar));
        }
        return calendar;
    }

    /// <summary>
    /// Participant rows must go first, because their subquery finds events by CalendarId. If the
    /// events were deleted first, that subquery would match nothing and the participant rows would
    /// stay behind.
    /// </summary>
    public void DeleteCalendar(string calendarId)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        con.Execute("DELETE FROM RcmCalendarEventParticipants WHERE EventId IN (SELECT Id FROM RcmCalendarEvents WHERE CalendarId = @calendarId)", new { calendarId }, transaction: tx);
        con.Execute("DELETE FROM RcmCalendarEvents WHERE CalendarId = @calendarId", new { calendarId }, transaction: tx);
        con.Execute("DELETE FROM RcmCalendars WHERE Id = @calendarId", new { calendarId }, transaction: tx);
        tx.Commit();
    }

    public int CountCalendarEvents(string calendarId)
    {
        using var con = Open();
        return con.ExecuteScalar<int>("SELECT COUNT(*) FROM RcmCalendarEvents WHERE CalendarId = @calendarId", new { calendarId });
    }

    /// <summary>
    /// Reads the events together with their participants inside the same transaction before
    /// deleting them, and returns them. The calendar row itself is kept.
    /// </summary>
    public List<CalendarEvent> ClearCalendarEvents(string calendarId)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        var all = WithParticipants(con, con.Query<CalendarEventRow>("SELECT Id, CalendarId, Title, Description, StartLocal, EndLocal, AllDay, TimeZone, Recurrence, ExDates, NodeId, Reminders, LeadUserId, StartUtc, RangeEndUtc, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version, Meeting FROM RcmCalendarEvents WHERE CalendarId = @calendarId", new { calendarId }, tx).Select(r => r.ToModel()).ToList(), tx);
        con.Execute("DELETE FROM RcmCalendarEventParticipants WHERE EventId IN (SELECT Id FROM RcmCalendarEvents WHERE CalendarId = @calendarId)", new { calendarId }, transaction: tx);
        con.Execute("DELETE FROM RcmCalendarEvents WHERE CalendarId = @calendarId", new { calendarId }, transaction: tx);
        tx.Commit();
        return all;
    }

    /// <summary>Meeting events the user is a participant of (directly or through a group), within a UTC range.</summary>
    public List<CalendarEvent> GetInvitedCalendarEvents(string userId, IReadOnlyCollection<string> groupIds, DateTime fromUtc, DateTime toUtc)
    {
        // The bounds are formatted as invariant strings so they can be compared with the stored
        // StartUtc/RangeEndUtc text values.
        var from = fromUtc.ToString(CalendarUtcFormat, CultureInfo.InvariantCulture);
        var to = toUtc.ToString(CalendarUtcFormat, CultureInfo.InvariantCulture);
        using var con = Open();
        // An ordinal set drops an event reached both directly and through one or more groups, so
        // it is loaded only once.
        var eventIds = con.Query<string>("SELECT EventId FROM RcmCalendarEventParticipants WHERE Kind = @user AND PrincipalId = @userId", new { user = "user", userId }).ToHashSet(StringComparer.Ordinal);
        // Group ids are de-duplicated and sent 500 at a time, which keeps each IN list bounded. An
        // empty group collection runs no query at all.
        foreach (var chunk in groupIds.Distinct().Chunk(500))
        {
            eventIds.UnionWith(con.Query<string>($"SELECT EventId FROM RcmCalendarEventParticipants WHERE Kind = @group AND {InList("PrincipalId", "groups")}", new { group = "group", groups = chunk }));
        }
        var rows = new List<CalendarEventRow>();
        foreach (var chunk in eventIds.Chunk(500))
        {
            // This is an overlap test. An event counts when it starts before the range end and
            // either has no RangeEndUtc or ends after the range start. For example, with a range
            // from 09:00 to 10:00, an event from 08:30 to 09:15 matches, while one from 10:00 to
            // 11:00 does not, because StartUtc < to fails.
            rows.AddRange(con.Query<CalendarEventRow>($"SELECT {CalendarEventColumns} FROM RcmCalendarEvents WHERE {InList("Id", "ids")} AND StartUtc < @to AND (RangeEndUtc IS NULL OR RangeEndUtc > @from)", new { ids = chunk, from, to }));
        }
        // Only meeting events count as invitations.
        return WithParticipants(con, rows.Where(r => r.Meeting).Select(r => r.ToModel()).ToList());
    }

    /// <summary>Events of the given calendars within a UTC range.</summary>
    public List<CalendarEvent> GetCalendarEvents(IReadOnlyCollection<string> calendarIds, DateTime fromUtc, DateTime toUtc)
    {
        // An empty list returns at once without opening a connection.
        if (calendarIds.Count == 0) return [];
        var from = fromUtc.ToString(CalendarUtcFormat, CultureInfo.InvariantCulture);
        var to = toUtc.ToString(CalendarUtcFormat, CultureInfo.InvariantCulture);
        using var con = Open();
        var rows = new List<CalendarEventRow>();
        // Distinct keeps the same calendar id out of two chunks, which would otherwise return its
        // events twice.
        foreach (var chunk in calendarIds.Distinct().Chunk(500))
        {
            rows.AddRange(con.Query<CalendarEventRow>($"SELECT {CalendarEventColumns} FROM RcmCalendarEvents WHERE {InList("CalendarId", "ids")} AND StartUtc < @to AND (RangeEndUtc IS NULL OR RangeEndUtc > @from)", new { ids = chunk, from, to }));
        }
        return WithParticipants(con, rows.Select(r => r.ToModel()).ToList());
    }

    public CalendarEvent? GetCalendarEvent(string eventId)
    {
        using var con = Open();
        // The single loaded event is wrapped in a one-element list so WithParticipants can fill
        // it, and element 0 is returned. A missing row gives null.
        return con.QueryFirstOrDefault<CalendarEventRow>("SELECT Id, CalendarId, Title, Description, StartLocal, EndLocal, AllDay, TimeZone, Recurrence, ExDates, NodeId, Reminders, LeadUserId, StartUtc, RangeEndUtc, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version, Meeting FROM RcmCalendarEvents WHERE Id = @eventId", new { eventId })?.ToModel() is { } ev
            ? WithParticipants(con, [ev])[0] : null;
    }

    /// <summary>
    /// Saves the event and its participants in one transaction, with Version as the optimistic
    /// concurrency check. The caller sends the Version it loaded, or 0 for a new event. On success
    /// the passed object carries the new Version and audit fields.
    /// </summary>
    public CalendarEvent SaveCalendarEvent(CalendarEvent ev)
    {
        var now = DateTime.UtcNow.ToString("o");
        using var con = Open();
        using var tx = con.BeginTransaction();
        var existing = con.QueryFirstOrDefault<CalendarEventRow>("SELECT Id, CalendarId, Title, Description, StartLocal, EndLocal, AllDay, TimeZone, Recurrence, ExDates, NodeId, Reminders, LeadUserId, StartUtc, RangeEndUtc, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version, Meeting FROM RcmCalendarEvents WHERE Id = @Id", new { ev.Id }, tx);
        ev.UpdatedAt = now;
        ev.UpdatedBy = Actor;
        if (existing is null)
        {
            // No row but Version > 0 means the event existed when the caller loaded it and has
            // since been removed. This is reported as a deletion (last argument true), not as a
            // plain insert.
            if (ev.Version > 0) throw new ConcurrencyException(L.T("calendar.errors.deleted"), null, null, true);
            ev.Version = 1;
            ev.CreatedAt = now;
            ev.CreatedBy = Actor;
            con.Execute("INSERT INTO RcmCalendarEvents (Id, CalendarId, Title, Description, StartLocal, EndLocal, AllDay, TimeZone, Recurrence, ExDates, NodeId, Reminders, LeadUserId, StartUtc, RangeEndUtc, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version, Meeting) VALUES (@Id, @CalendarId, @Title, @Description, @StartLocal, @EndLocal, @AllDay, @TimeZone, @Recurrence, @ExDates, @NodeId, @Reminders, @LeadUserId, @StartUtc, @RangeEndUtc, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy, @Version, @Meeting)", CalendarEventRow.From(ev), tx);
        }
        else
        {
            // If the stored Version differs from the caller's, someone else saved in between. The
            // exception carries who made that change and when. For example, if the caller loaded
            // version 3 and the row is now at 4, the save throws; if the row is still at 3, it is
            // written as version 4.
            if (existing.Version != ev.Version) throw new ConcurrencyException(L.T("calendar.errors.changed"), existing.UpdatedBy, existing.UpdatedAt, false);
            ev.CreatedAt = existing.CreatedAt;
            ev.CreatedBy = existing.CreatedBy;
            ev.Version = existing.Version + 1;
            con.Execute("UPDATE RcmCalendarEvents SET CalendarId = @CalendarId, Title = @Title, Description = @Description, StartLocal = @StartLocal, EndLocal = @EndLocal, AllDay = @AllDay, TimeZone = @TimeZone, Recurrence = @Recurrence, ExDates = @ExDates, NodeId = @NodeId, Reminders = @Reminders, LeadUserId = @LeadUserId, StartUtc = @StartUtc, RangeEndUtc = @RangeEndUtc, UpdatedAt = @UpdatedAt, UpdatedBy = @UpdatedBy, Version = @Version, Meeting = @Meeting WHERE Id = @Id", CalendarEventRow.From(ev), tx);
        }
        // Participants are written inside the same transaction, so they never get out of step with
        // the event row.
        SaveParticipants(con, tx, ev);
        tx.Commit();
        return ev;
    }

    /// <summary>
    /// Returns sessions that overlap the range, newest start first, capped at limit.
    /// </summary>
    public List<SessionInfo> GetSessionsInRange(DateTime fromUtc, DateTime toUtc, string? login, int limit = 20000)
    {
        using var con = Open();
        CloseStaleSessions(con);
        // Only sessions that started within two days before fromUtc are read. For example, if
        // fromUtc is the 10th at 00:00, the earliest start is the 8th at 00:00. Start times are
        // compared as round-trip "o" strings.
        var rows = con.Query<SessionInfo>("SELECT Id, NodeId, ClientId, NodeName, ClientName, Host, UserLogin, UserName, RdpUser, Machine, Mode, StartedAt, LastSeen, EndedAt, Reason, WorkNote FROM RcmSessions WHERE StartedAt < @to AND StartedAt >= @earliest AND (@login IS NULL OR UserLogin = @login)", new { to = toUtc.ToString("o"), earliest = fromUtc.AddDays(-2).ToString("o"), login }).ToList();
        // A session still open (EndedLocal null) is treated as ending now. The StartedAt strings
        // are ordered ordinally.
        return rows.Where(s => (s.EndedLocal?.ToUniversalTime() ?? DateTime.UtcNow) >= fromUtc).OrderByDescending(s => s.StartedAt, StringComparer.Ordinal).Take(limit).ToList();
    }

    public void DeleteCalendarEvent(string eventId)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        // Participant rows are removed before the event row, inside one transaction.
        con.Execute("DELETE FROM RcmCalendarEventParticipants WHERE EventId = @eventId", new { eventId }, transaction: tx);
        con.Execute("DELETE FROM RcmCalendarEvents WHERE Id = @eventId", new { eventId }, transaction: tx);
        tx.Commit();
    }

    // ── Group chats ───────────────────────────────────────────

    public void CreateChat(GroupChat chat, IReadOnlyList<GroupChatMember> members, UserMessage? systemMessage)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        con.Execute("INSERT INTO RcmChats (Id, Name, Description, OwnerUserId, CreatedAt, CreatedBy, UpdatedAt) VALUES (@Id, @Name, @Description, @OwnerUserId, @CreatedAt, @CreatedBy, @UpdatedAt)", chat, tx);
        foreach (var member in members) InsertChatMember(con, tx, member);
        if (systemMessage is not null) InsertChatMessage(con, tx, systemMessage);
        tx.Commit();
    }

    public GroupChat? GetChat(string chatId)
    {
        using var con = Open();
        var chat = con.QueryFirstOrDefault<GroupChat>("SELECT Id, Name, Description, OwnerUserId, CreatedAt, CreatedBy, UpdatedAt FROM RcmChats WHERE Id = @chatId", new { chatId });
        // Members are loaded only when the chat exists, in the order they joined.
        if (chat is not null) chat.Members = [.. con.Query<GroupChatMember>("SELECT ChatId, UserId, Role, JoinedAt, LastReadAt, AddedBy FROM RcmChatMembers WHERE ChatId = @chatId ORDER BY JoinedAt", new { chatId })];
        return chat;
    }

    public List<GroupChat> GetChatsOf(string userId)
    {
        using var con = Open();
        // Finds every chat the user belongs to. The members of those chats are then loaded in
        // chunks and attached through the byId map.
        var chats = con.Query<GroupChat>("SELECT Id, Name, Description, OwnerUserId, CreatedAt, CreatedBy, UpdatedAt FROM RcmChats WHERE Id IN (SELECT ChatId FROM RcmChatMembers WHERE UserId = @userId)", new { userId }).ToList();
        if (chats.Count == 0) return chats;
        var byId = chats.ToDictionary(c => c.Id);
        foreach (var chunk in byId.Keys.Chunk(500))
        {
            // Each chat id falls into exactly one chunk, so ORDER BY JoinedAt keeps each chat's
            // members in join order.
            foreach (var m in con.Query<GroupChatMember>($"SELECT {ChatMemberColumns} FROM RcmChatMembers WHERE {InList("ChatId", "ids")} ORDER BY JoinedAt", new { ids = chunk }))
            {
                if (byId.TryGetValue(m.ChatId, out var c)) c.Members.Add(m);
            }
        }
        return chats;
    }

    public void UpdateChat(GroupChat chat, UserMessage? systemMessage)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        // CreatedAt and CreatedBy are not part of the update and keep their stored values.
        con.Execute("UPDATE RcmChats SET Name = @Name, Description = @Description, OwnerUserId = @OwnerUserId, UpdatedAt = @UpdatedAt WHERE Id = @Id", chat, tx);
        if (systemMessage is not null) InsertChatMessage(con, tx, systemMessage);
        tx.Commit();
    }

    public void AddChatMembers(IReadOnlyList<GroupChatMember> members, UserMessage? systemMessage)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        foreach (var member in members) InsertChatMember(con, tx, member);
        if (systemMessage is not null) InsertChatMessage(con, tx, systemMessage);
        tx.Commit();
    }

    public void SetChatMemberRole(string chatId, string userId, GroupChatRole role, UserMessage? systemMessage)
    {
        using var con = Open();
        using var tx = con.BeginTransaction();
        // The role enum is stored as its integer value.
        con.Execute("UPDATE RcmChatMembers SET Role = @role WHERE ChatId = @chatId AND UserId = @userId", new { chatId, userId, role = (int)role }, tx);
        if (systemMessage is not null) InsertChatMessage(con, tx, systemMessage);
        tx.Commit();
    }

    public void RemoveChatMember(string chatId, string userId, UserMessage? systemMessage)
    {
        {
            using var con = Open();
            using var tx = con.BeginTransaction();
            con.Execute("DELETE FROM RcmChatMembers WHERE ChatId = @chatId AND UserId = @userId", new { chatId, userId }, tx);
            // The removed user's message-state rows for this chat are deleted along with the
            // membership.
            con.Execute("DELETE FROM RcmChatMessageStates WHERE ChatId = @chatId AND UserId = @userId", new { chatId, userId }, tx);
            if (systemMessage is not null) InsertChatMessage(con, tx, systemMessage);
            tx.Commit();
        }
        DeletePurgedChatMessages([chatId]);
    }

}
