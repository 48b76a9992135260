/*
 * Keeps a lowercase search string for each station, built once in the constructor, and filters and
 * sorts those entries into display rows whenever Query changes. Filter also refreshes the
 * selection, the count text and the empty-state message together. Move, Accept and Cancel act on
 * the current rows and SelectedIndex. A shared _closing flag makes sure the window is asked to
 * close at most once.
 */
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Common;

/// <summary>
/// Jump to any station by typing a few characters of its path, host or notes. Every typed word must match somewhere in that text.
/// It filters and ranks: favorites first, then recently opened stations, then the rest by path.
/// </summary>
public sealed class QuickConnectViewModel : WindowViewModel
{
    public QuickConnectViewModel(IEnumerable<(ConnectionNode Node, string Path)> items, IEnumerable<string> favorites, List<string> recent)
    {
        _favorites = favorites.ToHashSet();
        _recent = recent;
        // Path, host and notes are joined and lowercased once here, so Filter's Contains checks
        // against lowercased tokens ignore case. A null host or notes value adds an empty string.
        _items = items.Select(i => (i.Node, i.Path, (i.Path + " " + i.Node.Host + " " + i.Node.Notes).ToLowerInvariant())).ToList();
        // The row argument is ignored, so the command opens whatever SelectedIndex points to, as a
        // non-external open.
        OpenCommand = new RelayCommand<Row>(_ => Accept(false));
        Filter();
    }

    public ConnectionNode? Selected { get; private set; }
    public bool External { get; private set; }
    public bool ShowInTree { get; private set; }

    public string Query
    {
        get => _query;
        // A null value becomes an empty string, and Filter runs only when Set reports a change.
        set { if (Set(ref _query, value ?? "")) Filter(); }
    }

    public IReadOnlyList<Row> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set => Set(ref _selectedIndex, value);
    }

    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    public bool IsEmpty => _rows.Count == 0;

    public string EmptyDescription
    {
        get => _emptyDescription;
        private set => Set(ref _emptyDescription, value);
    }

    public ICommand OpenCommand { get; }

    private void Filter()
    {
        var tokens = _query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Maps each id to its first position in _recent, so duplicates keep their earliest rank.
        // For example, ["a","b","a"] gives a:0 and b:1.
        var recentRank = _recent
            .Select((id, i) => (id, i))
            .GroupBy(x => x.id)
            .ToDictionary(g => g.Key, g => g.First().i);
        // An empty query gives no tokens, so All is true and every item matches.
        var matched = _items.Where(i => tokens.All(t => i.Search.Contains(t))).ToList();
        var rows = matched
            .OrderBy(i => _favorites.Contains(i.Node.Id) ? 0 : 1)
            .ThenBy(i => recentRank.GetValueOrDefault(i.Node.Id, 999))
            .ThenBy(i => i.Path, StringComparer.CurrentCultureIgnoreCase)
            .Take(200)
            .Select(i =>
            {
                var favorite = _favorites.Contains(i.Node.Id);
                // A favorite never also gets the recent tag, so each row shows at most one tag.
                var recent = !favorite && recentRank.ContainsKey(i.Node.Id);
                // The parent is the path without its last segment. For example, "A / B / C"
                // becomes "A / B" and is displayed as "A  ›  B".
                var parent = i.Path.Contains(" / ") ? i.Path[..i.Path.LastIndexOf(" / ", StringComparison.Ordinal)] : "";
                var (glyph, brush) = NodeVisuals.For(i.Node);
                // Solid brushes are copied at alpha 36 of 255 for a faint chip. Other brushes are
                // reused as they are.
                var chipBrush = brush is SolidColorBrush sb
                    ? new SolidColorBrush(Color.FromArgb(36, sb.Color.R, sb.Color.G, sb.Color.B))
                    : (Brush)brush;
                chipBrush.Freeze();
                return new Row(i.Node, i.Node.Name, parent.Replace(" / ", "  ›  "), i.Node.Host ?? "", glyph, brush, chipBrush,
                    favorite ? L.T("main.palette.tagFavorite") : recent ? L.T("main.palette.tagRecent") : null,
                    favorite ? "\uE735" : "\uE823");
            }).ToList();
        Rows = rows;
        // IsEmpty is computed from _rows, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
        SelectedIndex = rows.Count > 0 ? 0 : -1;
        CountText = matched.Count > rows.Count
            ? L.F("main.quickConnect.countOf", ("shown", rows.Count), ("total", matched.Count))
            : L.N("main.quickConnect.count", rows.Count);
        EmptyDescription = _items.Count == 0 ? L.T("main.quickConnect.emptyTree") : L.F("main.quickConnect.noMatch", ("query", _query.Trim()));
    }

    public bool Move(int delta)
    {
        if (_rows.Count == 0) return false;
        // The index is clamped to the row range. For example, index 0 with a delta of -1 stays at
        // 0.
        SelectedIndex = Math.Clamp(_selectedIndex + delta, 0, _rows.Count - 1);
        return true;
    }

    public void Accept(bool external, bool showInTree = false)
    {
        // The _closing check stops a second close request after Accept, Cancel or CanClose has
        // already run.
        if (_selectedIndex < 0 || _selectedIndex >= _rows.Count || _closing) return;
        Selected = _rows[_selectedIndex].Node;
        External = external;
        ShowInTree = showInTree;
        _closing = true;
        RequestClose(true);
    }

    public void Cancel()
    {
        if (_closing) return;
        _closing = true;
        RequestClose(false);
    }

    /// <summary>
    /// Marking _closing here makes any later Accept or Cancel do nothing while the window closes.
    /// </summary>
    public override bool CanClose() { _closing = true; return true; }

    private readonly List<(ConnectionNode Node, string Path, string Search)> _items;
    private readonly HashSet<string> _favorites;
    private readonly List<string> _recent;
    private bool _closing;
    private string _query = "";
    private IReadOnlyList<Row> _rows = Array.Empty<Row>();
    private int _selectedIndex = -1;
    private string _countText = "";
    private string _emptyDescription = "";

    public sealed record Row(ConnectionNode Node, string Name, string Parent, string Host, string Glyph, Brush Brush, Brush ChipBrush, string? Tag, string TagGlyph);
}
