using System.Windows.Controls;

namespace RDPConnManager.Wpf.ViewModels.Import;

/// <summary>Ein Combobox-/Liste-Eintrag der Assistenten: Name + Erklärung.</summary>
public sealed record ImportChoice(string Id, string Text, string? Detail = null)
{
    /// <summary>
    /// Returns only Text, so a ComboBox or list without a template shows the label and never the
    /// Detail.
    /// </summary>
    public override string ToString() => Text;
}
