using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using RDPConnManager.Data.Api;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Knowledge;
using RDPConnManager.Wpf.ViewModels.Messages;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.ViewModels.Knowledge;

/// <summary>
/// The knowledge workspace: browse, search, view, edit and version the articles
/// of one client. A plain window that owns unsaved edits.
///
/// The view model is the whole behaviour (browse/view/edit); the window only
/// arranges it. Every store call runs off the UI thread, so the GUI stays
/// responsive.
/// </summary>
public sealed class KnowledgeViewModel : WindowViewModel
{
    // The editor wraps its selection when asked: opening text, closing text
    // and the placeholder for an empty selection.
    public event Action<string, string, string>? WrapSelectionRequested;

    private readonly IMainHost _host;
    private readonly string _clientId;
    private readonly string? _focusNodeId;
    private readonly Dictionary<string, byte[]?> _images = new(StringComparer.Ordinal);

    private List<KbArticle> _all = [];
    private ArticleRow? _selected;
    private VersionRow? _selectedVersion;
    private string _search = "";
    private bool _onlyFocus;
    private bool _isEditing;
    private bool _isHistoryOpen;
    private bool _busy;

    // Editor fields — the draft the form carries, not the stored article, so
    // Cancel can simply drop it.
    private string _editTitle = "";
    private string _editBody = "";
    private string _editTags = "";
    private ScopeOption? _editScope;
    private KbArticle? _editing;
    private string? _pendingSelectId;

    private IReadOnlyList<KbBlock> _previewBlocks = Array.Empty<KbBlock>();
    private string _previewTitle = "";
    private string _previewMeta = "";
    private string _previewTags = "";

    private bool _isEmpty;
    private string _statusText = "";

    public KnowledgeViewModel(IMainHost host, ConnectionNode client, ConnectionNode? focusNode = null,
                              string? articleId = null)
    {
        _host = host;
        _clientId = client.Id;
        // A focus node equal to the client adds nothing, so it is treated as no focus node.
        _focusNodeId = focusNode != null && focusNode.Id != client.Id ? focusNode.Id : null;
        _onlyFocus = _focusNodeId != null;
        _pendingSelectId = articleId;

        WindowTitle = L.F("knowledge.window.title", ("client", client.Name));
        SubText = _focusNodeId != null && focusNode != null
            ? L.F("knowledge.window.subtextNode", ("client", client.Name), ("node", focusNode.Name))
            : L.F("knowledge.window.subtext", ("client", client.Name));
        FocusNodeName = focusNode?.Name ?? "";
        ScopeOptions = BuildScopes(client);

        NewCommand    = new RelayCommand(New, () => CanEditClient && !_isEditing);
        EditCommand   = new RelayCommand(Edit, () => _selected != null && !_isEditing && CanEditArticle(_selected.Article));
        SaveCommand   = new AsyncRelayCommand(SaveAsync, () => _isEditing && !_busy);
        CancelCommand = new RelayCommand(CancelEdit, () => _isEditing);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync,
                                              () => _selected != null && !_isEditing && CanEditArticle(_selected.Article));
        HistoryCommand = new RelayCommand(() => IsHistoryOpen = !IsHistoryOpen,
                                          () => _selected != null && !_isEditing);
        RestoreCommand = new AsyncRelayCommand(RestoreAsync,
                                               () => _selected != null && _selectedVersion != null && !_isEditing
                                                     && _selectedVersion.Version.Version != _selected.Article.Version
                                                     && CanEditArticle(_selected.Article));
        RefreshCommand = new AsyncRelayCommand(() => ReloadAsync(), () => !_isEditing);
        ImageFileCommand = new AsyncRelayCommand(PickImageFileAsync, () => _isEditing && !_busy);
        FormatCommand  = new RelayCommand<string>(Format, _ => _isEditing);
    }

    public string WindowTitle { get; }
    public string SubText { get; }
    public string FocusNodeName { get; }
    public bool HasFocusNode => _focusNodeId != null;

    /// <summary>Everything written names a folder, and the client itself is valid.</summary>
    public IReadOnlyList<ScopeOption> ScopeOptions { get; }

    /// <summary>
    /// Editing needs a write right on the client, or on the focus node when
    /// the window was opened for one.
    /// </summary>
    public bool CanEditClient => _host.Tree.Get(_clientId) != null
        && (KbAccess.CanEdit(_host.Access, _host.Tree, _clientId, null)
            || (_focusNodeId != null && KbAccess.CanEdit(_host.Access, _host.Tree, _clientId, _focusNodeId)));

    /// <summary>
    /// Passive assistance under the editor. Lives in the window, next to the
    /// editing it concerns, and persists at once.
    /// </summary>
    public bool ShowHints
    {
        get => WpfSettings.Current.KnowledgeHints;
        set
        {
            if (WpfSettings.Current.KnowledgeHints == value)
            {
                return;
            }
            WpfSettings.Current.KnowledgeHints = value;
            WpfSettings.Current.Save();
            OnPropertyChanged();
        }
    }

    public string SearchText
    {
        get => _search;
        set
        {
            if (Set(ref _search, value ?? ""))
            {
                ApplyFilter();
            }
        }
    }

    public bool OnlyFocusNode
    {
        get => _onlyFocus;
        set
        {
            if (Set(ref _onlyFocus, value))
            {
                ApplyFilter();
            }
        }
    }

    public ObservableCollection<ArticleRow> Rows { get; } = [];

    public ArticleRow? Selected
    {
        get => _selected;
        set
        {
            // Changing selection while editing would silently drop the draft.
            if (_isEditing && !ReferenceEquals(value, _selected))
            {
                OnPropertyChanged();   // snap the list back to the real row
                return;
            }
            if (!Set(ref _selected, value))
            {
                return;
            }
            History.Clear();
            _selectedVersion = null;
            ShowArticle(value?.Article);
            if (_isHistoryOpen)
            {
                _ = LoadHistoryAsync();
            }
            RelayCommand.Refresh();
        }
    }

    public ObservableCollection<VersionRow> History { get; } = [];

    /// <summary>
    /// Mirrors the preview onto the chosen revision. Deselecting goes back to
    /// the current article rather than to a blank preview — the list row is
    /// still selected then, and the two must agree.
    /// </summary>
    public VersionRow? SelectedVersion
    {
        get => _selectedVersion;
        set
        {
            if (!Set(ref _selectedVersion, value))
            {
                return;
            }
            if (value != null)
            {
                ShowVersion(value.Version);
            }
            else
            {
                ShowArticle(_selected?.Article);
            }
            RelayCommand.Refresh();
        }
    }

    public bool IsHistoryOpen
    {
        get => _isHistoryOpen;
        set
        {
            if (!Set(ref _isHistoryOpen, value))
            {
                return;
            }
            if (value)
            {
                _ = LoadHistoryAsync();
            }
            else
            {
                History.Clear();
                SelectedVersion = null;
            }
        }
    }

    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            if (Set(ref _isEditing, value))
            {
                OnPropertyChanged(nameof(IsViewing));
                RelayCommand.Refresh();
            }
        }
    }

    public bool IsViewing => !_isEditing;

    public string EditTitle { get => _editTitle; set => Set(ref _editTitle, value ?? ""); }
    public string EditBody { get => _editBody; set => Set(ref _editBody, value ?? ""); }
    public string EditTags { get => _editTags; set => Set(ref _editTags, value ?? ""); }

    public ScopeOption? EditScope { get => _editScope; set => Set(ref _editScope, value); }

    public IReadOnlyList<KbBlock> PreviewBlocks
    {
        get => _previewBlocks;
        private set => Set(ref _previewBlocks, value);
    }

    public string PreviewTitle { get => _previewTitle; private set => Set(ref _previewTitle, value); }
    public string PreviewMeta { get => _previewMeta; private set => Set(ref _previewMeta, value); }
    public string PreviewTags { get => _previewTags; private set => Set(ref _previewTags, value); }

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public InfoBarState Info { get; } = new();

    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand HistoryCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ImageFileCommand { get; }
    public ICommand FormatCommand { get; }

    public override void OnLoaded()
    {
        _ = ReloadAsync(_pendingSelectId);
    }

    public override bool CanClose()
    {
        if (!_isEditing || !EditorDirty())
        {
            return true;
        }
        return Dialogs.Ask(L.T("knowledge.editor.discardQuestion"), WindowTitle,
                           destructive: true, kind: DialogKind.Warning);
    }

    /// <summary>Loads the client's articles from the store, then reapplies the filter.</summary>
    public async Task ReloadAsync(string? selectId = null)
    {
        // Without an explicit id, the open article is selected again after the reload.
        selectId ??= _selected?.Article.Id;
        try
        {
            _all = await Task.Run(() => _host.Db.Store.GetKbArticles(_clientId));
            Info.Close();
            // Opening this feature against a server that has not got it yet
            // must say why — not by printing the store's own error.
        }
        catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            _all = [];
            Info.Show(InfoBarSeverity.Warning, L.T("knowledge.window.oldServerTitle"), L.T("knowledge.window.oldServer"));
        }
        catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
        {
            _all = [];
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.window.loadFailed"), ex.Message);
        }
        // The filter runs after failures too, so an empty list and an empty preview replace stale
        // rows.
        ApplyFilter(selectId);
    }

    private void ApplyFilter(string? selectId = null)
    {
        selectId ??= _selected?.Article.Id;
        var tree = _host.Tree;
        IEnumerable<KbArticle> source = _all;

        // "From here and below" only narrows when it has something to narrow to:
        // the client's own articles is the whole truth already.
        if (_onlyFocus && _focusNodeId != null)
        {
            var focus = tree.Get(_focusNodeId);
            if (focus != null)
            {
                source = KbScope.For(source, tree, focus);
            }
        }

        string query = _search.Trim();
        if (query.Length > 0)
        {
            // Matches ordered by `Score`; ties keep the order above.
            source = source.Where(a => KbSearch.Matches(a, query))
                           .OrderBy(a => KbSearch.Score(a, query));
        }

        Rows.Clear();
        foreach (var article in source)
        {
            Rows.Add(new ArticleRow(article, ScopeName(article.NodeId)));
        }

        IsEmpty = Rows.Count == 0;
        StatusText = L.N("knowledge.window.count", Rows.Count);

        // Keep the selection when it survives the new filter — a search that
        // no longer matches the open article must not snap the preview away.
        ArticleRow? keep = Rows.FirstOrDefault(r => r.Article.Id == selectId)
            ?? (_isEditing ? null : Rows.FirstOrDefault());

        // Selection goes through the property so its side effects (clearing
        // the version, refreshing the preview) run exactly as for a user pick;
        // _selected is cleared first so the assignment always counts as a change.
        if (_isEditing)
        {
            return;
        }
        _selected = null;
        Selected = keep;
        if (keep == null)
        {
            ShowArticle(null);
        }
    }

    private string ScopeName(string? nodeId)
    {
        if (nodeId is null || nodeId == _clientId)
        {
            return L.T("knowledge.scope.client");
        }
        return _host.Tree.Get(nodeId)?.Name ?? L.T("knowledge.scope.missing");
    }

    private List<ScopeOption> BuildScopes(ConnectionNode client)
    {
        var list = new List<ScopeOption> { new(null, L.F("knowledge.scope.wholeClient", ("client", client.Name))) };
        var tree = _host.Tree;
        // Only unlocked nodes under this client, excluding the client itself, are offered, sorted
        // by display path.
        list.AddRange(tree.Nodes.Values
            .Where(n => n.Id != client.Id && tree.ClientOf(n)?.Id == client.Id && !n.Locked)
            .Select(n => new ScopeOption(n.Id, PathInClient(tree, client, n)))
            .OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase));
        return list;
    }

    /// <summary>
    /// The path starts below the client. For example, client › Site › Rack plus node Host gives
    /// "Site / Rack / Host".
    /// </summary>
    private static string PathInClient(NodeTree tree, ConnectionNode client, ConnectionNode node)
    {
        return string.Join(" / ", tree.Ancestors(node).Reverse()
            .SkipWhile(n => n.Id != client.Id).Skip(1).Select(n => n.Name).Append(node.Name));
    }

    private bool CanEditArticle(KbArticle article) => KbAccess.CanEdit(_host.Access, _host.Tree, _clientId, article.NodeId);

    private void ShowArticle(KbArticle? article)
    {
        if (article is null)
        {
            PreviewMeta = PreviewTags = PreviewTitle = "";
            PreviewBlocks = Array.Empty<KbBlock>();
            return;
        }
        PreviewTitle = article.Title;
        PreviewTags = string.Join("  ", article.TagList.Select(t => "#" + t));
        PreviewMeta = L.F("knowledge.window.meta",
            ("scope", ScopeName(article.NodeId)),
            ("created", Meta(article.CreatedLocal, article.CreatedBy)),
            ("updated", Meta(article.UpdatedLocal, article.UpdatedBy)),
            ("version", article.Version));
        PreviewBlocks = KbMarkup.Parse(article.Body);
    }

    private void ShowVersion(KbArticleVersion version)
    {
        // Tags normalised back out so the chips match the current article's.
        PreviewTitle = version.Title;
        PreviewTags = string.Join("  ", KbTags.Split(version.Tags).Select(t => "#" + t));
        PreviewMeta = L.F("knowledge.history.viewing",
            ("version", version.Version),
            ("who", Meta(version.ChangedLocal, version.ChangedBy)));
        PreviewBlocks = KbMarkup.Parse(version.Body);
    }

    /// <summary>
    /// An image's bytes, fetched once per window and shared by preview and
    /// editor.
    /// </summary>
    public async Task<byte[]?> ImageAsync(string imageId)
    {
        // Absent images are cached as null, so a missing or failed image is asked for only once
        // per window.
        if (_images.TryGetValue(imageId, out var cached))
        {
            return cached;
        }
        byte[]? data = null;
        try
        {
            var loaded = await Task.Run(() => _host.Db.Store.GetKbImage(imageId));
            data = loaded?.Data;
        }
        catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
        {
            // Remembered as absent, not every time the preview is rebuilt.
        }
        _images[imageId] = data;
        return data;
    }

    /// <summary>Opens a link the markup accepts as safe in the default browser.</summary>
    public void OpenLink(string url)
    {
        if (KbMarkup.SafeUrl(url) is not { } safe)
        {
            return;
        }
        // UseShellExecute hands the URL to the shell, so it opens in the default browser; only
        // URLs that SafeUrl returns get this far.
        try
        {
            Process.Start(new ProcessStartInfo(safe) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                        or InvalidOperationException)
        {
            Dialogs.Error(L.T("knowledge.window.linkFailed"), ex);
        }
    }

    private async Task LoadHistoryAsync()
    {
        // History is cleared before the call, so rows from the previous article never show beside
        // the new one.
        History.Clear();
        var row = _selected;
        if (row is null)
        {
            return;
        }
        try
        {
            var versions = await Task.Run(() => _host.Db.Store.GetKbHistory(row.Article.Id));
            // The open article moved on while this call was in flight.
            if (!ReferenceEquals(_selected, row) || !_isHistoryOpen)
            {
                return;
            }
            // Another load for the same article may have filled the list meanwhile.
            History.Clear();
            foreach (var version in versions)
            {
                History.Add(new VersionRow(version));
            }
        }
        catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.history.loadFailed"), ex.Message);
        }
    }

    private void New()
    {
        // A new article starts in the focus folder only while the list is narrowed to it;
        // otherwise it belongs to the whole client.
        _editing = new KbArticle { ClientId = _clientId, NodeId = _onlyFocus ? _focusNodeId : null };
        EditTitle = "";
        EditBody = "";
        EditTags = "";
        EditScope = ScopeOptions.FirstOrDefault(o => o.NodeId == _editing.NodeId) ?? ScopeOptions[0];
        IsHistoryOpen = false;
        IsEditing = true;
    }

    private void Edit()
    {
        if (_selected == null)
        {
            return;
        }
        var article = _selected.Article;
        // The copy holds the stored values that EditorDirty compares against and that Save reuses:
        // id, version and creation details.
        _editing = new KbArticle
        {
            Id = article.Id,
            ClientId = article.ClientId,
            NodeId = article.NodeId,
            Title = article.Title,
            Body = article.Body,
            Tags = article.Tags,
            Version = article.Version,
            CreatedAt = article.CreatedAt,
            CreatedBy = article.CreatedBy
        };
        EditTitle = article.Title;
        EditBody = article.Body;
        // Null tags become empty text so the editor box never shows null.
        EditTags = article.Tags ?? "";
        EditScope = ScopeOptions.FirstOrDefault(o => o.NodeId == article.NodeId) ?? ScopeOptions[0];
        IsHistoryOpen = false;
        IsEditing = true;
    }

    /// <summary>
    /// Compares each field as the store would keep it: title trimmed, line endings folded to "\n",
    /// tags split and joined back. Whitespace-only or reformatting edits therefore do not count as
    /// changes.
    /// </summary>
    private bool EditorDirty()
    {
        if (_editing == null)
        {
            return false;
        }
        return _editing.Title != _editTitle.Trim()
            || _editing.Body != _editBody.Replace("\r\n", "\n")
            || (_editing.Tags ?? "") != (KbTags.Join(KbTags.Split(_editTags)) ?? "")
            || _editing.NodeId != _editScope?.NodeId;
    }

    private void CancelEdit()
    {
        // Only an edited draft needs confirmation; an untouched one closes at once.
        if (EditorDirty() && !Dialogs.Ask(L.T("knowledge.editor.discardQuestion"), WindowTitle,
                                          destructive: true, kind: DialogKind.Warning))
        {
            return;
        }
        _editing = null;
        IsEditing = false;
        // The preview is redrawn from the stored article, since editing may have replaced it.
        ShowArticle(_selected?.Article);
    }

    /// <summary>
    /// Writes the draft. Without <paramref name="finish"/> the editor stays
    /// open on the stored article — image upload needs a stored article to
    /// attach to, and a later Save then carries its version.
    /// </summary>
    private async Task<bool> SaveCoreAsync(bool finish)
    {
        if (_editing == null)
        {
            return false;
        }
        // The draft is rebuilt from the form fields on every save. Its version comes from the last
        // stored copy, so the store can detect an edit made elsewhere since this one began.
        var draft = new KbArticle
        {
            Id = _editing.Id,
            ClientId = _clientId,
            NodeId = _editScope?.NodeId,
            Title = _editTitle,
            Body = _editBody,
            Tags = _editTags,
            Version = _editing.Version
        };
        // The same rules the store enforces, said in words before the round trip.
        if (draft.Normalize() is { } problem)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("knowledge.editor.saveFailed"), L.T(problem));
            return false;
        }

        _busy = true;
        RelayCommand.Refresh();
        try
        {
            var saved = await Task.Run(() => _host.Db.Store.SaveKbArticle(draft));
            // The stored article replaces the draft's origin. After a first save its version is no
            // longer zero, which is what tells AttachImageAsync not to save again.
            _editing = saved;
            // The body is written back from the stored copy, so the editor shows exactly what was
            // stored.
            EditBody = saved.Body;
            KnowledgeIndex.Invalidate();
            Info.Close();
            // With finish the editor closes and the list reloads selecting the saved article;
            // without it the editor stays open on the stored draft.
            if (finish)
            {
                _editing = null;
                IsEditing = false;
                await ReloadAsync(saved.Id);
            }
            return true;
        }
        catch (ConcurrencyException ex)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("knowledge.editor.saveFailed"),
                      ex.Deleted
                          ? L.T("knowledge.errors.deleted")
                          : L.F("knowledge.editor.conflict",
                                ("who", Meta(InventoryData.ParseDate(ex.ModifiedAt), ex.ModifiedBy))));
            return false;
        }
        catch (Exception ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            Info.Show(InfoBarSeverity.Warning, L.T("knowledge.window.oldServerTitle"), L.T("knowledge.window.oldServer"));
            return false;
        }
        catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.editor.saveFailed"), ex.Message);
            return false;
        }
        finally
        {
            _busy = false;
            RelayCommand.Refresh();
        }
    }

    private Task SaveAsync() => SaveCoreAsync(finish: true);

    private async Task DeleteAsync()
    {
        var row = _selected;
        if (row is null)
        {
            return;
        }
        if (!Dialogs.Ask(L.F("knowledge.window.deleteQuestion", ("title", row.Title)),
                         WindowTitle, destructive: true, kind: DialogKind.Warning))
        {
            return;
        }
        try
        {
            await Task.Run(() => _host.Db.Store.DeleteKbArticle(row.Article.Id));
            KnowledgeIndex.Invalidate();
            // The selection is dropped before the reload, so the deleted article's id is not
            // searched for again.
            _selected = null;
            await ReloadAsync();
        }
        catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.window.deleteFailed"), ex.Message);
        }
    }

    private async Task RestoreAsync()
    {
        if (_selected is not { } row || _selectedVersion is not { } version)
        {
            return;
        }
        if (!Dialogs.Ask(L.F("knowledge.history.restoreQuestion",
                             ("version", version.Version.Version), ("title", row.Title)),
                         WindowTitle, destructive: false, kind: DialogKind.Question))
        {
            return;
        }
        try
        {
            // The current version is sent along, so the restore fails with a conflict if someone
            // changed the article since it was shown.
            var restored = await Task.Run(() => _host.Db.Store.RestoreKbArticle(
                row.Article.Id, version.Version.Version, row.Article.Version));
            KnowledgeIndex.Invalidate();
            await ReloadAsync(restored.Id);
            // The restore adds a new entry to the history, so an open history panel is loaded
            // again.
            if (_isHistoryOpen)
            {
                await LoadHistoryAsync();
            }
        }
        catch (ConcurrencyException ex)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("knowledge.history.restoreFailed"),
                      ex.Deleted
                          ? L.T("knowledge.errors.deleted")
                          : L.F("knowledge.editor.conflict",
                                ("who", Meta(InventoryData.ParseDate(ex.ModifiedAt), ex.ModifiedBy))));
        }
        catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.history.restoreFailed"), ex.Message);
        }
    }

    /// <summary>
    /// The helpdesk should never have to remember the markup syntax.
    /// The window owns the caret/selection arithmetic; the view model owns
    /// the meaning of each tag.
    /// </summary>
    private void Format(string? kind)
    {
        string placeholder = L.T("knowledge.editor.placeholder");
        (string open, string close) = kind switch
        {
            "bold"      => ("**", "**"),
            "italic"    => ("*", "*"),
            "code"      => ("`", "`"),
            "heading"   => ("\n## ", "\n"),
            "bullet"    => ("\n- ", ""),
            "numbered"  => ("\n1. ", ""),
            "quote"     => ("\n> ", ""),
            "codeblock" => ("\n```\n", "\n```\n"),
            "link"      => ("[", "](https://)"),
            _           => ("", "")
        };
        // Unknown kinds map to empty text and raise nothing.
        if (open.Length + close.Length > 0)
        {
            WrapSelectionRequested?.Invoke(open, close, placeholder);
        }
    }

    /// <summary>Lets the user pick an image file and attaches it to the draft.</summary>
    private async Task PickImageFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = L.T("main.chat.imageFilter")
                   + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.tif;*.tiff"
        };
        if (!FileDialogs.Show(dialog, Dialogs))
        {
            return;
        }

        byte[] bytes;
        BitmapSource? decoded;
        try
        {
            bytes = await File.ReadAllBytesAsync(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.editor.imageFailed"), ex.Message);
            return;
        }
        decoded = ChatImages.Decode(bytes);
        if (decoded is null)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("knowledge.editor.imageFailed"),
                      L.T("knowledge.errors.notImage"));
            return;
        }
        await AttachImageAsync(decoded, Path.GetFileName(dialog.FileName), bytes);
    }

    /// <summary>
    /// Attaches one image and points the body at it.
    ///
    /// An image needs an article to belong to, so the first one saves a new
    /// article right then — the same editor switching to editing the stored
    /// draft. The helpdesk gets a picture without pressing Save first;
    /// afterwards it is one more image in a draft in progress.
    ///
    /// Preparation and decoding are the chat's rules (<see cref="ChatImages"/>);
    /// only the storage differs.
    /// </summary>
    public async Task AttachImageAsync(BitmapSource source, string fileName = "", byte[]? original = null)
    {
        if (_editing is null || _busy)
        {
            return;
        }
        // Version 0 marks a draft the store has never seen. An image has nothing to attach to
        // until the article exists, so the draft is saved first.
        if (_editing.Version == 0)
        {
            // The title is checked here so the user is told to enter a title first, instead of
            // getting a generic save failure.
            if (string.IsNullOrWhiteSpace(_editTitle))
            {
                Info.Show(InfoBarSeverity.Warning, L.T("knowledge.editor.imageFailed"),
                          L.T("knowledge.editor.titleFirst"));
                return;
            }
            // If this save fails, SaveCoreAsync has already shown why, and the image is dropped.
            if (!await SaveCoreAsync(finish: false))
            {
                return;
            }
        }

        ChatImageDraft draft;
        try
        {
            draft = ChatImages.Prepare(source, fileName, original);
        }
        catch (InvalidOperationException ex)
        {
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.editor.imageFailed"), ex.Message);
            return;
        }

        // A screenshot has no name; shown and stored, never empty space.
        string name = string.IsNullOrWhiteSpace(fileName)
            ? L.F("knowledge.editor.screenshotName",
                  ("date", DateTime.Now.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture)))
              + (draft.ContentType == "image/png" ? ".png" : ".jpg")
            : fileName;

        _busy = true;
        RelayCommand.Refresh();
        try
        {
            // The id is copied into a local before the background call, so the call uses the
            // article as it was when the upload started.
            var articleId = _editing.Id;
            var stored = await Task.Run(() => _host.Db.Store.AddKbImage(
                new KbImage { ArticleId = articleId, FileName = name }, draft.Data));
            // The uploaded bytes seed the image cache, so the preview shows the new picture
            // without fetching it back from the store.
            _images[stored.Id] = draft.Data;
            // The tag is placed on its own line and empty closing and placeholder text are passed,
            // so it is inserted at the caret rather than wrapped around the selection.
            WrapSelectionRequested?.Invoke("\n" + KbMarkup.ImageTag(stored.Id,
                Path.GetFileNameWithoutExtension(name)) + "\n", "", "");
            Info.Close();
        }
        catch (Exception ex) when (KnowledgeErrors.IsExpected(ex))
        {
            Info.Show(InfoBarSeverity.Error, L.T("knowledge.editor.imageFailed"), ex.Message);
        }
        finally
        {
            _busy = false;
            RelayCommand.Refresh();
        }
    }

    private static string Meta(DateTime? at, string who)
    {
        // A missing date gives empty text; without a name only the date is shown.
        string when = at?.ToString("g", CultureInfo.CurrentCulture) ?? "";
        return string.IsNullOrEmpty(who) ? when : L.F("knowledge.window.whoWhen", ("date", when), ("who", who));
    }

    public sealed class ArticleRow
    {
        public ArticleRow(KbArticle article, string scope)
        {
            Article = article;
            Scope = scope;
        }

        public KbArticle Article { get; }
        public string Title => Article.Title;
        public string Tags => string.Join("  ·  ", Article.TagList.Select(t => "#" + t));
        public string Scope { get; }
        public string Updated => Meta(Article.UpdatedLocal, Article.UpdatedBy);
    }

    public sealed class VersionRow
    {
        public VersionRow(KbArticleVersion version) => Version = version;
        public KbArticleVersion Version { get; }
        public string Header => L.F("knowledge.history.row", ("version", Version.Version), ("action", Version.ActionText));
        public string Who => Meta(Version.ChangedLocal, Version.ChangedBy);
    }

    public sealed record ScopeOption(string? NodeId, string Name);
}
