/*
 * Models one node of the tree-layout editor. Its Id, Parent and Children collection are fixed at
 * construction, so a node keeps its place in the tree for its whole life. The editable state
 * (name, expansion, selection, inline edit, change and cut marks, drop state) sits in backing
 * fields and is written through Set, so bound views see each change.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Main;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>An item of the tree-layout editor.</summary>
public sealed class LayoutItem : ObservableObject
{
    private string _name;
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isEditing;
    private string _editText;
    private bool _isChanged;
    private bool _isCut;
    private LayoutDrop _drop;

    public LayoutItem(string id, LayoutItem? parent)
    {
        // Name and EditText start as empty strings rather than null, so bindings and comparisons
        // always get a string.
        _name = "";
        _editText = "";
        Id = id;
        Parent = parent;
        Children = new ObservableCollection<LayoutItem>();
        Glyph = "";
    }

    public string Id { get; }
    public LayoutItem? Parent { get; }
    public ObservableCollection<LayoutItem> Children { get; }

    public string Name { get => _name; set => Set(ref _name, value); }
    /// <summary>
    /// Glyph, IconBrush, IsFolder and CanMove have init-only setters and raise no change notice, so
    /// they can only be given in an object initializer when the item is built.
    /// </summary>
    public string Glyph { get; init; }
    public Brush? IconBrush { get; init; }
    public bool IsFolder { get; init; }

    public bool CanMove { get; init; }
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>Inline rename editor.</summary>
    public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
    public string EditText { get => _editText; set => Set(ref _editText, value); }

    public bool IsChanged { get => _isChanged; set => Set(ref _isChanged, value); }
    public bool IsCut { get => _isCut; set => Set(ref _isCut, value); }
    public LayoutDrop Drop { get => _drop; set => Set(ref _drop, value); }
}
