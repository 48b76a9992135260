/*
 * Drives a window for editing calendars: it fills a local list with the personal calendar, plus
 * the shared ones when the caller may manage them, and writes edits back through the service's API
 * before forcing a service refresh. Selecting a calendar copies its name, audience, colour swatch
 * and group ticks into editable fields, and Save builds the outgoing calendar from those fields.
 * Colour is the exception: a swatch pick is written straight onto the selected object. While any
 * API call runs, Busy disables the commands, and RelayCommand.Refresh re-evaluates every enable
 * rule whenever the selection, name, busy or feed state changes. A separate feed section creates,
 * revokes and copies a feed URL that is held only in memory.
 */
namespace RDPConnManager.Wpf.ViewModels.Calendar;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calendar;

/// <summary>
/// Manages the caller's personal calendar, the shared calendars (when the
/// caller may manage them) and the calendar feed URL.
/// </summary>
public sealed class CalendarManageViewModel : WindowViewModel
{
    private readonly CalendarService _service;
    /// <summary>
    /// Whether the server already has a feed. It is seeded from config and updated by create and
    /// revoke, and kept apart from _feedUrl because a feed can exist while its URL is unknown here.
    /// </summary>
    private bool _hasFeed;

    public CalendarManageViewModel(CalendarService service)
    {
        _service = service;

        Swatches = new ObservableCollection<CalendarSwatch>(
            CalendarColors.Palette.Select(h => new CalendarSwatch(h)));

        PickColorCommand = new RelayCommand<CalendarSwatch>(PickColor, _ => _selected != null);
        NewCommand = new RelayCommand(NewShared, () => CanManage && !_busy);
        // A shared calendar needs a non-blank name, but a personal one may be saved with an empty
        // name.
        SaveCommand = new RelayCommand(() => _ = SaveAsync(),
            () => _selected != null && !_busy && (_selected.IsPersonal || _name.Trim().Length > 0));
        // Delete is offered only for shared calendars that already exist on the server, and only
        // to managers.
        DeleteCommand = new RelayCommand(() => _ = DeleteAsync(),
            () => _selected is { IsShared: true } && CanManage && !_busy && !IsNewCalendar);
        ClearCommand = new RelayCommand(() => _ = ClearAsync(), () => CanClear && !_busy);
        CreateFeedCommand = new RelayCommand(() => _ = CreateFeedAsync(),
            () => FeedsAllowed && !_busy);
        RevokeFeedCommand = new RelayCommand(() => _ = RevokeFeedAsync(),
            () => FeedsAllowed && (_hasFeed || _feedUrl != null) && !_busy);
        CopyFeedCommand = new RelayCommand(
            () => SecretClipboard.CopySecret(_feedUrl ?? ""), () => _feedUrl != null);

        // With no config, no existing feed is assumed.
        _hasFeed = service.Config?.HasFeed ?? false;

        foreach (var calendar in service.Calendars.Where(c => c.IsPersonal || (c.IsShared && service.CanManage)))
            Calendars.Add(calendar.Clone());
        // Going through the setter fills the edit fields for the first calendar; with an empty
        // list the selection is null and the fields reset.
        Selected = Calendars.FirstOrDefault();
    }

    public string WindowTitle => L.T("calendar.manage.title");
    public bool CanManage => _service.CanManage;

    public ObservableCollection<CalendarInfo> Calendars { get; } = [];
    public ObservableCollection<CalendarSwatch> Swatches { get; }
    public ObservableCollection<CalendarGroupChoice> Groups { get; } = [];
    public InfoBarState Info { get; } = new();

    private CalendarInfo? _selected;
    public CalendarInfo? Selected
    {
        get => _selected;
        set
        {
            // Returning early when the value is unchanged keeps re-selecting the same calendar
            // from overwriting a name that is being edited.
            if (!Set(ref _selected, value)) return;
            // A personal calendar with a blank name such as "  " shows as "", so the NameHint
            // placeholder appears instead of whitespace.
            Name = value?.IsPersonal == true && string.IsNullOrWhiteSpace(value.Name) ? "" : value?.Name ?? "";
            Everyone = value?.Everyone ?? true;
            foreach (var swatch in Swatches)
                swatch.IsSelected = swatch.Hex == value?.Color;
            // The group ticks depend on the selected calendar's GroupIds, so they are rebuilt on
            // every selection.
            RebuildGroups();
            OnPropertyChanged(nameof(IsShared));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(NameHint));
            RelayCommand.Refresh();
        }
    }
    public bool HasSelection => _selected != null;
    public bool IsShared => _selected?.IsShared ?? false;
    /// <summary>True while the selected calendar has no server copy yet, so
    /// Delete and Clear stay off until Save has created one.</summary>
    private bool IsNewCalendar => _selected is { } c && _service.Calendar(c.Id) == null;
    public string NameHint => _selected?.IsPersonal == true
        ? L.T("calendar.names.personal")
        : L.T("calendar.manage.nameHint");

    private string _name = "";
    public string Name
    {
        get => _name;
        // Null becomes "", so the Trim calls in Save and its enable rule never see null.
        set { if (Set(ref _name, value ?? "")) RelayCommand.Refresh(); }
    }

    private bool _everyone = true;
    public bool Everyone
    {
        get => _everyone;
        set { if (Set(ref _everyone, value)) OnPropertyChanged(nameof(ShowGroups)); }
    }

    public bool ShowGroups => IsShared && !_everyone;

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); }
    }

    public ICommand PickColorCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CreateFeedCommand { get; }
    public ICommand RevokeFeedCommand { get; }
    public ICommand CopyFeedCommand { get; }

    // -- clear

    public bool CanClear =>
        _service.SupportsClear && _selected != null && !IsNewCalendar &&
        (_selected.IsPersonal || (_selected.IsShared && CanManage));

    public bool ShowClear => _service.SupportsClear;

    private async Task ClearAsync()
    {
        // Clearing works on the service's own copy of the calendar; a calendar not yet saved to
        // the server is skipped.
        if (_selected is not { } calendar || _service.Calendar(calendar.Id) is not { } target)
            return;
        // A non-null result is passed as the count to the pluralised success message.
        if (await CalendarClear.RunAsync(Dialogs, _service, target) is { } deleted)
        {
            Info.Show(InfoBarSeverity.Success, null,
                L.N("calendar.clear.done", deleted, ("name", target.DisplayName)));
            // The refresh is not awaited, so the window stays usable while it runs.
            _ = _service.RefreshAsync(force: true);
        }
    }

    /// <summary>Loads the group list the shared calendar is restricted to.</summary>
    public override async void OnLoaded()
    {
        // Only managers edit groups; without an API nothing is loaded.
        if (!CanManage || _service.Api is not { } api) return;
        try
        {
            // The fetch runs off the UI thread, and RebuildGroups then applies the result to
            // whichever calendar is selected by then.
            _groups = await Task.Run(api.GetGroups);
            RebuildGroups();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or System.IO.IOException)
        {
            // On failure _groups stays empty, so a shared calendar shows NoGroups.
            Info.Show(InfoBarSeverity.Warning, L.T("calendar.manage.groupsFailed"), ex.Message);
        }
    }

    private List<AccessGroup> _groups = [];

    private void RebuildGroups()
    {
        Groups.Clear();
        // Personal calendars and an empty selection leave the group list empty.
        if (_selected is not { IsShared: true } calendar) return;
        foreach (var group in _groups)
            Groups.Add(new CalendarGroupChoice(group, calendar.GroupIds.Contains(group.Id)));
        OnPropertyChanged(nameof(ShowGroups));
        OnPropertyChanged(nameof(NoGroups));
    }

    public bool NoGroups => IsShared && Groups.Count == 0;

    private void PickColor(CalendarSwatch? swatch)
    {
        if (swatch == null || _selected == null) return;
        foreach (var candidate in Swatches)
            candidate.IsSelected = candidate == swatch;
        // The colour goes onto the listed object right away, unlike the name and audience, which
        // wait for Save.
        _selected.Color = swatch.Hex;
    }

    private void NewShared()
    {
        var calendar = new CalendarInfo
        {
            Kind = "shared",
            Name = "",
            Color = CalendarColors.Palette[Calendars.Count % CalendarColors.Palette.Count],
            Everyone = true,
        };
        // The calendar is only local until Save, so IsNewCalendar keeps Delete and Clear off.
        Calendars.Add(calendar);
        Selected = calendar;
    }

    private async Task SaveAsync()
    {
        if (_selected == null || _service.Api is not { } api) return;
        var calendar = _selected.Clone();
        calendar.Name = _name.Trim();
        calendar.Everyone = _everyone;
        // Only ticked groups are sent; for a personal calendar Groups is empty, so the list is
        // empty.
        calendar.GroupIds = Groups.Where(g => g.IsChecked).Select(g => g.Group.Id).ToList();
        // A non-null result is a localisation key that describes the invalid field, and nothing is
        // sent.
        if (calendar.Normalize() is { } reason)
        {
            Info.Show(InfoBarSeverity.Warning, L.T("calendar.manage.saveFailed"), L.T(reason));
            return;
        }
        Busy = true;
        try
        {
            var saved = await Task.Run(() => api.SaveCalendar(calendar));
            // The entry is replaced by index with the calendar the server returned. Selecting that
            // new object re-runs the setter and reloads the fields from it.
            var index = Calendars.IndexOf(_selected);
            Calendars[index] = saved;
            Selected = saved;
            Info.Show(InfoBarSeverity.Success, L.T("calendar.manage.saved"), null);
            // The refresh is awaited here, so Busy stays set until the service list is current.
            await _service.RefreshAsync(force: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or System.IO.IOException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("calendar.manage.saveFailed"), ex.Message);
        }
        finally { Busy = false; }
    }

    private async Task DeleteAsync()
    {
        if (_selected is not { IsShared: true } calendar || _service.Api is not { } api) return;
        // The question uses the name stored on the calendar, not the unsaved text in the Name
        // field.
        if (!Dialogs.Ask(L.F("calendar.manage.deleteQuestion", ("name", calendar.Name)), WindowTitle,
            destructive: true))
            return;
        Busy = true;
        try
        {
            await Task.Run(() => api.DeleteCalendar(calendar.Id));
            // The local entry is removed only after the server delete has succeeded.
            Calendars.Remove(calendar);
            Selected = Calendars.FirstOrDefault();
            await _service.RefreshAsync(force: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or System.IO.IOException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("calendar.manage.deleteFailed"), ex.Message);
        }
        finally { Busy = false; }
    }

    // -- feed

    public bool FeedsAllowed => _service.Config?.Feeds ?? true;

    private string? _feedUrl;
    /// <summary>
    /// Feed URL returned by the last create; it is only held in memory.
    /// </summary>
    public string? FeedUrl
    {
        get => _feedUrl;
        private set
        {
            // Returning early when the value is unchanged avoids redundant notifications;
            // otherwise the dependent properties and command states are updated.
            if (!Set(ref _feedUrl, value)) return;
            OnPropertyChanged(nameof(HasFeedUrl));
            OnPropertyChanged(nameof(FeedState));
            RelayCommand.Refresh();
        }
    }

    public bool HasFeedUrl => _feedUrl != null;

    /// <summary>
    /// Priority order: disabled, then a URL created in this session, then a feed known to exist,
    /// then none.
    /// </summary>
    public string FeedState => !FeedsAllowed
        ? L.T("calendar.feed.disabled")
        : _feedUrl != null ? L.T("calendar.feed.created")
        : _hasFeed ? L.T("calendar.feed.active")
        : L.T("calendar.feed.none");

    private async Task CreateFeedAsync()
    {
        if (_service.Api is not { } api) return;
        // The user must confirm before an existing feed is replaced.
        if ((_hasFeed || _feedUrl != null) &&
            !Dialogs.Ask(L.T("calendar.feed.replaceQuestion"), WindowTitle))
            return;
        Busy = true;
        try
        {
            var link = await Task.Run(api.CreateCalendarFeed);
            _hasFeed = true;
            // The full link is the API base URL plus the returned path; it is kept only in this
            // view model.
            FeedUrl = api.BaseUrl + link.Path;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or System.IO.IOException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("calendar.feed.failed"), ex.Message);
        }
        finally { Busy = false; }
    }

    private async Task RevokeFeedAsync()
    {
        if (_service.Api is not { } api) return;
        if (!Dialogs.Ask(L.T("calendar.feed.revokeQuestion"), WindowTitle, destructive: true))
            return;
        Busy = true;
        try
        {
            await Task.Run(api.RevokeCalendarFeed);
            _hasFeed = false;
            FeedUrl = null;
            // The setter raises FeedState only when the URL changes; when it was already null (a
            // feed known only from config), this call still switches the text from active to none.
            OnPropertyChanged(nameof(FeedState));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or System.IO.IOException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("calendar.feed.failed"), ex.Message);
        }
        finally { Busy = false; }
    }
}
