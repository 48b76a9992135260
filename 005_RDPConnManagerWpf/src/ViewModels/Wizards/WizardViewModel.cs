/*
 * Base view model for multi-step wizards. A subclass passes its steps to InitSteps, which appends
 * a fixed summary step and shows the first visible step. Next validates the current step, runs
 * LeaveStepAsync under a busy state and moves forward. On the summary step it revalidates every
 * step and calls CreateAsync; success sets IsFinished, which switches to the success page.
 * RefreshSteps keeps VisibleSteps, the per-step flags and the progress values in line with each
 * step's IsIncluded and the current position. CanClose, CloseThen and Restart control what happens
 * after creation or when the window is closed.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

public abstract class WizardViewModel : WindowViewModel
{
    /// <summary>
    /// Step(id) returns the first match, so subclass steps must not reuse this id.
    /// </summary>
    public const string SummaryId = "summary";

    public ObservableCollection<WizardStep> VisibleSteps { get; } = [];

    private readonly List<WizardStep> _allSteps = [];

    private WizardStep _current;
    /// <summary>
    /// Forward moves pass 1 and every backward move passes -1 (back, jump, revalidation failure,
    /// restart).
    /// </summary>
    private int _direction = 1;
    private bool _isBusy;
    private string _busyText = "";
    private bool _isFinished;
    private string _successTitle = "";
    private string _successText = "";
    private string _successDetail;
    private IReadOnlyList<SummarySection> _summary = [];
    /// <summary>
    /// Once set, CanClose lets the window close without asking again.
    /// </summary>
    private bool _closeConfirmed;

    protected WizardViewModel()
    {
        BackCommand = new RelayCommand(GoBack, () => CanGoBack);
        NextCommand = new AsyncRelayCommand(GoNextAsync, () => !IsBusy && !IsFinished && Current != null,
            OnError);
        // Only earlier visible steps can be opened for editing, and only while idle and not
        // finished.
        EditStepCommand = new RelayCommand<WizardStep>(GoTo,
            step => step != null && !IsBusy && !IsFinished && CanJumpTo(step));
        // The close result is true only after the wizard has finished.
        CloseCommand = new RelayCommand(() => RequestClose(IsFinished));
    }

    public abstract string WizardTitle { get; }

    public abstract string WizardGlyph { get; }

    public abstract bool HasInput { get; }

    protected abstract bool ValidateStep(WizardStep step);

    protected abstract IEnumerable<SummarySection> BuildSummary();

    protected abstract Task<bool> CreateAsync();

    public virtual string CreateText => L.T("wizards.shell.create");

    public IReadOnlyList<WizardStep> AllSteps => _allSteps;

    public WizardStep Current
    {
        get => _current;
        private set
        {
            // Dependent properties are announced only when the step actually changes.
            if (!Set(ref _current, value)) return;
            OnPropertyChanged(nameof(IsSummary));
            OnPropertyChanged(nameof(NextText));
            OnPropertyChanged(nameof(NextGlyph));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(PageTemplateKey));
        }
    }

    public int Direction
    {
        get => _direction;
        private set => Set(ref _direction, value);
    }

    /// <summary>
    /// The success page takes priority over the current step's template.
    /// </summary>
    public string PageTemplateKey => IsFinished ? "success" : Current?.TemplateKey ?? "";

    public bool IsSummary => Current?.Id == SummaryId;

    public bool CanGoBack => !IsBusy && !IsFinished && Current != null && VisibleSteps.IndexOf(Current) > 0;

    /// <summary>
    /// The denominator is one more than the step count, so the last step never shows full progress.
    /// With 4 visible steps and the fourth current, progress is 4/5 = 0.8; only IsFinished gives 1.
    /// </summary>
    public double Progress =>
        IsFinished ? 1 : Current == null || VisibleSteps.Count == 0 ? 0 : (VisibleSteps.IndexOf(Current) + 1.0) / (VisibleSteps.Count + 1);

    public string ProgressText =>
        IsFinished || Current == null ? "" : L.F("wizards.shell.stepOf", ("current", VisibleSteps.IndexOf(Current) + 1), ("total", VisibleSteps.Count));

    public string NextText => IsSummary ? CreateText : L.T("wizards.shell.next");

    public string NextGlyph => IsSummary ? "\uE73E" : "\uE72A";

    public FieldErrors Errors { get; } = new();

    public InfoBarState Info { get; } = new();

    public ObservableCollection<WizardAction> SuccessActions { get; } = [];

    /// <summary>
    /// At least one step must be visible after refresh, or indexing VisibleSteps[0] throws.
    /// </summary>
    protected void InitSteps(params WizardStep[] steps)
    {
        _allSteps.Clear();
        _allSteps.AddRange(steps);
        _allSteps.Add(new WizardStep(SummaryId, L.T("wizards.shell.summaryTitle"),
            L.T("wizards.shell.summarySubtitle"), "\uE9D5", null));
        // VisibleSteps must be filled before GoToStep reads it.
        RefreshSteps();
        GoToStep(VisibleSteps[0], 1);
    }

    protected void RefreshSteps()
    {
        // The bound collection is rebuilt only when the visible sequence differs, which avoids
        // needless reset notifications.
        List<WizardStep> visible = [.. _allSteps.Where(s => s.IsIncluded)];
        if (!visible.SequenceEqual(VisibleSteps))
        {
            VisibleSteps.Clear();
            foreach (WizardStep step in visible) VisibleSteps.Add(step);
        }

        // When the current step is missing or hidden, current is -1, so no step is marked current
        // or done (unless finished).
        int current = _current == null ? -1 : VisibleSteps.IndexOf(_current);
        for (int i = 0; i < VisibleSteps.Count; i++)
        {
            WizardStep step = VisibleSteps[i];
            step.Number = i + 1;
            // After finishing, every step is marked done and none is marked current.
            step.IsCurrent = !_isFinished && i == current;
            step.IsDone = _isFinished || i < current;
            step.IsLast = i == VisibleSteps.Count - 1;
        }

        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(CanGoBack));
    }

    /// <summary>
    /// Throws if no step has that id.
    /// </summary>
    public WizardStep Step(string id) => _allSteps.First(s => s.Id == id);

    /// <summary>
    /// Allows jumps backward only; the current step and later steps are refused.
    /// </summary>
    private bool CanJumpTo(WizardStep step) =>
        VisibleSteps.Contains(step) && Current != null && VisibleSteps.IndexOf(step) < VisibleSteps.IndexOf(Current);

    private void GoToStep(WizardStep step, int direction)
    {
        Direction = direction;
        // Errors and the info bar from the previous page are cleared before the switch.
        Errors.ClearAll();
        Info.Close();
        Current = step;
        // The summary is rebuilt on every visit and sections with no rows are dropped.
        if (step.Id == SummaryId)
            Summary = BuildSummary().Where(s => s.Rows.Count > 0).ToList();
        RefreshSteps();
        OnStepShown(step);
        // Command availability depends on Current, so the commands are re-evaluated after the
        // move.
        RelayCommand.Refresh();
    }

    public ICommand BackCommand { get; }
    public AsyncRelayCommand NextCommand { get; }
    public ICommand EditStepCommand { get; }
    public ICommand CloseCommand { get; }

    public void GoBack()
    {
        if (CanGoBack) GoToStep(VisibleSteps[VisibleSteps.IndexOf(Current) - 1], -1);
    }

    public void GoTo(WizardStep step)
    {
        if (CanJumpTo(step)) GoToStep(step, -1);
    }

    public async Task GoNextAsync()
    {
        // A click during a busy or finished state does nothing.
        if (Current is not { } step || IsBusy || IsFinished) return;

        if (step.Id == SummaryId)
        {
            await CreateNowAsync();
            return;
        }

        Errors.ClearAll();

        // ValidateStep is expected to fill Errors; the refresh updates the buttons while the step
        // stays in place.
        if (!ValidateStep(step))
        {
            RelayCommand.Refresh();
            return;
        }

        // If LeaveStepAsync returns false or throws, the wizard stays on the current step.
        if (!await RunBusyAsync(() => LeaveStepAsync(step), L.T("wizards.shell.checking"))) return;

        // LeaveStepAsync may change which steps are included, so the visible list is refreshed
        // before the next step is looked up.
        RefreshSteps();

        int i = VisibleSteps.IndexOf(step);

        // If the step just left is no longer visible, i is -1 and the wizard does not move.
        if (i >= 0 && i + 1 < VisibleSteps.Count)
            GoToStep(VisibleSteps[i + 1], 1);
    }

    private async Task CreateNowAsync()
    {
        // Every earlier step is checked again before creation, and the first step that fails stops
        // the loop.
        foreach (WizardStep step in VisibleSteps.Where(s => s.Id != SummaryId))
        {
            Errors.ClearAll();
            if (ValidateStep(step)) continue;

            // The errors are copied before GoToStep clears them, then reapplied so they appear on
            // the reopened step.
            Dictionary<string, string> errors = Errors.Fields.ToDictionary(f => f, f => Errors[f]);
            GoToStep(step, -1);
            foreach ((string field, string message) in errors)
                Errors.Set(field, message);
            return;
        }

        if (!await RunBusyAsync(CreateAsync, L.T("wizards.shell.creating")))
            return;

        IsFinished = true;
        RefreshSteps();
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Exceptions other than OutOfMemoryException are shown in the info bar and reported as false.
    /// The finally block always clears the busy state.
    /// </summary>
    protected async Task<bool> RunBusyAsync(Func<Task<bool>> action, string text)
    {
        BusyText = text;
        IsBusy = true;
        RelayCommand.Refresh();
        try
        {
            return await action();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            OnError(ex);
            return false;
        }
        finally
        {
            IsBusy = false;
            RelayCommand.Refresh();
        }
    }

    private void OnError(Exception ex) =>
        Info.Show(Controls.InfoBarSeverity.Error, L.T("wizards.shell.failed"), ex.Message);

    protected void Restart()
    {
        ResetForAnother();
        IsFinished = false;
        // Resetting the flag makes a later close ask for confirmation again.
        _closeConfirmed = false;
        SuccessActions.Clear();
        SuccessDetail = null;
        RefreshSteps();
        // A null or hidden RestartStepId falls back to the first visible step.
        GoToStep(VisibleSteps.FirstOrDefault(s => s.Id == RestartStepId) ?? VisibleSteps[0], -1);
    }

    protected virtual string RestartStepId => null;

    protected virtual Task<bool> LeaveStepAsync(WizardStep step) => Task.FromResult(true);

    protected virtual void OnStepShown(WizardStep step)
    {
    }

    protected virtual void ResetForAnother()
    {
    }

    public bool IsBusy
    {
        get => _isBusy;
        // CanGoBack depends on IsBusy, so it is announced together with it.
        private set { if (Set(ref _isBusy, value)) OnPropertyChanged(nameof(CanGoBack)); }
    }

    public string BusyText
    {
        get => _busyText;
        private set => Set(ref _busyText, value);
    }

    public bool IsFinished
    {
        get => _isFinished;
        private set
        {
            if (!Set(ref _isFinished, value)) return;
            OnPropertyChanged(nameof(PageTemplateKey));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    // ---------------------------------------------------------------- podsumowanie

    public IReadOnlyList<SummarySection> Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    // ---------------------------------------------------------------- sukces

    public string SuccessTitle
    {
        get => _successTitle;
        protected set => Set(ref _successTitle, value);
    }

    public string SuccessText
    {
        get => _successText;
        protected set => Set(ref _successText, value);
    }

    /// <summary>Poufny wynik serwera (OTP…) do skopiowania — <c>null</c> bez niego.</summary>
    public string SuccessDetail
    {
        get => _successDetail;
        protected set
        {
            if (Set(ref _successDetail, value)) OnPropertyChanged(nameof(HasSuccessDetail));
        }
    }

    public bool HasSuccessDetail => !string.IsNullOrEmpty(_successDetail);

    private ICommand _copyDetail;

    /// <summary>
    /// The command is created on first access and then reused.
    /// </summary>
    public ICommand CopyDetailCommand =>
        _copyDetail ??= new RelayCommand(
            () =>
            {
                if (!string.IsNullOrEmpty(_successDetail))
                    Services.SecretClipboard.CopySecret(_successDetail);
            },
            () => HasSuccessDetail);

    public Action AfterClose { get; protected set; }

    /// <summary>
    /// AfterClose and the flag are set before RequestClose, so CanClose passes without showing the
    /// question.
    /// </summary>
    protected void CloseThen(Action action)
    {
        AfterClose = action;
        _closeConfirmed = true;
        RequestClose(true);
    }

    public override bool CanClose()
    {
        // Closing is free after confirmation, after finishing, or when nothing was entered. A busy
        // wizard refuses to close without asking.
        if (_closeConfirmed || IsFinished || !HasInput) return true;
        if (IsBusy) return false;

        // The answer is stored, so once the user confirms, later close checks pass immediately.
        _closeConfirmed = Dialogs.Ask(L.T("wizards.shell.discardQuestion"), WizardTitle, true,
            Services.DialogKind.Question);
        return _closeConfirmed;
    }

    /// <summary>
    /// Closes the wizard and leaves the action in AfterClose, unlike StayAction, which runs its
    /// action in place.
    /// </summary>
    protected WizardAction CloseAction(string id, string title, string description, string glyph, Action then,
        bool primary = false) =>
        new(title, description, glyph, new RelayCommand(() => CloseThen(then)), primary) { Id = id };

    protected static WizardAction StayAction(string id, string title, string description, string glyph,
        Action run, bool primary = false) =>
        new(title, description, glyph, new RelayCommand(run), primary) { Id = id };

    // ---------------------------------------------------------------- helpery wspólne walidacji

    protected bool Required(string field, string value) =>
        Errors.Set(field, string.IsNullOrWhiteSpace(value) ? L.T("wizards.field.required") : null);

    /// <summary>
    /// Blank input produces no email error; only non-empty text is checked.
    /// </summary>
    protected bool EmailOk(string field, string value) =>
        Errors.Set(field,
            !string.IsNullOrWhiteSpace(value) && !IsEmail(value.Trim()) ? L.T("wizards.field.email") : null);

    public static bool IsEmail(string value)
    {
        int at = value.IndexOf('@');
        return at > 0 && at == value.LastIndexOf('@') && value.IndexOf('.', at) > at + 1 &&
               !value.EndsWith('.') && value.All(c => !char.IsWhiteSpace(c));
    }

    /// <summary>
    /// Blank input gives a null value and no error. Parsing tries the current culture with spaces
    /// removed, then the invariant culture with commas turned into dots. In a culture whose decimal
    /// mark is a comma, "12,50" gives 12.50. Negative results such as "-1" are rejected with the
    /// number error.
    /// </summary>
    protected bool DecimalOk(string field, string text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return Errors.Set(field, null);

        if ((decimal.TryParse(text.Trim().Replace(" ", ""), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out decimal parsed) ||
             decimal.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed)) && parsed >= 0)
        {
            value = parsed;
            return Errors.Set(field, null);
        }

        return Errors.Set(field, L.T("wizards.field.number"));
    }

    /// <summary>
    /// Blank input gives the caller's empty value and no error. Bounds are inclusive: with min 1
    /// and max 65535, "0" sets the range error and value stays empty.
    /// </summary>
    protected bool IntOk(string field, string text, int min, int max, int empty, out int value)
    {
        value = empty;
        if (string.IsNullOrWhiteSpace(text))
            return Errors.Set(field, null);

        if (int.TryParse(text.Trim(), out int parsed) && parsed >= min && parsed <= max)
        {
            value = parsed;
            return Errors.Set(field, null);
        }

        return Errors.Set(field, L.F("wizards.field.range", ("min", min), ("max", max)));
    }
}
