/*
 * Drives the admin high-availability page. Reload fetches the HA status on a worker thread, and
 * Fill maps it into a role badge, titled Sections of label/value InfoRows, and a warning list that
 * the view binds to. A DispatcherTimer repeats Reload every 15 seconds, but only while AutoRefresh
 * is on, the page is visible and an API connection exists. PageActivated, SetVisible and the
 * AutoRefresh setter each re-check that condition, while PageClosed and OnClosed stop the timer.
 * The _loading flag keeps loads from overlapping, and a server without the HA call stops polling
 * instead of reporting an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// High-availability page: the node's role, PostgreSQL replication and
/// file-sync health, and how long the last restore actually took (RTO/RPO).
/// Polls the HA status while visible.
/// </summary>
public sealed class HaViewModel : WindowViewModel, IManagerPage
{
    /// <summary>
    /// Null when there is no server connection; Reload then returns at once, and the timer is never
    /// enabled.
    /// </summary>
    private readonly ApiConnectionStore? _api;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so the handler can call Reload and touch bound
    /// properties directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };

    private bool _visible = true;
    private bool _autoRefresh = true;
    private bool _isBusy;
    private bool _showSkeleton = true;
    /// <summary>
    /// Re-entrancy guard for Reload, kept apart from IsBusy, which only drives the display.
    /// </summary>
    private bool _loading;
    private string _statusText = "";
    private string _roleText = "";
    private Tone _roleTone;
    private IReadOnlyList<Section> _sections = Array.Empty<Section>();
    private IReadOnlyList<string> _warnings = Array.Empty<string>();

    public InfoBarState Info { get; } = new();

    public HaViewModel(ApiConnectionStore? api)
    {
        _api = api;
        // The visibility check is a second guard: a tick already queued when the page is hidden
        // does not reload.
        _timer.Tick += (_, _) => { if (_visible) Reload(); };
        RefreshCommand = new RelayCommand(Reload);
    }

    public bool AutoRefresh
    {
        get => _autoRefresh;
        set
        {
            // Set returns false for an unchanged value, so the timer is only touched on a real
            // toggle; switching on still requires visibility and a connection.
            if (!Set(ref _autoRefresh, value)) return;
            _timer.IsEnabled = value && _visible && _api is not null;
        }
    }

    /// <summary>True while a load is in flight, so a manual refresh or the
    /// 15s autorefresh is visible.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    /// <summary>True until the first load finishes.</summary>
    public bool ShowSkeleton
    {
        get => _showSkeleton;
        private set => Set(ref _showSkeleton, value);
    }
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }
    public string RoleText
    {
        get => _roleText;
        private set => Set(ref _roleText, value);
    }
    public Tone RoleTone
    {
        get => _roleTone;
        private set => Set(ref _roleTone, value);
    }
    /// <summary>
    /// RoleText's setter does not announce this derived value, so Fill raises the change for
    /// HasRole itself.
    /// </summary>
    public bool HasRole => RoleText.Length > 0;
    public IReadOnlyList<Section> Sections
    {
        get => _sections;
        private set => Set(ref _sections, value);
    }
    public IReadOnlyList<string> Warnings
    {
        get => _warnings;
        // HasWarnings is derived from the list, so it is re-announced whenever a different list is
        // assigned.
        private set { if (Set(ref _warnings, value)) OnPropertyChanged(nameof(HasWarnings)); }
    }
    public bool HasWarnings => Warnings.Count > 0;

    public ICommand RefreshCommand { get; }
    public string HowTo => L.T("ha.page.howTo");

    /// <summary>Page entered: load once and start polling while on screen.</summary>
    public void PageActivated()
    {
        Reload();
        _timer.IsEnabled = AutoRefresh && _visible && _api is not null;
    }

    /// <summary>Leaving the page: stop burning requests behind it.</summary>
    public void PageClosed() => _timer.Stop();

    /// <summary>WindowViewModel hook: the dialog closed, stop polling here as well.</summary>
    public override void OnClosed() => _timer.Stop();

    /// <summary>Visibility changed: the poll timer must not keep firing while hidden.</summary>
    public void SetVisible(bool visible)
    {
        _visible = visible;
        _timer.IsEnabled = AutoRefresh && visible && _api is not null;
    }

    /// <summary>
    /// Used as both the command and the timer handler; the listed API and I/O exceptions are caught
    /// here and shown in the info bar.
    /// </summary>
    private async void Reload()
    {
        // A tick or click arriving while a previous load is still awaiting is dropped, not queued.
        if (_loading || _api is null) return;

        // HA shipped with the 6.2 server. An old server has no HaStatus call, so
        // stop asking for it — showing its 404 as an error would be noise.
        string? version = _api.LastInfo?.Version;
        // The version from the connection's last info response is passed as is, possibly null, and
        // shown as "?" when null.
        if (!Versions.ServerSupports62(version))
        {
            ShowSkeleton = false;
            // Polling stays off until PageActivated, SetVisible or AutoRefresh turns it back on.
            _timer.Stop();
            Info.Show(InfoBarSeverity.Warning, L.T("ha.page.oldServerTitle"),
                L.F("ha.page.oldServer", ("version", version ?? "?")));
            return;
        }

        _loading = true;
        IsBusy = true;
        StatusText = L.T("ha.page.loading");
        try
        {
            // Task.Run keeps the blocking call off the UI thread; the await resumes on the
            // dispatcher, so Fill can set bound properties.
            var status = await Task.Run(_api.GetHaStatus);
            Fill(status);
            // A successful load clears any error left by an earlier failed attempt.
            Info.Close();
        }
        catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            // This clause must stay ahead of the general one, which also matches
            // InvalidOperationException; an unknown method is treated like an old server.
            ShowSkeleton = false;
            _timer.Stop();
            Info.Show(InfoBarSeverity.Warning, L.T("ha.page.oldServerTitle"),
                L.F("ha.page.oldServer", ("version", version ?? "?")));
            StatusText = "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException or IOException or TimeoutException)
        {
            // Other failures leave the timer running, so the next tick retries; the skeleton is
            // dropped so the error replaces the placeholder.
            ShowSkeleton = false;
            Info.Show(InfoBarSeverity.Error, L.T("ha.page.failedTitle"),
                L.F("ha.page.failed", ("error", ex.Message)));
            StatusText = L.T("ha.page.failedShort");
        }
        finally
        {
            // Cleared in finally so that one failed load does not block every later reload.
            _loading = false;
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------ model mapping

    public void Fill(HaStatus status)
    {
        (RoleText, RoleTone) = status.Role switch
        {
            "primary" => (L.T("ha.page.role.primary"), Tone.Success),
            "standby" => (L.T("ha.page.role.standby"), Tone.Warning),
            _ => (L.T("ha.page.role.single"), Tone.Muted),
        };
        // Any role other than primary or standby, null included, maps to the single-node text with
        // the muted tone.
        OnPropertyChanged(nameof(HasRole));

        // Order is node, then replication and file sync only when HA is enabled, then backup; a
        // disabled node yields two sections.
        var sections = new List<Section> { NodeSection(status) };
        if (status.Enabled)
        {
            sections.Add(ReplicationSection(status));
            sections.Add(FilesSection(status.FileSync));
        }
        sections.Add(BackupSection(status));
        Sections = sections;
        Warnings = status.Warnings;

        ShowSkeleton = false;
        // Records the local time of this successful fill, not a server timestamp.
        StatusText = L.F("ha.page.updated", ("time", DateTime.Now));
    }

    /// <summary>
    /// Null means the server did not report the value and shows the "none" text.
    /// </summary>
    private static string YesNo(bool? value) =>
        value is null ? L.T("ha.page.none") : L.T(value.Value ? "ha.page.yes" : "ha.page.no");

    /// <summary>
    /// Null or unparseable input falls back to the "none" text instead of throwing.
    /// </summary>
    private static string When(string? iso)
    {
        // Server rows are stored UTC (ISO "o"): parse with RoundtripKind so the
        // value keeps its UTC kind, then display it as local time.
        return iso is not null
            && DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime q)
            ? q.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : L.T("ha.page.none");
    }

    private static string Seconds(double? value) =>
        value is null ? L.T("ha.page.none") : L.F("ha.page.seconds", ("value", value.Value));

    private static Section NodeSection(HaStatus s)
    {
        // The role row repeats Fill's role-to-text and tone mapping; keep the two in step when
        // adding a role.
        var rows = new List<InfoRow>
        {
            new() { Label = L.T("ha.page.node.role"),
                Value = s.Role == "primary" ? L.T("ha.page.role.primary")
                      : s.Role == "standby" ? L.T("ha.page.role.standby") : L.T("ha.page.role.single"),
                Tone = s.Role == "standby" ? Tone.Warning : s.Role == "primary" ? Tone.Success : Tone.Muted },
            new() { Label = L.T("ha.page.node.name"), Value = s.NodeName },
            new() { Label = L.T("ha.page.node.version"), Value = s.Version },
            new() { Label = L.T("ha.page.node.database"), Value = s.Provider },
        };
        // Index 2 places the peer right after the node name, ahead of version and database.
        if (s.PeerName is not null)
            rows.Insert(2, new() { Label = L.T("ha.page.node.peer"), Value = s.PeerName });
        // Optional rows appear only when the server reports them, so a single node shows a shorter
        // list.
        if (s.DatabaseInRecovery is not null)
            rows.Add(new() { Label = L.T("ha.page.node.recovery"), Value = YesNo(s.DatabaseInRecovery) });
        if (s.PromotedAt is not null)
            rows.Add(new() { Label = L.T("ha.page.node.promoted"), Value = When(s.PromotedAt) });
        return new Section
        {
            Glyph = "\uE7F4",
            Title = L.T("ha.page.node.title"),
            Description = L.T("ha.page.node.description"),
            Rows = rows,
        };
    }

    private static Section ReplicationSection(HaStatus s)
    {
        var rows = new List<InfoRow>();
        // Replication details are shown only for PostgreSQL; any other provider gets one muted row
        // naming it.
        if (s.Provider != "Postgres")
        {
            rows.Add(new()
            {
                Label = L.T("ha.page.replication.replicas"),
                Value = L.F("ha.page.replication.notPostgres", ("provider", s.Provider)),
                Tone = Tone.Muted,
            });
            return Section();
        }

        // A database in recovery is the standby side, which shows reception and replay lag instead
        // of replicas. Only an explicit false for Receiving gives the warning tone; null shows
        // "none" with the success tone.
        if (s.DatabaseInRecovery == true)
        {
            rows.Add(new()
            {
                Label = L.T("ha.page.replication.receiving"),
                Value = YesNo(s.Receiving),
                Tone = s.Receiving == false ? Tone.Warning : Tone.Success,
            });
            rows.Add(new()
            {
                Label = L.T("ha.page.replication.lag"),
                Value = Seconds(s.ReplayLagSeconds),
            });
            return Section();
        }

        // A primary with no replicas still gets a row, in the error tone, before the empty loops.
        if (s.Replicas.Count == 0)
            rows.Add(new()
            {
                Label = L.T("ha.page.replication.replicas"),
                Value = L.T("ha.page.replication.noReplicas"),
                Tone = Tone.Error,
            });

        foreach (HaReplica r in s.Replicas)
        {
            // Lag is rounded to one decimal and bytes are divided into MiB: 2.46 s and 3145728
            // bytes become 2.5 and 3.0. Missing values count as 0, and only "streaming" gets the
            // success tone.
            rows.Add(new()
            {
                Label = L.F("ha.page.replication.replica", ("name", r.Name)),
                Value = L.F("ha.page.replication.replicaValue",
                    ("state", r.State), ("sync", r.SyncState),
                    ("lag", Math.Round(r.ReplayLagSeconds ?? 0, 1)),
                    ("size", (r.LagBytes ?? 0) / 1048576.0)),
                Tone = r.State == "streaming" ? Tone.Success : Tone.Warning,
            });
        }

        foreach (HaSlot slot in s.Slots)
        {
            // Retained bytes use the same MiB conversion; an inactive slot gets the warning tone.
            rows.Add(new()
            {
                Label = L.F("ha.page.replication.slot", ("name", slot.Name)),
                Value = L.F("ha.page.replication.slotValue",
                    ("state", L.T(slot.Active ? "ha.page.replication.slotActive" : "ha.page.replication.slotInactive")),
                    ("size", (slot.RetainedBytes ?? 0) / 1048576.0)),
                Tone = slot.Active ? Tone.Success : Tone.Warning,
            });
        }
        return Section();

        // The local function reads the captured rows list, so each early return builds the section
        // from the rows added so far.
        Section Section() => new()
        {
            Glyph = "\uE8F7",
            Title = L.T("ha.page.replication.title"),
            Description = L.T("ha.page.replication.description"),
            Rows = rows,
        };
    }

    private static Section FilesSection(HaFileSync? sync)
    {
        List<InfoRow> rows;
        if (sync is null)
        {
            // A missing sync record is reported as never synced, in the warning tone.
            rows = [new() { Label = L.T("ha.page.files.result"), Value = L.T("ha.page.files.never"), Tone = Tone.Warning }];
        }
        else
        {
            // The result row joins the ok/failed text and the server message with " · ", leaving
            // out the separator when the message is blank.
            rows =
            [
                new() { Label = L.T("ha.page.files.last"), Value = When(sync.At) },
                new()
                {
                    Label = L.T("ha.page.files.result"),
                    Value = L.T(sync.Ok ? "ha.page.files.ok" : "ha.page.files.failed")
                        + (string.IsNullOrWhiteSpace(sync.Message) ? "" : " · " + sync.Message),
                    Tone = sync.Ok ? Tone.Success : Tone.Error,
                },
                new() { Label = L.T("ha.page.files.lastOk"), Value = When(sync.LastOkAt) },
                new() { Label = L.T("ha.page.files.duration"), Value = Seconds(sync.Seconds) },
            ];
        }
        return new Section
        {
            Glyph = "\uE895",
            Title = L.T("ha.page.files.title"),
            Description = L.T("ha.page.files.description"),
            Rows = rows,
        };
    }

    private static Section BackupSection(HaStatus s)
    {
        // The last-backup row is always present; When shows "none" if no time is reported.
        var rows = new List<InfoRow> { new() { Label = L.T("ha.page.backup.lastBackup"), Value = When(s.LastBackupAt) } };

        RestoreTestResult? test = s.LastRestoreTest;
        if (test is null)
        {
            rows.Add(new()
            {
                Label = L.T("ha.page.backup.lastTest"),
                Value = L.T("ha.page.backup.testNever"),
                Tone = Tone.Warning,
            });
        }
        else
        {
            // While a restore test runs, its time and file are replaced by the running text.
            rows.Add(new()
            {
                Label = L.T("ha.page.backup.lastTest"),
                Value = test.Running
                    ? L.T("ha.page.backup.running")
                    : When(test.At) + (test.File is null ? "" : " · " + test.File),
            });
            // Running takes precedence over Ok, so a test still in progress shows the accent tone.
            rows.Add(new()
            {
                Label = L.T("ha.page.backup.testResult"),
                Value = test.Message,
                Tone = test.Running ? Tone.Accent : test.Ok ? Tone.Success : Tone.Error,
            });
            rows.Add(new()
            {
                Label = L.T("ha.page.backup.rto"),
                Value = Seconds(test.Seconds),
            });
            // The RPO row is the backup age in hours reported with the test; null shows "none".
            rows.Add(new()
            {
                Label = L.T("ha.page.backup.rpo"),
                Value = test.BackupAgeHours is null ? L.T("ha.page.none") : L.F("ha.page.hours", ("value", test.BackupAgeHours.Value)),
            });
            if (test.DataFiles is not null)
                rows.Add(new() { Label = L.T("ha.page.backup.files"), Value = test.DataFiles.Value.ToString(CultureInfo.CurrentCulture) });
        }

        return new Section
        {
            Glyph = "\uE74E",
            Title = L.T("ha.page.backup.title"),
            Description = L.T("ha.page.backup.description"),
            Rows = rows,
        };
    }

    /// <summary>
    /// Rows defaults to an empty list, so a section built without rows binds to an empty list.
    /// </summary>
    public sealed class Section
    {
        public string Glyph { get; init; } = "";
        public string Title { get; init; } = "";
        public string Description { get; init; } = "";
        public IReadOnlyList<InfoRow> Rows { get; init; } = Array.Empty<InfoRow>();
    }

    public sealed class InfoRow
    {
        public string Label { get; init; } = "";
        public string Value { get; init; } = "";
        public Tone Tone { get; init; }
    }
}
