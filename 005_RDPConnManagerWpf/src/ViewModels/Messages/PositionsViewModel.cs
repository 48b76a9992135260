/*
 * Builds editable rows from the given positions and counts, from an optional user list, how many
 * users hold each position id, so rows can show that count and deletion can warn. Add, rename,
 * delete, move and sort change only the in-memory Rows collection. Nothing reaches the caller
 * until Save copies the rows, in their current order, into Result and closes the dialog with a
 * positive result. New rows get a fresh GUID id and renamed rows keep theirs. Command states
 * depend on the selection, so the steps that change selection or order call RelayCommand.Refresh.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>Edits the company's list of positions: add, rename, reorder, delete.</summary>
public sealed class PositionsViewModel : WindowViewModel
{
    private static string WindowTitle => L.T("main.positions.title");

    /// <summary>
    /// Ids that no user holds are absent, so GetValueOrDefault returns 0 for them.
    /// </summary>
    private readonly Dictionary<string, int> _usage;

    private string _newName = "";
    private Row? _selected;
    private string _errorText = "";

    public PositionsViewModel(
        List<Position> current,
        IEnumerable<AppUser>? users = null)
    {
        // How many users sit at each position, so the confirmation can name that count.
        _usage = (users ?? [])
            .Where(u => !string.IsNullOrEmpty(u.PositionId))
            .GroupBy(u => u.PositionId!)
            .ToDictionary(g => g.Key, g => g.Count());

        // Rows keep the caller's order until the user moves or sorts them.
        foreach (var position in current)
            Rows.Add(NewRow(position.Id, position.Name));

        AddCommand = new RelayCommand(AddNew);
        RenameCommand = new RelayCommand(Rename, () => _selected != null);
        DeleteCommand = new RelayCommand(DeleteSelected, () => _selected != null);
        // With no selection Index is -1, so Up is disabled; Down needs a selected row that is not
        // the last.
        UpCommand = new RelayCommand(() => Move(-1), () => Index > 0);
        DownCommand = new RelayCommand(() => Move(1), () => Index >= 0 && Index < Rows.Count - 1);
        SortCommand = new RelayCommand(Sort);
        SaveCommand = new RelayCommand(Save);
    }

    public ObservableCollection<Row> Rows { get; } = new();

    /// <summary>The list the caller stores. Filled when the dialog closes positively.</summary>
    public List<Position> Result { get; private set; } = new();

    /// <summary>
    /// Fires when the list should scroll to a row, so moved and added rows stay visible on long
    /// lists.
    /// </summary>
    public event Action<Row>? ScrollIntoViewRequested;

    /// <inheritdoc />
    public override void OnLoaded()
    {
        // Selecting the first row at once enables rename, delete and moving without a click.
        if (Rows.Count > 0)
            Selected = Rows[0];
    }

    public Row? Selected
    {
        get => _selected;
        set
        {
            // Set returns false when the value is unchanged, so commands are refreshed only on a
            // real change.
            if (!Set(ref _selected, value)) return;
            RelayCommand.Refresh();
        }
    }

    public string NewName { get => _newName; set => Set(ref _newName, value); }
    public string ErrorText { get => _errorText; private set => Set(ref _errorText, value); }

    public ICommand AddCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand DownCommand { get; }
    public ICommand SortCommand { get; }
    public ICommand SaveCommand { get; }

    private int Index => _selected is null ? -1 : Rows.IndexOf(_selected);

    private Row NewRow(string id, string name)
    {
        var users = _usage.GetValueOrDefault(id);
        // Positions without users show an en dash instead of 0.
        return new Row(id, name, users > 0 ? users.ToString() : "–");
    }

    /// <summary>Returns the reason the name won't do, or null if it's fine.</summary>
    private string? Validate(string name, Row? self)
    {
        // The checks run in order: empty, then over 100 characters, then a case-insensitive
        // duplicate. The row being renamed is skipped, so renaming "Sales" to "sales" passes,
        // while adding "sales" next to "Sales" fails.
        if (name.Length == 0)
            return L.T("main.positions.nameRequired");
        if (name.Length > 100)
            return L.T("main.positions.nameTooLong");
        if (Rows.Any(r => !ReferenceEquals(r, self) &&
                          r.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)))
            return L.F("main.positions.duplicate", ("name", name));

        return null;
    }

    private void AddNew()
    {
        // Trimming first makes a whitespace-only name count as empty.
        var name = _newName.Trim();
        ErrorText = Validate(name, null) ?? "";
        if (ErrorText.Length > 0) return;

        // A fresh GUID is never in _usage, so the new row shows the dash.
        var row = NewRow(Guid.NewGuid().ToString(), name);
        Rows.Add(row);
        Selected = row;
        ScrollIntoViewRequested?.Invoke(row);
        NewName = "";
        ErrorText = "";
        RelayCommand.Refresh();
    }

    /// <summary>Renames the selected row after asking for the new name.</summary>
    private void Rename()
    {
        if (_selected is not { } row) return;

        var renamed = Dialogs.Prompt(
            L.T("main.positions.renameTitle"), L.T("main.positions.renamePrompt"), multiline: false, initial: row.Name)?.Trim();
        // A null result from the prompt leaves the row unchanged.
        if (renamed is null) return;

        ErrorText = Validate(renamed, row) ?? "";

        if (ErrorText.Length != 0) return;
        row.Name = renamed;
        ErrorText = "";
    }

    private void DeleteSelected()
    {
        if (_selected is not { } row) return;

        var users = _usage.GetValueOrDefault(row.Id);
        // A confirmation is asked only when users hold the position; unused positions are removed
        // straight away.
        if (users > 0 && !Dialogs.Ask(
                L.N("main.positions.deleteQuestion", users, ("name", row.Name)),
                WindowTitle, destructive: false, DialogKind.Warning))
            return;

        var index = Rows.IndexOf(row);
        Rows.Remove(row);

        // Selects the row that took the removed row's place, or the new last row. Example: three
        // rows, deleting index 2 leaves two, and Min(2, 1) selects index 1.
        Selected = Rows.Count > 0 ? Rows[Math.Min(index, Rows.Count - 1)] : null;
        RelayCommand.Refresh();
    }

    private void Move(int delta)
    {
        if (_selected is not { } row) return;

        var index = Rows.IndexOf(row);
        var target = index + delta;
        if (target < 0 || target >= Rows.Count) return;

        Rows.Move(index, target);
        // The field already holds the same row, so Set would report no change. The notice is
        // raised by hand so bindings re-read the selection after the move.
        _selected = row;

        OnPropertyChanged(nameof(Selected));

        ScrollIntoViewRequested?.Invoke(row);
        RelayCommand.Refresh();
    }

    private void Sort()
    {
        // OrderBy is stable, so names equal apart from case keep their relative order, and the
        // same row objects come back, so the selection still points at one of them.
        var ordered = Rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        Rows.Clear();
        foreach (var row in ordered) Rows.Add(row);
        RelayCommand.Refresh();
    }

    /// <summary>Guard against saving an unreasonably long list.</summary>
    private const int MaxPositions = 200;

    private void Save()
    {
        // The limit is checked only on save; editing can go past it.
        if (Rows.Count > MaxPositions)
        {
            ErrorText = L.T("main.positions.tooMany");
            return;
        }

        // Result follows the current row order, with each row's id and possibly renamed name.
        Result = Rows.Select(r => new Position { Id = r.Id, Name = r.Name }).ToList();
        RequestClose(true);
    }

    /// <summary>One row in the list; the name can change through a rename.</summary>
    public sealed class Row(string id, string name, string count) : ObservableObject
    {
        /// <summary>
        /// Id and Count are fixed at construction. Only Name changes, and its change notice lets
        /// the list show a rename.
        /// </summary>
        private string _name = name;

        public string Id { get; } = id;
        public string Name { get => _name; set => Set(ref _name, value); }
        public string Count { get; } = count;
    }
}
