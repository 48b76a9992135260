namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// Pozycja wyboru celu połączenia.
public sealed record CalendarPinChoice(string? NodeId, string Path, string Glyph);
