/*
 * Runs the feedback report window for admins and for users viewing their own reports. Reload
 * fetches every report from ApiConnectionStore on a worker thread into _all. Fill filters that
 * list into Rows by status, kind and a debounced search text, then restores the previous selection
 * by id. Selecting a row makes ShowSelected fetch the details, and ShowDetails renders the
 * metadata, files and comment thread before image thumbnails load in. Send, AddFiles and Delete go
 * through Run, which blocks further actions through _running and then reloads. _current holds the
 * shown report, _detailsVersion drops stale detail loads, _filling keeps selection changes made by
 * code from triggering loads, and _fileCache keeps downloaded bytes by file id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;
using RDPConnManager.Data.Api;
namespace RDPConnManager.Wpf.ViewModels.Admin;

using static L;

public sealed class FeedbackListViewModel : WindowViewModel
{
    // ---- view wiring (kolejność na liście jest związana z FilterIndex)
    public IReadOnlyList<string> StatusFilters{ get; } = [T("admin.feedback.filters.open"), T("admin.feedback.filters.all"), T("admin.feedback.filters.new"), T("admin.feedback.filters.inProgress"), T("admin.feedback.filters.done"), T("admin.feedback.filters.rejected")];
    /// <summary>
    /// Matches reads index 0 as every kind and index n as the kind whose numeric value is n-1, so
    /// this order must follow the FeedbackKind values.
    /// </summary>
    public IReadOnlyList<string> KindFilters{ get; } = [T("admin.feedback.filters.allKinds"), T("admin.feedback.filters.bugs"), T("admin.feedback.filters.suggestions"), T("admin.feedback.filters.questions")];

    /// <summary>
    /// newReport opens the creation dialog with an owner window and returns true when a report was
    /// created; the list reloads only in that case.
    /// </summary>
    public FeedbackListViewModel(ApiConnectionStore api, bool isAdmin, Func<System.Windows.Window, bool> newReport) {
        _api=api; _isAdmin=isAdmin; _newReport=newReport;
        WindowTitle=isAdmin? T("admin.feedback.titleAdmin") : T("admin.feedback.titleMine");
        // Index 0 means "leave the status alone"; Send turns index i into (FeedbackStatus)(i-1),
        // so option 1 is the enum's value 0.
        NewStatusOptions=[T("admin.feedback.noStatusChange"), ..Enum.GetValues<FeedbackStatus>().Select(FeedbackReport.StatusName)];
        // The timer stops itself on each tick, so one burst of typing causes exactly one Fill.
        _searchTimer.Tick+=(_, _) => { _searchTimer.Stop(); Fill(); };

        RefreshCommand=new RelayCommand(async () => await Reload());
        NewCommand=new RelayCommand(async () => { if(_newReport?.Invoke(Dialogs.Owner)==true)await Reload(); });
        // Clearing is offered only while there is text to clear.
        ClearSearchCommand=new RelayCommand(() => SearchText="", () => SearchText.Length>0);
        OpenFileCommand=new RelayCommand(async () => await OpenFile(false));
        // The activated item argument is ignored; OpenFile always works on SelectedFile.
        ActivateFileCommand=new RelayCommand<FeedbackFileItem>(async _ => await OpenFile(false));
        SaveFileCommand=new RelayCommand(async () => await OpenFile(true));
        // These three commands are disabled while Run is busy; Run flips _running and calls
        // RelayCommand.Refresh so the buttons update.
        SendCommand=new RelayCommand(Send, () => !_running);
        AddFilesCommand=new RelayCommand(AddFiles, () => !_running);
        DeleteCommand=new RelayCommand(Delete, () => !_running);
    }

    // ---- stan: prawy panel powstaje z FeedbackDetails — z serwera albo tu z danych przykładowych ----
    private readonly ApiConnectionStore _api;
    private readonly bool _isAdmin;
    private readonly Func<System.Windows.Window,bool>? _newReport;
    /// <summary>
    /// Debounce window for SearchText: a Fill happens only 300 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval=TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Filled by FileData and read again by both the thumbnail loader and open/save, so each file
    /// id is downloaded once.
    /// </summary>
    private readonly Dictionary<string,byte[]> _fileCache = [];
    private FeedbackDetails? _current;
    /// <summary>
    /// Bumped by each ShowSelected; async continuations compare their captured value against it and
    /// give up when a newer selection has started.
    /// </summary>
    private int _detailsVersion;
    /// <summary>
    /// _filling is set while Fill or Preview assigns SelectedRow or Rows, so the setters do not
    /// start their own detail load or refill; Fill then calls ShowSelected itself once.
    /// </summary>
    private bool _previewMode, _filling, _running;

    private List<FeedbackReport> _all = [];

    public InfoBarState Info{ get; } = new();
    public string WindowTitle{ get; }
    public bool IsAdmin => _isAdmin;
    public bool CanCreate => _newReport is not null;
    public string ReplyHint => _isAdmin? T("admin.feedback.reply.hintAdmin")
                                     : T("admin.feedback.reply.hintUser");
    public string SendText => _isAdmin? T("admin.feedback.reply.sendAdmin") : T("admin.feedback.reply.sendUser");
    public int ReplyMaxLength => FeedbackReport.MaxComment;

    // ---- filtry listy
    public IReadOnlyList<string> NewStatusOptions{ get; }
    private int _statusFilterIndex;
    /// <summary>
    /// A change refills the list straight away, unless it comes from inside Fill.
    /// </summary>
    public int StatusFilterIndex{ get => _statusFilterIndex; set { if(Set(ref _statusFilterIndex, value) && !_filling) Fill(); } }
    private int _kindFilterIndex;
    public int KindFilterIndex{ get => _kindFilterIndex; set { if(Set(ref _kindFilterIndex, value) && !_filling) Fill(); } }
    private string _searchText = "";
    /// <summary>
    /// Stop then Start resets the countdown, so typing "abc" quickly gives one Fill 300 ms after
    /// the "c".
    /// </summary>
    public string SearchText{ get => _searchText; set { if(!Set(ref _searchText, value))return; _searchTimer.Stop(); _searchTimer.Start(); } }

    private IReadOnlyList<ReportRow> _rows = [];
    public IReadOnlyList<ReportRow> Rows{ get => _rows; private set => Set(ref _rows, value); }
    private ReportRow? _selectedRow;
    /// <summary>
    /// A user selection loads details; the returned Task is not awaited, and ShowSelected handles
    /// its own expected errors.
    /// </summary>
    public ReportRow? SelectedRow { get => _selectedRow; set { if(Set(ref _selectedRow, value) && !_filling)ShowSelected(); } }

    private bool _isBusy;
    public bool IsBusy{ get => _isBusy; private set => Set(ref _isBusy, value); }
    private string _countText = "";
    public string CountText{ get => _countText; private set => Set(ref _countText, value); }
    private bool _showListEmpty;
    public bool ShowListEmpty{ get => _showListEmpty; private set => Set(ref _showListEmpty, value); }
    private string _listEmptyTitle = T("admin.feedback.empty.none");
    public string ListEmptyTitle{ get => _listEmptyTitle; private set => Set(ref _listEmptyTitle, value); }
    private string? _listEmptyDescription;
    public string? ListEmptyDescription{ get => _listEmptyDescription; private set => Set(ref _listEmptyDescription, value); }
    private bool _hasDetails;
    public bool HasDetails{ get => _hasDetails; private set => Set(ref _hasDetails, value); }
    private string _detailTitle = "";
    public string DetailTitle{ get => _detailTitle; private set => Set(ref _detailTitle, value); }
    private string _kindText = "";
    public string KindText{ get => _kindText; private set => Set(ref _kindText, value); }

    // ikona + ton rodzaju i statusu — drugi podpis obok tytułu mówi to samo kształtem i kolorem
    private static Tone KindToneOf(FeedbackKind kind) => kind switch{ FeedbackKind.Bug => Tone.Error, FeedbackKind.Suggestion => Tone.Accent, _ => Tone.Info };
    private static string KindGlyphOf(FeedbackKind kind) => kind switch{ FeedbackKind.Bug => "\uEBE8", FeedbackKind.Suggestion => "\uEA80", _ => "\uE9CE" }; // Bug / Lightbulb / Support
    /// <summary>
    /// Any status other than New, InProgress or Done falls through to Muted.
    /// </summary>
    private static Tone StatusToneOf(FeedbackStatus status) => status switch{
        FeedbackStatus.New => Tone.Accent,
        FeedbackStatus.InProgress => Tone.Warning,
        FeedbackStatus.Done => Tone.Success,
        _ => Tone.Muted};
    private string _kindGlyph = "";
    public string KindGlyph{ get => _kindGlyph; private set => Set(ref _kindGlyph, value); }
    private Tone? _kindTone;
    public Tone? KindTone{ get => _kindTone; private set => Set(ref _kindTone, value); }
    private string _statusText = "";
    public string StatusText{ get => _statusText; private set => Set(ref _statusText, value); }
    private Tone? _statusTone;
    public Tone? StatusTone{ get => _statusTone; private set => Set(ref _statusTone, value); }
    private string _metaText = "";
    public string MetaText{ get => _metaText; private set => Set(ref _metaText, value); }
    private string _description = "";
    public string Description{ get => _description; private set => Set(ref _description, value); }

    private IReadOnlyList<FeedbackFileItem> _files = [];
    public IReadOnlyList<FeedbackFileItem> Files{ get => _files; private set => Set(ref _files, value); }
    private FeedbackFileItem? _selectedFile;
    public FeedbackFileItem? SelectedFile { get => _selectedFile; set => Set(ref _selectedFile, value); }

    private string _noCommentsText = "";
    public string NoCommentsText{ get => _noCommentsText; private set => Set(ref _noCommentsText, value); }
    private bool _showNoComments = true;
    public bool ShowNoComments{ get => _showNoComments; private set => Set(ref _showNoComments, value); }
    private IReadOnlyList<FeedbackCommentItem>? _conversation;
    public IReadOnlyList<FeedbackCommentItem>? Conversation{ get => _conversation; private set => Set(ref _conversation, value); }

    private string _replyText = "";
    public string ReplyText { get => _replyText; set => Set(ref _replyText, value); }
    private int _newStatusIndex;
    public int NewStatusIndex { get => _newStatusIndex; set => Set(ref _newStatusIndex, value); }

    private bool _focusReply; // Send przestawia false→true, żeby każda prośba o fokus pola odpowiedzi była zgłoszona
    public bool FocusReply { get => _focusReply; private set => Set(ref _focusReply, value); }

    public ICommand RefreshCommand{ get; }
    public ICommand NewCommand{ get; }
    public ICommand ClearSearchCommand{ get; }
    public ICommand OpenFileCommand{ get; }
    public ICommand ActivateFileCommand{ get; }
    public ICommand SaveFileCommand{ get; }
    public ICommand SendCommand{ get; }
    public ICommand AddFilesCommand{ get; }
    public ICommand DeleteCommand{ get; }

    // ==================================== stan na żywo ====================================

    public override async void OnLoaded() { if(!_previewMode)await Reload(); }
    /// <summary>
    /// Stopping the timer prevents a pending search Fill after the window has closed.
    /// </summary>
    public override void OnClosed() => _searchTimer.Stop();

    /// <summary>Stan do oglądania bez backendu — bez pobierania.</summary>
    public void Preview(List<FeedbackReport> reports, FeedbackDetails details) {
        // Preview mode makes OnLoaded skip Reload. With nothing yet selected, Fill finds no
        // matching row and empties the details. The first row is then selected under _filling so
        // no server load starts, and the given details are shown directly.
        _previewMode=true;
        _all=reports;
        Fill();
        _filling=true; SelectedRow=Rows.FirstOrDefault(); _filling=false;
        ShowDetails(details);
        Info.IsOpen=false;
    }

    /// <summary>Pobierz zgłoszenia z serwera.</summary>
    public async Task Reload() {
        // On failure _all keeps its previous contents and the error goes to the info bar; IsBusy
        // is cleared on every path.
        IsBusy=true;
        try {
            // GetFeedback runs on the thread pool to keep the UI responsive; the await returns to
            // the UI thread for Fill.
            _all=await Task.Run(() => _api.GetFeedback(false));
            Info.IsOpen=false;
            Fill();
        } catch(Exception ex) when(ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException) {
            Info.Show(InfoBarSeverity.Error, T("admin.feedback.loadFailed"), ex.Message);
        } finally { IsBusy=false; }
    }

    private bool Matches(FeedbackReport r) {
        // Status index 0 keeps open reports and index 1 keeps all; from 2 on, index i keeps status
        // value i-2. For example, index 4 matches (int)Status==2.
        var status = StatusFilterIndex==0
            ? r.IsOpen                                      // Otwarte (kolejność jak w StatusFilters)
            : StatusFilterIndex==1 || (int)r.Status==StatusFilterIndex-2; // Wszystkie | dokładnie ten status
        // KindFilterIndex<=0 also covers -1, the index a list has when nothing is selected.
        var kind = KindFilterIndex<=0 || (int)r.Kind==KindFilterIndex-1;
        var text=SearchText.Trim();
        // Case-insensitive substring match on the trimmed text across title, description, login
        // and display name; null fields simply do not match.
        var search = text.Length==0 || new[]{ r.Title, r.Description, r.CreatedBy, r.CreatedByName }
            .Any(s => s?.Contains(text, StringComparison.CurrentCultureIgnoreCase)==true);
        return status && kind && search;
    }

    private void Fill() {
        // The open report is preferred over the row selection, so after a reload the same report
        // stays selected if it still passes the filters; otherwise no row matches and the details
        // pane empties.
        var selected = _current?.Report.Id ?? SelectedRow?.Report.Id;
        // New reports are shown in bold.
        var rows = _all.Where(Matches).Select(r => new ReportRow { Report=r, Bold=r.Status==FeedbackStatus.New }).ToList();
        _filling=true;
        Rows=rows;
        SelectedRow = rows.FirstOrDefault(r => r.Report.Id==selected);
        _filling=false;
        var open = _all.Count(r => r.IsOpen);
        // Shows shown/total/open counts, and for admins also the number of reports still in New
        // status.
        CountText = F("admin.feedback.count.shown", ("shown", rows.Count), ("total", _all.Count), ("open", open)) + (_isAdmin ? " · " + F("admin.feedback.count.new", ("count", _all.Count(r => r.Status==FeedbackStatus.New))) : "");
        ShowListEmpty=rows.Count==0;
        // Pusta lista — rozróżnia "nie ma żadnych" od "nie pasują do filtrów"
        ListEmptyTitle = _all.Count==0 ? (_isAdmin ? T("admin.feedback.empty.none") : T("admin.feedback.empty.mine")) : T("admin.feedback.empty.filtered");
        ListEmptyDescription = _all.Count==0 ? T("admin.feedback.empty.noneHint") : T("admin.feedback.empty.filteredHint");
        // The returned Task is not awaited here; detail loading continues in the background.
        if(SelectedRow is not null)
            ShowSelected(); // szczegóły i komentarze z serwera
        else
            ShowEmpty();
    }

    private void ShowEmpty() {
        _current=null;
        HasDetails=false;
    }

    private async Task ShowSelected() {
        if(SelectedRow is not { Report: var report }){ ShowEmpty(); return; }
        // Example: clicking A (version 1) and then B (version 2) means A's answer arrives with 1
        // != 2 and is discarded.
        var version=++_detailsVersion; // szybkie przeklikanie: liczy się tylko ostatnie zgłoszenie
        try {
            var details=await Task.Run(() => _api.GetFeedbackDetails(report.Id));
            if(version!=_detailsVersion)return;
            var items=ShowDetails(details);
            // Thumbnails use the same version, so they stop as soon as another report is selected.
            await LoadThumbnails(items, version);
        } catch(Exception ex) when(ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException) {
            // Errors from a superseded load are not shown.
            if(version==_detailsVersion)Info.Show(InfoBarSeverity.Error, T("admin.feedback.loadOneFailed"), ex.Message);
        }
    }

    public List<FeedbackFileItem> ShowDetails(FeedbackDetails details) {
        // Computed before _current is replaced; a refresh of the same report keeps the reply draft
        // and the chosen status.
        var sameReport=_current?.Report.Id==details.Report.Id;
        _current=details;
        var report=details.Report;
        HasDetails=true;
        DetailTitle=report.Title;
        KindText = FeedbackReport.KindName(report.Kind);
        KindTone = KindToneOf(report.Kind);
        KindGlyph = KindGlyphOf(report.Kind);
        StatusText=FeedbackReport.StatusName(report.Status);
        StatusTone = StatusToneOf(report.Status);
        // The display name falls back to the login; a second line with app version and machine
        // appears only when at least one of them is known, and "?" stands in for the missing one.
        var meta = F("admin.feedback.meta.reportedBy", ("name", report.CreatedByName ?? report.CreatedBy), ("login", report.CreatedBy), ("when", $"{report.CreatedLocal:yyyy-MM-dd HH:mm}"));
        if(report.AppVersion!=null || report.Machine!=null)
            meta+="\n"+F("admin.feedback.meta.app", ("version", report.AppVersion ?? "?"), ("machine", report.Machine ?? "?"));
        if(!string.IsNullOrWhiteSpace(report.SystemInfo))
            meta+="\n"+report.SystemInfo;
        MetaText=meta;
        Description = string.IsNullOrWhiteSpace(report.Description) ? T("admin.feedback.noDescription") : report.Description.ReplaceLineEndings("\n");
        // The same item objects are bound to Files and returned, so LoadThumbnails can set Thumb
        // on what is already on screen.
        var items=details.Files.Select(f => new FeedbackFileItem(f)).ToList();
        Files=items;
        RenderConversation(details);
        // przy odświeżeniu tego samego zgłoszenia pisana odpowiedź zostaje
        if(!sameReport){ReplyText="";NewStatusIndex=0;}
        return items;
    }

    private async Task LoadThumbnails(List<FeedbackFileItem> items, int version) {
        // Only image files are fetched, one at a time. A failed file keeps its icon and the loop
        // moves on to the next.
        foreach(var item in items.Where(i => FeedbackReport.IsImage(i.File.FileName))) {
            try {
                var data=await FileData(item.File);
                if(version!=_detailsVersion)return;
                item.Thumb=Thumbnail(data);
            } catch(Exception ex) when(ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException) { /* zostaje ikona */ }
        }
    }

    // małe — 320 px zamiast pełnej rozdzielczości
    private static ImageSource? Thumbnail(byte[] data) {
        // OnLoad reads the whole stream during EndInit. Setting only DecodePixelWidth decodes at
        // 320 px wide with the height scaled to keep the aspect ratio. Freeze makes the image
        // immutable and usable from any thread.
        try {
            var bitmap=new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption=BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth=320;
            bitmap.StreamSource=new MemoryStream(data);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        } catch(Exception ex) when(ex is NotSupportedException or ArgumentException or IOException or InvalidOperationException or COMException) { return null; }
    }

    private async Task<byte[]> FileData(FeedbackFile f) {
        // A cache hit returns without any network call; otherwise the bytes are downloaded on the
        // thread pool and stored under the file id.
        if(_fileCache.TryGetValue(f.Id, out var data))return data;
        var loaded=await Task.Run(() => _api.GetFeedbackFile(f.Id));
        _fileCache[f.Id]=loaded;
        return loaded;
    }

    private void RenderConversation(FeedbackDetails details) {
        // With no comments, a role-specific hint is shown and Conversation is set to null.
        if(details.Comments.Count==0){
            NoCommentsText = _isAdmin ? T("admin.feedback.noComments.admin") : T("admin.feedback.noComments.user");
            ShowNoComments=true;
            Conversation=null;
            return;
        }
        ShowNoComments=false;
        // Each entry gets "name · time", a status label and tone only when the comment changed the
        // status (empty text and default tone otherwise), the trimmed text, and a flag telling
        // whether the author's login matches the reporter's, ignoring case.
        Conversation = details.Comments.Select(c => new FeedbackCommentItem(
            $"{c.AuthorName ?? c.Author} · {c.AtLocal:yyyy-MM-dd HH:mm}",
            c.Status is { } s ? FeedbackReport.StatusName(s) : "",
            c.Status is { } st ? StatusToneOf(st) : default,
            c.Text?.Trim() ?? "",
            string.Equals(c.Author, details.Report.CreatedBy, StringComparison.OrdinalIgnoreCase),
            c.Author, c.AuthorName)).ToList();
    }

    // ==================================== akcje ====================================

    private async Task OpenFile(bool saveAs) {
        // Nothing happens when no file is selected.
        if(SelectedFile is not { File: var f })return;
        try {
            // Wait cursor while the file downloads; it is reset after the download, in the catch
            // and again in finally.
            Mouse.OverrideCursor=System.Windows.Input.Cursors.Wait;
            var data=await FileData(f);
            Mouse.OverrideCursor=null;
            OpenOrSave(f.FileName, data, saveAs);
        } catch(Exception ex) when(ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or IOException or Win32Exception) {
            Mouse.OverrideCursor=null;
            Info.Show(InfoBarSeverity.Error, T("admin.feedback.openFailed"), ex.Message);
        } finally { Mouse.OverrideCursor=null; }
    }

    /// <summary>
    /// The dialog is parented to the current owner window when there is one.
    /// </summary>
    private bool? ShowFileDialog(CommonDialog dialog) { var o=Dialogs.Owner; return o==null ? dialog.ShowDialog() : dialog.ShowDialog(o); }

    private void OpenOrSave(string fileName, byte[] data, bool saveAs) {
        // Only the final name part of the file name is used, so directory parts from the server
        // never reach a disk path.
        var clean=Path.GetFileName(fileName);
        // A file whose type is not allowed is never opened directly: it goes through the save
        // dialog, just like an explicit "save as".
        if(saveAs || !FeedbackReport.IsAllowedFile(clean)) {
            var dialog=new SaveFileDialog { FileName=clean };
            if(ShowFileDialog(dialog)!=true)return;
            SafeFileOpen.WriteMarked(dialog.FileName, data);
        } else {
            // An allowed file is written to a temporary copy under the "zgloszenia" folder and
            // opened from there.
            var path=SafeFileOpen.TempCopyPath("zgloszenia", clean);
            File.WriteAllBytes(path, data);
            SafeFileOpen.OpenMarked(path);
        }
    }

    private async void Send() {
        if(_current is null)return;
        // Only admins can change the status, and index 0 means no change; for example, index 1
        // becomes (FeedbackStatus)0.
        FeedbackStatus? status = _isAdmin && NewStatusIndex>0 ? (FeedbackStatus)(NewStatusIndex-1) : null;
        var text=ReplyText.Trim();
        // Text and a status change are both optional, but at least one is required. FocusReply
        // goes false then true so a change notification fires even when the flag was already true.
        if(text.Length==0 && status is null) { Info.Show(InfoBarSeverity.Warning, T("admin.feedback.needText"), null); FocusReply=false; FocusReply=true; return; }
        var id=_current.Report.Id;
        // Empty text is sent as null, which allows a comment that only changes the status. On
        // failure Run has already reported the error and the draft stays.
        if(!await Run(T("admin.feedback.busy.sending"), () => _api.AddFeedbackComment(id, text.Length==0 ? null : text, status))) return;
        // Cleared here because the reload shows the same report, and ShowDetails keeps the draft
        // for an unchanged report.
        ReplyText="";
        NewStatusIndex=0;
        await Reload();
    }

    private async void AddFiles() {
        if(_current is null)return;
        // The filter is built from AllowedExtensions; for example, ".png" becomes "*.png".
        var dialog=new OpenFileDialog { Title=T("admin.feedback.addFilesTitle"), Multiselect=true,
            Filter=$"{T("admin.feedback.supportedFiles")}|{string.Join(";", FeedbackReport.AllowedExtensions.Select(x => "*"+x))}" };
        if(ShowFileDialog(dialog) != true) return;
        List<FeedbackUpload> files;
        // Every file is read before any upload, so one unreadable file cancels the whole batch.
        try { files=dialog.FileNames.Select(p => new FeedbackUpload(Path.GetFileName(p), File.ReadAllBytes(p))).ToList(); }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { Info.Show(InfoBarSeverity.Error, T("admin.feedback.filesFailed"), ex.Message); return; }
        var id=_current.Report.Id;
        if(await Run(T("admin.feedback.busy.sendingFiles"), () => _api.AddFeedbackFiles(id, files))) await Reload();
    }

    private async void Delete() {
        if(_current is null)return;
        var report=_current.Report;
        // Deletion asks for confirmation and shows the report title in the question.
        if(!Dialogs.Ask(F("admin.feedback.deleteQuestion", ("title", report.Title)), WindowTitle, true, DialogKind.Warning)) return;
        if(!await Run(T("admin.feedback.busy.deleting"), () => _api.DeleteFeedback(report.Id))) return;
        // The deleted report is no longer in the reloaded list, so no row matches and the details
        // pane empties.
        _current=null;
        await Reload();
    }

    /// <summary>
    /// Disables the action commands, shows the wait cursor, the busy state and the progress text in
    /// CountText, then runs the action on the thread pool. It returns true on success and false
    /// after showing one of the expected errors, and the finally block always restores the UI. On
    /// success the progress text stays until the caller's Reload refills CountText.
    /// </summary>
    private async Task<bool> Run(string progress, Action action) {
        _running=true;
        RelayCommand.Refresh();
        Mouse.OverrideCursor=System.Windows.Input.Cursors.Wait;
        IsBusy=true;
        CountText=progress;
        try {
            await Task.Run(action);
            Info.IsOpen=false;
            return true;
        } catch(Exception ex) when(ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException) {
            Info.Show(InfoBarSeverity.Error, T("admin.feedback.failed"), ex.Message);
            CountText="";
            return false;
        } finally {
            _running=false;
            RelayCommand.Refresh();
            Mouse.OverrideCursor=null;
            IsBusy=false;
        }
    }


    // ==================================== wiersz listy ====================================

    /// <summary>Wiersz listy — zgłoszenie widziane przez właściwość <see cref="Report"/>.</summary>
    public sealed class ReportRow : ToneRow {
        /// <summary>
        /// Every display property is computed from Report when it is read; the row keeps no copies.
        /// </summary>
        public required FeedbackReport Report{ get; init; }
        public string Kind => FeedbackReport.KindName(Report.Kind);
        public string Title => Report.Title;
        public string Status => FeedbackReport.StatusName(Report.Status);
        public Tone StatusTone => StatusToneOf(Report.Status);
        public string Who=>Report.CreatedByName??Report.CreatedBy; // sam login niewiele mówi
        public string Created=>$"{Report.CreatedLocal:yyyy-MM-dd HH:mm}";
        /// <summary>
        /// The "(user)" suffix appears only when an updater is set and the update time differs from
        /// the creation time.
        /// </summary>
        public string Updated=>$"{Report.UpdatedLocal:yyyy-MM-dd HH:mm}{(Report.UpdatedBy!=null && Report.UpdatedAt!=Report.CreatedAt?" ("+Report.UpdatedBy+")":"")}";
        /// <summary>
        /// Blank rather than "0" when the report has no files.
        /// </summary>
        public string Files=>Report.FileCount>0?Report.FileCount.ToString():"";
        public Tone KindTone => KindToneOf(Report.Kind);
        public string KindGlyph => KindGlyphOf(Report.Kind);
        public string CreatedRelative => AdminUi.Relative(Report.CreatedLocal);

        /// <summary>
        /// Uses the same condition as Updated; otherwise it is an empty string.
        /// </summary>
        public string UpdatedShort=>Report.UpdatedBy!=null && Report.UpdatedAt!=Report.CreatedAt ? "· "+F("admin.feedback.row.changed", ("when", AdminUi.Relative(Report.UpdatedLocal)), ("user", Report.UpdatedBy)) : "";
    }
}
