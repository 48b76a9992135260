using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public abstract partial class DbConnectionStore : IConnectionStore
{
    /// <summary>
    /// Ścieżka segmentu zapisu: preferuje plik w nowym formacie; gdy go nie ma, a istnieje
    /// plik w starszym formacie – zwraca go (wsteczna kompatybilność z wcześniejszymi nagraniami).
    /// </summary>
    private string SegmentPath(string sessionId, int seq)
    {
        var dir = Path.Combine(RecordingsRoot, SafeSessionId(sessionId));
        var bin = Path.Combine(dir, SessionRecording.SegmentFileName(seq));
        var guac = Path.Combine(dir, SessionRecording.GuacFileName(seq));
        // The older file is used only when the newer one is absent, so a session holding both
        // formats for one seq always serves the new one. When neither exists the new-format path
        // comes back, and callers check File.Exists themselves.
        return !File.Exists(bin) && File.Exists(guac) ? guac : bin;
    }

    /// <summary>Ścieżka segmentu do serwowania – tylko gdy to zapis tej sesji (w bazie).</summary>
    public string? GetRecordingSegmentPath(string sessionId, int seq)
    {
        using var conn = Open();
        if (conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM RcmRecordings WHERE SessionId = @sessionId AND Seq = @seq",
                new { sessionId, seq }) == 0)
            return null;

        var path = SegmentPath(sessionId, seq);
        return File.Exists(path) ? path : null;
    }

    public string NewRecordingFile(string sessionId)
    {
        var dir = Path.Combine(RecordingsRoot, SafeSessionId(sessionId));
        Directory.CreateDirectory(dir);
        // Rozszerzenie .tmp, by niekompletny zapis nie wyglądał jak segment; nazwa
        // z GUID, by nie znać numeru segmentu przed domknięciem.
        return Path.Combine(dir, $"zapis-{Guid.NewGuid():N}.tmp");
    }

    public void AddRecordingFile(string sessionId, RecordingSegment segment, string file)
    {
        var dir = Path.Combine(RecordingsRoot, SafeSessionId(sessionId));

        // Przyjmowany jest tylko plik leżący w katalogu nagrań tej sesji.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFullPath(dir),
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(L.T("core.store.recordingOutside"));

        using var conn = Open();
        // The next segment number is one past the highest stored, so the first segment is 1. Gaps
        // left by deleted rows are not reused.
        var seq = (conn.ExecuteScalar<int?>(
            "SELECT MAX(Seq) FROM RcmRecordings WHERE SessionId = @sessionId",
            new { sessionId }) ?? 0) + 1;
        // The destination is named from seq, so this file takes the GuacFileName form, unlike
        // segments stored from memory.
        var final = Path.Combine(dir, SessionRecording.GuacFileName(seq));

        // The whole file is read into memory before it is prepared, so the hash and the stored
        // size describe the plaintext.
        var raw = File.ReadAllBytes(file);
        var (data, hash, encrypted) = PrepareSegment(conn, sessionId, seq, raw);

        // Plik najpierw, wiersz później. Kolejność odwrócona ryzykowałaby wiersze bez pliku;
        // plik bez wiersza niczego nie psuje i znika przy porządkowaniu (PurgeOldRecordings).
        if (encrypted)
        {
            File.WriteAllBytes(final, data);
            TryDelete(file);
        }
        else
            File.Move(file, final, overwrite: true);

        // Rozmiar zaszyfrowanego pliku to nie rozmiar nagrania – do wiersza idzie rozmiar źródłowy.
        long size = raw.Length;
        try
        {
            conn.Execute(
                "INSERT INTO RcmRecordings (SessionId, Seq, At, DurationMs, Width, Height, Fps, Size, Hash, Enc) " +
                "VALUES (@sessionId, @seq, @at, @durationMs, @width, @height, @fps, @size, @hash, @enc)",
                new { sessionId, seq, at = segment.At, durationMs = segment.DurationMs, width = segment.Width,
                      height = segment.Height, fps = 0, size, hash, enc = encrypted ? 1 : 0 });
        }
        catch
        {
            // Only the destination file is removed here; when the source was moved, it no longer
            // exists under its .tmp name.
            TryDelete(final);
            throw;
        }
    }

    #region Znaczniki podglądu (RecordingMark)

    /// <summary>Plik znaczników jednej sesji, w katalogu nagrań tej sesji.</summary>
    private string MarksPath(string sessionId) =>
        Path.Combine(RecordingsRoot, SafeSessionId(sessionId), "marks.json");

    /// <summary>
    /// Lokalna ścieżka pliku w katalogu nagrań sesji BEZ sprawdzania, czy plik istnieje.
    /// Nazwa pliku jest obcinana do samej nazwy, by nie wyjść poza katalog sesji.
    /// </summary>
    public string? RecordingFilePath(string sessionId, string fileName)
    {
        if (RecordingsDirectory is null)
            return null;
        // GetFileName drops any directory part, so "../x" resolves to "x" inside the session
        // folder.
        return Path.Combine(RecordingsDirectory, SafeSessionId(sessionId), Path.GetFileName(fileName));
    }

    /// <summary>
    /// Znaczniki z pliku JSON w katalogu nagrań sesji; brak pliku lub plik
    /// uszkodzony to pusta lista. Odczyt i zapis idą przez jedną blokadę, więc
    /// równoległy odczyt nie widzi pliku w połowie nadpisania.
    /// </summary>
    public List<RecordingMark> GetRecordingMarks(string sessionId)
    {
        var path = MarksPath(sessionId);
        lock (MarksSync)
        {
            if (!File.Exists(path))
                return new List<RecordingMark>();
            try
            {
                // A file holding JSON "null" gives an empty list. Read errors other than JSON
                // errors still throw.
                return JsonSerializer.Deserialize<List<RecordingMark>>(File.ReadAllText(path)) ?? new List<RecordingMark>();
            }
            catch (JsonException)
            {
                return new List<RecordingMark>(); // uszkodzony plik nie wywraca podglądu
            }
        }
    }

    public void SaveRecordingMarks(string sessionId, List<RecordingMark> marks)
    {
        var path = MarksPath(sessionId);
        lock (MarksSync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Sortowane rosnąco po czasie znacznika. Zapis przez plik tymczasowy w tym samym
            // katalogu, by przerwany zapis nie zostawił uciętego pliku.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp,
                JsonSerializer.Serialize(marks.OrderBy(m => m.AtMs).ToList()));
            // The replace happens under the same lock as the read, so readers see the old file or
            // the new one, never a partial one.
            File.Move(tmp, path, overwrite: true);
        }
    }
    #endregion

    public void AddRecordingSegment(string sessionId, RecordingSegment segment)
    {
        // A segment without Data is rejected before any directory or row is created.
        if (segment.Data is not { } data)
            throw new ArgumentException(L.T("core.store.emptySegment"));

        var dir = Path.Combine(RecordingsRoot, SafeSessionId(sessionId));
        Directory.CreateDirectory(dir);

        using var conn = Open();
        var seq = (conn.ExecuteScalar<int?>(
            "SELECT MAX(Seq) FROM RcmRecordings WHERE SessionId = @sessionId",
            new { sessionId }) ?? 0) + 1;
        var file = Path.Combine(dir, SessionRecording.SegmentFileName(seq));

        var (writtenData, hash, encrypted) = PrepareSegment(conn, sessionId, seq, data);

        // Plik najpierw, wiersz później: wiersz bez pliku dałby po odczycie niekompletne
        // nagranie; plik bez wiersza znika przy porządkowaniu nagrań.
        File.WriteAllBytes(file, writtenData);
        try
        {
            conn.Execute(
                "INSERT INTO RcmRecordings (SessionId, Seq, At, DurationMs, Width, Height, Fps, Size, Hash, Enc) " +
                "VALUES (@sessionId, @seq, @at, @durationMs, @width, @height, @fps, @size, @hash, @enc)",
                new { sessionId, seq, at = segment.At, durationMs = segment.DurationMs, width = segment.Width,
                      height = segment.Height, fps = segment.Fps, size = (long)data.Length, hash, enc = encrypted ? 1 : 0 });
        }
        catch
        {
            // The row insert failed, so the just-written file is removed. The error is rethrown to
            // the caller.
            TryDelete(file);
            throw;
        }
    }

    public Dictionary<string, int> GetRecordedSessions(DateTime sinceUtc)
    {
        using var conn = Open();
        // Jedno zapytanie na okno: suma z ms na sekundy, bez wczytywania segmentów.
        var rows = conn.Query<(string Id, long Ms)>(
            "SELECT r.SessionId, CAST(SUM(CAST(r.DurationMs AS bigint)) AS bigint) AS Ms " +
            "FROM RcmRecordings r INNER JOIN RcmSessions s ON s.Id = r.SessionId " +
            "WHERE s.StartedAt >= @since GROUP BY r.SessionId",
            new { since = sinceUtc.ToString("o") });
        // Milliseconds are summed as bigint so a long session cannot overflow; integer division
        // truncates, e.g. 125 999 ms gives 125 s.
        return rows.ToDictionary(r => r.Id, r => (int)(r.Ms / 1000));
    }

    public RecordingInfo? GetRecording(string sessionId)
    {
        using var conn = Open();
        var segments = conn.Query<RecordingSegment>(
            "SELECT SessionId, Seq, At, DurationMs, Width, Height, Fps, Size FROM RcmRecordings " +
            "WHERE SessionId = @sessionId ORDER BY Seq", new { sessionId })
            .ToList();
        // A session with no segment rows gives null rather than an empty recording.
        return segments.Count == 0 ? null : new RecordingInfo { SessionId = sessionId, Segments = segments };
    }

    public byte[]? GetRecordingSegment(string sessionId, int seq)
    {
        using var conn = Open();
        // The row check means only segments recorded in the database are served, not arbitrary
        // files in the directory.
        if (conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM RcmRecordings WHERE SessionId = @sessionId AND Seq = @seq",
                new { sessionId, seq }) == 0)
            return null;

        var file = SegmentPath(sessionId, seq);
        return File.Exists(file) ? ReadSegment(sessionId, seq, file) : null;
    }

    public void DeleteRecording(string sessionId)
    {
        using var conn = Open();
        // Tylko nagranie (RcmRecordings); wpis sesji w RcmSessions zostaje w historii.
        conn.Execute("DELETE FROM RcmRecordings WHERE SessionId = @sessionId", new { sessionId });
        // Without a recordings directory, only the rows are deleted.
        if (RecordingsDirectory is not null)
            TryDeleteDirectory(Path.Combine(RecordingsDirectory, SafeSessionId(sessionId)));
    }

    public int PurgeOldRecordings(int retentionDays)
    {
        using var conn = Open();
        // Retention is never shorter than one day: 0 or a negative value becomes 1. The cutoff is
        // an ISO-8601 "o" string, compared as text against At.
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, retentionDays)).ToString("o");
        // Do usunięcia: segmenty starsze niż okres przechowywania oraz osierocone –
        // takie, których sesji nie ma już w bazie.
        var orphaned = conn.Query<(string SessionId, int Seq)>(
            "SELECT SessionId, Seq FROM RcmRecordings WHERE At < @cutoff " +
            "OR NOT EXISTS (SELECT 1 FROM RcmSessions s WHERE s.Id = RcmRecordings.SessionId)",
            new { cutoff }).ToList();
        // The file goes before its row, so a delete that fails leaves the row. The next purge then
        // finds the segment again.
        foreach (var (sessionId, seq) in orphaned)
        {
            if (RecordingsDirectory is not null)
                TryDelete(SegmentPath(sessionId, seq));
            conn.Execute(
                "DELETE FROM RcmRecordings WHERE SessionId = @sessionId AND Seq = @seq",
                new { sessionId, seq });
        }

        // Katalogi bez żadnego wiersza w bazie (np. eksport przerwany rozłączeniem) też
        // znikają, ale dopiero gdy ani katalog, ani żaden plik w nim nie był zmieniany
        // od doby – by nie usunąć zapisu sesji, która dopiero startuje.
        if (RecordingsDirectory is not null && Directory.Exists(RecordingsDirectory))
        {
            var knownIds = conn.Query<string>(
                "SELECT DISTINCT SessionId FROM RcmRecordings").ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in Directory.GetDirectories(RecordingsDirectory))
            {
                // A directory is kept while any row names its session (case-insensitive). A
                // directory without rows is kept while it, or any file directly in it, changed
                // within the last 24 hours. Subdirectories are not checked.
                if (!knownIds.Contains(Path.GetFileName(dir)) &&
                    Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-1) &&
                    !Directory.EnumerateFiles(dir).Any(f =>
                        File.GetLastWriteTimeUtc(f) > DateTime.UtcNow.AddDays(-1)))
                    TryDeleteDirectory(dir);
            }
        }
        // This counts deleted segment rows only, not the directories removed above.
        return orphaned.Count;
    }

    /// <summary>Plik mógł zniknąć między listą a usunięciem (wyścig) lub nie dać się skasować.</summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Okres przechowywania nagrań w dniach (ustawienie <c>recording.retentionDays</c>).</summary>
    public int RecordingRetentionDays
    {
        get
        {
            // Bez ustawienia: 90 dni.
            // Niepoprawna wartość wraca do domyślnej zamiast blokować wszystkie nagrania.
            return int.TryParse(GetSetting("recording.retentionDays"), out var d) && d > 0 ? d : 90;
        }
    }

    public List<ExpiringItem> GetExpiringItems(DateTime untilDate)
    {
        using var conn = Open();
        // Data w formacie ISO (yyyy-MM-dd), by porównanie tekstowe w SQL
        // zachowywało porządek dat.
        var items = conn.Query<ClientItem>(
            "SELECT Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, " +
            "ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy " +
            "FROM RcmClientItems WHERE ValidUntil IS NOT NULL AND ValidUntil <> '' AND ValidUntil <= @until",
            new { until = untilDate.ToString("yyyy-MM-dd") }).ToList();

        // Only Client nodes are loaded. An item whose client is missing shows "?" as its name.
        var clients = conn.Query<ConnectionNode>(
            "SELECT Id, Name, Kind FROM RcmNodes WHERE Kind = @kind", new { kind = (int)NodeKind.Client })
            .ToDictionary(n => n.Id, n => n.Name);

        return items.Select(i => new ExpiringItem
        {
            ItemId = i.Id,
            ClientId = i.ClientId,
            ClientName = clients.GetValueOrDefault(i.ClientId, "?"),
            Title = i.Title,
            CategoryName = i.CategoryName,
            ValidUntil = i.ValidUntil
        }).OrderBy(e => e.ValidUntil, StringComparer.Ordinal).ToList();
    }

    public List<Attachment> GetAttachments(string clientId)
    {
        using var conn = Open();
        return conn.Query<Attachment>(
            "SELECT Id, ClientId, FileName, Size, Description, AddedAt, AddedBy " +
            "FROM RcmAttachments WHERE ClientId = @clientId ORDER BY FileName", new { clientId }).ToList();
    }

    public byte[]? GetAttachmentData(string attachmentId)
    {
        using var conn = Open();
        // An unknown id gives null.
        return conn.QueryFirstOrDefault<byte[]?>("SELECT Data FROM RcmAttachments WHERE Id = @attachmentId", new { attachmentId });
    }

    public void AddAttachment(Attachment attachment, byte[] data)
    {
        // Spójność z bazą: rozmiar liczony z danych, znacznik czasu i autor z bieżącej operacji.
        attachment.Size = data.Length;
        attachment.AddedAt = DateTime.UtcNow.ToString("o");
        attachment.AddedBy = Actor;
        using var conn = Open();
        conn.Execute(
            "INSERT INTO RcmAttachments (Id, ClientId, FileName, Size, Description, AddedAt, AddedBy, Data) " +
            "VALUES (@Id, @ClientId, @FileName, @Size, @Description, @AddedAt, @AddedBy, @data)",
            new { attachment.Id, attachment.ClientId, attachment.FileName, attachment.Size,
                  attachment.Description, attachment.AddedAt, attachment.AddedBy, data });
    }

    public void DeleteAttachment(string attachmentId)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmAttachments WHERE Id = @attachmentId", new { attachmentId });
    }

    public string? GetSetting(string key)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<string?>("SELECT MetaValue FROM RcmMeta WHERE MetaKey = @key", new { key });
    }

    public Dictionary<string, string> GetSettingsWithPrefix(string prefix)
    {
        using var conn = Open();
        // Prefiks w LIKE nie może nieść symboli wieloznacznych użytkownika: escapujemy je
        // znakiem ! (ESCAPE '!' jest zgodny z SQLite i SQL Server).
        var like = prefix.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_").Replace("[", "![") + "%";
        var rows = conn.Query<(string MetaKey, string MetaValue)>(
            "SELECT MetaKey, MetaValue FROM RcmMeta WHERE MetaKey LIKE @pattern ESCAPE '!'", new { pattern = like });
        // This repeats the prefix test with ordinal, case-sensitive matching, because LIKE may
        // ignore case depending on the database collation.
        return rows.Where(r => r.MetaKey.StartsWith(prefix, StringComparison.Ordinal))
            .ToDictionary(r => r.MetaKey, r => r.MetaValue, StringComparer.Ordinal);
    }

    public void SetSetting(string key, string? value)
    {
        using var conn = Open();
        // A null value removes the key, so GetSetting then returns null for it.
        if (value is null)
            conn.Execute("DELETE FROM RcmMeta WHERE MetaKey = @key", new { key });
        else
            conn.Execute(UpsertMetaSql, new { key, value });
    }

    public void TouchSessions(IReadOnlyCollection<string> sessionIds)
    {
        // An empty list returns early, because an IN over no ids would not form valid SQL.
        if (sessionIds.Count == 0)
            return;
        using var conn = Open();
        conn.Execute(
            "UPDATE RcmSessions SET LastSeen = @now WHERE EndedAt IS NULL AND " + InList("Id", "sessionIds"),
            new { now = DateTime.UtcNow.ToString("o"), sessionIds = sessionIds.ToArray() });
    }

    public void EndSession(string sessionId)
    {
        using var conn = Open();
        var now = DateTime.UtcNow.ToString("o");
        // EndedAt IS NULL keeps the first end time. A repeated call changes nothing.
        conn.Execute(
            "UPDATE RcmSessions SET EndedAt = @now, LastSeen = @now WHERE Id = @sessionId AND EndedAt IS NULL",
            new { now, sessionId });
    }

    public List<SessionInfo> GetActiveSessions()
    {
        using var conn = Open();
        // Stale sessions are closed first, so the list below matches the stored state. This means
        // a read also writes.
        CloseStaleSessions(conn);
        // The same cutoff is reapplied to cover time elapsed between the close above and the
        // query.
        var cutoff = (DateTime.UtcNow - SessionInfo.StaleAfter).ToString("o");
        return conn.Query<SessionInfo>(
            "SELECT Id, NodeId, ClientId, NodeName, ClientName, Host, UserLogin, UserName, RdpUser, Machine, Mode, " +
            "StartedAt, LastSeen, EndedAt, Reason, WorkNote FROM RcmSessions " +
            "WHERE EndedAt IS NULL AND LastSeen >= @cutoff ORDER BY StartedAt", new { cutoff }).ToList();
    }

    public List<SessionInfo> GetSessionsSince(DateTime sinceUtc, string? clientId = null)
    {
        using var conn = Open();
        // Sessions older than 90 days are deleted before the query, so a sinceUtc further back
        // than that still returns nothing older.
        CloseStaleSessions(conn);
        return conn.Query<SessionInfo>(
            "SELECT Id, NodeId, ClientId, NodeName, ClientName, Host, UserLogin, UserName, RdpUser, Machine, Mode, " +
            "StartedAt, LastSeen, EndedAt, Reason, WorkNote FROM RcmSessions " +
            "WHERE StartedAt >= @since AND (@clientId IS NULL OR ClientId = @clientId) ORDER BY StartedAt DESC",
            new { since = sinceUtc.ToString("o"), clientId }).ToList();
    }

    /// <summary>
    /// Porządek w historii: sesja bez zgłoszenia dłużej niż <see cref="SessionInfo.StaleAfter"/>
    /// domyka się na czasie ostatniego zgłoszenia, a starsze niż 90 dni całkiem znikają –
    /// inaczej historia rośnie w nieskończoność.
    /// </summary>
    private static void CloseStaleSessions(System.Data.Common.DbConnection conn)
    {
        var cutoff = (DateTime.UtcNow - SessionInfo.StaleAfter).ToString("o");
        // A stale session ends at its LastSeen, not at now, so its duration is not stretched by
        // the delay before cleanup.
        conn.Execute(
            "UPDATE RcmSessions SET EndedAt = LastSeen WHERE EndedAt IS NULL AND LastSeen < @cutoff",
            new { cutoff });
        // This deletes session rows only. Their recordings become orphans and are removed by the
        // next PurgeOldRecordings.
        conn.Execute(
            "DELETE FROM RcmSessions WHERE StartedAt < @old",
            new { old = (DateTime.UtcNow - TimeSpan.FromDays(90)).ToString("o") });
    }

    public Attachment? GetAttachmentInfo(string attachmentId)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<Attachment>(
            "SELECT Id, ClientId, FileName, Size, Description, AddedAt, AddedBy FROM RcmAttachments WHERE Id = @attachmentId", new { attachmentId });
    }
}
