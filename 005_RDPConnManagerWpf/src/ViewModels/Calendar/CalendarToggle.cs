/*
 * Wraps one CalendarInfo as an entry in the calendar list and derives its name, brush, kind label
 * and read-only flag from it. Visibility is not stored here: IsVisible goes through the owner's
 * Service, keyed by the calendar Id.
 */
using RDPConnManager.Models;
using System.Windows.Input;
using System.Windows.Media;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

// One checkbox in the calendar list panel.
public sealed class CalendarToggle : ObservableObject
{
    private CalendarViewModel _owner;

    public CalendarToggle(CalendarViewModel owner, CalendarInfo calendar)
    {
        _owner = owner;
        Calendar = calendar;
        Color = CalendarText.Brush(CalendarText.ColorOf(calendar.Color));
    }

    public CalendarInfo Calendar { get; }
    public string Name => Calendar.DisplayName;
    public Brush Color { get; }

    /// <summary>
    /// The flags are checked in this order, so a calendar marked as both another person's and
    /// shared is labelled as a person. If no flag is set, it falls back to automatic.
    /// </summary>
    public string Kind
        => Calendar.IsOtherPerson ? L.T("calendar.kinds.person")
         : Calendar.IsPersonal ? L.T("calendar.kinds.personal")
         : Calendar.IsShared ? L.T("calendar.kinds.shared")
         : Calendar.IsTeam ? L.T("calendar.kinds.team")
         : L.T("calendar.kinds.automatic");

    public bool ReadOnly => !Calendar.CanWrite;

    /// <summary>
    /// IsVisible keeps no local state, so Refresh must be called after visibility changes elsewhere
    /// for bindings to read it again.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(IsVisible));

    public bool IsVisible
    {
        get => _owner.Service.IsVisible(Calendar.Id);
        set => _owner.Service.SetVisible(Calendar.Id, value);
    }

    public bool CanClear => _owner.CanClear(Calendar);
    public ICommand ClearCommand => _owner.ClearCalendarCommand;
    public ICommand ShowOnlyCommand => _owner.ShowOnlyCommand;
    public ICommand ShowAllCommand => _owner.ShowAllCommand;
}
