using System.Collections.ObjectModel;
using RDPConnManager.Models;
using BrushMedia = System.Windows.Media;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>Jeden uzel stromu přístupů — položka se zaškrtávátkem.</summary>
/// <remarks>Vede ji <see cref="AccessTreeViewModel"/>.</remarks>
public sealed class AccessItem : ObservableObject
{
    private readonly AccessTreeViewModel _owner;
    private bool _isChecked;
    private bool _isExpanded;
    private Views.Admin.Tone _tone;
    private string? _toolTip;
    private string? _chip;
    private string? _chipGlyph;

    public AccessItem(
        AccessTreeViewModel owner,
        ConnectionNode node,
        string text,
        string glyph,
        BrushMedia.Brush? glyphBrush)
    {
        _owner = owner;
        Node = node;
        Text = text;
        Glyph = glyph;
        GlyphBrush = glyphBrush;
        Children = new ObservableCollection<AccessItem>();
    }

    /// <summary>Uzel, jehož přístup položka reprezentuje.</summary>
    public ConnectionNode Node { get; }

    /// <summary>Nadřazená položka.</summary>
    public AccessItem? Parent { get; init; }

    public string Text { get; }

    /// <summary>Název uzlu.</summary>
    public string Name => Node.Name;

    /// <summary>Adresa připojení; složky ji nemají.</summary>
    public string? Host => Node.IsFolder ? null : Node.Host;

    public string Glyph { get; }

    public BrushMedia.Brush? GlyphBrush { get; }

    public ObservableCollection<AccessItem> Children { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // An unchanged value returns early, which avoids calling the owner again when the
            // binding writes back the same state.
            if (_isChecked == value)
                return;

            // The field is not set here. The owner decides and reflects the result through
            // SetChecked, so a refused change leaves the box as it was.
            _owner.Toggle(this, value);
        }
    }

    /// <summary>Rozbalení položky ve stromu.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    /// <summary>Barevné odlišení přístupu.</summary>
    public Views.Admin.Tone Tone
    {
        get => _tone;
        set => Set(ref _tone, value);
    }

    /// <summary>Popisek položky nebo <c>null</c>.</summary>
    public string? ToolTip
    {
        get => _toolTip;
        set => Set(ref _toolTip, value);
    }

    /// <summary>Odznak vedle názvu uzlu; <c>null</c> znamená bez odznaku.</summary>
    public string? Chip
    {
        get => _chip;
        set => Set(ref _chip, value);
    }

    /// <summary>Symbol odznaku; <c>null</c> znamená bez symbolu.</summary>
    public string? ChipGlyph
    {
        get => _chipGlyph;
        set => Set(ref _chipGlyph, value);
    }

    /// <summary>Nastaví <see cref="IsChecked"/> bez volání vlastníka.</summary>
    internal void SetChecked(bool value)
    {
        // The field is written directly, bypassing the setter, so that the owner can update items
        // without re-entering Toggle.
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }
}
