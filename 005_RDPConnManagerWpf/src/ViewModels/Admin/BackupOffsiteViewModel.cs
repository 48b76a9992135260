/*
 * Loads the offsite-backup status from the server through BackupOffsiteApi on a worker thread, and
 * Display turns it into the bindable badges, texts, target rows and schedule fields of the admin
 * window. Edits to the schedule or targets change the cached _status.Settings in place and send
 * the whole settings object back through Save, then show the status the server returns. Target
 * edits that fail to save put the previous list back. Manual send, verify, test and authorize
 * actions run off the UI thread, report through Info, then call Reload. While the server reports
 * Busy, a three-second timer keeps calling Reload until a status without Busy stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Sikkerhedskopi offsite: destinationerne, gendannelsesadgangskoden og tidsplanen for tjek,
/// som serveren afvikler. Her ses og ændres det blot.
/// </summary>
public sealed class BackupOffsiteViewModel : WindowViewModel
{
    /// <summary>
    /// Caption for the confirmation dialog shown by Remove.
    /// </summary>
    private static string WindowTitle => L.T("admin.offsite.title");

    /// <summary>
    /// Set only by Preview. Once true, OnLoaded skips loading, Reload discards its result or error,
    /// and Display never starts the poll timer.
    /// </summary>
    private bool _previewMode;
    /// <summary>
    /// Guards Reload so timer ticks and commands that arrive during a load are dropped instead of
    /// stacking requests; it is cleared in Reload's finally block.
    /// </summary>
    private bool _reloading;
    /// <summary>
    /// True while Test runs. TestCommand's can-execute reads it, so a second test cannot start
    /// until the first ends.
    /// </summary>
    private bool _testing;

    public InfoBarState Info { get; } = new();

    /// <summary>
    /// Ugedagene i samme rækkefølge som <c>DayOfWeek</c>, så indekset er dagens nummer.
    /// </summary>
    public IReadOnlyList<string> DayOptions { get; } = L.Culture.DateTimeFormat.DayNames;

    // --------------------------------------------------------------- afvikling

    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(3) };

    public BackupOffsiteViewModel(ApiConnectionStore api)
    {
        _api = api;
        // Every tick calls Reload. Ticks that land while a load is still running are dropped by
        // the _reloading guard.
        _poll.Tick += (_, _) => Reload();

        RefreshCommand = new RelayCommand(Reload);
        // Passes null instead of a target id, unlike RestoreFromCommand, which passes the selected
        // target's id.
        VerifyCommand = new RelayCommand(() => Run(
            () => BackupOffsiteApi.VerifyBackupNow(_api, null),
            L.T("admin.offsite.busy.verify")));
        SendAllCommand = new RelayCommand(() => Run(
            () => BackupOffsiteApi.SendBackupNow(_api, null),
            L.T("admin.offsite.busy.sendAll")));
        SetPasswordCommand = new RelayCommand(SetPassword);

        // With null, EditTarget starts from a new Folder target and appends it instead of
        // replacing an existing one.
        AddCommand = new RelayCommand(() => EditTarget(null));
        EditCommand = new RelayCommand(() =>
        {
            if (Selected is { } target) EditTarget(target);
        }, () => Selected is not null);
        // Takes the row as the command parameter instead of reading Selected, so it edits the row
        // it was given.
        OpenCommand = new RelayCommand<TargetRow>(row => EditTarget(row.Target));
        RemoveCommand = new RelayCommand(Remove, () => Selected is not null);
        // Also disabled while a test is in progress, through _testing.
        TestCommand = new RelayCommand(Test, () => Selected is not null && !_testing);
        SendCommand = new RelayCommand(() =>
        {
            if (Selected is { } t)
                Run(() => BackupOffsiteApi.SendBackupNow(_api, t.Id),
                    L.F("admin.offsite.busy.sendTo", ("name", t.Name)));
        }, () => Selected is not null);
        RestoreFromCommand = new RelayCommand(() =>
        {
            if (Selected is { } t)
                Run(() => BackupOffsiteApi.VerifyBackupNow(_api, t.Id),
                    L.F("admin.offsite.busy.verifyFrom", ("name", t.Name)));
        }, () => Selected is not null);

        // Enabled only for a selected OneDrive target; Authorize repeats the same check before
        // calling the server.
        AuthorizeCommand = new RelayCommand(Authorize,
            () => Selected is
            {
                Kind: RDPConnManager.Models.BackupTargetKind.OneDrive
            });
        SaveScheduleCommand = new RelayCommand(SaveSchedule);
    }

    private readonly ApiConnectionStore _api;

    public bool IsBusy { get; private set => Set(ref field, value); }
    /// <summary>
    /// Written only by SetBusy; it is empty whenever IsBusy is false.
    /// </summary>
    public string FooterText { get; private set => Set(ref field, value); } = "";

    public string PasswordText { get; private set => Set(ref field, value); } = "";

    public string PasswordBadgeText { get; private set => Set(ref field, value); } = "";

    public string PasswordBadgeGlyph { get; private set => Set(ref field, value); } = "";

    public Tone? PasswordTone { get; private set => Set(ref field, value); }

    public string SetPasswordText { get; private set => Set(ref field, value); } = "";

    public bool NoRecoveryPassword
    {
        // Always the inverse of Settings.HasRecoveryPassword in the last displayed status.
        get;
        private set => Set(ref field, value);
    }

    public string WarningsText { get; private set => Set(ref field, value); } = "";

    public bool HasWarnings
    {
        get;
        set => Set(ref field, value);
    }

    public string? BusyText { get; private set => Set(ref field, value); }

    public string BackupBadgeText { get; private set => Set(ref field, value); } = "";

    public Tone? BackupTone { get; private set => Set(ref field, value); }

    public string BackupText { get; private set => Set(ref field, value); } = "";

    public string VerifyBadgeText { get; private set => Set(ref field, value); } = "";

    public Tone? VerifyTone { get; private set => Set(ref field, value); }

    public string VerifyText { get; private set => Set(ref field, value); } = "";

    /// <summary>
    /// Replaced as a whole list by Display on every refresh, never changed item by item.
    /// </summary>
    public IReadOnlyList<TargetRow> Rows { get; private set => Set(ref field, value); } = [];

    public TargetRow? SelectedRow
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>
    /// The server target behind the selected row, or null when no row is selected; most per-target
    /// commands depend on it.
    /// </summary>
    private BackupTarget? Selected => SelectedRow?.Target;

    public bool ShowTargetsEmpty { get; private set => Set(ref field, value); }

    public string? TargetsBadge { get; private set => Set(ref field, value); }

    public bool HasOneDrive { get; private set => Set(ref field, value); }

    public bool VerifyEnabled
    {
        get;
        set => Set(ref field, value);
    }

    public int VerifyDayIndex
    {
        get;
        // -1 means no day chosen. Display overwrites it with the server's VerifyDay, and
        // SaveSchedule raises negatives to 0 (DayOfWeek.Sunday).
        set => Set(ref field, value);
    } = -1;

    public string VerifyHour
    {
        get;
        // Kept as text for binding and parsed by Number only when the schedule is saved; AlertDays
        // is handled the same way.
        set => Set(ref field, value);
    } = "";

    public string AlertDays
    {
        get;
        set => Set(ref field, value);
    } = "";

    /// <summary>Seneste status fra serveren; rettelser skrives ind i dens indstillinger.</summary>
    private BackupOffsiteStatus? _status;

    public ICommand RefreshCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand SendAllCommand { get; }
    public ICommand SetPasswordCommand { get; }
    public ICommand AddCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand RestoreFromCommand { get; }
    public ICommand AuthorizeCommand { get; }
    public ICommand SaveScheduleCommand { get; }

    /// <summary>En række i listen over destinationer.</summary>
    public sealed class TargetRow : ToneRow
    {
        /// <summary>
        /// The target object from the cached settings. Id lookups use it, and EditTarget receives
        /// it and passes a Clone of it to the dialog.
        /// </summary>
        public required BackupTarget Target
        {
            get;
            init;
        }

        public Tone LastTone
        {
            // Error when the last upload failed, Success when it succeeded, Normal when nothing
            // has been sent yet.
            get;
            init;
        }

        public string Name
        {
            get;
            init;
        } = "";

        public string Kind
        {
            get;
            init;
        } = "";

        public string Retention
        {
            get;
            init;
        } = "";

        public string Last
        {
            get;
            // The last upload described by Describe, or a never-sent text, followed by any
            // pending-authorization note from the server.
            init;
        } = "";
    }

    // ------------------------------------------------------------ view model

    public override void OnLoaded()
    {
        // A preview window shows its given status and never contacts the server.
        if (!_previewMode) Reload();
    }

    /// <summary>
    /// Stops polling so no ticks keep calling the server after the window is closed.
    /// </summary>
    public override void OnClosed() => _poll.Stop();

    public void Preview(BackupOffsiteStatus status)
    {
        // Set before Display, so a Reload already in flight drops its result instead of
        // overwriting the preview, and Display does not start polling.
        _previewMode = true;
        Info.IsOpen = false;
        Display(status);
    }

    /// <summary>
    /// Builds the local time, then " · " and the file name only when File is set, then " – " and
    /// the message. A null state yields the supplied empty text instead.
    /// </summary>
    private static string Describe(BackupRunState? s, string empty) =>
        s is null ? empty : $"{AdminUi.Local(s.At, "yyyy-MM-dd HH:mm")}{(s.File is null ? "" : " · " + s.File)} – {s.Message}";

    /// <summary>
    /// No state gives the none text with Normal tone. A failed state gives the error text with
    /// Error. Any other state gives the literal "OK" with Success.
    /// </summary>
    private static (string Text, Tone Tone) StateBadge(BackupRunState? s) => s switch
    {
        null => (L.T("admin.offsite.state.none"), Tone.Normal),
        { Ok: false } => (L.T("admin.health.error"), Tone.Error),
        _ => ("OK", Tone.Success)
    };

    private void SetBusy(bool busy, string? text = null)
    {
        IsBusy = busy;
        // A busy state without its own text falls back to the connecting text.
        FooterText = busy ? text ?? L.T("admin.offsite.busy.connecting") : "";
    }

    /// <summary>
    /// async void so it can serve both as a command and as a timer handler. The request runs on a
    /// worker thread so the UI stays responsive. Only the three listed exception types are turned
    /// into an info bar.
    /// </summary>
    private async void Reload()
    {
        // Et kald, mens et andet er i gang, springes over.
        if (_reloading) return;
        _reloading = true;
        SetBusy(true);
        try
        {
            var status = await Task.Run(() => BackupOffsiteApi.GetBackupOffsite(_api));
            // Preview may have been called while the request was in flight; its status must win.
            if (_previewMode) return;
            Display(status);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException)
        {
            if (_previewMode) return;
            Info.Show(InfoBarSeverity.Error, L.T("admin.offsite.unreachable"), ex.Message);
        }
        finally
        {
            _reloading = false;
            SetBusy(false);
        }
    }

    private void Display(BackupOffsiteStatus status)
    {
        // This cached status is what SaveSchedule, EditTarget and Remove modify and send back, so
        // every edit starts from the latest displayed server state.
        _status = status;
        var s = status.Settings;

        PasswordText = s.HasRecoveryPassword
            ? s.RecoveryPasswordSetBy is null
                ? L.F("admin.offsite.password.set", ("when", AdminUi.Local(s.RecoveryPasswordSetAt, "yyyy-MM-dd HH:mm")))
                : L.F("admin.offsite.password.setBy", ("when", AdminUi.Local(s.RecoveryPasswordSetAt, "yyyy-MM-dd HH:mm")),
                    ("user", s.RecoveryPasswordSetBy))
            : L.T("admin.offsite.password.missing");
        PasswordBadgeText = s.HasRecoveryPassword
            ? L.T("admin.offsite.password.encrypted")
            : L.T("admin.offsite.password.notEncrypted");
        PasswordTone = s.HasRecoveryPassword ? Tone.Success : Tone.Error;
        // lukket hængelås når kopien krypteres, åben når den ikke gør
        PasswordBadgeGlyph = s.HasRecoveryPassword ? "\uE72E" : "\uE785";
        SetPasswordText = s.HasRecoveryPassword
            ? L.T("admin.offsite.password.change")
            : L.T("admin.offsite.password.setButton");
        NoRecoveryPassword = !s.HasRecoveryPassword;

        // One warning per line; HasWarnings drives whether the block is shown.
        WarningsText = string.Join(Environment.NewLine, status.Warnings);
        HasWarnings = status.Warnings.Count > 0;
        BusyText = status.Busy is null
            ? null
            : L.F("admin.offsite.inProgress", ("what", status.Busy));

        (BackupBadgeText, BackupTone) = StateBadge(status.State.LastBackup);
        BackupText = Describe(status.State.LastBackup, L.T("admin.offsite.state.notYet"));
        (VerifyBadgeText, VerifyTone) = StateBadge(status.State.LastVerify);
        VerifyText = Describe(status.State.LastVerify, L.T("admin.offsite.state.notYet"));

        // The selected id is remembered before rows are rebuilt so the selection survives a
        // refresh. If that target is gone, SelectedRow becomes null.
        var selected = Selected?.Id;
        var rows = new List<TargetRow>();
        foreach (var t in s.Targets)
        {
            // Run state is matched by TargetId. A target with no state entry gets null and shows
            // as never sent with Normal tone.
            var state = status.State.Targets.FirstOrDefault(x => x.TargetId == t.Id);
            // SFTP targets show the pinned host key fingerprint or a not-pinned text. OneDrive
            // shows its authorization state, naming the account when one is known. Other kinds get
            // no detail.
            var detail = t.Kind switch
            {
                BackupTargetKind.Sftp => t.HostKeyFingerprint ?? L.T("admin.offsite.target.hostKeyNotPinned"),
                BackupTargetKind.OneDrive => t.HasRefreshToken
                    ? t.GraphAccount is { } a
                        ? L.F("admin.offsite.target.authorizedAs", ("account", a))
                        : L.T("admin.offsite.target.authorized")
                    : L.T("admin.offsite.target.notAuthorized"),
                _ => null
            };

            // Disabled targets get a marked name and Muted tone. A RetentionDays of zero or below
            // shows the keep-all text instead of a day count. The tooltip carries the last upload
            // message.
            rows.Add(new TargetRow
            {
                Target = t,
                Name = t.Enabled ? t.Name : L.F("admin.offsite.target.disabled", ("name", t.Name)),
                Kind = BackupTarget.KindName(t.Kind) + (detail is null ? "" : " · " + detail),
                Retention = t.RetentionDays > 0
                    ? L.N("admin.offsite.target.retentionDays", t.RetentionDays)
                    : L.T("admin.offsite.target.keepAll"),
                Last = (state?.LastUpload is { } last ? Describe(last, "") : L.T("admin.offsite.target.neverSent"))
                       + (state?.AuthPending is null ? "" : " · " + state.AuthPending),
                LastTone = state?.LastUpload is { Ok: false } ? Tone.Error
                    : state?.LastUpload is not null ? Tone.Success
                    : Tone.Normal,
                Tone = t.Enabled ? Tone.Normal : Tone.Muted,
                ToolTip = state?.LastUpload?.Message
            });
        }
        Rows = rows;
        // When no row was selected before, the null id matches no target, so the selection stays
        // empty.
        SelectedRow = rows.FirstOrDefault(r => r.Target.Id == selected);
        ShowTargetsEmpty = rows.Count == 0;
        // Null hides the count badge when there are no targets.
        TargetsBadge = rows.Count > 0 ? rows.Count.ToString() : null;
        HasOneDrive = s.Targets.Any(x => x.Kind == BackupTargetKind.OneDrive);

        VerifyEnabled = s.VerifyEnabled;
        VerifyDayIndex = (int)s.VerifyDay;
        // Server values are clamped into the editable ranges: hour 0–23 and alert days 1–60. For
        // example, a stored hour of 30 shows as 23.
        VerifyHour = Math.Clamp(s.VerifyHour, 0, 23).ToString();
        AlertDays = Math.Clamp(s.AlertAfterDays, 1, 60).ToString();

        // Mens serveren arbejder, hentes status igen med jævne mellemrum.
        if (status.Busy is not null && !_previewMode) _poll.Start();
        else _poll.Stop();
        // Re-evaluates every command's can-execute now that Selected and the data may have
        // changed.
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Kører en handling — som regel en manuel kopi eller et tjek — væk fra brugerfladen
    /// og henter bagefter status løbende.
    /// </summary>
    private async void Run(Func<BackupRunState> action, string busyText)
    {
        SetBusy(true, busyText);
        try
        {
            // Runs the API call on a worker thread. A result with Ok false is reported as a
            // Warning; only thrown exceptions become Errors.
            var state = await Task.Run(action);
            // The title reuses the busy text without a trailing ellipsis, so "Sending…" is shown
            // as "Sending".
            Info.Show(state.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                busyText.TrimEnd('…'), state.Message);
            Reload();
            // Keeps fetching status after the action, so progress shows until a status without
            // Busy makes Display stop the timer.
            _poll.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.offsite.failed"), ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns whether the server accepted the settings, so EditTarget and Remove can restore their
    /// previous target list. On success, the status the server returns is displayed.
    /// </summary>
    private async Task<bool> Save(BackupOffsiteSettings settings)
    {
        SetBusy(true, L.T("admin.offsite.busy.saving"));
        try
        {
            var status = await Task.Run(() => BackupOffsiteApi.SaveBackupOffsite(_api, settings));
            Display(status);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.offsite.notSaved"), ex.Message);
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Trims and parses the text, then clamps the number into range; unparseable text keeps the
    /// fallback. For example, " 25 " with range 0–23 gives 23, and "abc" gives the current server
    /// value.
    /// </summary>
    private static int Number(string text, int min, int max, int fallback)
        => int.TryParse(text.Trim(), out var n) ? Math.Clamp(n, min, max) : fallback;

    private async void SaveSchedule()
    {
        // Nothing can be saved before any status has been loaded.
        if (_status is null) return;
        var s = _status.Settings;
        s.VerifyEnabled = VerifyEnabled;
        // The -1 "no day" index becomes 0, Sunday.
        s.VerifyDay = (DayOfWeek)Math.Max(0, VerifyDayIndex);
        s.VerifyHour = Number(VerifyHour, 0, 23, s.VerifyHour);
        s.AlertAfterDays = Number(AlertDays, 1, 60, s.AlertAfterDays);

        if (await Save(s))
            Info.Show(InfoBarSeverity.Success, L.T("admin.offsite.saved.title"), L.T("admin.offsite.saved.text"));
    }

    private async void SetPassword()
    {
        // The dialog is told whether a password already exists; it is false when no status is
        // loaded yet.
        var dialog = new RecoveryPasswordWindow(_status?.Settings.HasRecoveryPassword == true);
        if (Dialogs.ShowDialog(dialog) != true) return;
        var password = dialog.Password;
        var repeat = dialog.Repeat;

        SetBusy(true, L.T("admin.offsite.busy.savingPassword"));
        try
        {
            var status = await Task.Run(() => BackupOffsiteApi.SetBackupRecoveryPassword(_api, password, repeat));
            Display(status);
            Info.Show(InfoBarSeverity.Success, L.T("admin.offsite.password.savedTitle"),
                L.T("admin.offsite.password.savedText"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.offsite.password.failed"), ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void EditTarget(BackupTarget? existing)
    {
        if (_status is null) return;
        // The dialog works on the result of Clone, or on a new Folder target, instead of the
        // object in the cached settings.
        var dialog = new BackupTargetWindow(existing?.Clone() ?? new BackupTarget
        {
            Name = "",
            Kind = BackupTargetKind.Folder
        });
        if (Dialogs.ShowDialog(dialog) != true) return;

        // En ny destination lægges sidst; en rettet erstatter den med samme id.
        var s = _status.Settings;
        var target = dialog.Target;
        // A new list is always built below, so the list kept here stays untouched and can be put
        // back if saving fails.
        var previous = s.Targets;
        s.Targets = existing is null
            ? [..s.Targets, target]
            : s.Targets.Select(t => t.Id == target.Id ? target : t).ToList();
        if (await Save(s))
            Info.Show(InfoBarSeverity.Success,
                existing is null ? L.T("admin.offsite.target.added") : L.T("admin.offsite.target.saved"),
                L.F("admin.offsite.target.quoted", ("name", target.Name)));
        else
            s.Targets = previous;
    }

    private async void Remove()
    {
        // Needs both a loaded status and a selected target.
        if (_status is not { } status || Selected is not { } target) return;
        // The final false is passed to Dialogs.Ask along with the question and the window title.
        if (!Dialogs.Ask(L.F("admin.offsite.target.deleteQuestion", ("name", target.Name)),
                WindowTitle, false, DialogKind.Question)) return;

        var s = status.Settings;
        var previous = s.Targets;
        s.Targets = s.Targets.Where(t => t.Id != target.Id).ToList();
        if (await Save(s))
            Info.Show(InfoBarSeverity.Success, L.T("admin.offsite.target.deleted"),
                L.F("admin.offsite.target.quoted", ("name", target.Name)));
        else
            s.Targets = previous;
    }

    private async void Test()
    {
        if (Selected is not { } target) return;
        // Set and refreshed before the call so the Test button greys out at once.
        _testing = true;
        RelayCommand.Refresh();
        SetBusy(true, L.F("admin.offsite.target.testing", ("name", target.Name)));
        try
        {
            var state = await Task.Run(() => BackupOffsiteApi.TestBackupTarget(_api, target.Id));
            Info.Show(state.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                L.F("admin.offsite.target.testTitle", ("name", target.Name)), state.Message);
            // Reloads so the target row shows the state the server reports after the test.
            Reload();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.F("admin.offsite.target.testTitle", ("name", target.Name)), ex.Message);
        }
        finally
        {
            SetBusy(false);
            // Cleared in finally so the Test button is enabled again even after an error.
            _testing = false;
            RelayCommand.Refresh();
        }
    }

    private async void Authorize()
    {
        // Repeats the command's can-execute check, showing a hint instead of calling the server.
        if (Selected is not { Kind: BackupTargetKind.OneDrive } target)
        {
            Info.Show(InfoBarSeverity.Informational, L.T("admin.offsite.oneDrive.select"), null);
            return;
        }

        SetBusy(true, L.T("admin.offsite.oneDrive.busy"));
        try
        {
            var code = await Task.Run(() => BackupOffsiteApi.AuthorizeBackupTarget(_api, target.Id));
            // Clears the busy footer before the clipboard step and the modal dialog; the later
            // call in finally repeats it.
            SetBusy(false);
            try
            {
                // A clipboard failure is ignored, because the code is also shown in the dialog
                // below.
                Clipboard.SetText(code.UserCode);
            }
            catch (System.Runtime.InteropServices.ExternalException) { }

            // Minutes come from integer division, so 900 seconds show as 15 and 899 as 14.
            Dialogs.Info(L.F("admin.offsite.oneDrive.code",
                    ("uri", code.VerificationUri), ("code", code.UserCode),
                    ("minutes", code.ExpiresInSeconds / 60)),
                L.T("admin.offsite.oneDrive.title"));
            Reload();
            // Polls so the row's pending-authorization note updates while the user completes the
            // sign-in.
            _poll.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                       or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.offsite.oneDrive.failed"), ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
}
