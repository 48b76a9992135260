/*
 * View model for the feedback window: it gathers a kind, title, description and attachments,
 * checks them and uploads them through ApiConnectionStore. Attachments come from window or screen
 * captures, the clipboard or a file dialog, and every one passes through Add, which applies the
 * count and total size limits. After each change, RefreshFiles publishes a fresh copy of the
 * working list as Files and re-checks command states. A picture can be reworked in
 * ScreenshotEditorWindow and is then re-encoded in place. SendAsync validates, builds the report
 * and sets _sent on success, so CanClose closes without asking.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.ViewModels.Help;

/// <summary>The window for sending feedback: a title, a description, attached files and screenshots, and on request information about the system.</summary>
public sealed class FeedbackSubmitViewModel : WindowViewModel
{
    /// <summary>
    /// Looked up on each use; it is the caption of the close question and of the thanks dialog.
    /// </summary>
    private static string WindowTitle => L.T("help.feedback.windowTitle");

    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Window whose bounds a window shot captures, and which ScreenBounds is given for a full
    /// screen shot.
    /// </summary>
    private readonly Window _shotOf;
    /// <summary>
    /// Never reset, so captures and pastes keep counting across the whole window: -1, -2, -3.
    /// </summary>
    private int _shotNumber;
    /// <summary>
    /// Set only after a successful submission; CanClose then closes without asking.
    /// </summary>
    private bool _sent;

    /// <summary>
    /// Hint indexes this array by the numeric value of the kind, so its order has to follow
    /// FeedbackKind, and a value past the end throws.
    /// </summary>
    private static readonly string[] Hints =
        ["help.feedback.hint.bug", "help.feedback.hint.suggestion", "help.feedback.hint.question"];

    public FeedbackSubmitViewModel(ApiConnectionStore api, Window shotOf, string systemInfo, FeedbackKind kind = FeedbackKind.Bug)
    {
        _api = api;
        _shotOf = shotOf;
        // Assigned to the field rather than through Kind, so no change notification is raised
        // during construction.
        _kind = kind;
        SystemInfo = systemInfo;

        WindowShotCommand = new AsyncRelayCommand(() => TakeShot(false));
        ScreenShotCommand = new AsyncRelayCommand(() => TakeShot(true));
        PasteCommand = new RelayCommand(PasteFromClipboard);
        AddFilesCommand = new RelayCommand(ChooseFiles);
        // The list pattern matches only when exactly one selected Pending exists and it has a
        // picture; two selected pictures disable editing.
        EditCommand = new RelayCommand(EditSelected, () =>
            SelectedFiles.OfType<Pending>().ToList() is [{ Image: not null }]);
        RemoveCommand = new RelayCommand(RemoveSelected, () => SelectedFiles.Count > 0);
        SendCommand = new AsyncRelayCommand(SendAsync);
    }

    /// <summary>Enough was filled in to abort => ask.</summary>
    public override bool CanClose()
        => _sent || (_description.Length <= 20 && _pending.Count == 0)
        || Dialogs.Ask(L.T("help.feedback.closeQuestion"), WindowTitle);

    /// <summary>The id as which we filed this, or <see langword="null"/> when you gave up.</summary>
    public string? SubmittedId { get; private set; }

    /// <summary>What gets attached when the other information is wanted: software, machine and operating system, the thing you do not always remember to say.</summary>
    public string SystemInfo { get; }

    /// <summary>
    /// Working list that every add, edit and removal changes; Files only ever holds copies of it,
    /// sharing the same Pending objects.
    /// </summary>
    private readonly List<Pending> _pending = [];

    private string _title = "";
    public FeedbackKind Kind
    {
        get => _kind;
        // Set reports whether the value changed, and only then is Hint announced, because Hint is
        // derived from the kind.
        set { if (Set(ref _kind, value)) OnPropertyChanged(nameof(Hint)); }
    }

    public string Hint => L.T(Hints[(int)_kind]);

    private FeedbackKind _kind;

    private string _description = "";
    /// <summary>
    /// Null becomes an empty string, so CanClose and SendAsync can call Length and Trim without
    /// null checks.
    /// </summary>
    public string Title { get => _title; set => Set(ref _title, value ?? ""); }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    public int MaxTitle => FeedbackReport.MaxTitle;
    public int MaxDescription => FeedbackReport.MaxDescription;
    public string FilesCaption => L.F("help.feedback.files",
        ("max", FeedbackReport.MaxFiles), ("size", Attachment.FormatSize(FeedbackReport.MaxTotalSize)));

    private bool _includeInfo = true;
    public bool IncludeInfo { get => _includeInfo; set => Set(ref _includeInfo, value); }

    private IReadOnlyList<Pending> _files = [];
    /// <summary>
    /// Always replaced with a new list, never changed in place, so bindings see a new reference
    /// after each change.
    /// </summary>
    public IReadOnlyList<Pending> Files { get => _files; private set => Set(ref _files, value); }

    /// <summary>
    /// Filled by the view; it may hold other objects, so readers filter it with
    /// OfType&lt;Pending&gt;.
    /// </summary>
    public ObservableCollection<object> SelectedFiles { get; } = [];

    private string _errorText = "";
    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }

    private bool _isSending;
    public bool IsSending { get => _isSending; private set => Set(ref _isSending, value); }

    private bool _hiddenForShot;
    /// <summary>This window has to get out of frame for a capture and the like.</summary>
    public bool HiddenForShot { get => _hiddenForShot; private set => Set(ref _hiddenForShot, value); }

    private bool _focusTitle, _focusDescription;
    /// <summary>
    /// SendAsync sets these false and then true, so a change is raised even when the flag was
    /// already true and focus moves again.
    /// </summary>
    public bool FocusTitle { get => _focusTitle; private set => Set(ref _focusTitle, value); }
    public bool FocusDescription { get => _focusDescription; private set => Set(ref _focusDescription, value); }

    public ICommand WindowShotCommand { get; }
    public ICommand ScreenShotCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand AddFilesCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand RemoveCommand { get; }
    public AsyncRelayCommand SendCommand { get; }

    /// <summary>Ctrl+V. In the description box the text box pastes itself, as usual; copied files and pictures however come <i>here</i>, so that a copied file does not end up a <i>path
    /// in the text</i>.</summary>
    public bool PasteShortcut(bool focusInTextBox)
    {
        // The clipboard can be held by another process and throw COMException; that is swallowed
        // and false returned, leaving Ctrl+V to the focused control.
        try
        {
            if (Clipboard.ContainsImage() || (Clipboard.ContainsFileDropList() && !focusInTextBox))
            {
                PasteFromClipboard();
                return true;
            }
        }
        catch (COMException) { }
        return false;
    }

    // ---------------------------------------------------------------- Pictures

    /// <summary>A screenshot: the window or the whole screen, with this window hidden until the picture has been taken.</summary>
    private async Task TakeShot(bool screen)
    {
        // Bounds are taken before the window is hidden.
        var bounds = screen ? FeedbackFiles.ScreenBounds(_shotOf) : FeedbackFiles.WindowBounds(_shotOf);
        HiddenForShot = true;
        try
        {
            // Gives the window time to disappear from the screen after HiddenForShot is set;
            // without it the feedback window may appear in the capture.
            await Task.Delay(300);
            AddImage(FeedbackFiles.Capture(bounds), L.T(screen ? "help.feedback.shotName.screen" : "help.feedback.shotName.window"));
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or ArgumentException)
        {
            ErrorText = L.F("help.feedback.shotFailed", ("error", ex.Message));
        }
        finally
        {
            // Restores the window whether the capture worked or failed.
            HiddenForShot = false;
        }
    }

    /// <summary>If there is a picture or a file on the clipboard, it is attached.</summary>
    private void PasteFromClipboard()
    {
        try
        {
            // A picture wins over a file list when the clipboard holds both.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
                AddImage(FeedbackFiles.To96Dpi(image), L.T("help.feedback.shotName.clipboard"));
            else if (Clipboard.ContainsFileDropList())
                AddFiles(Clipboard.GetFileDropList().Cast<string>().ToArray());
            else
                ErrorText = L.T("help.feedback.clipboardEmpty");
        }
        catch (COMException ex)
        {
            ErrorText = L.F("help.feedback.clipboardBusy", ("error", ex.Message));
        }
    }

    /// <summary>The number is so that several pictures, as <see cref="TakeShot"/> just gave them, each get their own name.</summary>
    private void AddImage(BitmapSource image, string baseName)
    {
        // Pre-increment, so the first picture gets the suffix -1.
        var encoded = FeedbackFiles.Encode(image, $"{baseName}-{++_shotNumber}");
        Add(new Pending { FileName = encoded.FileName, Data = encoded.Data, Image = image });
    }

    // ---------------------------------------------------------------- Files

    /// <summary>The file dialog. Each chosen file is checked on its own, so that one refused file does not stop the others.</summary>
    private void ChooseFiles()
    {
        // The filter offers two entries: the allowed extensions, each prefixed with * and joined
        // by semicolons, and all files.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Title = L.T("help.feedback.addFilesTitle"),
            Filter = L.T("help.feedback.filterSupported") + "|" + string.Join(";", FeedbackReport.AllowedExtensions.Select(x => "*" + x)) + "|" + L.T("help.feedback.filterAll") + "|*.*",
        };
        // The dialog is given an owner only when Dialogs.Owner is set.
        if ((Dialogs.Owner is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true)
            AddFiles(dialog.FileNames);
    }

    public void AddFiles(IEnumerable<string> paths)
    {
        // ErrorText is overwritten for each refused file, and a later accepted file clears it in
        // Add, so only the last message stays visible.
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            if (Directory.Exists(path))
            {
                ErrorText = L.F("help.feedback.isFolder", ("name", name));
                continue;
            }
            // The check uses only the file name, not the content.
            if (!FeedbackReport.IsAllowedFile(name))
            {
                ErrorText = L.F("help.feedback.notAllowed", ("name", name), ("allowed", string.Join(", ", FeedbackReport.AllowedExtensions)));
                continue;
            }
            try
            {
                // Size is checked before the whole file is read into memory.
                var size = new FileInfo(path).Length;
                if (size > FeedbackReport.MaxFileSize)
                {
                    ErrorText = L.F("help.feedback.tooLarge", ("name", name), ("size", Attachment.FormatSize(size)), ("limit", Attachment.FormatSize(FeedbackReport.MaxFileSize)));
                    continue;
                }
                var data = File.ReadAllBytes(path);
                // Whatever TryLoad returns becomes the picture; a non-null result makes the file
                // editable and shown as a thumbnail.
                Add(new Pending { FileName = name, Data = data, Image = FeedbackFiles.TryLoad(name, data) });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorText = L.F("help.feedback.readFailed", ("name", name), ("error", ex.Message));
            }
        }
    }

    private void Add(Pending pending)
    {
        // The count limit is checked first, so an item refused here gets no size message.
        if (_pending.Count >= FeedbackReport.MaxFiles)
        {
            ErrorText = L.N("help.feedback.tooMany", FeedbackReport.MaxFiles); return;
        }
        // Lengths are summed as long so many large files cannot overflow an int. Example: 3 MB
        // attached plus a 2 MB file against a 4 MB limit gives 5 MB, refused.
        if (_pending.Sum(p => (long)p.Data.Length) + pending.Data.Length > FeedbackReport.MaxTotalSize)
        {
            ErrorText = L.F("help.feedback.totalTooLarge", ("size", Attachment.FormatSize(FeedbackReport.MaxTotalSize))); return;
        }
        // An accepted item clears any earlier error message.
        ErrorText = "";
        _pending.Add(pending);
        RefreshFiles();
    }

    private void RefreshFiles()
    {
        // A copy, so the bound list sees a new reference; Refresh re-evaluates EditCommand and
        // RemoveCommand, whose conditions depend on files and selection.
        Files = _pending.ToList();
        RelayCommand.Refresh();
    }

    private void RemoveSelected()
    {
        // Copied first so removal does not run over the live selection, which this method leaves
        // as it is.
        foreach (var pending in SelectedFiles.OfType<Pending>().ToList())
            _pending.Remove(pending);
        RefreshFiles();
    }

    private void EditSelected()
    {
        if (SelectedFiles.OfType<Pending>().ToList() is not [{ Image: { } image } pending]) return;
        var editor = new ScreenshotEditorWindow(image);
        // A cancelled editor or a missing result leaves the attachment unchanged.
        if (Dialogs.ShowDialog(editor) != true || editor.Result is not { } edited) return;

        // The old stem is kept as the base name; Encode supplies the file name actually used.
        var encoded = FeedbackFiles.Encode(edited, Path.GetFileNameWithoutExtension(pending.FileName));
        // Pending raises no change events, so it is changed in place and RefreshFiles republishes
        // the list for the new thumbnail, name and size.
        pending.Image = edited;
        pending.FileName = encoded.FileName;
        pending.Data = encoded.Data;
        RefreshFiles();
    }

    /// <summary>One attached file, and what the list shows of it.</summary>
    public sealed class Pending
    {
        public required string FileName { get; set; }
        public required byte[] Data { get; set; }
        /// <summary>The picture, when the file is one; it can then be edited and shows as a thumbnail.</summary>
        public BitmapSource? Image { get; set; }

        public bool HasImage => Image is not null;
        public string Extension
        {
            get
            {
                // ".png" gives "PNG"; a name with no extension shows the translated placeholder
                // instead.
                var extension = Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant();
                return extension.Length > 0 ? extension : L.T("help.feedback.noExtension");
            }
        }
        public string SizeText => Attachment.FormatSize(Data.Length);
    }

    // ---------------------------------------------------------------- Send

    private async Task SendAsync()
    {
        // Checked after trimming: "  ab " becomes "ab", two characters, and is refused.
        var title = _title.Trim();
        if (title.Length < 3)
        {
            ErrorText = L.T("help.feedback.titleRequired");
            FocusTitle = false; FocusTitle = true; return;
        }
        // A description of at least 10 characters is demanded only for bugs, and only when nothing
        // is attached.
        if (_kind == FeedbackKind.Bug && _description.Trim().Length < 10 && _pending.Count == 0)
        {
            ErrorText = L.T("help.feedback.descriptionRequired");
            FocusDescription = false; FocusDescription = true; return;
        }

        // Read once, so all three optional fields follow the same choice.
        var include = _includeInfo;
        var report = new FeedbackReport
        {
            Kind = _kind,
            Title = title,
            Description = _description.Trim(),
            AppVersion = include ? Versions.CurrentText : null,
            Machine = include ? Environment.MachineName : null,
            SystemInfo = include ? SystemInfo : null,
        };
        // Built on the UI thread before Task.Run, so the background work never reads _pending.
        var files = _pending.Select(p => new FeedbackUpload(p.FileName, p.Data)).ToList();

        IsSending = true;
        ErrorText = L.T("help.feedback.sending");
        try
        {
            // The upload runs on a pool thread to keep the window responsive.
            SubmittedId = await Task.Run(() => _api.SubmitFeedback(report, files));
            // Set before RequestClose, so CanClose lets the window close without the question.
            _sent = true;
            Dialogs.Info(L.T("help.feedback.thanks"), WindowTitle);
            RequestClose(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException)
        {
            ErrorText = L.F("help.feedback.sendFailed", ("error", ex.Message));
        }
        finally
        {
            // Cleared in every case, so a failure leaves the window ready to send again.
            IsSending = false;
        }
    }
}
