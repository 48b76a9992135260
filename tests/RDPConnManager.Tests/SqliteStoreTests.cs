/*
 * Exercises the SQLite-backed store, one fresh store per test, set up by the base class
 * TempStoreTest. The tests pin optimistic concurrency: saved nodes, items, articles and events
 * carry versions. Saving an unchanged object keeps its version, and saving a stale or deleted copy
 * throws ConcurrencyException. The tests also cover the trails written beside the data: per-entity
 * history, the hash-chained audit log and hash-chained recording segments. The rest covers user
 * and group access, sessions, attachments, inventory, content and knowledge search, calendars,
 * per-side message trash, and the schema version check. Several tests cast to DbConnectionStore or
 * SqliteConnectionStore to reach members used only on those types.
 */
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Tests;

public sealed class SqliteStoreTests : TempStoreTest
{
    [Fact]
    public void NodesSaveLoadEditAndDeleteWithStaleVersionConflict()
    {
        var store = NewStore();
        Assert.IsType<SqliteConnectionStore>(store);
        var client = new ConnectionNode { Kind = NodeKind.Client, Name = "Acme" };
        var server = new ConnectionNode { Kind = NodeKind.Connection, Name = "DC01", Host = "dc01.acme.test", ParentId = client.Id };
        // Both nodes are saved in one call. The server's ParentId places it under the client.
        store.UpsertMany([client, server]);

        Assert.Equal(2, store.LoadAll().Count);
        // This copy, read at version 1, is used below as the stale edit.
        var stale = store.GetNode(server.Id)!;
        Assert.Equal(("dc01.acme.test", 1, "jan"), (stale.Host, stale.Version, stale.ModifiedBy));

        server.Host = "dc02.acme.test";
        // Upsert raises the Version on the passed object itself, from 1 to 2.
        store.Upsert(server);
        Assert.Equal(2, server.Version);
        store.Upsert(server); // nothing changed: no new version
        Assert.Equal(2, store.GetNode(server.Id)!.Version);

        stale.Host = "dc03.acme.test";
        // The stale copy still says version 1 while the stored node is at 2, so the save is
        // refused and the stored host stays dc02.
        var conflict = Assert.Throws<ConcurrencyException>(() => store.Upsert(stale));
        // The exception reports who last changed the node and that it is not deleted. The refused
        // copy keeps version 1.
        Assert.Equal(("jan", false, 1), (conflict.ModifiedBy, conflict.Deleted, stale.Version));
        Assert.Equal("dc02.acme.test", store.GetNode(server.Id)!.Host);

        store.Delete([server.Id]);
        Assert.Null(store.GetNode(server.Id));
        // Saving a node that was deleted is a conflict with Deleted set, and the node is not
        // recreated.
        Assert.True(Assert.Throws<ConcurrencyException>(() => store.Upsert(server)).Deleted);
        Assert.Single(store.LoadAll());
    }

    [Fact]
    public void HistoryKeepsEachVersionAndRestoreBringsItBack()
    {
        var store = NewStore();
        var node = new ConnectionNode { Kind = NodeKind.Connection, Name = "SQL01", Host = "sql01" };
        store.Upsert(node);
        node.Host = "sql02";
        store.Upsert(node);
        // A quick second save by the same user folds into the same history entry.
        node.Port = 3390;
        // History runs newest first.
        store.Upsert(node);

        var history = store.GetHistory("node", node.Id);
        // Three saves leave two entries: create, then one update that holds both later saves.
        Assert.Equal(["update", "create"], history.Select(h => h.Action));
        // The merged entry's summary lists every field changed across the saves it holds.
        Assert.Equal("Host, Port", history[0].Summary);
        // Restoring is a save of its own: the three upserts made versions 1 to 3, so the restore
        // makes version 4, with the create snapshot's host and the default port 3389.
        var restored = (ConnectionNode)store.Restore(history[1])!;
        Assert.Equal(("sql01", 3389, 4), (store.GetNode(node.Id)!.Host, store.GetNode(node.Id)!.Port, restored.Version));

        // A deleted node comes back from its delete snapshot.
        store.Delete([node.Id]);
        var deleted = store.GetHistory("node", node.Id)[0];
        Assert.Equal("delete", deleted.Action);
        // The delete entry holds the node's last state, so restoring it brings the node back and
        // logs a restore entry on top.
        store.Restore(deleted);
        Assert.Equal("sql01", store.GetNode(node.Id)!.Host);
        Assert.Equal("restore", store.GetHistory("node", node.Id)[0].Action);
    }

    [Fact]
    public void AuditEntriesAreHashChainedInOrder()
    {
        var store = (DbConnectionStore)NewStore();
        store.AddAudit("jan", "login", null, "PC-1");
        store.AddAudit("jan", "secret.reveal", "n1", "DC01");
        store.AddAudit("ewa", "logout");

        var rows = store.GetAuditPage(0, 100);
        Assert.Equal(["login", "secret.reveal", "logout"], rows.Select(r => r.Action));
        string? previous = null;
        foreach (var row in rows)
        {
            // Each hash is built from the previous row's hash and this row's fields. The first row
            // starts from a null previous hash.
            Assert.Equal(AuditChain.Entry(previous!, row.At, row.UserLogin, row.Action, row.NodeId, row.Details), row.Hash);
            previous = row.Hash;
        }
        // GetAudit(2) returns the two newest rows, newest first.
        Assert.Equal(["logout", "secret.reveal"], store.GetAudit(2).Select(a => a.Action));
        // Paging starts after the given id: passing the first row's id returns the remaining rows
        // in order.
        Assert.Equal(rows[1..].Select(r => r.Id), store.GetAuditPage(rows[0].Id, 100).Select(r => r.Id));

        // Retention removes old rows but records where the remaining chain starts.
        Assert.Equal(3, store.DeleteOlderThan("audit", DateTime.UtcNow.AddMinutes(1)));
        // A cutoff one minute in the future removes all three rows. The chain base keeps the last
        // removed row's id and hash, so entries added after it can still be checked.
        Assert.Equal((rows[^1].Id, rows[^1].Hash!), store.GetAuditChainBase());
    }

    [Fact]
    public void UsersReachNodesDirectlyAndThroughGroups()
    {
        var store = NewStore();
        Assert.False(store.HasUsers());
        CryptoService.CreateNew("Ewa-pass-1234", out var envelope);
        var user = new AppUser { Login = "ewa", Role = UserRole.Editor, Envelope = envelope };
        store.SaveUser(user);
        // The duplicate node id is kept once, as the access list below shows.
        store.SetUserNodes(user.Id, ["n1", "n1"]);
        var group = new AccessGroup { Name = "Support", NodeIds = ["n2"] };
        store.SaveGroup(group);
        store.SetUserGroups(user.Id, [group.Id]);

        // Lookup by login ignores surrounding spaces and case.
        var found = store.FindUser(" EWA ")!;
        Assert.NotNull(CryptoService.TryUnlock("Ewa-pass-1234", found.Envelope));
        // Access is the union of the user's direct nodes and the nodes of the user's groups.
        Assert.Equal(["n1", "n2"], store.GetAccessNodes(found.Id).Order());
        // The group's member list is filled from the link that SetUserGroups wrote.
        Assert.Equal([user.Id], store.GetGroups().Single().UserIds);

        store.DeleteUser(user.Id);
        Assert.Null(store.FindUser("ewa"));
        // Deleting the user removes both the direct access and the access through groups.
        Assert.Empty(store.GetAccessNodes(user.Id));
    }

    [Fact]
    public void ClientItemsKeepTheirOwnVersionsAndGoWithTheClient()
    {
        var store = NewStore();
        var client = new ConnectionNode { Kind = NodeKind.Client, Name = "Acme" };
        store.Upsert(client);
        var item = new ClientItem { ClientId = client.Id, Title = "Router", Login = "admin" };
        store.SaveClientItem(item);
        // This copy is read before the login changes and so becomes stale.
        var stale = store.GetClientItems(client.Id).Single();
        item.Login = "root";
        store.SaveClientItem(item);

        // Items carry their own versions, so the stale item conflicts even though the client node
        // did not change.
        Assert.Throws<ConcurrencyException>(() => store.SaveClientItem(stale));
        // Item history is listed under the client, newest first.
        Assert.Equal(["update", "create"], store.GetClientHistory(client.Id).Where(h => h.EntityType == "item").Select(h => h.Action));
        store.Delete([client.Id]);
        // Deleting the client removes its items and records the item's deletion in the client's
        // history.
        Assert.Empty(store.GetClientItems(client.Id));
        Assert.Contains(store.GetClientHistory(client.Id), h => h.EntityType == "item" && h.Action == "delete");
    }

    [Fact]
    public void SessionsCarryWorkNotesAndEnd()
    {
        var store = NewStore();
        var session = new SessionInfo { NodeId = "n1", NodeName = "DC01", UserLogin = "jan", ClientId = "c1" };
        store.StartSession(session);
        store.SetSessionNote(session.Id!, "Restarted the spooler");
        // A started session stays active until it is ended.
        Assert.Equal(session.Id, store.GetActiveSessions().Single().Id);

        store.EndSession(session.Id!);
        Assert.Empty(store.GetActiveSessions());
        // Ended sessions are found by start window and client. The work note and end time are
        // kept.
        var ended = store.GetSessionsSince(DateTime.UtcNow.AddHours(-1), "c1").Single();
        Assert.Equal("Restarted the spooler", ended.WorkNote);
        Assert.NotNull(ended.EndedAt);
        Assert.Empty(store.GetSessionsSince(DateTime.UtcNow.AddHours(-1), "c2"));
    }

    [Fact]
    public void AttachmentsAndInventoryAreStoredPerClientAndNode()
    {
        var store = NewStore();
        var attachment = new Attachment { ClientId = "c1", FileName = "network.pdf", AddedBy = "jan" };
        store.AddAttachment(attachment, [1, 2, 3]);
        // Size is not set on the attachment; it comes from the three data bytes.
        Assert.Equal(("network.pdf", 3L), (store.GetAttachments("c1").Single().FileName, store.GetAttachments("c1").Single().Size));
        Assert.Equal(new byte[] { 1, 2, 3 }, store.GetAttachmentData(attachment.Id));
        store.DeleteAttachment(attachment.Id);
        Assert.Null(store.GetAttachmentData(attachment.Id));

        var db = (DbConnectionStore)store;
        db.SaveInventory(new InventoryRecord { NodeId = "n1", CollectedAt = "2026-01-01T10:00:00Z", DataJson = "{\"ComputerName\":\"PC-01\"}" });
        db.SaveInventory(new InventoryRecord { NodeId = "n1", CollectedAt = "2026-01-02T10:00:00Z", DataJson = "{\"ComputerName\":\"PC-02\"}" });
        // Of two records for one node, the later one is returned. The status list also holds a
        // single entry, with the later time.
        Assert.Equal("PC-02", db.GetInventory("n1").Data().ComputerName);
        Assert.Equal("2026-01-02T10:00:00Z", db.GetInventoryStatuses().Single().CollectedAt);
        // A record with no node id is refused.
        Assert.Throws<ArgumentException>(() => db.SaveInventory(new InventoryRecord()));
    }

    [Fact]
    public void ContentSearchStaysWithinTheAllowedClients()
    {
        var store = (DbConnectionStore)NewStore();
        store.SaveClientItem(new ClientItem { ClientId = "c1", Title = "Router", Description = "Main VPN gateway" });
        store.AddAttachment(new Attachment { ClientId = "c2", FileName = "vpn-config.pdf" }, [1]);

        // Only client c1 is allowed, so the c2 attachment is left out. The lowercase query matches
        // VPN in the description.
        var hit = store.SearchContent("vpn", ["c1"]).Single();
        Assert.Equal(("item", "c1", "Router"), (hit.Kind, hit.ClientId, hit.Title));
        Assert.Contains("VPN", hit.Snippet);
        // Passing null means no client filter. Item hits come before attachment hits.
        Assert.Equal(["item", "attachment"], store.SearchContent("vpn", null).Select(h => h.Kind));
        // With history included, the item's history entry also matches and comes last.
        Assert.Equal("history", store.SearchContent("router", null).Last().Kind);
        // An empty allowed list returns nothing, unlike null.
        Assert.Empty(store.SearchContent("vpn", []));
    }

    [Fact]
    public void ContentSearchMatchesAnUnderscoreLiterally()
    {
        var store = (DbConnectionStore)NewStore();
        store.SaveClientItem(new ClientItem { ClientId = "c1", Title = "srv_db01" });
        store.SaveClientItem(new ClientItem { ClientId = "c1", Title = "srvxdb02" });

        // The underscore matches only itself, not any single character, so srvxdb02 is not found.
        // Leaving history out keeps a single hit.
        Assert.Equal("srv_db01", store.SearchContent("srv_db", null, includeHistory: false).Single().Title);
    }

    [Fact]
    public void ReplacingTheUsersKeepsTheirTwoFactorLanguageAndEntraSettings()
    {
        var store = (SqliteConnectionStore)NewStore();
        store.ReplaceUsers([new AppUser { Login = "ewa", RequireTotp = true, RequireSecurityKey = true, Language = "en",
            AuthSource = UserAuthSource.Entra, EntraObjectId = "oid-1", EntraUpn = "ewa@acme.test" }], []);

        // Replacing the whole user set must carry over the two-factor, language and Entra fields.
        var user = store.FindUser("ewa")!;
        Assert.Equal((true, true, "en", UserAuthSource.Entra, "oid-1", "ewa@acme.test"),
            (user.RequireTotp, user.RequireSecurityKey, user.Language, user.AuthSource, user.EntraObjectId, user.EntraUpn));
    }

    [Fact]
    public void KnowledgeArticlesAreVersionedAndFound()
    {
        var store = (DbConnectionStore)NewStore();
        var article = store.SaveKbArticle(new KbArticle { ClientId = "c1", Title = "VPN timeout", Body = "Raise the idle timeout on the firewall." });
        var stale = store.GetKbArticle(article.Id);
        article.Body += " Then reconnect.";
        store.SaveKbArticle(article);

        // The copy read before the second save is stale.
        Assert.Throws<ConcurrencyException>(() => store.SaveKbArticle(stale));
        Assert.Equal([2, 1], store.GetKbHistory(article.Id).Select(v => v.Version));
        // Both query words match the body even though they appear there in the other order.
        Assert.Equal(article.Id, store.SearchKb("firewall timeout").First().Id);
        // Restoring writes a new version 3 with version 1's body rather than moving the counter
        // back.
        Assert.Equal(3, store.RestoreKbArticle(article.Id, 1, 2).Version);
        Assert.Equal("Raise the idle timeout on the firewall.", store.GetKbArticle(article.Id).Body);
    }

    [Fact]
    public void CalendarEventsAreFoundByRangeAndInvitationWithVersionChecks()
    {
        var store = (DbConnectionStore)NewStore();
        var calendar = store.EnsurePersonalCalendar("u1");
        // A second call for the same user returns the existing calendar rather than creating
        // another.
        Assert.Equal(calendar.Id, store.EnsurePersonalCalendar("u1").Id);
        // A weekly series of three occurrences, with a group as participant.
        var meeting = store.SaveCalendarEvent(new CalendarEvent
        {
            CalendarId = calendar.Id, Title = "Weekly review", Start = "2026-03-02T09:00", End = "2026-03-02T10:00",
            Recurrence = "FREQ=WEEKLY;COUNT=3", Meeting = true, Participants = [new CalendarParticipant { Kind = "group", Id = "g1" }],
        });
        var stale = store.GetCalendarEvent(meeting.Id)!;
        meeting.Title = "Weekly review (moved)";
        store.SaveCalendarEvent(meeting);

        Assert.Throws<ConcurrencyException>(() => store.SaveCalendarEvent(stale));
        // The series runs three weeks: found in its last week, not after it.
        Assert.Single(store.GetCalendarEvents([calendar.Id], new DateTime(2026, 3, 16), new DateTime(2026, 3, 17)));
        Assert.Empty(store.GetCalendarEvents([calendar.Id], new DateTime(2026, 3, 24), new DateTime(2026, 3, 25)));
        // A user invited only through group g1 finds the event without owning the calendar.
        // Membership of g2 alone finds nothing.
        Assert.Equal("Weekly review (moved)", store.GetInvitedCalendarEvents("u2", ["g1"], new DateTime(2026, 3, 1), new DateTime(2026, 4, 1)).Single().Title);
        Assert.Empty(store.GetInvitedCalendarEvents("u2", ["g2"], new DateTime(2026, 3, 1), new DateTime(2026, 4, 1)));

        store.DeleteCalendarEvent(meeting.Id);
        // Saving an event that was deleted is a conflict with Deleted set.
        Assert.True(Assert.Throws<ConcurrencyException>(() => store.SaveCalendarEvent(meeting)).Deleted);
    }

    [Fact]
    public void MessagesAreTrashedRestoredAndPurgedPerSide()
    {
        var store = (DbConnectionStore)NewStore();
        var sent = Enumerable.Range(1, 3).Select(i => new UserMessage
            { FromUserId = "jan", ToUserId = "ewa", Body = "m" + i, SentAt = $"2026-01-01T10:0{i}:00Z" }).ToList();
        sent.ForEach(store.AddMessage);
        // The first argument is the reader and the second the other side. Messages come back in
        // send order.
        Assert.Equal(["m1", "m2", "m3"], store.GetMessages("ewa", "jan", null, 10).Select(m => m.Body));

        // Trash works per side: the sender trashing m1 hides it from the sender's view only.
        Assert.Equal(1, store.TrashMessages("jan", [sent[0].Id]));
        Assert.Equal(["m2", "m3"], store.GetMessages("jan", "ewa", null, 10).Select(m => m.Body));
        Assert.Equal(3, store.GetMessages("ewa", "jan", null, 10).Count);
        Assert.Equal(1, store.RestoreMessages("jan", [sent[0].Id]));

        // Trashing the whole conversation counts all three messages, including the restored m1.
        Assert.Equal(3, store.TrashConversation("jan", "ewa"));
        Assert.Empty(store.GetMessages("jan", "ewa", null, 10));
        // Purging empties the sender's trash. Purged messages can't be restored, while the
        // recipient still sees all three.
        Assert.Equal(3, store.PurgeMessages("jan", null));
        Assert.Equal(0, store.RestoreMessages("jan", [sent[0].Id]));
        Assert.Equal(3, store.GetMessages("ewa", "jan", null, 10).Count);
    }

    [Fact]
    public void RecordingSegmentsAreStoredAsFilesAndHashChained()
    {
        var store = (DbConnectionStore)NewStore();
        byte[] first = [1, 2, 3], second = [4, 5];
        store.AddRecordingSegment("s1", new RecordingSegment { At = "2026-01-01T10:00:00Z", DurationMs = 1000, Data = first });
        store.AddRecordingSegment("s1", new RecordingSegment { At = "2026-01-01T10:00:01Z", DurationMs = 1000, Data = second });

        // Segments are numbered from 1 within each recording.
        Assert.Equal([1, 2], store.GetRecording("s1")!.Segments.Select(s => s.Seq));
        Assert.Equal(second, store.GetRecordingSegment("s1", 2));
        // Segment data is kept as files under the store's recordings folder, in a directory per
        // session.
        Assert.StartsWith(Path.Combine(Dir, "recordings", "s1"), store.RecordingSegmentFile("s1", 2));
        var hashes = store.GetRecordingHashes("s1");
        // Each segment hash builds on the previous segment's hash, the session id, the sequence
        // number, the content hash and the length.
        Assert.Equal(AuditChain.Segment(hashes[0].Hash!, "s1", 2, AuditChain.Content(second), second.Length), hashes[1].Hash);

        store.DeleteRecording("s1");
        Assert.Null(store.GetRecording("s1"));
        Assert.Null(store.GetRecordingSegment("s1", 1));
        // A segment with no data is refused.
        Assert.Throws<ArgumentException>(() => store.AddRecordingSegment("s1", new RecordingSegment()));
    }

    [Fact]
    public void SchemaFromANewerVersionIsRefusedAndSqlServerIsNotOffered()
    {
        var store = NewStore();
        store.EnsureSchema(); // idempotent on an existing file
        // A schema version higher than the store's own makes EnsureSchema refuse the file with
        // VersionMismatchException.
        store.SetSetting("schema.version", "9");
        Assert.Throws<VersionMismatchException>(() => store.EnsureSchema());
        // Asking AppConfig for a SQL Server store throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new AppConfig { DatabaseType = DatabaseType.SqlServer }.CreateStore());
    }
}
