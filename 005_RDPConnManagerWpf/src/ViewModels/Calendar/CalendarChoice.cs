/*
 * Small items for calendar pickers: a value paired with a label that ToString returns, a weekday
 * toggle whose short and full day names come from L.Culture and whose IsChecked raises change
 * notifications through Set, and a reminder chip pairing minutes with a label.
 */
using System.Windows.Controls;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// Pozycja listy wyboru z etykietą UI i wartością modelu.
public sealed record CalendarChoice<T>(T Value, string Text)
{
    public override string ToString() => Text;
}

public sealed class CalendarWeekdayToggle : ObservableObject
{
    private bool _isChecked;

    public CalendarWeekdayToggle(DayOfWeek day, bool isChecked)
    {
        _isChecked = isChecked;
        Day = day;
        Text = L.Culture.DateTimeFormat.GetShortestDayName(day);
        Name = L.Culture.DateTimeFormat.GetDayName(day);
    }

    public DayOfWeek Day { get; }
    public string Text { get; }
    public string Name { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }
}

/// Szybki wybór przypomnienia.
public sealed record CalendarReminderChip(int Minutes, string Text);
