using System;

namespace RDPConnManager {
    /// <summary>
    /// Single source of truth for client/server/schema version policy. Update
    /// the version gates when the protocol changes, and the schema version when the
    /// admin database layout changes.
    /// </summary>
    public static class Versions {
        /// <summary>
        /// Stored under SchemaVersionKey; raise it whenever the admin database layout changes.
        /// </summary>
        public const int SchemaVersion = 8;
        public const string SchemaVersionKey = "schema.version";

        public static Version Current { get; } =
            Normalize(typeof(Versions).Assembly.GetName().Version ?? new Version(1, 0, 0));

        /// <summary>Minimum client accepted by the server.</summary>
        public static readonly Version MinClientVersion       = new(1, 7, 0);
        /// <summary>
        /// These gates are compared against Parse results, which always have Build &gt;= 0 and no
        /// revision.
        /// </summary>
        public static readonly Version MinServerVersion       = new(1, 8, 0);
        public static readonly Version SfuMinClientVersion    = new(5, 7, 0);

        /// <summary>Lowest accepted rollback target.</summary>
        public static readonly Version MinRollbackVersion     = new(5, 7, 0);
        public static readonly Version CitrixMinServerVersion = new(5, 7, 1);
        public static readonly Version EntraMinServerVersion  = new(6, 2, 0);
        public static readonly Version Features62MinServerVersion = new(6, 2, 0);
        public static readonly Version CalendarMinServerVersion = new(5, 8, 0);
        public static readonly Version CalendarClearMinServerVersion = new(5, 8, 1);
        public static readonly Version MeetingsMinServerVersion = new(5, 8, 1);
        public static readonly Version OperatorLoginMinServerVersion = new(5, 8, 2);

        public static readonly Version TeamsMinServerVersion = new(5, 9, 0);

        /// <summary>True for 6.2.0+ servers.</summary>
        public static bool ServerSupports62(string serverVersion) =>
            !string.IsNullOrWhiteSpace(serverVersion) && Parse(serverVersion) >= Features62MinServerVersion;
        /// <summary>
        /// An empty version counts as unsupported here, unlike calendars and Citrix.
        /// </summary>
        public static bool ServerSupportsEntra(string serverVersion) =>
            !string.IsNullOrWhiteSpace(serverVersion) && Parse(serverVersion) >= EntraMinServerVersion;

        /// <summary>
        /// True unless the reported server version is older than v5.8.0. An empty version is treated as capable.
        /// </summary>
        public static bool ServerSupportsCalendars(string serverVersion) =>
            string.IsNullOrWhiteSpace(serverVersion) || Parse(serverVersion) >= CalendarMinServerVersion;
        public static bool ServerSupportsTeams(string serverVersion) =>
            !string.IsNullOrWhiteSpace(serverVersion) && Parse(serverVersion) >= TeamsMinServerVersion;
        public static bool ServerSupportsCalendarClear(string serverVersion) =>
            !string.IsNullOrWhiteSpace(serverVersion) && Parse(serverVersion) >= CalendarClearMinServerVersion;
        public static bool ServerSupportsMeetings(string serverVersion) =>
            !string.IsNullOrWhiteSpace(serverVersion) && Parse(serverVersion) >= MeetingsMinServerVersion;
        // Empty version is treated like calendars: capable.
        public static bool ServerSupportsCitrix(string serverVersion) =>
            string.IsNullOrWhiteSpace(serverVersion) || Parse(serverVersion) >= CitrixMinServerVersion;

        /// <summary>Normal forward updates must be newer than the client. A rollback may select a different release of the same major version that is not older than <see cref="MinRollbackVersion"/>.</summary>
        public static bool IsAcceptableUpdate(string offered, bool rollback) {
            // Unparsable text becomes 0.0.0, which is never newer than Current and has major 0, so
            // it is rejected unless Current is also major 0.
            var v = Parse(offered);
            if (v > Current) return true;
            // With Current at 6.3.0, 6.1.0 is acceptable as a rollback, 6.3.0 and 5.9.0 are not,
            // and nothing below 5.7.0 is.
            return rollback && v != Current && v.Major == Current.Major && v >= MinRollbackVersion;
        }

        /// <summary>
        /// Version.Build is -1 when only two parts were given; clamping makes "6.2" equal 6.2.0
        /// instead of sorting below it.
        /// </summary>
        public static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
        public static string CurrentText => $"{Current.Major}.{Current.Minor}.{Current.Build}";
        /// <summary>
        /// Never throws; garbage and null become 0.0.0, which fails every gate that requires a
        /// version.
        /// </summary>
        public static Version Parse(string text) =>
            Version.TryParse(text, out var v) ? Normalize(v) : new Version(0, 0, 0);

    }
}
