namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// <summary>One target in the participant picker chip list.</summary>
public sealed record CalendarParticipantChip(string Kind, string Id, string Text)
{
    /// <summary>
    /// Only the exact, case-sensitive Kind "group" gets the group glyph; any other value shows a
    /// person.
    /// </summary>
    public string Glyph => Kind == "group"
        ? "\uE902"   // group glyph
        : "\uE77B";  // Person glyph
    /// <summary>
    /// Returns Text so controls that display items by ToString show the chip's label.
    /// </summary>
    public override string ToString() => Text;
}
