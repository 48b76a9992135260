using RDPConnManager.Wpf.Services.Citrix;

namespace RDPConnManager.Wpf.ViewModels.Citrix;

/// <summary>
/// Egy felderítési mező megjelenítési sora. A felfedett érték sosem kerül a megjelenítési
/// rétegbe; csak a gombozás (tartalom nélkül).
/// </summary>
public sealed class CitrixFieldRow
{
    /// <summary>
    /// Fixed at construction; CanCopy and Hint never change for this row even if permissions change
    /// later.
    /// </summary>
    private readonly bool _copyAllowed;

    public CitrixFieldRow(CitrixCopyValue field, bool copyAllowed)
    {
        _copyAllowed = copyAllowed;
        Field = field;
    }

    public CitrixCopyValue Field { get; }
    /// <summary>
    /// Only the label is passed through; the value itself is never exposed as a display property.
    /// </summary>
    public string Label => Field.Label;

    /// <summary>Másolás csak engedélyezett állapotban és nem üres érték esetén.</summary>
    public bool CanCopy => _copyAllowed && !string.IsNullOrEmpty(Field.Value);

    /// <summary>Üres → "nincs érték", nem üres → "••••••••";
    /// tiltott másolásnál magyarázatot mutat.</summary>
    public string Hint => _copyAllowed
        ? (string.IsNullOrEmpty(Field.Value) ? L.T("ui.citrix.fields.noValue") : "••••••••")
        : L.T("ui.citrix.info.copyBlocked");
}
