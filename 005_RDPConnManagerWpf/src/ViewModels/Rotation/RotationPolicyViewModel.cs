/*
 * Backs a window for editing one entity's password rotation policy and for starting a rotation and
 * watching it finish. LoadAsync reads the server status, policy and recent runs, and Apply copies
 * the policy into string and choice fields. User edits go through Field, which marks the form
 * dirty. Build turns those fields back into a validated RotationPolicy copy. SaveAsync,
 * RotateNowAsync, DeleteAsync and SavePendingAsync send it or act on the stored policy, then pass
 * the server's answer back through Apply. Every command checks the shared busy, loading, edit and
 * key flags, and Refresh re-runs those checks.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Rotation;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Rotation;

/// <summary>
/// Password rotation policy for one entity. The form is edited as strings and checked in
/// Build() before any call is made. A stored service password is never shown, only
/// HasServicePassword; leaving the field blank keeps it and RemoveServicePassword clears it.
/// API calls run on worker threads, so a slow call does not freeze the window.
/// </summary>
public sealed class RotationPolicyViewModel : WindowViewModel
{
    /// <summary>
    /// All server calls go through this API object; every method in this class calls it inside
    /// Task.Run.
    /// </summary>
    private readonly IRotationApi _api;
    private readonly bool _isAdmin;
    /// <summary>
    /// The caller's edit permission. It is used only while no policy is stored; once the server
    /// returns a saved policy, that policy's CanEdit decides instead (see Apply).
    /// </summary>
    private readonly bool _canEditHint;
    /// <summary>
    /// The wait between status polls in RotateNowAsync, supplied by the caller. When it is null,
    /// Task.Delay is used.
    /// </summary>
    private readonly Func<TimeSpan, Task> _delay;

    /// <summary>
    /// The policy as last read from or written to the server. Build copies it, so fields the form
    /// does not edit, such as Id, go back to the server unchanged.
    /// </summary>
    private RotationPolicy _policy;
    private bool _busy, _unsupported, _dirty;
    private string? _keyMessage;
    /// <summary>
    /// Starts true so that ShowReadOnlyNote stays hidden and Field does not mark the form dirty
    /// before the first load has finished.
    /// </summary>
    private bool _loading = true;
    private bool _canEdit = true;
    private bool _keyAvailable = true;
    private string _errorText = "";

    // ── Fields, kept as strings so the form can hold unfinished input; parsed at Build(). ──
    private string _maxAge = "";
    private string _interval = "";
    private string _window = "";
    /// <summary>
    /// Matches the fallback of 24 that Build uses when the Length box is blank.
    /// </summary>
    private string _length = "24";
    private bool _upper = true;
    private bool _lower = true;
    private bool _digits = true;
    private bool _symbols = true;
    private string _symbolSet = "";
    private string _targetHost = "";
    private string _targetPort = "";
    private string _targetAccount = "";
    private string _serviceUser = "";
    private string _serviceDomain = "";
    private string _servicePassword = "";
    private string _database = "";
    private string _sshCommand = "";
    private string _baseDn = "";
    private Choice<RotationSystem> _system;
    private bool _enabled;
    private bool _afterUse;
    private Choice<string?> _route;

    // 0 the target account itself · 1 a separate login · 2 a stored credential.
    private Choice<int> _serviceKind;
    private bool _removeServicePassword;
    private Choice<string?> _serviceCredential;
    private bool _useSudo;
    private Choice<SshRotationMode> _sshMode;
    private bool _https, _trustCertificate;
    private bool _resetPin;

    private IReadOnlyList<RunRow> _runs = Array.Empty<RunRow>();

    public InfoBarState Info { get; } = new InfoBarState();

    /// <summary>
    /// Builds the fixed choice lists and selects the first entry of each. It also sets up the
    /// commands. Nothing is loaded here; OnLoaded starts LoadAsync.
    /// </summary>
    public RotationPolicyViewModel(IRotationApi api, string entityType, string entityId, string entityName,
        string? scopeText, IReadOnlyList<Choice<string?>> routes, IReadOnlyList<Choice<string?>> serviceCredentials,
        bool isAdmin, bool canEdit, Func<TimeSpan, Task>? delay = null)
    {
        _api = api;
        _isAdmin = isAdmin;
        _canEditHint = canEdit;
        _canEdit = canEdit;
        // A test can pass a delay that returns at once, so the polling loop runs without real
        // waiting.
        _delay = delay ?? (t => Task.Delay(t));
        EntityType = entityType;
        EntityId = entityId;
        Heading = entityName;
        SubText = scopeText ?? "";
        _policy = new RotationPolicy { EntityType = entityType, EntityId = entityId };

        Systems = [
            new Choice<RotationSystem>(RotationSystem.None, RotationText.SystemName(RotationSystem.None)),
            new Choice<RotationSystem>(RotationSystem.ActiveDirectory, RotationText.SystemName(RotationSystem.ActiveDirectory)),
            new Choice<RotationSystem>(RotationSystem.WindowsLocal, RotationText.SystemName(RotationSystem.WindowsLocal)),
            new Choice<RotationSystem>(RotationSystem.Ssh, RotationText.SystemName(RotationSystem.Ssh)),
            new Choice<RotationSystem>(RotationSystem.SqlServer, RotationText.SystemName(RotationSystem.SqlServer)),
            new Choice<RotationSystem>(RotationSystem.PostgreSql, RotationText.SystemName(RotationSystem.PostgreSql)),
        ];
        _system = Systems[0];

        ServiceKinds = [
            new Choice<int>(0, L.T("rotation.ui.service.self")),
            new Choice<int>(1, L.T("rotation.ui.service.login")),
            new Choice<int>(2, L.T("rotation.ui.service.credential")),
        ];
        _serviceKind = ServiceKinds[0];

        SshModes = [
            new Choice<SshRotationMode>(SshRotationMode.Chpasswd, L.T("rotation.ui.ssh.chpasswd")),
            new Choice<SshRotationMode>(SshRotationMode.Passwd, L.T("rotation.ui.ssh.passwd")),
            new Choice<SshRotationMode>(SshRotationMode.Custom, L.T("rotation.ui.ssh.custom")),
        ];
        _sshMode = SshModes[0];

        // The null entry comes first and stands for no route. For an entity of type "node" it is
        // labelled as the entity itself. Apply falls back to this entry when the stored
        // RouteNodeId matches none of the given routes.
        var routeList = new List<Choice<string?>> { new(null, entityType == "node" ? L.T("rotation.ui.route.self") : L.T("rotation.ui.route.none")) };
        routeList.AddRange(routes);
        Routes = routeList;
        _route = Routes[0];

        // A null placeholder heads the credential list. If it is still selected when the service
        // kind is 2, Build sends a null ServiceCredentialId, and RotationRules.Validate is left to
        // judge that.
        var credList = new List<Choice<string?>> { new(null, L.T("rotation.ui.service.pick")) };
        credList.AddRange(serviceCredentials);
        ServiceCredentials = credList;
        _serviceCredential = ServiceCredentials[0];

        // Each guard reads state that changes without the command knowing, so the setters call
        // Refresh to have them checked again. RotateNow checks the form's selected system through
        // HasRotation, not the saved one, and is off while a run is already marked as running.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit && !_busy && !_loading && !_unsupported);
        RotateNowCommand = new AsyncRelayCommand(RotateNowAsync, () => CanEdit && !_busy && !_loading && _keyAvailable && HasRotation && !_policy.Running);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => CanEdit && !_busy && IsSaved);
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !_busy);
        SavePendingCommand = new AsyncRelayCommand(SavePendingAsync, () => ShowSavePending && !_busy);
    }

    // ── Identity / presentation ─────────────────────────────────────────────────────
    public string EntityType { get; }
    public string EntityId { get; }
    public string Heading { get; }
    public string SubText { get; }
    public string WindowTitle => L.F("rotation.ui.windowTitle", ("name", Heading));

    public IReadOnlyList<Choice<RotationSystem>> Systems { get; }
    public IReadOnlyList<Choice<int>> ServiceKinds { get; }
    public IReadOnlyList<Choice<SshRotationMode>> SshModes { get; }
    public IReadOnlyList<Choice<string?>> Routes { get; }
    public IReadOnlyList<Choice<string?>> ServiceCredentials { get; }

    // ── State ───────────────────────────────────────────────────────────────────────
    public bool IsLoading { get => _loading; private set { if (Set(ref _loading, value)) Refresh(); } }
    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) Refresh(); } }
    /// <summary>
    /// This setter raises only IsUnsupported, so code that sets it must also raise IsEditorVisible
    /// itself, as LoadAsync does.
    /// </summary>
    public bool IsUnsupported { get => _unsupported; private set => Set(ref _unsupported, value); }
    /// <summary>The editor is hidden on a server that does not know the rotation calls.</summary>
    public bool IsEditorVisible => !_unsupported;

    /// <summary>
    /// Raises IsReadOnly by hand because that property is derived from the same field.
    /// </summary>
    public bool CanEdit { get => _canEdit; private set { if (Set(ref _canEdit, value)) { OnPropertyChanged(nameof(IsReadOnly)); Refresh(); } } }
    public bool IsReadOnly => !_canEdit;
    public bool IsDirty { get => _dirty; private set => Set(ref _dirty, value); }
    /// <summary>True once the entity has a policy, whether enabled or not. The rotate and delete buttons need a stored policy to act on, not one `Enabled` is true for.</summary>
    public bool IsSaved => !string.IsNullOrEmpty(_policy.ModifiedAt);
    /// <summary>
    /// These three read fields that LoadAsync sets directly, so they only update in the view when
    /// LoadAsync's finally block raises them.
    /// </summary>
    public bool KeyAvailable => _keyAvailable;
    public bool ShowNoKey => !_keyAvailable && !_unsupported;
    public string NoKeyText => _keyMessage ?? L.T("rotation.errors.noDataKey");

    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }
    /// <summary>Tells a blocked user why they are blocked.</summary>
    public bool ShowReadOnlyNote => !_canEdit && !_loading && !_unsupported;

    // ── Policy ──────────────────────────────────────────────────────────────────────
    public string MaxAge { get => _maxAge; set => Field(ref _maxAge, value ?? ""); }

    public Choice<RotationSystem> SelectedSystem
    {
        get => _system;
        set
        {
            // A null from the binding is ignored. A real change goes through Field, so it marks
            // the form dirty.
            if (value is null || !Field(ref _system, value)) return;
            // A port typed for one engine is wrong for the next. Empty it only while it
            // still holds a known default, so a hand-picked port is never lost.
            if (!string.IsNullOrEmpty(_targetPort) && int.TryParse(_targetPort, out var port) &&
                Systems.Any(s => RotationRules.DefaultPort(s.Value, false) == port))
                TargetPort = "";
            // Every property derived from the selected system is raised here; a new property that
            // depends on _system has to be added to this list.
            foreach (var name in new[] { nameof(HasRotation), nameof(IsAd), nameof(IsWinRm), nameof(IsSsh), nameof(IsSql), nameof(IsPg), nameof(IsDatabase),
                                         nameof(ShowSshCommand), nameof(PortHint), nameof(ShowPin), nameof(AccountHint), nameof(ServiceHint) })
                OnPropertyChanged(name);
            Refresh();
        }
    }

    public bool HasRotation => _system.Value != RotationSystem.None;
    public bool IsAd => _system.Value == RotationSystem.ActiveDirectory;
    public bool IsWinRm => _system.Value == RotationSystem.WindowsLocal;
    public bool IsSsh => _system.Value == RotationSystem.Ssh;
    public bool IsSql => _system.Value == RotationSystem.SqlServer;
    public bool IsPg => _system.Value == RotationSystem.PostgreSql;
    public bool IsDatabase => IsSql || IsPg;
    // The custom command is read only in its own mode, so switching the system or the
    // mode hides the field rather than leaving stale text on screen.
    public bool ShowSshCommand => IsSsh && _sshMode.Value == SshRotationMode.Custom;

    /// <summary>
    /// The pin is shown only for AD and SSH, and only when the stored policy carries a fingerprint.
    /// </summary>
    public bool ShowPin => (IsAd || IsSsh) && !string.IsNullOrEmpty(_policy.PinnedFingerprint);
    public string PortHint
    {
        // When DefaultPort returns 0 or less for the system, the hint is empty, for example with
        // RotationSystem.None.
        get { int p = RotationRules.DefaultPort(_system.Value, _https); return p > 0 ? p.ToString(CultureInfo.CurrentCulture) : ""; }
    }

    public string AccountHint => L.T(IsAd ? "rotation.ui.target.accountHintAd" : "rotation.ui.target.accountHint");
    public string ServiceHint => _system.Value switch
    {
        RotationSystem.ActiveDirectory => L.T("rotation.ui.service.hintAd"),
        RotationSystem.WindowsLocal => L.T("rotation.ui.service.hintWinRm"),
        RotationSystem.Ssh => L.T("rotation.ui.service.hintSsh"),
        RotationSystem.SqlServer => L.T("rotation.ui.service.hintSql"),
        RotationSystem.PostgreSql => L.T("rotation.ui.service.hintPg"),
        _ => "",
    };

    public bool Enabled { get => _enabled; set => Field(ref _enabled, value); }
    public string Interval { get => _interval; set => Field(ref _interval, value ?? ""); }
    public bool AfterUse { get => _afterUse; set => Field(ref _afterUse, value); }
    public string Window { get => _window; set => Field(ref _window, value ?? ""); }

    public string Length { get => _length; set => Field(ref _length, value ?? ""); }
    public bool Upper { get => _upper; set => Field(ref _upper, value); }
    public bool Lower { get => _lower; set => Field(ref _lower, value); }
    public bool Digits { get => _digits; set => Field(ref _digits, value); }
    public bool Symbols { get => _symbols; set => Field(ref _symbols, value); }
    public string SymbolSet { get => _symbolSet; set => Field(ref _symbolSet, value ?? ""); }
    public string SymbolHint => "!#$%&*+-=?@^_.,~";

    public string TargetHost { get => _targetHost; set => Field(ref _targetHost, value ?? ""); }
    public string TargetPort { get => _targetPort; set => Field(ref _targetPort, value ?? ""); }
    public Choice<string?> Route { get => _route; set => Field(ref _route, value); }
    public string TargetAccount { get => _targetAccount; set => Field(ref _targetAccount, value ?? ""); }

    public Choice<int> ServiceKind
    {
        get => _serviceKind;
        set
        {
            if (value is null || !Field(ref _serviceKind, value)) return;
            OnPropertyChanged(nameof(ShowServiceLogin));
            OnPropertyChanged(nameof(ShowServiceCredential));
        }
    }
    /// <summary>
    /// Matches the 0/1/2 values of ServiceKinds; Build uses the same numbers to decide which
    /// service fields it sends.
    /// </summary>
    public bool ShowServiceLogin => _serviceKind.Value == 1;
    public bool ShowServiceCredential => _serviceKind.Value == 2;

    public string ServiceUser { get => _serviceUser; set => Field(ref _serviceUser, value ?? ""); }
    public string ServiceDomain { get => _serviceDomain; set => Field(ref _serviceDomain, value ?? ""); }
    public string ServicePassword { get => _servicePassword; set => Field(ref _servicePassword, value ?? ""); }
    public bool HasServicePassword => _policy.HasServicePassword;
    /// <summary>
    /// Depends only on the stored policy. Typing a new password does not change the hint until a
    /// save comes back through Apply.
    /// </summary>
    public string ServicePasswordHint => L.T(_policy.HasServicePassword ? "rotation.ui.service.passwordKept" : "rotation.ui.service.passwordNone");
    public bool RemoveServicePassword { get => _removeServicePassword; set => Field(ref _removeServicePassword, value); }
    public Choice<string?> ServiceCredential { get => _serviceCredential; set => Field(ref _serviceCredential, value); }

    public string Database { get => _database; set => Field(ref _database, value ?? ""); }
    public bool UseSudo { get => _useSudo; set => Field(ref _useSudo, value); }
    public Choice<SshRotationMode> SshMode
    {
        get => _sshMode;
        set
        {
            // Only ShowSshCommand depends on the SSH mode, so it is the only extra property
            // raised.
            if (value is not null && Field(ref _sshMode, value))
            {
                OnPropertyChanged(nameof(ShowSshCommand));
            }
        }
    }
    public string SshCommand { get => _sshCommand; set => Field(ref _sshCommand, value ?? ""); }
    /// <summary>
    /// The default port depends on HTTPS, so the port hint changes with it.
    /// </summary>
    public bool Https { get => _https; set { if (Field(ref _https, value)) OnPropertyChanged(nameof(PortHint)); } }
    public bool TrustCertificate { get => _trustCertificate; set => Field(ref _trustCertificate, value); }
    public string BaseDn { get => _baseDn; set => Field(ref _baseDn, value ?? ""); }

    public string PinText => _policy.PinnedFingerprint ?? "";
    public bool ResetPin { get => _resetPin; set => Field(ref _resetPin, value); }

    // ── State display ───────────────────────────────────────────────────────────────
    public string LastText => _policy.LastRunAt is null ? L.T("rotation.ui.never")
        : L.F("rotation.ui.state.last", ("when", RotationText.Local(_policy.LastRunAt)!), ("result", RotationText.ResultName(_policy.LastResult)));
    /// <summary>
    /// Failed and Restored both count as warnings, RestoreFailed counts as an error, and a null or
    /// other result shows as muted.
    /// </summary>
    public Tone LastTone => _policy.LastResult switch
    {
        RotationResult.Ok => Tone.Success,
        RotationResult.Failed or RotationResult.Restored => Tone.Warning,
        RotationResult.RestoreFailed => Tone.Error,
        _ => Tone.Muted,
    };
    public string? LastError => _policy.LastError;
    /// <summary>
    /// Only shown when the last result is not Ok. An old message left over after a later successful
    /// run stays hidden.
    /// </summary>
    public bool HasLastError => !string.IsNullOrEmpty(_policy.LastError) && _policy.LastResult != RotationResult.Ok;
    public string NextText
    {
        get
        {
            // Running takes priority, then a policy that is disabled or has no system. Otherwise
            // the next due time and the after-use flag are joined with a dot. If neither is set,
            // the text is empty.
            if (_policy.Running) return L.T("rotation.ui.state.running");
            if (!_policy.Enabled || !_policy.HasRotation) return L.T("rotation.ui.state.manualOnly");
            var parts = new[]
            {
                _policy.NextDueAt is null ? null : L.F("rotation.ui.state.next", ("when", RotationText.Local(_policy.NextDueAt)!)),
                _policy.PendingAfterUse ? L.T("rotation.ui.state.afterUsePending") : null,
            };
            return string.Join("  ·  ", parts.Where(p => p is not null));
        }
    }
    public bool IsRunning => _policy.Running;
    /// <summary>
    /// Only an admin whose last run ended as RestoreFailed is offered SavePendingCommand.
    /// </summary>
    public bool ShowSavePending => _isAdmin && _policy.LastResult == RotationResult.RestoreFailed;

    /// <summary>
    /// HasRuns is derived from the list, so it is raised only when Set reports that the list itself
    /// was replaced.
    /// </summary>
    public IReadOnlyList<RunRow> Runs { get => _runs; private set { if (Set(ref _runs, value)) OnPropertyChanged(nameof(HasRuns)); } }
    public bool HasRuns => _runs.Count > 0;

    public ICommand SaveCommand { get; }
    public ICommand RotateNowCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SavePendingCommand { get; }
    /// <summary>The policy as last loaded or saved.</summary>
    public RotationPolicy Policy => _policy;

    // Any user edit makes the form dirty, so closing without saving asks first. A
    // programmatic refill (Load / server push) is exempt, or every save would prompt.
    private bool Field<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // When nothing changed, it returns false and the dirty flag stays as it was. Callers use
        // this result to skip their extra notifications.
        if (!Set(ref field, value, name)) return false;
        if (!_loading) IsDirty = true;
        return true;
    }

    /// <summary>
    /// Hides the base member so that every Refresh call in this class re-checks the shared command
    /// guards instead.
    /// </summary>
    private new static void Refresh() => RelayCommand.Refresh();

    // ── Load ────────────────────────────────────────────────────────────────────────
    public override void OnLoaded() => _ = LoadAsync();

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // Both calls run in sequence on one worker thread and come back as a tuple. A null
            // policy means the entity has none stored yet.
            var (status, policy) = await Task.Run(() => (_api.GetRotationStatus(), _api.GetRotationPolicy(EntityType, EntityId)));
            _keyAvailable = status.DataKeyAvailable;
            _keyMessage = status.Message;

            // Runs are fetched only for a stored policy, up to 30 of them. For a new entity the
            // list is empty.
            var runs = policy is null ? [] : await Task.Run(() => _api.GetRotationRuns(policy.Id, 30));
            // When no policy is stored, a blank one for this entity is applied. The form then
            // shows defaults and IsSaved is false.
            Apply(policy ?? new RotationPolicy { EntityType = EntityType, EntityId = EntityId });
            Runs = runs.Select(ToRow).ToList();
            ErrorText = "";
        }
        catch (Exception exception) when (ApiErrors.IsUnknownMethod(exception))
        {
            // This server predates the feature. Wall the editor off before binding any of it.
            IsUnsupported = true;
            // Raised by hand because the IsUnsupported setter does not raise this derived
            // property.
            OnPropertyChanged(nameof(IsEditorVisible));
        }
        catch (Exception exception) when (RotationText.IsExpected(exception))
        {
            // A denied read also makes the form read-only. Any other expected error only shows the
            // info bar and leaves the previous values in place.
            if (exception is UnauthorizedAccessException) CanEdit = false;
            Info.Show(InfoBarSeverity.Error, L.T("rotation.ui.loadFailed"), exception.Message);
        }
        finally
        {
            // Runs on success and on every caught failure, so the spinner clears and the key and
            // read-only properties are raised.
            IsLoading = false;
            OnPropertyChanged(nameof(ShowNoKey));
            OnPropertyChanged(nameof(NoKeyText));
            OnPropertyChanged(nameof(KeyAvailable));
            OnPropertyChanged(nameof(ShowReadOnlyNote));
            Refresh();
        }
    }

    private static RunRow ToRow(RotationRun run)
    {
        // A finished run shows its end time; a run still in progress shows its start time.
        var when = RotationText.Local(run.FinishedAt ?? run.StartedAt);
        var trigger = RotationText.TriggerName(run.Trigger);
        var result = RotationText.ResultName(run.Result);
        var message = run.Message ?? "";
        var actor = run.Actor ?? "";
        // This differs from LastTone: Skipped is muted here, and any other result, including an
        // unknown one, shows as a warning.
        var tone = run.Result switch
        {
            RotationResult.Ok => Tone.Success,
            RotationResult.RestoreFailed => Tone.Error,
            RotationResult.Skipped => Tone.Muted,
            _ => Tone.Warning,
        };
        return new RunRow(when, trigger, result, message, actor, tone);
    }

    private void Apply(RotationPolicy p)
    {
        // Turns loading on for the whole refill, so the property setters below do not mark the
        // form dirty. The earlier value is restored at the end, so a call made during LoadAsync
        // leaves the loading flag on.
        var wasLoading = _loading;
        _loading = true;

        _policy = p;
        // An unsaved policy (ModifiedAt empty) has no server permission yet, so the caller's hint
        // decides. A saved policy uses the permission the server sent.
        CanEdit = string.IsNullOrEmpty(p.ModifiedAt) ? _canEditHint : p.CanEdit;

        MaxAge = p.MaxAgeDays?.ToString(CultureInfo.CurrentCulture) ?? "";
        // The system is set before TargetPort. The SelectedSystem setter can clear a
        // default-looking port, and the stored port must be written after that, or it could be
        // lost.
        SelectedSystem = Systems.FirstOrDefault(s => s.Value == p.System) ?? Systems[0];
        Enabled = p.Enabled;
        Interval = p.IntervalDays > 0 ? p.IntervalDays.ToString(CultureInfo.CurrentCulture) : "";
        AfterUse = p.AfterUse;
        Window = p.Window ?? "";

        Length = p.Length.ToString(CultureInfo.CurrentCulture);
        Upper = p.Upper; Lower = p.Lower; Digits = p.Digits; Symbols = p.Symbols;
        SymbolSet = p.SymbolSet ?? "";

        TargetHost = p.TargetHost ?? "";
        // A null port becomes an empty box, which Build sends back as null.
        TargetPort = p.TargetPort?.ToString(CultureInfo.CurrentCulture) ?? "";
        Route = Routes.FirstOrDefault(r => r.Value == p.RouteNodeId) ?? Routes[0];
        TargetAccount = p.TargetAccount ?? "";
        // A stored credential comes before a service username. So a policy with both shows kind 2,
        // and Build then drops the username.
        ServiceKind = ServiceKinds[!string.IsNullOrEmpty(p.ServiceCredentialId) ? 2 : !string.IsNullOrEmpty(p.ServiceUsername) ? 1 : 0];
        ServiceUser = p.ServiceUsername ?? "";
        ServiceDomain = p.ServiceDomain ?? "";
        // The stored password is never loaded into the box. It always starts empty, and removal is
        // unchecked.
        ServicePassword = "";
        RemoveServicePassword = false;
        ServiceCredential = ServiceCredentials.FirstOrDefault(c => c.Value == p.ServiceCredentialId) ?? ServiceCredentials[0];

        Database = p.Database ?? "";
        UseSudo = p.UseSudo;
        SshMode = SshModes.FirstOrDefault(m => m.Value == p.SshMode) ?? SshModes[0];
        SshCommand = p.SshCommand ?? "";

        Https = p.Https; TrustCertificate = p.TrustCertificate;
        BaseDn = p.BaseDn ?? "";

        ResetPin = false;
        // The form now matches the policy just applied, so it is clean again.
        _loading = wasLoading;
        IsDirty = false;

        // These read _policy directly instead of form fields, so they are raised by hand once
        // _policy has been replaced.
        foreach (var name in new[] { nameof(LastText), nameof(LastTone), nameof(LastError), nameof(HasLastError), nameof(NextText),
                                     nameof(IsRunning), nameof(ShowSavePending), nameof(PinText), nameof(ShowPin), nameof(HasServicePassword), nameof(ServicePasswordHint), nameof(IsSaved) })
            OnPropertyChanged(name);
        Refresh();
    }

    // ── Build (form → policy). One copy of the validation, run before any network call. ──
    public RotationPolicy? Build()
    {
        // All four fields are parsed before returning, so each bad one sets ErrorText. The last
        // failure wins; if both the length and the port are bad, the port message is shown.
        var maxAge = ParseInt(_maxAge, "rotation.errors.badMaxAge", out bool maxOk);
        var interval = ParseInt(_interval, "rotation.errors.badInterval", out bool intervalOk);
        var length = ParseInt(_length, "rotation.errors.badLength", out bool lengthOk);
        var port = ParseInt(_targetPort, "rotation.errors.badPort", out bool portOk);
        // Stops here, before any call is made; ErrorText already holds the reason.
        if (!maxOk || !intervalOk || !lengthOk || !portOk) return null;

        // Works on a copy so a failed validation leaves _policy, and the Policy property that
        // exposes it, unchanged.
        var p = _policy.Copy();
        p.EntityType = EntityType;
        p.EntityId = EntityId;
        p.MaxAgeDays = maxAge;
        p.System = _system.Value;
        // With the system set to None, the policy is saved as disabled even if the Enabled box is
        // checked.
        p.Enabled = _enabled && HasRotation;
        p.IntervalDays = interval ?? 0;
        p.AfterUse = _afterUse;
        p.Window = Clean(_window);
        // A blank length falls back to 24, and a blank interval to 0.
        p.Length = length ?? 24;
        p.Upper = _upper; p.Lower = _lower; p.Digits = _digits; p.Symbols = _symbols;
        // Unlike the fields passed through Clean, the symbol set keeps its whitespace. Only an
        // empty string becomes null.
        p.SymbolSet = string.IsNullOrEmpty(_symbolSet) ? null : _symbolSet;
        p.TargetHost = Clean(_targetHost);
        p.TargetPort = port;
        p.RouteNodeId = _route?.Value;
        p.TargetAccount = Clean(_targetAccount);
        p.ServiceUsername = _serviceKind.Value == 1 ? Clean(_serviceUser) : null;
        p.ServiceDomain = _serviceKind.Value == 1 ? Clean(_serviceDomain) : null;
        // Kind 1 with an empty box and removal unchecked sends null. Kind 1 with removal checked
        // sends "". Kind 0 or 2 always sends "". Typed text is sent only for kind 1 with removal
        // unchecked.
        p.ServicePassword = _serviceKind.Value != 1 ? "" : _removeServicePassword ? "" : (_servicePassword.Length > 0 ? _servicePassword : null);
        p.ServiceCredentialId = _serviceKind.Value == 2 ? _serviceCredential?.Value : null;
        p.Database = Clean(_database);
        p.UseSudo = _useSudo;
        p.SshMode = _sshMode.Value;
        // The custom command is sent only for SSH in Custom mode. In any other case it is null,
        // even when the box still holds text.
        p.SshCommand = IsSsh && _sshMode.Value == SshRotationMode.Custom ? Clean(_sshCommand) : null;
        p.Https = _https;
        p.TrustCertificate = _trustCertificate;
        p.BaseDn = Clean(_baseDn);
        p.ResetPin = _resetPin;

        var message = RotationRules.Validate(p);
        // Validate returns a text key, which is translated here, or null when the policy passes.
        if (message is not null) { ErrorText = L.T(message); return null; }

        // Only block when the user means to rotate. Manual-only needs no key.
        if (p.Enabled && !_keyAvailable) { ErrorText = NoKeyText; return null; }

        ErrorText = "";
        return p;
    }

    /// <summary>
    /// Whitespace-only input becomes null; anything else is trimmed, so "  host " becomes "host".
    /// </summary>
    private static string? Clean(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // ── Save ────────────────────────────────────────────────────────────────────────
    public async Task<bool> SaveAsync()
    {
        // Validation runs first, so a bad form returns false without a network call.
        var policy = Build();
        if (policy is null) return false;

        IsBusy = true;
        try
        {
            // The server's copy replaces the form. Apply marks it clean and updates IsSaved, Id
            // and the permission.
            Apply(await Task.Run(() => _api.SaveRotationPolicy(policy)));
            Info.Show(InfoBarSeverity.Success, L.T("rotation.ui.saved"), null);
            return true;
        }
        catch (Exception exception) when (RotationText.IsExpected(exception))
        {
            // A save error is shown inline in ErrorText, not in the info bar, so it sits next to
            // the form.
            ErrorText = exception.Message; // what the server said
            return false;
        }
        finally { IsBusy = false; }
    }

    // ── Rotate now: poll `running`, then read the outcome that replaced it. ─────────
    public async Task RotateNowAsync()
    {
        // Unsaved edits apply to a policy being saved, not one being edited, so saving
        // first keeps "Save" and "Rotate" from disagreeing about what they mean.
        if ((_dirty || !IsSaved) && !await SaveAsync()) return;
        // The question comes after the save, so declining still keeps any edits that were just
        // saved.
        if (!Dialogs.Ask(L.F("rotation.ui.rotateAsk", ("name", Heading)), L.T("rotation.ui.rotateNow"))) return;

        IsBusy = true;
        try
        {
            // The run is started on a worker thread; the server returns the accepted policy.
            var accepted = await Task.Run(() => _api.RotateNow(_policy.Id));
            // Read before Apply(accepted) replaces _policy, so this is the last-run time from
            // before the click. The polling loop compares against it.
            var before = _policy.LastRunAt;
            // Marked as running here, so the rotate button turns off and NextText shows running
            // before the first poll.
            accepted.Running = true;
            Apply(accepted);

            // 150 polls with 2 seconds between them is about 300 seconds. If no finished run is
            // seen in that time, the loop ends without a message and the running state from the
            // accepted policy stays on screen.
            for (int tick = 0; tick < 150; tick++) // ~5 minutes
            {
                await _delay(TimeSpan.FromSeconds(2));
                var now = await Task.Run(() => _api.GetRotationPolicy(EntityType, EntityId));
                // A null policy means it is gone from the server, so polling stops.
                if (now is null) break;
                // `running` alone is not enough, since it reads false both before the run
                // is observed and after it is. `last_run_at` advancing is what says this
                // click's run has been and gone.
                if (now.Running || now.LastRunAt == before) continue;

                // The run has finished: its policy and up to 30 runs are loaded, and the result is
                // reported.
                Apply(now);
                var runs = await Task.Run(() => _api.GetRotationRuns(now.Id, 30));
                Runs = runs.Select(ToRow).ToList();

                if (now.LastResult == RotationResult.Ok)
                    Info.Show(InfoBarSeverity.Success, L.T("rotation.ui.rotatedOk"), null);
                else
                    Info.Show(now.LastResult == RotationResult.RestoreFailed ? InfoBarSeverity.Error : InfoBarSeverity.Warning,
                        RotationText.ResultName(now.LastResult), now.LastError);

                // Passes true only for an Ok result; Failed, Restored and RestoreFailed all pass
                // false.
                Rotated?.Invoke(now.LastResult == RotationResult.Ok);
                return;
            }
        }
        catch (Exception exception) when (RotationText.IsExpected(exception))
        {
            Info.Show(InfoBarSeverity.Error, L.T("rotation.ui.rotateFailed"), exception.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Raised when a run finishes. `true` only on success.</summary>
    public event Action<bool>? Rotated;

    // ── Delete ──────────────────────────────────────────────────────────────────────
    private async Task DeleteAsync()
    {
        // Asks for confirmation first; if the user declines, nothing is sent.
        if (!Dialogs.Ask(L.F("rotation.ui.deleteAsk", ("name", Heading)), L.T("rotation.ui.delete"), destructive: true)) return;

        IsBusy = true;
        try
        {
            // The id is copied into a local before the worker thread starts, so the call uses the
            // policy that was shown when the user confirmed.
            var id = _policy.Id;
            await Task.Run(() => _api.DeleteRotationPolicy(id));
            // The form is reset to a blank policy with no ModifiedAt. IsSaved turns false, which
            // turns off delete, and CanEdit falls back to the caller's hint.
            Apply(new RotationPolicy { EntityType = EntityType, EntityId = EntityId, CanEdit = true });
            Runs = [];
        }
        catch (Exception exception) when (RotationText.IsExpected(exception))
        {
            ErrorText = exception.Message;
        }
        finally { IsBusy = false; }
    }

    // ── Write back a generated password ─────────────────────────────────────────────
    private async Task SavePendingAsync()
    {
        // Like DeleteAsync, this asks first and does nothing if the user declines.
        if (!Dialogs.Ask(L.T("rotation.ui.savePendingAsk"), L.T("rotation.ui.savePending"), destructive: true)) return;

        IsBusy = true;
        try
        {
            var id = _policy.Id;
            // Only the write-back is sent. The policy is not reloaded here, so the RestoreFailed
            // state on screen remains until the next load.
            await Task.Run(() => _api.SaveRotationPending(id));
            Info.Show(InfoBarSeverity.Success, L.T("rotation.ui.savePendingDone"), null);
            Rotated?.Invoke(true); // the target now matches the store, so the result really is "success"
        }
        catch (Exception exception) when (RotationText.IsExpected(exception))
        {
            Info.Show(InfoBarSeverity.Error, L.T("rotation.ui.savePending"), exception.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Reloads when the server reports a change to this entity, unless a call is in flight.</summary>
    public void OnServerRotated(string entityId)
    {
        // Pushes for other entities are ignored. While a call is in flight the push is skipped, so
        // it cannot overwrite what RotateNowAsync or a save is about to apply.
        if (entityId == EntityId && !_busy) _ = LoadAsync();
    }

    /// <summary>
    /// Asks only when there are unsaved edits the user could have saved. A clean or read-only form
    /// closes without a question.
    /// </summary>
    public override bool CanClose() => !_dirty || !_canEdit || Dialogs.Ask(L.T("rotation.ui.closeAsk"), L.T("rotation.ui.unsaved"), destructive: true);

    private int? ParseInt(string text, string errorKey, out bool ok)
    {
        ok = true;
        // Blank or whitespace-only text means "not set". It returns null and still counts as
        // valid.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Parses in the current culture and allows a sign, so "-5" comes back as -5 and is left
        // for RotationRules.Validate to judge. "1,000" fails because thousands separators are not
        // allowed.
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value)) return value;
        ok = false;
        ErrorText = L.T(errorKey);
        return null;
    }

    // ── Types ───────────────────────────────────────────────────────────────────────
    public sealed record Choice<T>(T Value, string Text);
    /// <summary>
    /// One ready-to-show row of the run history: all texts are already formatted and the tone is
    /// chosen by ToRow.
    /// </summary>
    public sealed record RunRow(string When, string Trigger, string Result, string Message, string Actor, Tone Tone);
}
