using System.Windows.Media;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Одна строка списка избранного — либо группа (заголовок), либо сохранёнка.
/// Одна модель на оба вида, потому что они рисуются одной карточкой.
/// </summary>
public sealed class FavoriteRow : ObservableObject
{
    private FavoriteRow(bool isGroup, string id, string? groupId)
    {
        IsGroup = isGroup;
        Id = id;
        GroupId = groupId;
    }

    /// <summary>Строка-заголовок группы.</summary>
    public static FavoriteRow ForGroup(string groupId) => new(true, groupId, groupId);

    /// <summary>Строка-сохранёнка. <paramref name="groupId"/> пусто — лежит в корне.</summary>
    public static FavoriteRow ForItem(string nodeId, string? groupId) => new(false, nodeId, groupId);

    public bool IsGroup { get; }
    public bool IsItem => !IsGroup;

    /// <summary>Для группы — её id, для сохранёнки — id узла.</summary>
    public string Id { get; }

    /// <summary>Группа, в которой лежит строка; для группы — она сама.</summary>
    public string? GroupId { get; }

    /// <summary>Лежит ли сохранёнка в какой-нибудь группе.</summary>
    public bool InGroup => IsItem && GroupId != null;

    /// <summary>Уникален в списке и одинаков для одной и той же строки при перестроении —
    /// по нему ведём выделение, иначе после каждого обновления список мигал бы.</summary>
    public string Key => (IsGroup ? "g:" : "n:") + Id + "@" + GroupId;

    /// <summary>Узел сохранёнки; пуст у строки-группы.</summary>
    public ConnectionNode? Node { get; set; }

    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }

    private string? _detail;
    public string? Detail
    {
        get => _detail;
        // Empty is stored as null, so "" and null count as the same value. HasDetail is raised
        // only on a real change.
        set { if (Set(ref _detail, string.IsNullOrEmpty(value) ? null : value)) OnPropertyChanged(nameof(HasDetail)); }
    }
    public bool HasDetail => !string.IsNullOrEmpty(_detail);

    private string _glyph = "";
    /// <summary>Иконка-глиф строки.</summary>
    public string Glyph { get => _glyph; set => Set(ref _glyph, value); }

    private Brush _iconBrush = Brushes.Gray;
    public Brush IconBrush { get => _iconBrush; set => Set(ref _iconBrush, value); }

    private bool _isActive;
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    private bool _isDimmed;
    public bool IsDimmed { get => _isDimmed; set => Set(ref _isDimmed, value); }

    private string? _shortcutText;
    public string? ShortcutText { get => _shortcutText; set => Set(ref _shortcutText, value); }

    private string? _toolTip;
    /// <summary>
    /// Empty text is stored as null, so the view gets no tooltip rather than a blank one.
    /// </summary>
    public string? ToolTip { get => _toolTip; set => Set(ref _toolTip, string.IsNullOrEmpty(value) ? null : value); }

    private int _count;
    /// <summary>Сколько сохранёнок в группе — рядом с именем, только для групп.</summary>
    public int Count { get => _count; set => Set(ref _count, value); }

    private bool _isCollapsed;
    /// <summary>Только у группы: свёрнутые сохранёнки скрыты.</summary>
    public bool IsCollapsed
    {
        get => _isCollapsed;
        // ChevronGlyph is derived from this flag, so it must be re-raised together with it.
        set { if (Set(ref _isCollapsed, value)) OnPropertyChanged(nameof(ChevronGlyph)); }
    }

    /// <summary>Шеврон группы: вниз — развёрнута, вправо — свёрнута.</summary>
    public string ChevronGlyph => !_isCollapsed ? "\uE70D" : "\uE76C";

    private FavoriteDropPosition _drop;
    /// <summary>Где сейчас идёт перетаскивание относительно строки — линия или обводка.</summary>
    public FavoriteDropPosition Drop { get => _drop; set => Set(ref _drop, value); }
}
