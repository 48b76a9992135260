using System.Collections.ObjectModel;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.ViewModels.Main;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.ViewModels;

/// <summary>The calendar mark of a node with planned work today or now.</summary>
public sealed record CalendarWorkBadge(string Text, string ToolTip, Brush Foreground, Brush Background, bool IsNow);

/// <summary>
/// One row of the connection tree: a node (or the station bound to it) with its look, badges and
/// the tree state the view binds to. The parent row is found through the owner by the node's
/// effective parent.
/// </summary>
public sealed class TreeNodeItem(ConnectionNode node, NodeTree tree, MainViewModel owner, int level,
    (string Kind, int ActivePulse) group, Brush? headerBrush, int rank) : ObservableObject
{
    private string _name = node.Name;
    private string _editText = "";
    private string _glyph = "";
    private Brush? _iconBrush;
    private string? _toolTip;
    private bool _isExpanded, _isSelected, _isEditing, _isActive, _isDimmed, _hasNotes, _isFavorite, _concurrency, _isDropTarget;
    private bool? _reachable;
    private string? _reachableNote, _presenceText, _tunnelText;
    private List<PresencePerson>? _presencePeople;
    private Brush? _tunnelBrush;
    private CalendarWorkBadge? _workBadge;
    private TreeBadge? _diskBadge, _inventoryBadge, _credentialBadge, _backupBadge;
    private StationInfo? _station;

    public ConnectionNode Node { get; } = node;
    public int Level { get; } = level;
    public string GroupKind { get; } = group.Kind;
    public int ActivePulse { get; } = group.ActivePulse;
    public Brush? HeaderBrush { get; } = headerBrush;
    public int Rank { get; } = rank;
    public ObservableCollection<TreeNodeItem> Children { get; } = [];

    /// <summary>The station's id for a station row, otherwise the node's.</summary>
    public string Id => _station?.Id ?? Node.Id;
    public TreeNodeItem? Parent => owner.ItemOf(tree.EffectiveParentId(Node));
    /// <summary>The client a free-station node belongs to, whose stations it may show.</summary>
    public string? StationClientId => Node.Settings.Protocol == ConnectionProtocol.FreeStation ? tree.ClientOf(Node)?.Id : null;
    public StationInfo? Station => _station;
    public bool IsStation => _station is not null;

    public void RebindStation(StationInfo? station)
    {
        _station = station;
        OnPropertyChanged(nameof(Station));
        OnPropertyChanged(nameof(IsStation));
        OnPropertyChanged(nameof(Id));
    }

    public string Name { get => _name; set => Set(ref _name, value); }
    public string EditText { get => _editText; set => Set(ref _editText, value); }
    public string Glyph { get => _glyph; set => Set(ref _glyph, value); }
    public Brush? IconBrush { get => _iconBrush; set => Set(ref _iconBrush, value); }
    public string? ToolTip { get => _toolTip; set => Set(ref _toolTip, value); }
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    public bool IsDimmed { get => _isDimmed; set => Set(ref _isDimmed, value); }
    public bool HasNotes { get => _hasNotes; set => Set(ref _hasNotes, value); }
    public bool IsFavorite { get => _isFavorite; set => Set(ref _isFavorite, value); }
    /// <summary>Someone else works on the same target.</summary>
    public bool Concurrency { get => _concurrency; set => Set(ref _concurrency, value); }
    public bool IsDropTarget { get => _isDropTarget; set => Set(ref _isDropTarget, value); }
    public bool? Reachable { get => _reachable; set => Set(ref _reachable, value); }
    public string? ReachableNote { get => _reachableNote; set => Set(ref _reachableNote, value); }
    public List<PresencePerson>? PresencePeople { get => _presencePeople; set => Set(ref _presencePeople, value); }
    public string? PresenceText { get => _presenceText; set => Set(ref _presenceText, value); }
    public string? TunnelText { get => _tunnelText; set => Set(ref _tunnelText, value); }
    public Brush? TunnelBrush { get => _tunnelBrush; set => Set(ref _tunnelBrush, value); }
    public CalendarWorkBadge? WorkBadge { get => _workBadge; set => Set(ref _workBadge, value); }
    public TreeBadge? DiskBadge { get => _diskBadge; set => Set(ref _diskBadge, value); }
    public TreeBadge? InventoryBadge { get => _inventoryBadge; set => Set(ref _inventoryBadge, value); }
    public TreeBadge? CredentialBadge { get => _credentialBadge; set => Set(ref _credentialBadge, value); }
    public TreeBadge? BackupBadge { get => _backupBadge; set => Set(ref _backupBadge, value); }
}
