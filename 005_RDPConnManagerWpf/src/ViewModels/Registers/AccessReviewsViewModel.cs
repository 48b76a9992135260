/*
 * Shows access reviews from a registry API, lets a reviewer keep or revoke each person's grant,
 * and lets a manager complete, cancel, export or start reviews. OnLoaded calls LoadAsync, which
 * fetches the list (and, for admins, users once) off the UI thread, refills Reviews and sets
 * Selected. The Selected setter fetches that review's detail, and the Review setter rebuilds Items
 * and picks an item. The decide, complete and cancel actions call the API synchronously and pass
 * the returned review to Apply. All command guards read _busy, so every IsBusy change refreshes
 * them.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Registers;

namespace RDPConnManager.Wpf.ViewModels.Registers;

/// <summary>View model of the review screen: review campaigns and the persons they cover, across clients.</summary>
public sealed class AccessReviewsViewModel : WindowViewModel
{
    private readonly IRegistryApi _api;
    private readonly IRegistryFiles _files;
    /// <summary>
    /// Review id given at construction; passed to the first LoadAsync so that review is
    /// preselected.
    /// </summary>
    private readonly string? _openId;
    private Option _filter;
    private ReviewRow? _selected;
    private AccessReview? _review;
    private ItemRow? _selectedItem;
    private bool _busy;
    private RegistryNodeChoice? _newClient;
    private UserChoice? _newReviewer;
    /// <summary>
    /// Counts detail requests; a fetch applies its result only if no newer request started
    /// meanwhile.
    /// </summary>
    private int _token;
    private string _justification = "";
    private string _summary = "";
    private string _countText = "";
    /// <summary>
    /// Text of the due-days box; Start parses it and falls back to 14 when it is not a number.
    /// </summary>
    private string _newDue = "14";

    public AccessReviewsViewModel(
        IRegistryApi api,
        IRegistryFiles files,
        IReadOnlyList<RegistryNodeChoice> clients,
        bool isAdmin,
        string? reviewId = null,
        string? clientId = null)
    {
        _api = api;
        _files = files;
        _openId = reviewId;
        IsAdmin = isAdmin;
        Clients = clients;

        // Admins get three filters and non-admins two, and only admins have the "open" key.
        Filters = isAdmin
            ? [
                new Option("mine", L.T("certs.review.filter.mine")),
                new Option("open", L.T("certs.review.filter.open")),
                new Option("all", L.T("certs.review.filter.all"))]
            : [
                new Option("mine", L.T("certs.review.filter.mine")),
                new Option("all", L.T("certs.review.filter.mineAll"))
            ];
        // Index 2 exists only in the admin list, and the isAdmin test comes first, so non-admins
        // never reach it; opening on a given review or client shows every state.
        _filter = isAdmin && (reviewId is not null || clientId is not null) ? Filters[2] : Filters[0];
        // Falls back to the first client, or null for an empty list, which keeps StartCommand
        // disabled.
        _newClient = clients.FirstOrDefault(c => c.Id == clientId) ?? clients.FirstOrDefault();

        RefreshCommand = new RelayCommand(() => LoadAsync(null));
        KeepCommand = new RelayCommand(() => Decide(AccessReviewDecision.Keep), () => CanDecideItem);
        RevokeCommand = new RelayCommand(() => Decide(AccessReviewDecision.Revoke), () => CanDecideItem);
        // Completing needs a reviewer who can decide and no pending items left.
        CompleteCommand = new RelayCommand(Complete, () => _review is { CanDecide: true, PendingCount: 0 } && !_busy);
        CancelReviewCommand = new RelayCommand(CancelReview, () => _review is { CanManage: true } && !_busy);
        ExportCommand = new RelayCommand(Export, () => _review is not null && !_busy);
        StartCommand = new RelayCommand(Start, () => IsAdmin && _newClient is not null && !_busy);
    }

    public bool IsAdmin { get; }
    public IReadOnlyList<Option> Filters { get; }
    public IReadOnlyList<UserChoice> Reviewers { get; private set; } = [];
    public IReadOnlyList<RegistryNodeChoice> Clients { get; }
    public ObservableCollection<ReviewRow> Reviews { get; } = [];
    public ObservableCollection<ItemRow> Items { get; } = [];
    public InfoBarState Info { get; } = new();

    public Option Filter
    {
        get => _filter;
        set
        {
            // Null resets to the first filter; the reload runs only on a real change and keeps the
            // current selection when it is still listed.
            if (Set(ref _filter, value ?? Filters[0]))
                _ = LoadAsync();
        }
    }

    public string CountText { get => _countText; private set => Set(ref _countText, value); }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (Set(ref _busy, value)) RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// Not raised by the collection itself; LoadAsync notifies it after refilling Reviews.
    /// </summary>
    public bool IsEmpty => Reviews.Count == 0;

    public ReviewRow? Selected
    {
        get => _selected;
        set
        {
            // Any selection change starts a detail fetch without awaiting it; _token discards
            // stale results.
            if (Set(ref _selected, value)) _ = LoadReviewAsync(value?.Review.Id);
        }
    }

    public AccessReview? Review
    {
        get => _review;
        private set
        {
            // Assigned without Set, so notifications fire and Items is rebuilt even when the same
            // review is assigned again.
            _review = value;
            Items.Clear();
            foreach (var item in value?.Items ?? new List<AccessReviewItem>()) Items.Add(new ItemRow(item));
            Summary = value is null
                ? ""
                : L.F("certs.review.ui.summary", ("client", value.ClientName), ("reviewer", value.ReviewerName ?? ""),
                    ("state", RegistryText.ReviewStateName(value.State)), ("due", value.DueDate ?? "—"))
                  + (value.Admins.Count > 0
                      ? " " + L.F("certs.review.ui.admins", ("names", string.Join(", ", value.Admins)))
                      : "");
            OnPropertyChanged(nameof(Review));
            OnPropertyChanged(nameof(HasReview));
            OnPropertyChanged(nameof(CanDecide));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(CompleteHint));
            // The cursor goes to the first pending item, else the first item, or null when the
            // review has none.
            SelectedItem = Items.FirstOrDefault(i => i.IsPending) ?? Items.FirstOrDefault();
            RelayCommand.Refresh();
        }
    }

    public bool HasReview => _review is not null;
    public bool CanDecide => _review?.CanDecide ?? false;
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public string ProgressText => _review is null ? "" : L.F("certs.review.ui.progress",
        ("kept", _review.KeptCount), ("revoked", _review.RevokedCount), ("pending", _review.PendingCount));

    /// <summary>
    /// Shown only while the user may decide and items remain pending, which is exactly when
    /// CompleteCommand is disabled for pending items.
    /// </summary>
    public string CompleteHint => _review is { CanDecide: true, PendingCount: > 0 }
        ? L.N("certs.review.errors.pending", _review.PendingCount)
        : "";

    public ItemRow? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!Set(ref _selectedItem, value)) return;
            // Reloads the box from the item's stored justification, so unsaved text typed for
            // another item is dropped.
            Justification = value?.Item.Justification ?? "";
            OnPropertyChanged(nameof(CanDecideItem));
            OnPropertyChanged(nameof(HasSelectedItem));
            RelayCommand.Refresh();
        }
    }

    public bool HasSelectedItem => _selectedItem is not null;

    /// <summary>
    /// Pending and kept items can still be decided; a revoked item is final here.
    /// </summary>
    public bool CanDecideItem => CanDecide && _selectedItem is { Item.Decision: not AccessReviewDecision.Revoke }
                                 && !_busy;

    public string Justification { get => _justification; set => Set(ref _justification, value ?? ""); }

    public RegistryNodeChoice? NewClient
    {
        get => _newClient;
        set
        {
            if (Set(ref _newClient, value)) RelayCommand.Refresh();
        }
    }

    public UserChoice? NewReviewer { get => _newReviewer; set => Set(ref _newReviewer, value); }

    public string NewDueDays { get => _newDue; set => Set(ref _newDue, value ?? ""); }

    public ICommand RefreshCommand { get; }
    public ICommand KeepCommand { get; }
    public ICommand RevokeCommand { get; }
    public ICommand CompleteCommand { get; }
    public ICommand CancelReviewCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand StartCommand { get; }

    /// <summary>
    /// First load selects the review passed to the constructor, if any.
    /// </summary>
    public override void OnLoaded() => _ = LoadAsync(_openId);

    private void ShowError(Exception ex) => Info.Show(InfoBarSeverity.Error, null, ex.Message);

    /// <summary>
    /// Reloads the list for the current filter; selectId picks the row to select, otherwise the
    /// previous selection or the first row.
    /// </summary>
    public async Task LoadAsync(string? selectId = null)
    {
        IsBusy = true;
        try
        {
            var filter = _filter.Key;
            // The second argument is true for the "mine" filter and for every non-admin. Users are
            // fetched only for admins and only while Reviewers is still empty.
            var (reviews, users) = await Task.Run(() => (
                _api.GetAccessReviews(null, filter == "mine" || !IsAdmin),
                IsAdmin && Reviewers.Count == 0 ? _api.GetUsers() : null));
            if (users is not null)
            {
                // A choice with a null id heads the list, and NewReviewer is reset to it; fields
                // are set directly, so both notifications are raised by hand.
                Reviewers = new[] { new UserChoice(null, L.T("certs.review.ui.fromCard")) }
                    .Concat(RegistryChoices.Users(users, false)).ToArray();
                _newReviewer = Reviewers[0];
                OnPropertyChanged(nameof(Reviewers));
                OnPropertyChanged(nameof(NewReviewer));
            }
            // Only "all" keeps every state; "mine" and "open" both keep open reviews only, for
            // example a completed review disappears under "open".
            var rows = reviews.Where(r => filter == "all" || r.State == AccessReviewState.Open)
                .Select(r => new ReviewRow(r)).ToList();
            selectId ??= _selected?.Review.Id;
            Reviews.Clear();
            foreach (var row in rows) Reviews.Add(row);
            CountText = L.N("certs.review.ui.count", rows.Count);
            OnPropertyChanged(nameof(IsEmpty));
            // Clearing the field lets the assignment below count as a change. When no row exists,
            // Selected stays null and no fetch runs, so Review is cleared explicitly.
            _selected = null;
            Selected = rows.FirstOrDefault(r => r.Review.Id == selectId) ?? rows.FirstOrDefault();
            OnPropertyChanged(nameof(Selected));
            if (Selected is null) Review = null;
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
        finally { IsBusy = false; }
    }

    private async Task LoadReviewAsync(string? id)
    {
        // Incremented before the null check, so clearing the selection also voids any fetch still
        // running.
        var token = ++_token;
        if (id is null) { Review = null; return; }
        try
        {
            var review = await Task.Run(() => _api.GetAccessReview(id));
            if (token == _token) Review = review;
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex))
        {
            if (token == _token) ShowError(ex);
        }
    }

    /// <summary>
    /// Takes a review returned by an action, shows it, replaces its list row so state and progress
    /// update there, and moves the item cursor.
    /// </summary>
    private void Apply(AccessReview review)
    {
        var selectedItem = _selectedItem?.Item.Id;
        Review = review;
        if (_selected is not null)
        {
            var index = Reviews.IndexOf(_selected);
            var row = new ReviewRow(review);
            if (index >= 0) Reviews[index] = row;
            _selected = row;
            OnPropertyChanged(nameof(Selected));
        }
        // After a decision the cursor drops to the next pending person.
        var items = Items.ToList();
        // FindIndex gives -1 when the previous item is gone, so Skip(0) searches from the start.
        // Example: items A pending, B just decided at index 1, C kept, D pending: Skip(2) finds D.
        // With no pending item after B it wraps to A, and with none pending at all it stays on
        // index 1, B.
        var index_ = items.FindIndex(i => i.Item.Id == selectedItem);
        SelectedItem = items.Skip(index_ + 1).FirstOrDefault(i => i.IsPending)
                       ?? items.FirstOrDefault(i => i.IsPending)
                       ?? items.ElementAtOrDefault(Math.Max(index_, 0));
    }

    public void Decide(AccessReviewDecision decision)
    {
        if (_review is null || _selectedItem is null) return;
        // Keep needs at least three characters after trimming; Revoke needs no justification.
        if (decision == AccessReviewDecision.Keep && _justification.Trim().Length < 3)
        {
            Info.Show(InfoBarSeverity.Warning, null, L.T("certs.review.errors.justificationRequired"));
            return;
        }
        // Revoke asks for confirmation first; when Scope exceeds 1 the question adds how many
        // grants are affected.
        if (decision == AccessReviewDecision.Revoke &&
            !Dialogs.Ask(L.F("certs.review.ui.revokeAsk",
                             ("person", _selectedItem.Person),
                             ("source", RegistryText.SourceName(_selectedItem.Item)))
                         + (_selectedItem.Item.Scope > 1
                             ? "\n\n" + L.N("certs.review.ui.revokeScope", _selectedItem.Item.Scope)
                             : ""),
                L.T("certs.review.ui.revokeTitle"), kind: DialogKind.Warning))
            return;

        // Saved because Apply moves _selectedItem to the next pending item before the revoke
        // message is built.
        var item = _selectedItem;
        IsBusy = true;
        try
        {
            var justification = string.IsNullOrWhiteSpace(_justification) ? null : _justification.Trim();
            // Runs synchronously on the calling thread; a blank justification is sent as null.
            Apply(_api.DecideAccessReviewItem(_review.Id, item.Item.Id, decision, justification));
            if (decision == AccessReviewDecision.Revoke)
                Info.Show(InfoBarSeverity.Warning, null,
                    L.F("certs.review.ui.revoked", ("person", item.Person)));
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
        finally { IsBusy = false; }
    }

    private void Complete()
    {
        if (_review is null) return;
        // A null result means the dialog was dismissed; an empty note is sent as null.
        var note = Dialogs.Prompt(L.T("certs.review.ui.completeTitle"),
            L.F("certs.review.ui.completePrompt", ("client", _review.ClientName)),
            required: false, multiline: true);
        if (note is null) return;
        IsBusy = true;
        try
        {
            Apply(_api.CompleteAccessReview(_review.Id, note.Trim().Length == 0 ? null : note.Trim()));
            // _review here is the review Apply just set from the API's reply.
            Info.Show(InfoBarSeverity.Success, null,
                L.F("certs.review.ui.completed", ("client", _review.ClientName)));
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
        finally { IsBusy = false; }
    }

    private void CancelReview()
    {
        if (_review is null) return;
        var note = Dialogs.Prompt(L.T("certs.review.ui.cancelTitle"),
            L.F("certs.review.ui.cancelPrompt", ("client", _review.ClientName)),
            required: false);
        if (note is null) return;
        IsBusy = true;
        try { Apply(_api.CancelAccessReview(_review.Id, note.Trim().Length == 0 ? null : note.Trim())); }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
        finally { IsBusy = false; }
    }

    private void Export()
    {
        if (_review is null) return;
        try
        {
            // The export arrives as a file name plus Base64 data. A null target means the save
            // dialog was cancelled, and nothing is written. IsBusy is not set here.
            var file = _api.ExportAccessReview(_review.Id);
            var target = _files.Save(file.FileName, L.T("certs.ui.csvFilter") + "|*.csv");
            if (target is null) return;
            _files.Write(target, Convert.FromBase64String(file.Data));
            Info.Show(InfoBarSeverity.Success, null,
                L.F("certs.export.saved", ("file", Path.GetFileName(target))));
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
    }

    public void Start()
    {
        var clientId = _newClient?.Id;
        if (clientId is null) return;
        // Examples: "30" gives 30, "200" is clamped to 90, "0" to 1, and "abc" falls back to 14.
        int days = int.TryParse(_newDue.Trim(), out var d) ? Math.Clamp(d, 1, 90) : 14;
        IsBusy = true;
        try
        {
            // A null reviewer id is sent when the first reviewer choice, the one with no id, is
            // selected.
            var review = _api.StartAccessReview(clientId, _newReviewer?.Id, days);
            Info.Show(InfoBarSeverity.Success, null,
                L.F("certs.review.ui.started", ("client", review.ClientName), ("reviewer", review.ReviewerName ?? "")));
            // The last filter has the key "all" in both lists. Setting the field bypasses the
            // setter's own reload, so only the LoadAsync below runs, selecting the new review.
            _filter = Filters[^1];
            OnPropertyChanged(nameof(Filter));
            _ = LoadAsync(review.Id);
        }
        catch (Exception ex) when (RegistryText.IsExpected(ex)) { ShowError(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Key is what LoadAsync tests ("mine", "open", "all"); Name is the localized label.
    /// </summary>
    public sealed record Option(string Key, string Name);

    /// <summary>A row of the review list: a review of a client in a state.</summary>
    public sealed class ReviewRow
    {
        public ReviewRow(AccessReview review) => Review = review;
        public AccessReview Review { get; }
        public string Client => Review.ClientName;
        public string Reviewer => Review.ReviewerName ?? "";
        public string State => RegistryText.ReviewStateName(Review.State);
        public string Created => RegistryText.LocalDate(Review.CreatedAt);
        public string Due => Review.DueDate ?? "";

        /// <summary>Whether the deadline passed on an open review.</summary>
        public bool Overdue => Review.State == AccessReviewState.Open
                               && ClientOwners.TryDate(Review.DueDate, out var due)
                               && due < DateOnly.FromDateTime(DateTime.Today);

        public string Progress => L.F("certs.review.ui.progress",
            ("kept", Review.KeptCount), ("revoked", Review.RevokedCount), ("pending", Review.PendingCount));

        /// <summary>
        /// Open reviews switch brush when Overdue, completed reviews have their own brush, and any
        /// other state shares the fallback.
        /// </summary>
        public System.Windows.Media.Brush StateBrush => Review.State switch
        {
            AccessReviewState.Open => Overdue ? NodeVisuals.BrushOf(220, 38, 38) : NodeVisuals.BrushOf(37, 99, 235),
            AccessReviewState.Completed => NodeVisuals.BrushOf(22, 163, 74),
            _ => NodeVisuals.BrushOf(107, 114, 128)
        };
    }

    /// <summary>A row of the item list: one grant being decided.</summary>
    public sealed class ItemRow
    {
        public ItemRow(AccessReviewItem item) => Item = item;
        public AccessReviewItem Item { get; }
        /// <summary>
        /// Falls back to the login when there is no display name.
        /// </summary>
        public string Person => Item.DisplayName ?? Item.Login;
        public string Login => Item.Login;
        public string Element => Item.NodeName ?? Item.NodeId;
        public string Path => Item.Path ?? "";
        /// <summary>
        /// Time-limited grants append their end time to the source name.
        /// </summary>
        public string Source => RegistryText.SourceName(Item)
                                + (Item.Until is { } until
                                    ? " · " + L.F("certs.review.ui.until", ("until", RegistryText.LocalDateTime(until)))
                                    : "");

        /// <summary>
        /// A missing last login shows a localized placeholder.
        /// </summary>
        public string LastLogin => Item.LastLogin is { } last
            ? RegistryText.LocalDate(last)
            : L.T("certs.review.ui.never");

        public string Decision => RegistryText.DecisionName(Item.Decision);
        public string Justification => Item.Justification ?? "";
        public string Result => RegistryText.ResultName(Item.Result);
        public bool IsPending => Item.Decision == AccessReviewDecision.Pending;
        public bool IsInactive => !Item.IsActive;

        /// <summary>
        /// Empty for a scope of 0 or 1, matching the threshold Decide uses for its scope note.
        /// </summary>
        public string ScopeText => Item.Scope <= 1 ? "" : L.N("certs.review.ui.scope", Item.Scope);

        /// <summary>
        /// Keep and Revoke each have a brush; pending and any other decision use the last one.
        /// </summary>
        public System.Windows.Media.Brush DecisionBrush => Item.Decision switch
        {
            AccessReviewDecision.Keep => NodeVisuals.BrushOf(22, 163, 74),
            AccessReviewDecision.Revoke => NodeVisuals.BrushOf(220, 38, 38),
            _ => NodeVisuals.BrushOf(217, 119, 6)
        };
    }
}
