/*
 * Backs the window that shows password ages and rotation policies. LoadAsync fetches the server
 * status, the due passwords, the policies and the latest 100 runs from IRotationApi in one
 * worker-thread pass. It then maps each result into display rows that carry a tone and localized
 * text. The busy flag disables refresh, export and rotate-now while any of them runs. Toggling
 * OnlyDue, OnLoaded, a manual rotation and OnServerRotated all reload. Export and policy opening
 * go through the delegates injected in the constructor.
 */
using System.Globalization;
using System.IO;
using System.Text;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Rotation;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Rotation;

/// <summary>Übersicht: Passwort-Alter und die Rotations-Richtlinien.</summary>
public sealed class RotationOverviewViewModel : WindowViewModel
{
    private readonly IRotationApi _api;
    /// <summary>
    /// Receives a suggested file name and returns the chosen path, or null when nothing was picked;
    /// ExportAsync then returns without doing anything.
    /// </summary>
    private readonly Func<string, string?> _pickSavePath;
    private readonly Action<RotationPolicy> _open;

    private bool _busy;
    private bool _unsupported;
    private bool _onlyDue = true;
    private IReadOnlyList<AgeRow> _ages = Array.Empty<AgeRow>();
    private IReadOnlyList<PolicyRow> _policies = Array.Empty<PolicyRow>();
    private IReadOnlyList<RunRow> _runs = Array.Empty<RunRow>();
    private string _statusText = "";
    private string _agesSummary = "";
    private PolicyRow? _selectedPolicy;
    /// <summary>
    /// Maps policy id to a display name and is rebuilt on every load, so run rows can name their
    /// element.
    /// </summary>
    private Dictionary<string, string> _names = new();

    public InfoBarState Info { get; } = new();

    public RotationOverviewViewModel(
        IRotationApi api,
        Func<string, string?> pickSavePath,
        Action<RotationPolicy> open)
    {
        _api = api;
        _pickSavePath = pickSavePath;
        _open = open;

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !_busy);
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => !_busy && !_unsupported);
        // Rotate-now is only enabled when a policy is selected that may be edited, has a rotation
        // configured and is not already running.
        RotateNowCommand = new AsyncRelayCommand(
            RotateSelectedAsync,
            () => !_busy && _selectedPolicy is { Policy.CanEdit: true, Policy.Running: false, Policy.HasRotation: true });
        OpenPolicyCommand = new RelayCommand<PolicyRow>(
            row => _open?.Invoke(row.Policy),
            _ => _open != null);
    }

    public bool IsBusy
    {
        get => _busy;
        // RelayCommand.Refresh re-queries CanExecute, so the command buttons switch off while busy
        // and back on afterwards.
        private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); }
    }

    public bool IsUnsupported
    {
        get => _unsupported;
        private set => Set(ref _unsupported, value);
    }

    /// <summary>Nur fällige/abgelaufene Einträge (Vorgabe: an).</summary>
    public bool OnlyDue
    {
        get => _onlyDue;
        set
        {
            // The filter change reloads at once; it is not guarded against a load that is already
            // in progress.
            if (Set(ref _onlyDue, value)) _ = LoadAsync();
        }
    }

    public IReadOnlyList<AgeRow> Ages
    {
        get => _ages;
        private set { if (Set(ref _ages, value)) OnPropertyChanged(nameof(IsAgesEmpty)); }
    }

    /// <summary>
    /// An empty list only counts as empty once loading has finished, so the empty hint does not
    /// show during a load. Set does not raise this property for _busy, which is why LoadAsync
    /// raises it in its finally block.
    /// </summary>
    public bool IsAgesEmpty => _ages.Count == 0 && !_busy;

    public string AgesSummary
    {
        get => _agesSummary;
        private set => Set(ref _agesSummary, value);
    }

    public IReadOnlyList<PolicyRow> Policies
    {
        get => _policies;
        private set { if (Set(ref _policies, value)) OnPropertyChanged(nameof(IsPoliciesEmpty)); }
    }

    public bool IsPoliciesEmpty => _policies.Count == 0 && !_busy;

    public PolicyRow? SelectedPolicy
    {
        get => _selectedPolicy;
        set { if (Set(ref _selectedPolicy, value)) RelayCommand.Refresh(); }
    }

    public IReadOnlyList<RunRow> Runs
    {
        get => _runs;
        private set => Set(ref _runs, value);
    }

    /// <summary>Kopfzeile mit Schlüssel-/WinRM-/Warteschlangen-Zustand.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand ExportCommand { get; }
    public System.Windows.Input.ICommand RotateNowCommand { get; }
    public System.Windows.Input.ICommand OpenPolicyCommand { get; }

    public override void OnLoaded() => _ = LoadAsync();

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Copied on the UI thread before the worker runs, so the query uses the value that was
            // current when the load started.
            var onlyDue = _onlyDue;
            // The four calls run one after another on a single thread-pool thread, in tuple order.
            // If one throws, none of the bound properties below are updated.
            var (status, ages, policies, runs) = await Task.Run(() =>
            (
                _api.GetRotationStatus(),
                _api.GetPasswordsDue(onlyDue),
                _api.GetRotationPolicies(),
                _api.GetRotationRuns(null, 100)
            ));
            // Name prefers EntityPath, then EntityName, then EntityId; duplicate policy ids make
            // ToDictionary throw.
            _names = policies.ToDictionary(p => p.Id, p => p.EntityPath ?? p.EntityName ?? p.EntityId);

            Ages = ages.Select(ToRow).ToList();
            // Counts only overdue entries, e.g. 10 rows with 3 overdue gives 3.
            AgesSummary = L.N("rotation.ui.overview.dueCount", ages.Count(a => a.Overdue));
            Policies = policies.Select(ToRow).ToList();
            // Uses FinishedAt and falls back to StartedAt for unfinished runs. A run whose policy
            // is not in _names is labelled with its own EntityId.
            Runs = runs.Select(r => new RunRow(
                RotationText.Local(r.FinishedAt ?? r.StartedAt),
                _names.GetValueOrDefault(r.PolicyId, r.EntityId),
                RotationText.TriggerName(r.Trigger),
                RotationText.ResultName(r.Result),
                r.Message ?? "",
                r.Result switch
                {
                    RotationResult.Ok => Tone.Success,
                    RotationResult.Failed or RotationResult.RestoreFailed => Tone.Error,
                    _ => Tone.Warning
                })).ToList();

            // Three segments joined by middle dots: the data-key state (or the server's message),
            // the WinRM state, and the running/queued/max-parallel counts.
            StatusText =
                (status.DataKeyAvailable ? L.T("rotation.ui.overview.keyOk") : status.Message ?? L.T("rotation.errors.noDataKey"))
                + "  ·  " + L.T(status.WinRmAvailable ? "rotation.ui.overview.winRmOk" : "rotation.ui.overview.winRmOff")
                + "  ·  " + L.F("rotation.ui.overview.queue",
                    ("running", status.Running), ("queued", status.Queued), ("max", status.MaxParallel));

            // A missing data key is also raised as a warning bar, not only shown in the status
            // line.
            if (!status.DataKeyAvailable)
                Info.Show(InfoBarSeverity.Warning, L.T("rotation.ui.overview.noKeyTitle"),
                    status.Message ?? L.T("rotation.errors.noDataKey"));
        }
        catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            // The server lacks the rotation methods, so the view switches to its unsupported state
            // and export becomes disabled. Exceptions matched by neither filter propagate to the
            // caller.
            IsUnsupported = true;
        }
        catch (Exception ex) when (RotationText.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("rotation.ui.loadFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsAgesEmpty));
            OnPropertyChanged(nameof(IsPoliciesEmpty));
        }
    }

    /// <summary>
    /// Tone: no rule gives Muted, overdue gives Error, fewer than 14 days left gives Warning, and
    /// anything else gives Success. For example, DaysLeft 10 gives Warning and 20 gives Success; a
    /// null DaysLeft that is not overdue also gives Success, because "is &lt; 14" is false for
    /// null. Changed gets a "≤ " prefix when the server marks the date as approximate.
    /// </summary>
    private static AgeRow ToRow(PasswordAge a) => new()
    {
        Age = a,
        Kind = a.EntityType switch
        {
            "credential" => L.T("rotation.kind.credential"),
            "item" => L.T("rotation.kind.item"),
            _ => L.T("rotation.kind.node"),
        },
        Changed =
            (a.Approximate ? "≤ " : "") + RotationText.LocalDate(a.ChangedAt),
        AgeText = a.AgeDays is { } age
            ? L.N("rotation.card.maxAgeDays", age)
            : "?",
        Rule = a.MaxAgeDays is { } max
            ? L.N("rotation.card.maxAgeDays", max)
            : L.T("rotation.csv.noRule"),
        Due = RotationText.LocalDate(a.DueAt),
        State = a.MaxAgeDays is not { } ? L.T("rotation.csv.noRule")
            : a.Overdue ? L.T("rotation.csv.overdue")
            : L.T("rotation.csv.inTime"),
        RotationText = a.RotationPolicyId is null
            ? ""
            : a.RotationEnabled
                ? L.F("rotation.ui.overview.autoState",
                    ("result", RotationText.ResultName(a.RotationResult)))
                : L.T("rotation.ui.state.manualOnly"),
        Tone = a.MaxAgeDays is not { }
            ? Tone.Muted
            : a.Overdue ? Tone.Error
            : a.DaysLeft is < 14 ? Tone.Warning
            : Tone.Success
    };

    /// <summary>
    /// Schedule goes "age only" when there is no rotation, "manual only" when the policy is
    /// disabled, and otherwise joins the non-empty parts. For example, IntervalDays 0, AfterUse
    /// true and a Window yield just the after-use text and the window. A running policy shows the
    /// running state instead of its last run.
    /// </summary>
    private static PolicyRow ToRow(RotationPolicy p) => new()
    {
        Policy = p,
        SystemText = RotationText.SystemName(p.System),
        Schedule = !p.HasRotation
            ? L.T("rotation.ui.overview.ageOnly")
            : !p.Enabled
                ? L.T("rotation.ui.state.manualOnly")
                : string.Join(", ", new[]
                {
                    p.IntervalDays > 0 ? L.N("rotation.ui.overview.every", p.IntervalDays) : null,
                    p.AfterUse ? L.T("rotation.ui.trigger.afterUse") : null,
                    p.Window
                }.Where(t => !string.IsNullOrEmpty(t))),
        Last = p.Running
            ? L.T("rotation.ui.state.running")
            : p.LastRunAt is null
                ? L.T("rotation.ui.never")
                : $"{RotationText.Local(p.LastRunAt)} – {RotationText.ResultName(p.LastResult)}",
        Next = RotationText.Local(p.NextDueAt),
        Tone = p.LastResult switch
        {
            RotationResult.Ok => Tone.Success,
            RotationResult.Failed or RotationResult.RestoreFailed => Tone.Error,
            RotationResult.Restored or RotationResult.Skipped => Tone.Warning,
            _ => Tone.Muted
        }
    };

    /// <summary>
    /// Row wrapper around PasswordAge: the text columns are computed once in ToRow, and the rest
    /// pass through with empty-string fallbacks.
    /// </summary>
    public sealed class AgeRow : ToneRow
    {
        public required PasswordAge Age { get; init; }
        public string Title => Age.Title;
        public string Path => Age.Path ?? "";
        public string Kind { get; init; } = "";
        public string Owner => Age.OwnerLogin ?? "";
        public string Changed { get; init; } = "";
        public string AgeText { get; init; } = "";
        public string Rule { get; init; } = "";
        public string Due { get; init; } = "";
        public string State { get; init; } = "";
        public string RotationText { get; init; } = "";
    }

    /// <summary>
    /// Row wrapper around RotationPolicy; Name falls back to EntityId when the policy has no
    /// EntityName.
    /// </summary>
    public sealed class PolicyRow : ToneRow
    {
        public required RotationPolicy Policy { get; init; }
        public string Name => Policy.EntityName ?? Policy.EntityId;
        public string Path => Policy.EntityPath ?? "";
        public string SystemText { get; init; } = "";
        public string Schedule { get; init; } = "";
        public string Last { get; init; } = "";
        public string Next { get; init; } = "";
        public string Error => Policy.LastError;
    }

    /// <summary>
    /// Immutable, fully formatted row for the recent-runs list.
    /// </summary>
    public sealed record RunRow(
        string When,
        string Element,
        string Trigger,
        string Result,
        string Message,
        Tone Tone);

    private async Task ExportAsync()
    {
        // The date is formatted with the invariant culture, so the suggested name looks the same
        // under every UI culture.
        var path = _pickSavePath(L.F("rotation.ui.overview.fileName",
            ("date", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        if (path is null) return;

        IsBusy = true;
        try
        {
            var onlyDue = _onlyDue;
            var csv = await Task.Run(() => _api.ExportPasswordsDueCsv(onlyDue));
            // UTF8Encoding(true) writes a byte order mark, letting readers of the CSV detect
            // UTF-8.
            await File.WriteAllTextAsync(path, csv, new UTF8Encoding(true));
            Info.Show(InfoBarSeverity.Success, L.T("rotation.ui.overview.exported"), path);
        }
        catch (Exception ex) when (RotationText.IsExpected(ex) || ex is UnauthorizedAccessException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("rotation.ui.overview.exportFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Does not set IsBusy; the user confirms first, and the server only queues the rotation.
    /// </summary>
    private async Task RotateSelectedAsync()
    {
        if (_selectedPolicy is not { } row) return;
        if (!Dialogs.Ask(L.F("rotation.ui.rotateAsk", ("name", row.Name)), L.T("rotation.ui.rotateNow"))) return;

        try
        {
            var id = row.Policy.Id;
            await Task.Run(() => _api.RotateNow(id));
            Info.Show(InfoBarSeverity.Informational, L.T("rotation.ui.overview.queued"), row.Name);
        }
        catch (Exception ex) when (RotationText.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("rotation.ui.rotateFailed"), ex.Message);
        }
        // Reloads even after a failure, so the policy's Running state and the run list reflect the
        // server.
        await LoadAsync();
    }

    /// <summary>Nach extern ausgelösten Rotationen aktualisieren.</summary>
    public void OnServerRotated()
    {
        // Skipped while a load is in progress, so a notification arriving during a load does not
        // start a second one.
        if (!_busy) _ = LoadAsync();
    }
}
