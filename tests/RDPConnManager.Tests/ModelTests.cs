using RDPConnManager.Data;
using RDPConnManager.Models;

namespace RDPConnManager.Tests;

public class ModelTests : TempStoreTest
{
    private static ConnectionNode Folder(string id, string name, string? parent = null, string? user = null)
        => new() { Id = id, Name = name, Kind = NodeKind.Folder, ParentId = parent, Username = user, PasswordEnc = user is null ? null : "v1:" + user };

    [Fact]
    public void CopiedNodeKeepsItsOwnSettingsAndHistorySeesTheChange()
    {
        var node = new ConnectionNode { Name = "SRV1", Kind = NodeKind.Connection, Host = "srv1" };
        node.Settings.RedirectDrives = false;

        // Copy must give the copy its own Settings; a shared object would change the original too.
        var copy = node.Copy();
        copy.Settings.RedirectDrives = true;
        copy.Name = "SRV1b";

        Assert.False(node.Settings.RedirectDrives);
        // HistoryDiff lists changed fields by their Polish display labels.
        Assert.Equal(["Nazwa", "Parametry RDP"], HistoryDiff.Nodes(node, copy));
        Assert.Contains("RedirectDrives", copy.SettingsJson);

        copy.PrepareForSave("anna");
        Assert.Equal("anna", copy.ModifiedBy);
        Assert.True(DateTime.TryParse(copy.ModifiedAt, out _));
    }

    [Fact]
    public void CredentialsComeFromTheNearestAncestorWithAUser()
    {
        var tree = new NodeTree();
        var conn = new ConnectionNode { Id = "c", Name = "SRV", Kind = NodeKind.Connection, ParentId = "b" };
        tree.Load([Folder("a", "Firma", user: "admin"), Folder("b", "Biuro", "a"), conn]);

        var resolved = tree.ResolveCredentials(conn);

        // Folder "b" has no user, so credentials come from its parent "a", named as the source.
        Assert.Equal(new ResolvedCredentials("admin", null, "v1:admin", "Firma", null), resolved);
        conn.InheritCredentials = false;
        // With inheritance off nothing is resolved, even though an ancestor has a user.
        Assert.Null(tree.ResolveCredentials(conn).Username);
    }

    [Fact]
    public void AccessPolicyShowsAssignedSubtreeAndItsAncestors()
    {
        var tree = new NodeTree();
        var conn = new ConnectionNode { Id = "c", Name = "SRV", Kind = NodeKind.Connection, ParentId = "b" };
        var other = new ConnectionNode { Id = "x", Name = "Other", Kind = NodeKind.Connection, ParentId = "a" };
        var locked = new ConnectionNode { Id = "l", Name = "Locked", Kind = NodeKind.Connection, Locked = true };
        tree.Load([Folder("a", "Firma"), Folder("b", "Biuro", "a"), conn, other, locked]);
        // An editor assigned "b" edits its subtree, sees the ancestors without access and never
        // sees unrelated nodes; a locked node is visible but not accessible.
        var policy = AccessPolicy.ForUser(new AppUser { Role = UserRole.Editor }, ["b"]);
        policy.Recompute(tree);

        Assert.True(policy.HasAccess(conn) && policy.CanEdit(conn));
        Assert.True(policy.CanSee(tree.Get("a")!) && !policy.HasAccess(tree.Get("a")!));
        Assert.False(policy.CanSee(other));
        Assert.True(policy.CanSee(locked) && !policy.HasAccess(locked));
        // The assigned root itself cannot be deleted or moved, only nodes inside it.
        Assert.False(policy.CanDeleteOrMove(tree.Get("b")!));
        Assert.True(policy.CanDeleteOrMove(conn));
    }

    [Fact]
    public void ContentSearchMatchesAllWordsIgnoringPolishAccents()
    {
        // Whitespace runs collapse to single spaces and a one-letter query gives null.
        Assert.Null(ContentSearch.Normalize(" a "));
        Assert.Equal("serwer sql", ContentSearch.Normalize("  serwer \t sql "));
        // All words must occur, in any order, ignoring case and Polish diacritics.
        Assert.True(ContentSearch.ContainsAll("Zażółć gęślą jaźń na serwerze", "gesla ZAZOLC"));
        Assert.False(ContentSearch.ContainsAll("Zażółć gęślą jaźń", "gesla kot"));

        var text = new string('x', 100) + " hasło do routera " + new string('y', 100);
        // The accent-free "haslo" finds "hasło"; the snippet is cut around it with an ellipsis on
        // each trimmed side.
        var snippet = ContentSearch.Snippet(text, "haslo", 30)!;
        Assert.Contains("hasło", snippet);
        Assert.StartsWith("…", snippet);
        Assert.EndsWith("…", snippet);
        Assert.Null(ContentSearch.Snippet(text, "vpn", 30));
    }

    [Fact]
    public void KnowledgeSearchRanksTitleMatchesFirst()
    {
        KbArticle[] articles =
        [
            new() { Id = "body", Title = "Drukarki", Body = "Restart usługi VPN po aktualizacji", UpdatedAt = "2025-02-01" },
            new() { Id = "title", Title = "VPN restart", Body = "…", UpdatedAt = "2025-01-01" },
            new() { Id = "none", Title = "Poczta", Body = "Outlook", UpdatedAt = "2025-03-01" },
        ];

        var hits = KbSearch.Search(articles, "vpn restart", 10);

        // The title match ranks first though the body match is newer; an article lacking a word is
        // left out.
        Assert.Equal(["title", "body"], hits.Select(h => h.Id));
        Assert.Contains("VPN", hits[1].Snippet);
    }

    [Fact]
    public void ClientPolicyHoursAndBlockedRedirections()
    {
        Assert.True(ClientPolicy.TryParseHours("8:00-16:00; 22:00-06:00", out var ranges, out _));
        Assert.Equal(2, ranges.Count);
        // Ranges split at ';' come back comma-separated with hours zero-padded.
        Assert.Equal("08:00-16:00, 22:00-06:00", ClientPolicy.NormalizeHours("8:00-16:00; 22:00-06:00"));
        // A range past midnight wraps; the end is exclusive, so 16:00 falls outside 08:00-16:00.
        Assert.True(ClientPolicy.WithinHours("22:00-06:00", new DateTime(2025, 1, 1, 23, 30, 0)));
        Assert.False(ClientPolicy.WithinHours("08:00-16:00", new DateTime(2025, 1, 1, 16, 0, 0)));
        Assert.False(ClientPolicy.TryParseHours("8-16-20", out _, out var error));
        Assert.NotNull(error);
        // Admins are never denied by access hours.
        Assert.Null(ClientPolicy.HoursDenied(new ConnectionNode { Kind = NodeKind.Client, ClientJson = """{"AccessHours":"00:00-00:01"}""" }, isAdmin: true));

        var settings = new RdpSettings { RedirectClipboard = true, RedirectDrives = true };
        // Apply returns the same instance when nothing is blocked, otherwise a copy, leaving the
        // source untouched.
        Assert.Same(settings, ClientPolicy.Apply(settings, new ClientInfo()));
        var applied = ClientPolicy.Apply(settings, new ClientInfo { BlockClipboard = true });
        Assert.False(applied.RedirectClipboard);
        Assert.True(applied.RedirectDrives && settings.RedirectClipboard);
    }

    [Fact]
    public void OsSupportStatesFollowTheEndOfSupportDates()
    {
        var today = new DateTime(2026, 2, 1);
        Assert.Equal(OsSupportState.Expired, OsSupport.Of("Windows Server 2012 R2", null, today).State);
        Assert.Equal(OsSupportState.Warning, OsSupport.Of("Windows Server 2016 Standard", null, today).State);
        Assert.Equal(OsSupportState.Ok, OsSupport.Of("Windows Server 2022", null, today).State);
    }

    [Fact]
    public void MessageImageTypeIsReadFromTheBytes()
    {
        Assert.Equal("image/png", MessageImage.Detect([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0]));
        Assert.Equal("image/jpeg", MessageImage.Detect([0xFF, 0xD8, 0xFF, 0xE0]));
        Assert.Equal("image/webp", MessageImage.Detect("RIFF\0\0\0\0WEBPVP8 "u8.ToArray()));
        Assert.Null(MessageImage.Detect([1, 2, 3]));
        Assert.Equal(".jpg", MessageImage.Extension("image/jpeg"));
    }

    [Fact]
    public void InventoryHostSearchFindsNodesByTheirFacts()
    {
        var data = new InventoryData { ComputerName = "KSIEGOWOSC-01", SerialNumber = "CZC1234XYZ" };
        data.Network.Add(new InventoryNetwork { Mac = "00-1A-2B-3C-4D-5E", Ip = ["10.0.5.17"] });
        var facts = new[]
        {
            InventoryHostFacts.From(new InventoryRecord { NodeId = "n1", CollectedAt = "2025-01-01", DataJson = data.ToJson() }),
            InventoryHostFacts.From(new InventoryRecord { NodeId = "hidden", CollectedAt = "2025-01-01", DataJson = data.ToJson() }),
        };
        (string Name, string? Client)? Resolve(string id) => id == "n1" ? ("PC księgowości", "Firma") : null;

        // IP matches by prefix, MAC ignoring separator and case, serial ignoring case; records
        // Resolve returns null for are dropped.
        Assert.Equal(new InventoryHostHit("n1", "PC księgowości", "Firma", "ip", "10.0.5.17"), Assert.Single(InventoryHostSearch.Search(facts, "10.0.5", Resolve, 10)));
        Assert.Equal("mac", Assert.Single(InventoryHostSearch.Search(facts, "2b:3c:4d", Resolve, 10)).Field);
        Assert.Equal("serial", Assert.Single(InventoryHostSearch.Search(facts, "czc1234", Resolve, 10)).Field);
        Assert.Empty(InventoryHostSearch.Search(facts, "drukarka", Resolve, 10));
    }

    [Fact]
    public void InventoryProgramSearchExportsQuotedCsvCells()
    {
        var data = new InventoryData();
        data.Programs.Add(new InventoryProgram { Name = "Comarch ERP; Optima", Version = "2024.1", Publisher = "Comarch \"SA\"" });
        data.Programs.Add(new InventoryProgram { Name = "Comarch ERP Optima", Version = "2023.5" });
        var records = new[] { new InventoryRecord { NodeId = "n1", CollectedAt = "2025-01-01T10:00:00Z", DataJson = data.ToJson() } };

        // Name and version both filter, so the 2023.5 program is left out.
        var hits = InventorySearch.Search(records, "optima", "2024", id => ("Księgowość", "Firma / Biuro"));
        var csv = InventorySearch.ToCsv(hits);

        Assert.Single(hits);
        // Cells are ';'-separated; a cell holding ';' or '"' is quoted with its quotes doubled.
        Assert.Contains("Księgowość;Firma / Biuro;\"Comarch ERP; Optima\";2024.1;\"Comarch \"\"SA\"\"\";", csv);
        Assert.Equal("\"a\"", CsvText.Quoted("a", true));
        Assert.Equal("a", CsvText.Quoted("a", false));
    }

    [Fact]
    public void TeamGroupsGrantNodeAccessAndFollowGroupDeletion()
    {
        var store = (DbConnectionStore)NewStore();
        store.SaveGroup(new AccessGroup { Id = "g1", Name = "Serwis", NodeIds = ["srv"] });
        TeamDirectory.Save(store, [new Team { Id = "t1", Name = "Wsparcie", MemberIds = ["anna"], GroupIds = ["g1"] }]);

        Assert.Contains("srv", store.GetAccessNodes("anna"));
        Assert.Empty(store.GetAccessNodes("piotr"));

        // Deleting a group also removes it from every team's GroupIds.
        store.DeleteGroup("g1");
        Assert.Empty(Assert.Single(TeamDirectory.Load(store)).GroupIds);
    }
}
