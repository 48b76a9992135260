/*
 * Edits a ReportSchedule in a dialog by copying its values into text and checkbox fields, letting
 * the bound window change them, and writing them back only when Save accepts them. The constructor
 * turns day numbers and recipients into strings and turns the channel list into checkboxes. It
 * also builds read-only texts from the catalog and the last run. Static option lists feed the
 * frequency, weekday, month-day and attachment pickers. Save parses and checks the fields, shows
 * the first problem through Error, and on success writes into the schedule object and closes with
 * true. Cancel closes with false without touching the schedule.
 */
using System.Globalization;
using System.Windows.Input;
using RDPConnManager.Localization;

using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>Edytowany terminarz raportu.</summary>
public sealed class ReportScheduleViewModel : WindowViewModel
{
    /// <summary>
    /// The schedule is written to only in Save; until then every edit lives in the fields below.
    /// </summary>
    private readonly ReportSchedule _schedule;
    private bool _enabled;
    private string _frequency;
    private string _time;
    private string _dayOfWeek;
    private string _dayOfMonth;
    private string _period;
    private string _recipients;
    private string _attachment;
    private bool _skipEmpty;
    private bool _mail;
    private bool _teams;
    private bool _telegram;
    private string? _error;

    public ReportScheduleViewModel(
        ReportSchedule schedule,
        ReportCatalog catalog,
        IReadOnlyList<ReportsViewModel.Option> periods)
    {
        _schedule = schedule;
        Periods = periods;

        _enabled = schedule.Enabled;
        _frequency = schedule.Frequency;
        // A new schedule comes without a time or recipients; they are edited as empty text.
        _time = schedule.Time ?? "";
        _dayOfWeek = schedule.DayOfWeek.ToString();
        _dayOfMonth = schedule.DayOfMonth.ToString();
        _period = schedule.Period;
        _recipients = string.Join(Environment.NewLine, schedule.Recipients ?? []);
        _attachment = schedule.Attachment;
        _skipEmpty = schedule.SkipEmpty;

        // A schedule with null or empty channels is treated as mail only, so the mail box starts
        // ticked.
        var channels = schedule.Channels is { Count: > 0 } ? schedule.Channels : ["mail"];
        _mail = channels.Contains("mail");
        _teams = channels.Contains("teams");
        _telegram = channels.Contains("telegram");

        CanTeams = catalog.CanTeams;
        CanTelegram = catalog.CanTelegram;
        CanMail = catalog.CanMail;
        // Admins get one hint; other users get an own-only hint that includes their email when the
        // catalog has one.
        RecipientsHint = catalog.IsAdmin
            ? L.T("reports.schedule.recipientsAdmin")
            : string.IsNullOrEmpty(catalog.Email)
                ? L.T("reports.schedule.ownOnlyNoEmail")
                : L.F("reports.schedule.ownOnlyWithEmail", ("email", catalog.Email));

        // RoundtripKind keeps a UTC stamp marked as UTC so ToLocalTime converts it correctly; text
        // that is missing or fails to parse shows the never-run message.
        LastRun = DateTime.TryParse(schedule.LastRunAt, null,
            DateTimeStyles.RoundtripKind, out var last)
            ? L.F("reports.schedule.lastRun", ("date", last.ToLocalTime().ToString("g", Pl)), ("result", schedule.LastResult))
            : L.T("reports.schedule.neverRun");

        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() => RequestClose(false));
    }

    /// <summary>
    /// The localization culture, used for weekday names and the last-run date.
    /// </summary>
    private static CultureInfo Pl => L.Culture;

    public static IReadOnlyList<ReportsViewModel.Option> Frequencies =>
    [
        new("daily", L.T("reports.schedule.freq.daily")),
        new("weekdays", L.T("reports.schedule.freq.weekdays")),
        new("weekly", L.T("reports.schedule.freq.weekly")),
        new("monthly", L.T("reports.schedule.freq.monthly")),
        new("quarterly", L.T("reports.schedule.freq.quarterly")),
    ];

    /// <summary>
    /// Values run from 1 to 7, and d % 7 maps 7 to 0, which is DayOfWeek.Sunday; so "1" is Monday
    /// and the list starts on Monday.
    /// </summary>
    public static IReadOnlyList<ReportsViewModel.Option> Weekdays =>
        Enumerable.Range(1, 7).Select(d => new ReportsViewModel.Option(
            d.ToString(), Pl.DateTimeFormat.GetDayName((DayOfWeek)(d % 7)))).ToList();

    /// <summary>
    /// "0" stands for the last day of the month and comes first; numbered days stop at 28.
    /// </summary>
    public static IReadOnlyList<ReportsViewModel.Option> MonthDays =>
        new List<ReportsViewModel.Option> { new("0", L.T("reports.schedule.lastDay")) }.Concat(
            Enumerable.Range(1, 28).Select(d => new ReportsViewModel.Option(
                d.ToString(), L.F("reports.schedule.nthDay", ("day", d))))).ToList();

    public static IReadOnlyList<ReportsViewModel.Option> Attachments =>
    [
        new("xlsx", L.T("reports.schedule.attach.xlsx")),
        new("csv", "CSV"),
        new("none", L.T("reports.schedule.attach.none")),
    ];

    /// <summary>Przedziały raportu do wyboru.</summary>
    public IReadOnlyList<ReportsViewModel.Option> Periods { get; }

    public bool CanMail { get; }
    public bool CanTeams { get; }
    public bool CanTelegram { get; }

    public bool Mail { get => _mail; set => Set(ref _mail, value); }
    public bool Teams { get => _teams; set => Set(ref _teams, value); }
    public bool Telegram { get => _telegram; set => Set(ref _telegram, value); }
    public string RecipientsHint { get; }
    public string LastRun { get; }

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    public string Frequency
    {
        get => _frequency;
        set
        {
            // When Set reports no change, the derived IsWeekly and IsMonthly flags are not
            // notified again.
            if (!Set(ref _frequency, value)) return;
            OnPropertyChanged(nameof(IsWeekly));
            OnPropertyChanged(nameof(IsMonthly));
        }
    }

    public bool IsWeekly => _frequency == "weekly";
    /// <summary>
    /// Quarterly schedules use the same month-day picker as monthly ones.
    /// </summary>
    public bool IsMonthly => _frequency is "monthly" or "quarterly";

    /// <summary>
    /// A null from the binding becomes empty text, so Save can trim it without a null check.
    /// </summary>
    public string Time { get => _time; set => Set(ref _time, value ?? ""); }
    public string DayOfWeek { get => _dayOfWeek; set => Set(ref _dayOfWeek, value); }
    public string DayOfMonth { get => _dayOfMonth; set => Set(ref _dayOfMonth, value); }
    public string Period { get => _period; set => Set(ref _period, value); }
    public string Recipients { get => _recipients; set => Set(ref _recipients, value ?? ""); }
    public string Attachment { get => _attachment; set => Set(ref _attachment, value); }
    public bool SkipEmpty { get => _skipEmpty; set => Set(ref _skipEmpty, value); }

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>Zapisany terminarz; null po anulowaniu.</summary>
    public ReportSchedule? Result { get; private set; }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    private void Save()
    {
        // After trimming, both "9:05" and "09:05" are accepted; "9.05" or "24:00" set the error
        // and stop the save.
        if (!TimeSpan.TryParseExact(_time.Trim(), ["hh\\:mm", "h\\:mm"],
                CultureInfo.InvariantCulture, out var time))
        {
            Error = L.T("reports.schedule.badTime");
            return;
        }

        // Recipients may be separated by line breaks, commas or semicolons; "a@x; b@x\r\n" yields
        // two entries, and blank pieces are dropped.
        var recipients = _recipients
            .Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // A ticked Teams or Telegram box counts only if the catalog allows that channel; mail
        // counts whenever it is ticked.
        var channels = new[] { (_mail, "mail"), (_teams && CanTeams, "teams"), (_telegram && CanTelegram, "telegram") }
            .Where(c => c.Item1).Select(c => c.Item2).ToList();
        // The channel and recipient checks apply only to an enabled schedule, so a disabled one
        // can be saved empty.
        if (_enabled && channels.Count == 0)
        {
            Error = L.T("reports.schedule.noChannel");
            return;
        }

        if (_enabled && _mail && recipients.Count == 0)
        {
            Error = L.T("reports.schedule.noRecipient");
            return;
        }

        _schedule.Enabled = _enabled;
        _schedule.Frequency = _frequency;
        // The time is stored with two-digit hours, so "9:05" becomes "09:05".
        _schedule.Time = time.ToString(@"hh\:mm");
        // The day fields hold the numeric option values from the pickers, so they parse back to
        // numbers.
        _schedule.DayOfWeek = int.Parse(_dayOfWeek);
        _schedule.DayOfMonth = int.Parse(_dayOfMonth);
        _schedule.Period = _period;
        _schedule.Recipients = recipients;
        // With no usable channel, which only a disabled schedule can reach, mail is stored,
        // matching the constructor's default.
        _schedule.Channels = channels.Count > 0 ? channels : ["mail"];
        _schedule.Attachment = _attachment;
        _schedule.SkipEmpty = _skipEmpty;
        // Result is the same object passed to the constructor, so the caller's schedule has
        // already been changed in place.
        Result = _schedule;
        RequestClose(true);
    }
}
