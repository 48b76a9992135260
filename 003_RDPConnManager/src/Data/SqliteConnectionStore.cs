/*
 * Keeps the program's data (connection tree, users, groups, audit and many feature tables) in one
 * local SQLite file, and supplies the SQLite dialect to the DbConnectionStore base class. The
 * constructor fixes an absolute path and a pooled read-write-create connection string, and
 * CreateConnection builds every connection from that string. EnsureSchema first creates the file's
 * folder, then runs the base schema step, then switches the file to WAL journaling. The schema
 * scripts, added columns, audit query text, LIKE escaping, column lookup and meta upsert are
 * SQLite-specific overrides. The Replace methods each rewrite whole tables inside a single
 * transaction, so a failed insert leaves the earlier rows in place.
 */
using System.Data.Common;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

/// <summary>
/// Single-file, not-shared store; every connection comes from the same path and connection string,
/// so all instances built from one path (in any letter case) resolve to the same database and the
/// same ProfileKey.
/// </summary>
public sealed class SqliteConnectionStore : DbConnectionStore
{
	/// <summary>
	/// Absolute path of the database file, resolved once in the constructor; Description,
	/// ProfileKey, RecordingsDirectory and EnsureSchema all derive from it.
	/// </summary>
	private readonly string _path;
	/// <summary>
	/// Built once and reused by CreateConnection, so every connection shares the same pool key and
	/// open mode.
	/// </summary>
	private readonly string _connectionString;

	/// <summary>
	/// Explicit recordings folder. While it is null, the getter falls back to a folder beside the
	/// database file.
	/// </summary>
	private string? _recordingsDirectory;

	/// <summary>
	/// Only builds strings and creates nothing on disk; the file and its folder appear later,
	/// through EnsureSchema or the first Open.
	/// </summary>
	public SqliteConnectionStore(string path)
	{
		// Resolves a relative path against the current working directory now, so a later change of
		// directory does not move the store. For example, "data\rcm.db" with working directory
		// C:\App becomes "C:\App\data\rcm.db".
		_path = Path.GetFullPath(path);
		// ReadWriteCreate makes SQLite create the file on first open if it is missing. It does not
		// create missing folders, which is why EnsureSchema makes the directory first.
		_connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
		{
			DataSource = _path,
			Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
			// Spojování otevřených připojení.
			Pooling = true
		}.ToString();
	}

	/// <summary>
	/// Uses the resolved full path, so stores opened through different relative spellings of one
	/// file show the same path.
	/// </summary>
	public override string Description => L.F("core.store.sqliteDescription", ("path", _path));

	/// <summary>Kde jsou uložené videonahrávky relací; bez nastavení <c>&lt;složka DB&gt;\recordings</c>.</summary>
	public override string RecordingsDirectory
	{
		// The default sits next to the database. For example, "C:\App\data\rcm.db" gives
		// "C:\App\data\recordings". For a path with no directory part, GetDirectoryName yields
		// null and "." (the current directory) is used instead.
		get => _recordingsDirectory ?? Path.Combine(Path.GetDirectoryName(_path) ?? ".", "recordings");
		// Assigning null restores the default beside the database file, because the getter only
		// uses the field when it is non-null.
		set => _recordingsDirectory = value;
	}

	/// <summary>
	/// Lower-cased so paths that differ only in letter case share one key. For example,
	/// "C:\Data\X.db" and "c:\data\x.db" both give "sqlite:c:\data\x.db".
	/// </summary>
	public override string ProfileKey => "sqlite:" + _path.ToLowerInvariant();

	/// <summary>
	/// Always false for this store: the data lives in a local file opened directly by this process.
	/// </summary>
	public override bool IsShared => false;

	/// <summary>
	/// Returns a new, unopened connection on each call. Pooling in the connection string lets
	/// repeated opens reuse the underlying file handles.
	/// </summary>
	protected override DbConnection CreateConnection() => new Microsoft.Data.Sqlite.SqliteConnection(_connectionString);

	public override void EnsureSchema()
	{
		// _path is absolute, so this is normally the containing folder. It is null or empty only
		// for a root path, and creation is then skipped.
		var directory = Path.GetDirectoryName(_path);
		// Directory.CreateDirectory does nothing when the folder already exists, so repeated calls
		// are harmless.
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);
		// Runs the base class's schema step against this store's SchemaScripts, AddedColumns and
		// WidenScripts overrides before the journal mode is touched.
		base.EnsureSchema();
		using var connection = Open();
		// WAL — čtenáři se nezablokují na zápisu.
		connection.Execute("PRAGMA journal_mode=WAL;");
	}

	// SQLite schema scripts.
	protected override IEnumerable<string> SchemaScripts => new[]
	{
                        """
                        CREATE TABLE IF NOT EXISTS RcmNodes (
                            Id TEXT NOT NULL PRIMARY KEY,
                            ParentId TEXT NULL,
                            Kind INTEGER NOT NULL,
                            Name TEXT NOT NULL,
                            SortOrder INTEGER NOT NULL DEFAULT 0,
                            Host TEXT NULL,
                            Port INTEGER NOT NULL DEFAULT 3389,
                            Username TEXT NULL,
                            Domain TEXT NULL,
                            PasswordEnc TEXT NULL,
                            InheritCredentials INTEGER NOT NULL DEFAULT 1,
                            SettingsJson TEXT NULL,
                            Notes TEXT NULL,
                            ModifiedAt TEXT NULL,
                            ModifiedBy TEXT NULL
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmNodes_ParentId ON RcmNodes (ParentId);",
                        "CREATE TABLE IF NOT EXISTS RcmMeta (MetaKey TEXT NOT NULL PRIMARY KEY, MetaValue TEXT NULL);",
                        """
                        CREATE TABLE IF NOT EXISTS RcmUsers (
                            Id TEXT NOT NULL PRIMARY KEY,
                            Login TEXT NOT NULL COLLATE NOCASE UNIQUE,
                            DisplayName TEXT NULL,
                            Role INTEGER NOT NULL DEFAULT 0,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            MustChangePassword INTEGER NOT NULL DEFAULT 0,
                            KeySalt TEXT NOT NULL,
                            KeyIterations INTEGER NOT NULL,
                            WrappedKey TEXT NOT NULL,
                            CreatedAt TEXT NULL,
                            LastLoginAt TEXT NULL
                        );
                        """,
                        "CREATE TABLE IF NOT EXISTS RcmUserNodes (UserId TEXT NOT NULL, NodeId TEXT NOT NULL, PRIMARY KEY (UserId, NodeId));",
                        "CREATE TABLE IF NOT EXISTS RcmGroups (Id TEXT NOT NULL PRIMARY KEY, Name TEXT NOT NULL, Description TEXT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmGroupNodes (GroupId TEXT NOT NULL, NodeId TEXT NOT NULL, PRIMARY KEY (GroupId, NodeId));",
                        "CREATE TABLE IF NOT EXISTS RcmGroupUsers (GroupId TEXT NOT NULL, UserId TEXT NOT NULL, PRIMARY KEY (GroupId, UserId));",
                        """
                        CREATE TABLE IF NOT EXISTS RcmAudit (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            At TEXT NOT NULL,
                            UserLogin TEXT NULL,
                            Action TEXT NOT NULL,
                            NodeId TEXT NULL,
                            Details TEXT NULL
                        );
                        """,
                        // Evidence klientů: položky + sdílené přihlašovací údaje + verzovaná historie.
                        """
                        CREATE TABLE IF NOT EXISTS RcmClientItems (
                            Id TEXT NOT NULL PRIMARY KEY,
                            ClientId TEXT NOT NULL,
                            Category INTEGER NOT NULL DEFAULT 0,
                            Title TEXT NOT NULL,
                            Login TEXT NULL,
                            SecretEnc TEXT NULL,
                            Address TEXT NULL,
                            Phone TEXT NULL,
                            Email TEXT NULL,
                            ValidUntil TEXT NULL,
                            Description TEXT NULL,
                            SortOrder INTEGER NOT NULL DEFAULT 0,
                            Version INTEGER NOT NULL DEFAULT 1,
                            ModifiedAt TEXT NULL,
                            ModifiedBy TEXT NULL
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmClientItems_ClientId ON RcmClientItems (ClientId);",
                        """
                        CREATE TABLE IF NOT EXISTS RcmCredentials (
                            Id TEXT NOT NULL PRIMARY KEY,
                            ClientId TEXT NULL,
                            Name TEXT NOT NULL,
                            Username TEXT NULL,
                            Domain TEXT NULL,
                            PasswordEnc TEXT NULL,
                            Description TEXT NULL,
                            Version INTEGER NOT NULL DEFAULT 1,
                            ModifiedAt TEXT NULL,
                            ModifiedBy TEXT NULL
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmCredentials_ClientId ON RcmCredentials (ClientId);",
                        """
                        CREATE TABLE IF NOT EXISTS RcmHistory (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            EntityType TEXT NOT NULL,
                            EntityId TEXT NOT NULL,
                            ClientId TEXT NULL,
                            Action TEXT NOT NULL,
                            ChangedAt TEXT NOT NULL,
                            ChangedBy TEXT NULL,
                            Summary TEXT NULL,
                            Title TEXT NULL,
                            DataJson TEXT NOT NULL
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmHistory_Entity ON RcmHistory (EntityType, EntityId);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmHistory_Client ON RcmHistory (ClientId);",
                        """
                        CREATE TABLE IF NOT EXISTS RcmSessions (
                            Id TEXT NOT NULL PRIMARY KEY,
                            NodeId TEXT NOT NULL,
                            ClientId TEXT NULL,
                            NodeName TEXT NOT NULL,
                            ClientName TEXT NULL,
                            Host TEXT NULL,
                            UserLogin TEXT NOT NULL,
                            UserName TEXT NULL,
                            RdpUser TEXT NULL,
                            Machine TEXT NULL,
                            Mode TEXT NOT NULL,
                            StartedAt TEXT NOT NULL,
                            LastSeen TEXT NOT NULL,
                            EndedAt TEXT NULL
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmSessions_Active ON RcmSessions (EndedAt, LastSeen);",
                        """
                        CREATE TABLE IF NOT EXISTS RcmAttachments (
                            Id TEXT NOT NULL PRIMARY KEY,
                            ClientId TEXT NOT NULL,
                            FileName TEXT NOT NULL,
                            Size INTEGER NOT NULL,
                            Description TEXT NULL,
                            AddedAt TEXT NOT NULL,
                            AddedBy TEXT NULL,
                            Data BLOB NOT NULL
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmAttachments_Client ON RcmAttachments (ClientId);",
                        // Videonahrávky relací.
                        """
                        CREATE TABLE IF NOT EXISTS RcmRecordings (
                            SessionId TEXT NOT NULL,
                            Seq INTEGER NOT NULL,
                            At TEXT NOT NULL,
                            DurationMs INTEGER NOT NULL,
                            Width INTEGER NOT NULL,
                            Height INTEGER NOT NULL,
                            Fps INTEGER NOT NULL,
                            Size INTEGER NOT NULL,
                            PRIMARY KEY (SessionId, Seq)
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmRecordings_At ON RcmRecordings (At);",
                        "CREATE TABLE IF NOT EXISTS RcmApiAuth (UserId TEXT NOT NULL PRIMARY KEY, AuthSalt TEXT NOT NULL, AuthIterations INTEGER NOT NULL, AuthKeyEnc TEXT NOT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmApiTotp (UserId TEXT NOT NULL PRIMARY KEY, SecretEnc TEXT NOT NULL, Enabled INTEGER NOT NULL, LastStep INTEGER NOT NULL, CreatedAt TEXT NOT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmTunnels (Id TEXT NOT NULL PRIMARY KEY, NodeId TEXT NOT NULL, ConfigEnc TEXT NOT NULL, ModifiedAt TEXT NULL, ModifiedBy TEXT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmGateways (Id TEXT NOT NULL PRIMARY KEY, NodeId TEXT NOT NULL, ConfigEnc TEXT NOT NULL, ModifiedAt TEXT NULL, ModifiedBy TEXT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmAuthenticator (Id TEXT NOT NULL PRIMARY KEY, NodeId TEXT NULL, OwnerId TEXT NULL, DataEnc TEXT NOT NULL, ModifiedAt TEXT NULL, ModifiedBy TEXT NULL);",
                        // Feedback: tiket + přílohy + komentáře.
                        """
                        CREATE TABLE IF NOT EXISTS RcmFeedback (
                            Id TEXT NOT NULL PRIMARY KEY,
                            Kind INTEGER NOT NULL,
                            Status INTEGER NOT NULL,
                            Title TEXT NOT NULL,
                            Description TEXT NULL,
                            CreatedAt TEXT NOT NULL,
                            CreatedBy TEXT NOT NULL,
                            CreatedByName TEXT NULL,
                            AppVersion TEXT NULL,
                            Machine TEXT NULL,
                            SystemInfo TEXT NULL,
                            UpdatedAt TEXT NULL,
                            UpdatedBy TEXT NULL
                        );
                        """,
                        "CREATE INDEX IF NOT EXISTS IX_RcmFeedback_CreatedBy ON RcmFeedback (CreatedBy);",
                        "CREATE TABLE IF NOT EXISTS RcmFeedbackFiles (Id TEXT NOT NULL PRIMARY KEY, FeedbackId TEXT NOT NULL, FileName TEXT NOT NULL, Size INTEGER NOT NULL, AddedAt TEXT NOT NULL, AddedBy TEXT NULL, Data BLOB NOT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmFeedbackFiles_Feedback ON RcmFeedbackFiles (FeedbackId);",
                        "CREATE TABLE IF NOT EXISTS RcmFeedbackComments (Id TEXT NOT NULL PRIMARY KEY, FeedbackId TEXT NOT NULL, At TEXT NOT NULL, Author TEXT NOT NULL, AuthorName TEXT NULL, Text TEXT NULL, Status INTEGER NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmFeedbackComments_Feedback ON RcmFeedbackComments (FeedbackId);",
                        // Observabilita tunelů: vzorky statistik + události.
                        "CREATE TABLE IF NOT EXISTS RcmTunnelStats (TunnelId TEXT NOT NULL, At TEXT NOT NULL, Received INTEGER NOT NULL, Sent INTEGER NOT NULL, Connections INTEGER NOT NULL, Failed INTEGER NOT NULL, ConnectMs INTEGER NULL, UpSeconds INTEGER NOT NULL, Starts INTEGER NOT NULL, PRIMARY KEY (TunnelId, At));",
                        "CREATE TABLE IF NOT EXISTS RcmTunnelEvents (Id TEXT NOT NULL PRIMARY KEY, TunnelId TEXT NOT NULL, At TEXT NOT NULL, Kind TEXT NOT NULL, Message TEXT NULL, UpSeconds INTEGER NULL, Location TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmTunnelEvents_At ON RcmTunnelEvents (At);",
                        // Časově omezený přístup s důvodem.
                        "CREATE TABLE IF NOT EXISTS RcmAccessGrants (Id TEXT NOT NULL PRIMARY KEY, UserId TEXT NOT NULL, UserLogin TEXT NOT NULL, UserName TEXT NULL, NodeId TEXT NOT NULL, NodeName TEXT NOT NULL, Reason TEXT NOT NULL, Hours INTEGER NOT NULL, Status INTEGER NOT NULL, RequestedAt TEXT NOT NULL, DecidedAt TEXT NULL, DecidedBy TEXT NULL, DecisionNote TEXT NULL, Until TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmAccessGrants_User ON RcmAccessGrants (UserId, Status);",
                        // Avatar uživatele.
                        "CREATE TABLE IF NOT EXISTS RcmUserAvatars (UserId TEXT NOT NULL PRIMARY KEY, Data BLOB NOT NULL, UpdatedAt TEXT NOT NULL);",
                        // Interní chat mezi uživateli.
                        "CREATE TABLE IF NOT EXISTS RcmMessages (Id TEXT NOT NULL PRIMARY KEY, FromUserId TEXT NOT NULL, ToUserId TEXT NOT NULL, Body TEXT NOT NULL, SentAt TEXT NOT NULL, ReadAt TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmMessages_To ON RcmMessages (ToUserId, ReadAt);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmMessages_From ON RcmMessages (FromUserId, ToUserId, SentAt);",
                        // Obrázky v chatu: data + náhled.
                        "CREATE TABLE IF NOT EXISTS RcmMessageImages (Id TEXT NOT NULL PRIMARY KEY, MessageId TEXT NOT NULL, ContentType TEXT NOT NULL, Size INTEGER NOT NULL, Width INTEGER NOT NULL, Height INTEGER NOT NULL, FileName TEXT NULL, Data BLOB NOT NULL, Thumb BLOB NULL, CreatedAt TEXT NOT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmMessageImages_Message ON RcmMessageImages (MessageId);",
                        // Web Push předplatná.
                        "CREATE TABLE IF NOT EXISTS RcmPushSubscriptions (Id TEXT NOT NULL PRIMARY KEY, UserId TEXT NOT NULL, Endpoint TEXT NOT NULL, P256dh TEXT NOT NULL, Auth TEXT NOT NULL, Kinds TEXT NOT NULL, Device TEXT NULL, CreatedAt TEXT NOT NULL, LastUsedAt TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmPushSubscriptions_User ON RcmPushSubscriptions (UserId);",
                        // Inventář uzlů + souhrnný stav (disky, zálohy).
                        "CREATE TABLE IF NOT EXISTS RcmInventory (NodeId TEXT NOT NULL PRIMARY KEY, CollectedAt TEXT NOT NULL, CollectedBy TEXT NULL, DataJson TEXT NOT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmInventoryStatus (NodeId TEXT NOT NULL PRIMARY KEY, CollectedAt TEXT NULL, MinFreePercent REAL NULL, WorstDisk TEXT NULL, WorstFreeGb REAL NULL, WorstSizeGb REAL NULL, LastError TEXT NULL, LastErrorAt TEXT NULL, LastErrorBy TEXT NULL, BackupSources INTEGER NULL, BackupLastSuccess TEXT NULL, BackupFailed INTEGER NULL, BackupMissing INTEGER NULL, BackupWorst TEXT NULL);",
                        // Pracovní stanice klienta (data jako JSON).
                        "CREATE TABLE IF NOT EXISTS RcmStations (Id TEXT NOT NULL PRIMARY KEY, ClientId TEXT NOT NULL, DataJson TEXT NOT NULL, ModifiedAt TEXT NOT NULL);",
                        // Knowledge base k firmě: články + verze + obrázky.
                        "CREATE TABLE IF NOT EXISTS RcmKbArticles (Id TEXT NOT NULL PRIMARY KEY, ClientId TEXT NOT NULL, NodeId TEXT NULL, Title TEXT NOT NULL, Body TEXT NOT NULL, Tags TEXT NULL, CreatedAt TEXT NOT NULL, CreatedBy TEXT NULL, UpdatedAt TEXT NOT NULL, UpdatedBy TEXT NULL, Version INTEGER NOT NULL DEFAULT 1);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmKbArticles_Client ON RcmKbArticles (ClientId);",
                        "CREATE TABLE IF NOT EXISTS RcmKbVersions (ArticleId TEXT NOT NULL, Version INTEGER NOT NULL, Title TEXT NOT NULL, Body TEXT NOT NULL, Tags TEXT NULL, NodeId TEXT NULL, ChangedAt TEXT NOT NULL, ChangedBy TEXT NULL, Action TEXT NOT NULL, PRIMARY KEY (ArticleId, Version));",
                        "CREATE TABLE IF NOT EXISTS RcmKbImages (Id TEXT NOT NULL PRIMARY KEY, ArticleId TEXT NOT NULL, ClientId TEXT NOT NULL, FileName TEXT NOT NULL, ContentType TEXT NOT NULL, Size INTEGER NOT NULL, AddedAt TEXT NOT NULL, AddedBy TEXT NULL, Data BLOB NOT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmKbImages_Article ON RcmKbImages (ArticleId);",
                        // Bezpečnostní klíče FIDO2/Passkey.
                        "CREATE TABLE IF NOT EXISTS RcmSecurityKeys (Id TEXT NOT NULL PRIMARY KEY, UserId TEXT NOT NULL, CredentialId TEXT NOT NULL, CredentialHash TEXT NOT NULL, PublicKey TEXT NOT NULL, SignCount INTEGER NOT NULL DEFAULT 0, Aaguid TEXT NULL, Name TEXT NOT NULL, CreatedAt TEXT NOT NULL, LastUsedAt TEXT NULL);",
                        "CREATE UNIQUE INDEX IF NOT EXISTS UX_RcmSecurityKeys_Hash ON RcmSecurityKeys (CredentialHash);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmSecurityKeys_User ON RcmSecurityKeys (UserId);",
                        // Historie hovorů: účastníci + délka.
                        "CREATE TABLE IF NOT EXISTS RcmCallLog (Id TEXT NOT NULL PRIMARY KEY, CallId TEXT NOT NULL, FromUserId TEXT NOT NULL, ParticipantIdsJson TEXT NOT NULL, StartedAt TEXT NOT NULL, DurationSeconds INTEGER NOT NULL DEFAULT 0, Missed INTEGER NOT NULL DEFAULT 0);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmCallLog_Started ON RcmCallLog (StartedAt);",
                        // Kalendáře + události + účastníci.
                        "CREATE TABLE IF NOT EXISTS RcmCalendars (Id TEXT NOT NULL PRIMARY KEY, Kind TEXT NOT NULL, Name TEXT NOT NULL, Color TEXT NOT NULL, OwnerUserId TEXT NULL, Everyone INTEGER NOT NULL DEFAULT 1, GroupIdsJson TEXT NULL, SortOrder INTEGER NOT NULL DEFAULT 0, CreatedAt TEXT NULL, CreatedBy TEXT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmCalendars_Owner ON RcmCalendars (OwnerUserId);",
                        "CREATE TABLE IF NOT EXISTS RcmCalendarEvents (Id TEXT NOT NULL PRIMARY KEY, CalendarId TEXT NOT NULL, Title TEXT NOT NULL, Description TEXT NULL, StartLocal TEXT NOT NULL, EndLocal TEXT NOT NULL, AllDay INTEGER NOT NULL DEFAULT 0, TimeZone TEXT NOT NULL, Recurrence TEXT NULL, ExDates TEXT NULL, NodeId TEXT NULL, Reminders TEXT NULL, LeadUserId TEXT NULL, StartUtc TEXT NOT NULL, RangeEndUtc TEXT NULL, CreatedAt TEXT NULL, CreatedBy TEXT NULL, UpdatedAt TEXT NULL, UpdatedBy TEXT NULL, Version INTEGER NOT NULL DEFAULT 1);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmCalendarEvents_Calendar ON RcmCalendarEvents (CalendarId, StartUtc);",
                        "CREATE TABLE IF NOT EXISTS RcmCalendarEventParticipants (EventId TEXT NOT NULL, Kind TEXT NOT NULL, PrincipalId TEXT NOT NULL, PRIMARY KEY (EventId, Kind, PrincipalId));",
                        "CREATE INDEX IF NOT EXISTS IX_RcmCalendarEventParticipants_Principal ON RcmCalendarEventParticipants (PrincipalId);",
                        // Skupinové chaty: členové + zprávy.
                        "CREATE TABLE IF NOT EXISTS RcmChats (Id TEXT NOT NULL PRIMARY KEY, Name TEXT NOT NULL, Description TEXT NULL, OwnerUserId TEXT NOT NULL, CreatedAt TEXT NOT NULL, CreatedBy TEXT NULL, UpdatedAt TEXT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmChatMembers (ChatId TEXT NOT NULL, UserId TEXT NOT NULL, Role INTEGER NOT NULL DEFAULT 0, JoinedAt TEXT NOT NULL, LastReadAt TEXT NULL, AddedBy TEXT NULL, PRIMARY KEY (ChatId, UserId));",
                        "CREATE INDEX IF NOT EXISTS IX_RcmChatMembers_User ON RcmChatMembers (UserId);",
                        "CREATE TABLE IF NOT EXISTS RcmChatMessages (Id TEXT NOT NULL PRIMARY KEY, ChatId TEXT NOT NULL, FromUserId TEXT NOT NULL, Body TEXT NOT NULL, SentAt TEXT NOT NULL, Kind INTEGER NOT NULL DEFAULT 0, Reactions TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmChatMessages_Chat ON RcmChatMessages (ChatId, SentAt);",
                        // Smazání/vyčištění chatové zprávy per uživatel.
                        "CREATE TABLE IF NOT EXISTS RcmChatMessageStates (MessageId TEXT NOT NULL, UserId TEXT NOT NULL, ChatId TEXT NOT NULL, DeletedAt TEXT NOT NULL, PurgedAt TEXT NULL, PRIMARY KEY (MessageId, UserId));",
                        "CREATE INDEX IF NOT EXISTS IX_RcmChatMessageStates_User ON RcmChatMessageStates (UserId, ChatId);",
                        // Příchozí SMS: schránky + zprávy (šifrovaně).
                        "CREATE TABLE IF NOT EXISTS RcmSmsInboxes (Id TEXT NOT NULL PRIMARY KEY, ConfigEnc TEXT NOT NULL, WebhookHash TEXT NULL, ModifiedAt TEXT NULL, ModifiedBy TEXT NULL);",
                        "CREATE TABLE IF NOT EXISTS RcmSmsMessages (Id TEXT NOT NULL PRIMARY KEY, InboxId TEXT NOT NULL, ReceivedAt TEXT NOT NULL, DataEnc TEXT NOT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmSmsMessages_Inbox ON RcmSmsMessages (InboxId, ReceivedAt);",
                        // Členství skupin Entra ID.
                        "CREATE TABLE IF NOT EXISTS RcmEntraGroupUsers (GroupId TEXT NOT NULL, UserId TEXT NOT NULL, PRIMARY KEY (GroupId, UserId));",
                        // Podepsané denní kotvy auditu.
                        "CREATE TABLE IF NOT EXISTS RcmAuditAnchors (Day TEXT NOT NULL PRIMARY KEY, LastId INTEGER NOT NULL, Hash TEXT NOT NULL, EntryCount INTEGER NOT NULL, CreatedAt TEXT NOT NULL, Signature TEXT NOT NULL, KeyId TEXT NULL);",
                        // SIEM: API klíče pro export auditu (uložen jen hash).
                        "CREATE TABLE IF NOT EXISTS RcmSiemKeys (Id TEXT NOT NULL PRIMARY KEY, Name TEXT NOT NULL, Prefix TEXT NOT NULL, KeyHash TEXT NOT NULL, CreatedAt TEXT NOT NULL, CreatedBy TEXT NULL, LastUsedAt TEXT NULL, RevokedAt TEXT NULL, RevokedBy TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmSiemKeys_Hash ON RcmSiemKeys (KeyHash);",
                        // Autorotace: politiky + běhy; tajemství politiky šifrovaně.
                        "CREATE TABLE IF NOT EXISTS RcmRotationPolicies (Id TEXT NOT NULL PRIMARY KEY, EntityType TEXT NOT NULL, EntityId TEXT NOT NULL, ClientId TEXT NULL, ConfigJson TEXT NOT NULL, ServiceSecretEnc TEXT NULL, StateJson TEXT NULL, ModifiedAt TEXT NULL, ModifiedBy TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmRotationPolicies_Entity ON RcmRotationPolicies (EntityType, EntityId);",
                        "CREATE TABLE IF NOT EXISTS RcmRotationRuns (Id TEXT NOT NULL PRIMARY KEY, PolicyId TEXT NOT NULL, EntityType TEXT NOT NULL, EntityId TEXT NOT NULL, StartedAt TEXT NOT NULL, FinishedAt TEXT NULL, TriggerKind INTEGER NOT NULL DEFAULT 0, Result INTEGER NOT NULL DEFAULT 0, Message TEXT NULL, Actor TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmRotationRuns_Policy ON RcmRotationRuns (PolicyId, StartedAt);",
                        // Správa certifikátů.
                        "CREATE TABLE IF NOT EXISTS RcmCertificates (Id TEXT NOT NULL PRIMARY KEY, NodeId TEXT NULL, NotAfter TEXT NULL, State INTEGER NOT NULL DEFAULT 0, DataJson TEXT NOT NULL, SecretEnc TEXT NULL, ModifiedAt TEXT NULL, ModifiedBy TEXT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmCertificates_Node ON RcmCertificates (NodeId);",
                        // Recertifikace přístupů: kampaň per klient, položky v JSON.
                        "CREATE TABLE IF NOT EXISTS RcmAccessReviews (Id TEXT NOT NULL PRIMARY KEY, ClientId TEXT NOT NULL, State INTEGER NOT NULL DEFAULT 0, CreatedAt TEXT NOT NULL, DataJson TEXT NOT NULL);",
                        "CREATE INDEX IF NOT EXISTS IX_RcmAccessReviews_Client ON RcmAccessReviews (ClientId, State);",
        };
	// SQLite uses its partial-index form.
	protected override IEnumerable<string> WidenScripts => new[]
	{
		// Jedinečný Entra objekt na účet; NULL se nepočítá.
		"CREATE UNIQUE INDEX IF NOT EXISTS UX_RcmUsers_EntraObjectId ON RcmUsers (EntraObjectId) WHERE EntraObjectId IS NOT NULL;",
	};
	protected override string AuditQuerySql => "SELECT At, UserLogin, Action, NodeId, Details FROM RcmAudit ORDER BY Id DESC LIMIT @top";
	protected override string AuditFilteredSql => "SELECT At, UserLogin, Action, NodeId, Details FROM RcmAudit WHERE {0} ORDER BY Id DESC LIMIT @top";
	/// <summary>
	/// Escapes !, % and _ with ! (the queries give ESCAPE '!'), so the user's text matches literally
	/// and can never act as a wildcard. The result is wrapped for a contains match, e.g. "a_b"
	/// becomes "%a!_b%".
	/// </summary>
	protected override string LikePattern(string text) => "%" + text.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";
	protected override IEnumerable<(string Table, string Column, string Definition)> AddedColumns => new[]
	{
		("RcmNodes", "ClientJson", "TEXT NULL"),
		// Optimistické zamykání.
		("RcmNodes", "Version", "INTEGER NOT NULL DEFAULT 1"),
		// Důvod relace + pracovní poznámka.
		("RcmSessions", "Reason", "TEXT NULL"),
		("RcmSessions", "WorkNote", "TEXT NULL"),
		// Kontaktní údaje, pozice a oznámení uživatele.
		("RcmUsers", "WindowsAccount", "TEXT NULL"),
		("RcmUsers", "Email", "TEXT NULL"),
		("RcmUsers", "Phone", "TEXT NULL"),
		("RcmUsers", "PositionId", "TEXT NULL"),
		("RcmUsers", "NotifyJson", "TEXT NULL"),
		// Kód pro připojení, bio a 2FA per uživatel.
		("RcmUsers", "RequireConnectCode", "INTEGER NOT NULL DEFAULT 0"),
		("RcmUsers", "ConnectCodeMinutes", "INTEGER NOT NULL DEFAULT 15"),
		("RcmUsers", "Bio", "TEXT NULL"),
		("RcmUsers", "RequireTotp", "INTEGER NOT NULL DEFAULT 0"),
		// Volitelný jazyk uživatele.
		("RcmUsers", "Language", "TEXT NULL"),
		// Vyžadovaný bezpečnostní klíč.
		("RcmUsers", "RequireSecurityKey", "INTEGER NOT NULL DEFAULT 0"),
		// Oprávnění: síť klienta, hovory.
		("RcmUsers", "AllowClientNetwork", "INTEGER NOT NULL DEFAULT 0"),
		("RcmUsers", "AllowCalls", "INTEGER NOT NULL DEFAULT 0"),
		// Poslední aktivita uživatele.
		("RcmUsers", "LastSeenAt", "TEXT NULL"),
		// Smazání/vyčištění zprávy zvlášť pro obě strany.
		("RcmMessages", "FromDeletedAt", "TEXT NULL"),
		("RcmMessages", "ToDeletedAt", "TEXT NULL"),
		("RcmMessages", "FromPurgedAt", "TEXT NULL"),
		("RcmMessages", "ToPurgedAt", "TEXT NULL"),
		("RcmMessages", "Reactions", "TEXT NULL"), // reakce
		// Stav záloh v RcmInventoryStatus.
		("RcmInventoryStatus", "BackupSources", "INTEGER NULL"),
		("RcmInventoryStatus", "BackupLastSuccess", "TEXT NULL"),
		("RcmInventoryStatus", "BackupFailed", "INTEGER NULL"),
		("RcmInventoryStatus", "BackupMissing", "INTEGER NULL"),
		("RcmInventoryStatus", "BackupWorst", "TEXT NULL"),
		// Příznak schůzky u události kalendáře.
		("RcmCalendarEvents", "Meeting", "INTEGER NOT NULL DEFAULT 0"),
		// Entra ID: zdroj ověření, spárování na objekt + UPN, nouzový účet, vypnutý účet.
		("RcmUsers", "AuthSource", "INTEGER NOT NULL DEFAULT 0"),
		("RcmUsers", "EntraObjectId", "TEXT NULL"),
		("RcmUsers", "EntraUpn", "TEXT NULL"),
		("RcmUsers", "BreakGlass", "INTEGER NOT NULL DEFAULT 0"),
		("RcmUsers", "EntraDisabled", "INTEGER NOT NULL DEFAULT 0"),
		// Hash položky auditu.
		("RcmAudit", "Hash", "TEXT NULL"),
		// Hash a šifrování nahrávek.
		("RcmRecordings", "Hash", "TEXT NULL"),
		("RcmRecordings", "Enc", "INTEGER NOT NULL DEFAULT 0")
	};

	/// <summary>
	/// RcmOutbox is kept out of SchemaScripts, so the table exists only after this method is
	/// called. CREATE TABLE IF NOT EXISTS lets it run any number of times.
	/// </summary>
	internal void EnsureOutbox() => this.WithConnection(c => c.Execute("CREATE TABLE IF NOT EXISTS RcmOutbox (\r\n    Id INTEGER PRIMARY KEY AUTOINCREMENT,\r\n    EntityType TEXT NOT NULL,\r\n    EntityId TEXT NOT NULL,\r\n    Op TEXT NOT NULL,\r\n    BaseVersion INTEGER NOT NULL DEFAULT 0,\r\n    PayloadJson TEXT NULL,\r\n    Actor TEXT NULL,\r\n    CreatedAt TEXT NOT NULL\r\n);"));
	// ─── Datové operace ───

	internal T WithConnection<T>(Func<DbConnection, T> action) { using var c = Open(); return action(c); }

	/// <summary>
	/// Full replace of the tree. A plain INSERT means two nodes with the same Id hit the primary
	/// key and throw. The transaction is then disposed without Commit, so it rolls back and the old
	/// rows remain. NodesChanged runs only after a successful commit. The column list includes
	/// ClientJson and Version from AddedColumns, so the schema must be upgraded first.
	/// </summary>
	internal void ReplaceAllNodes(IEnumerable<ConnectionNode> nodes) { using var c = Open(); using var tx = c.BeginTransaction(); c.Execute("DELETE FROM RcmNodes", transaction: tx); foreach (var node in nodes) c.Execute("INSERT INTO RcmNodes (Id, ParentId, Kind, Name, SortOrder, Host, Port, Username, Domain, PasswordEnc, InheritCredentials, SettingsJson, Notes, ClientJson, Version, ModifiedAt, ModifiedBy) VALUES (@Id, @ParentId, @Kind, @Name, @SortOrder, @Host, @Port, @Username, @Domain, @PasswordEnc, @InheritCredentials, @SettingsJson, @Notes, @ClientJson, @Version, @ModifiedAt, @ModifiedBy)", node, tx); tx.Commit(); NodesChanged(); }
	/// <summary>
	/// With clientId null, every client's items are wiped. Otherwise only that client's rows are
	/// deleted. INSERT OR REPLACE keeps the last of several items sharing an Id. An item whose Id
	/// already belongs to another client's row also overwrites that row, moving it to the new
	/// ClientId. For example, replacing for client "A" with an item whose Id sits under "B" moves
	/// that row to "A".
	/// </summary>
	internal void ReplaceClientItems(IEnumerable<ClientItem> items, string? clientId = null) { using var c = Open(); using var tx = c.BeginTransaction(); if (clientId == null) c.Execute("DELETE FROM RcmClientItems", transaction: tx); else c.Execute("DELETE FROM RcmClientItems WHERE ClientId = @clientId", new { clientId }, tx); foreach (var item in items) c.Execute("INSERT OR REPLACE INTO RcmClientItems (Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy) VALUES (@Id, @ClientId, @Category, @Title, @Login, @SecretEnc, @Address, @Phone, @Email, @ValidUntil, @Description, @SortOrder, @Version, @ModifiedAt, @ModifiedBy)", item, tx); tx.Commit(); }
	/// <summary>
	/// Groups and both link tables are cleared together, so the links of groups not in the new list
	/// disappear as well. Each group, with its links, is written by InsertGroup on the same
	/// connection and transaction, so one failure rolls back all three tables.
	/// </summary>
	internal void ReplaceGroups(IEnumerable<AccessGroup> groups) { using var c = Open(); using var tx = c.BeginTransaction(); c.Execute("DELETE FROM RcmGroups", transaction: tx); c.Execute("DELETE FROM RcmGroupNodes", transaction: tx); c.Execute("DELETE FROM RcmGroupUsers", transaction: tx); foreach (var group in groups) InsertGroup(c, tx, group); tx.Commit(); }
	/// <summary>
	/// Users and user-to-node links are replaced as a unit. Login is UNIQUE with NOCASE collation,
	/// so two users whose logins differ only in letter case abort the whole replace and keep the
	/// old data. Duplicate link pairs are skipped by INSERT OR IGNORE. Every user column is written,
	/// those added later by AddedColumns included, so a replace keeps two-factor, language and Entra
	/// settings.
	/// </summary>
	internal void ReplaceUsers(IEnumerable<AppUser> users, IEnumerable<(string UserId, string NodeId)> userNodes) { using var c = Open(); using var tx = c.BeginTransaction(); c.Execute("DELETE FROM RcmUsers", transaction: tx); c.Execute("DELETE FROM RcmUserNodes", transaction: tx); foreach (var user in users) c.Execute("INSERT INTO RcmUsers (Id, Login, DisplayName, Role, IsActive, MustChangePassword, KeySalt, KeyIterations, WrappedKey, CreatedAt, LastLoginAt, WindowsAccount, Email, Phone, PositionId, NotifyJson, RequireConnectCode, ConnectCodeMinutes, Bio, RequireTotp, Language, RequireSecurityKey, AllowClientNetwork, AllowCalls, LastSeenAt, AuthSource, EntraObjectId, EntraUpn, BreakGlass, EntraDisabled) VALUES (@Id, @Login, @DisplayName, @Role, @IsActive, @MustChangePassword, @KeySalt, @KeyIterations, @WrappedKey, @CreatedAt, @LastLoginAt, @WindowsAccount, @Email, @Phone, @PositionId, @NotifyJson, @RequireConnectCode, @ConnectCodeMinutes, @Bio, @RequireTotp, @Language, @RequireSecurityKey, @AllowClientNetwork, @AllowCalls, @LastSeenAt, @AuthSource, @EntraObjectId, @EntraUpn, @BreakGlass, @EntraDisabled)", user, tx); foreach (var (userId, nodeId) in userNodes) c.Execute("INSERT OR IGNORE INTO RcmUserNodes (UserId, NodeId) VALUES (@userId, @nodeId)", new { userId, nodeId }, tx); tx.Commit(); }

	/// <summary>
	/// Runs the given SQL as-is on a fresh connection. The affected-row count that Execute returns
	/// is discarded.
	/// </summary>
	internal void SqlForTests(string sql) => WithConnection(c => c.Execute(sql));
	/// <summary>
	/// Returns null both when the key has no row and when its MetaValue is NULL. Callers cannot
	/// tell the two cases apart.
	/// </summary>
	internal string? GetMeta(string key) => WithConnection(c => c.QueryFirstOrDefault<string>("SELECT MetaValue FROM RcmMeta WHERE MetaKey = @key", new { key }));
	/// <summary>
	/// A null value is stored as a NULL MetaValue rather than deleting the row. Reading it back
	/// through GetMeta then gives null, just as for a missing key.
	/// </summary>
	internal void SetMeta(string key, string? value) => WithConnection(c => c.Execute(UpsertMetaSql, new { key, value }));
	// SQLite — PRAGMA-info reflection instead of information_schema.
	protected override bool ColumnExists(DbConnection connection, string table, string column) => connection.Query<string>("SELECT name FROM pragma_table_info(@table)", new { table }).Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));
	/// <summary>
	/// MetaKey is the primary key, so a second write for the same key hits the conflict and updates
	/// the value instead of adding a row. "excluded" refers to the row that was proposed for
	/// insertion, so the new value wins.
	/// </summary>
	protected override string UpsertMetaSql => "INSERT INTO RcmMeta (MetaKey, MetaValue) VALUES (@key, @value) ON CONFLICT(MetaKey) DO UPDATE SET MetaValue = excluded.MetaValue;";
}
