/*
 * Backs a history window for one element. Entries come from the supplied load delegate, are
 * numbered per element and are turned into list rows. The selected entry's decoded fields are
 * compared with the nearest earlier entry of the same element to build the preview blocks.
 * Changing the selection or OnlyChanges rebuilds the preview through ShowSelected. RestoreCommand
 * asks for confirmation, restores through the store, writes an audit record, keeps the result in
 * Restored and reloads the list.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>History window of an element — compares the chosen version with the previous one and can show only changed fields.</summary>
public sealed class HistoryViewModel : WindowViewModel
{
    private readonly DatabaseSession _db;
    /// <summary>
    /// Called on every Reload, so the list is re-read after a restore.
    /// </summary>
    private readonly Func<List<HistoryEntry>> _load;
    /// <summary>
    /// Decides per entry whether RestoreCommand is enabled.
    /// </summary>
    private readonly Func<HistoryEntry, bool> _canRestore;

    /// <summary>
    /// Full loaded list, used both to build rows and to find the previous version in ShowSelected.
    /// </summary>
    private List<HistoryEntry> _entries = [];
    private IReadOnlyList<Row> _rows = [];
    private Row? _selectedRow;
    /// <summary>
    /// Starts as true, so the first preview shows only changed fields.
    /// </summary>
    private bool _onlyChanges = true;
    private bool _isEmpty;
    private string _entryTitle = "";
    private string _compareText = "";
    private IReadOnlyList<PreviewBlock> _preview = [];

    public InfoBarState Info { get; } = new();

    public HistoryViewModel(DatabaseSession db, string title, Func<List<HistoryEntry>> load,
        Func<HistoryEntry, bool> canRestore)
    {
        _db = db;
        _load = load;
        _canRestore = canRestore;

        Subtitle = title;
        WindowTitle = L.F("reports.history.windowTitle", ("title", title));
        // With no selection, CanExecute is false and the delegate is not called.
        RestoreCommand = new RelayCommand(Restore, () => Selected != null && _canRestore(Selected));
        // Runs last, after every field and command is assigned, because it selects the first row
        // and builds its preview at once.
        Reload();
    }

    /// <summary>Copy of the restored element when the user confirmed a restore.</summary>
    public object? Restored { get; private set; }

    public string WindowTitle { get; }
    public string Subtitle { get; }

    public IReadOnlyList<Row> Rows { get => _rows; private set => Set(ref _rows, value); }

    /// <summary>Selected row in the version list.</summary>
    public Row? SelectedRow
    {
        get => _selectedRow;
        set => SetSelectedRow(value);
    }

    private void SetSelectedRow(Row? value)
    {
        // The property name is passed explicitly because this runs in a separate method rather
        // than in the property setter. The preview is rebuilt only when Set reports a change.
        if (Set(ref _selectedRow, value, nameof(SelectedRow))) ShowSelected();
    }

    /// <summary>Whether the preview shows only changed fields or the full saved state.</summary>
    public bool OnlyChanges { get => _onlyChanges; set { if (Set(ref _onlyChanges, value)) ShowSelected(); } }

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }
    public string EntryTitle { get => _entryTitle; private set => Set(ref _entryTitle, value); }
    public string CompareText { get => _compareText; private set => Set(ref _compareText, value); }
    public IReadOnlyList<PreviewBlock> Preview { get => _preview; private set => Set(ref _preview, value); }

    public ICommand RestoreCommand { get; }

    /// <summary>
    /// Null whenever no row is selected.
    /// </summary>
    private HistoryEntry? Selected => _selectedRow?.Entry;

    /// <summary>
    /// One version row in the list:
    /// version number, date, author, change type, the element, a short summary and severity.
    /// </summary>
    public sealed record Row(
        HistoryEntry Entry, string Version, string When, string Who,
        string Action, string Element, string Summary, int Level);

    /// <summary>
    /// Block in the preview — a field label, its value, a single diff line or a note.
    /// </summary>
    public sealed record PreviewBlock(BlockKind Kind, string? Text, bool Changed = false,
        LineDiff.Kind Line = LineDiff.Kind.Same);

    /// <summary>Preview block role: field label, value, diff line or a note.</summary>
    public enum BlockKind { Label, Value, Line, Note }

    private void Reload()
    {
        // On a load failure the entries are cleared and the error is shown. The method returns
        // early, so Rows and SelectedRow keep their earlier values.
        try { _entries = _load(); }
        catch (Exception ex)
        {
            _entries = [];
            Info.Show(Controls.InfoBarSeverity.Error, L.T("reports.history.loadFailed"), ex.Message);
            IsEmpty = true;
            return;
        }

        // Versions are numbered per (EntityType, EntityId) in ascending Id order. For example,
        // entries of one item with Ids 40, 12 and 25 become v3, v1 and v2, while the rows keep the
        // load order.
        var numbers = new Dictionary<HistoryEntry, int>();
        foreach (var group in _entries.GroupBy(e => (e.EntityType, e.EntityId)))
        {
            var n = 0;
            foreach (var entry in group.OrderBy(e => e.Id))
                numbers[entry] = ++n;
        }

        // Level is 3 for create, 2 for delete, 1 for restore, 4 for conflict and 0 for any other
        // action.
        var rows = _entries.Select(entry => new Row(
            entry,
            "v" + numbers[entry],
            entry.ChangedAtLocal.ToString("yyyy-MM-dd HH:mm"),
            entry.ChangedBy ?? "",
            entry.ActionName,
            entry.EntityType switch
            {
                "item" => L.F("reports.history.itemPrefix", ("title", entry.Title)),
                "credential" => L.F("reports.history.credentialPrefix", ("title", entry.Title)),
                _ => entry.Title ?? ""
            },
            entry.Summary ?? "",
            entry.Action switch
            {
                "delete" => 2,
                "restore" => 1,
                "create" => 3,
                "conflict" => 4,
                _ => 0
            })).ToList();

        Rows = rows;
        IsEmpty = rows.Count == 0;
        // The first row in load order is selected, which triggers ShowSelected.
        if (rows.Count > 0) SelectedRow = rows[0];
        else
        {
            // If SelectedRow is already null, Set reports no change and ShowSelected does not run,
            // so the preview fields are cleared here directly.
            SelectedRow = null;
            Preview = [];
            EntryTitle = L.T("reports.history.noVersions");
            CompareText = "";
        }
    }

    private void ShowSelected()
    {
        var entry = Selected;
        if (entry == null)
        {
            Preview = [];
            EntryTitle = L.T("reports.history.selectVersion");
            CompareText = "";
            return;
        }

        var onlyChanges = _onlyChanges;

        // Preview is compared to the previous version of the same element (one step back).
        var prev = _entries.Where(e => e.EntityType == entry.EntityType && e.EntityId == entry.EntityId && e.Id < entry.Id)
            .MaxBy(e => e.Id);

        // Fields are matched by label. Each entity type produces its labels in a fixed order, so
        // both lists line up.
        var current = Fields(entry);
        var previous = prev == null ? null : Fields(prev);

        EntryTitle = $"{entry.ActionName} – {entry.ChangedAtLocal:yyyy-MM-dd HH:mm:ss}"
                     + (string.IsNullOrEmpty(entry.ChangedBy) ? "" : ", " + entry.ChangedBy);
        CompareText = prev == null
            ? L.T("reports.history.firstVersion")
            : L.F("reports.history.comparedWith",
                ("date", prev.ChangedAtLocal.ToString("yyyy-MM-dd HH:mm")), ("who", prev.ChangedBy));

        var list = new List<PreviewBlock>();
        var shown = 0;
        foreach (var (label, value) in current)
        {
            // When previous has no such label, FirstOrDefault yields a default tuple, so oldValue
            // is null.
            var oldValue = previous?.FirstOrDefault(f => f.Label == label).Value;
            // Values are compared after Clean, so "abc\r\n" and "abc" both become "abc" and count
            // as unchanged. Without a previous version, changed is false for every field, so the
            // first version always shows all fields as plain values.
            var changed = previous != null && !string.Equals(Clean(oldValue), Clean(value), StringComparison.Ordinal);
            if (onlyChanges && previous != null && !changed) continue;

            list.Add(new PreviewBlock(BlockKind.Label, label, changed));
            shown++;
            if (!changed)
            {
                // An empty value is stored as null text.
                list.Add(new PreviewBlock(BlockKind.Value, string.IsNullOrEmpty(value) ? null : Clean(value)));
                continue;
            }

            // A changed field expands into diff lines. A missing side is passed as an empty
            // string.
            foreach (var (kind, text) in LineDiff.Compute(Clean(oldValue) ?? "", Clean(value) ?? ""))
                list.Add(new PreviewBlock(BlockKind.Line, text, false, kind));
        }

        // Shown when an earlier version exists but every field was filtered out as unchanged.
        if (onlyChanges && previous != null && shown == 0)
            list.Add(new PreviewBlock(BlockKind.Note, L.T("reports.history.noContentChanges")));

        Preview = list;
    }

    /// <summary>
    /// Whitespace-only values count as null, line endings are normalized to "\n", and trailing
    /// whitespace is removed.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.ReplaceLineEndings("\n").TrimEnd();

    /// <summary>List of human-readable element fields for the preview comparison.</summary>
    public static List<(string Label, string? Value)> Fields(HistoryEntry entry)
    {
        // The parser is chosen by EntityType: "credential", "item", or a ConnectionNode for any
        // other value. A JSON null gives an empty list, and a JsonException gives a single error
        // row; other exceptions propagate.
        var list = new List<(string Label, string? Value)>();
        try
        {
            if (entry.EntityType == "credential")
            {
                var c = JsonSerializer.Deserialize<SharedCredential>(entry.DataJson);
                if (c == null) return list;
                list.Add((L.T("reports.history.field.name"), c.Name));
                list.Add((L.T("reports.history.field.username"), c.Username));
                list.Add((L.T("reports.history.field.domain"), c.Domain));
                // Passwords are never shown, only a masked label from SecretLabel.
                list.Add((L.T("reports.history.field.password"), SecretLabel(c.PasswordEnc)));
                list.Add((L.T("reports.history.field.scope"), c.IsGlobal
                    ? L.T("reports.history.field.scopeGlobal")
                    : L.T("reports.history.field.scopeClient")));
                list.Add((L.T("reports.history.field.description"), c.Description));
                return list;
            }
            if (entry.EntityType == "item")
            {
                var i = JsonSerializer.Deserialize<ClientItem>(entry.DataJson);
                if (i == null) return list;
                list.Add((L.T("reports.history.field.category"), i.CategoryName));
                list.Add((L.T("reports.history.field.name"), i.Title));
                list.Add((L.T("reports.history.field.username"), i.Login));
                list.Add((L.T("reports.history.field.password"), SecretLabel(i.SecretEnc)));
                list.Add((L.T("reports.history.field.address"), i.Address));
                list.Add((L.T("reports.history.field.phone"), i.Phone));
                list.Add((L.T("reports.history.field.email"), i.Email));
                list.Add((L.T("reports.history.field.validUntil"), i.ValidUntil));
                list.Add((L.T("reports.history.field.description"), i.Description));
                return list;
            }
            var node = JsonSerializer.Deserialize<ConnectionNode>(entry.DataJson);
            if (node == null) return list;
            list.Add((L.T("reports.history.field.name"), node.Name));
            list.Add((L.T("reports.history.field.type"), node.Kind switch
            {
                NodeKind.Folder => L.T("reports.history.field.typeFolder"),
                NodeKind.Client => L.T("reports.history.field.typeClient"),
                _ => L.T("reports.history.field.typeConnection")
            }));
            // Host and port are listed only for entries that are not folders.
            if (!node.IsFolder)
            {
                list.Add((L.T("reports.history.field.host"), node.Host));
                list.Add((L.T("reports.history.field.port"), node.Port.ToString()));
            }
            list.Add((L.T("reports.history.field.user"), node.Username));
            list.Add((L.T("reports.history.field.domain"), node.Domain));
            list.Add((L.T("reports.history.field.password"), SecretLabel(node.PasswordEnc)));
            if (!node.IsFolder)
            {
                // Inheritance is shown as a localized yes/no so the comparison works on text.
                list.Add((L.T("reports.history.field.inheritCredentials"),
                    node.InheritCredentials ? L.T("common.yes") : L.T("common.no")));
                // Settings are read and re-serialized through RdpSettings before comparison. The
                // Replace adds a space after each comma that comes before a quote.
                list.Add((L.T("reports.history.field.rdpSettings"), RdpSettings.FromJson(node.SettingsJson).ToJson().Replace(",\"", ", \"")));
            }
            // Client entries append the client's own field list.
            if (node.IsClient) list.AddRange(node.Client!.Fields());
            list.Add((L.T("reports.history.field.notes"), node.Notes));
        }
        catch (JsonException)
        {
            list.Add((L.T("common.error"), L.T("reports.history.unreadable")));
        }
        return list;
    }

    /// <summary>
    /// Returns null for an empty value. Otherwise the text is masked, with the first four hex
    /// characters of the SHA-256 of the encrypted string attached. A change in the stored
    /// ciphertext therefore shows up as a different tag without revealing the secret.
    /// </summary>
    private static string? SecretLabel(string? enc) =>
        string.IsNullOrEmpty(enc)
            ? null
            : "•••••• (#" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(enc))).Substring(0, 4) + ")";

    private void Restore()
    {
        var entry = Selected;
        // The command can still run with no selection, so this check stays.
        if (entry == null) return;
        // A deleted entry gets a message without a date; other entries name the version's date.
        var message = entry.Action == "delete"
            ? L.F("reports.history.restoreDeleted", ("title", entry.Title))
            : L.F("reports.history.restoreVersion", ("title", entry.Title),
                ("date", entry.ChangedAtLocal.ToString("yyyy-MM-dd HH:mm")));
        // Nothing happens if the user declines.
        if (!Dialogs.Ask(message, WindowTitle)) return;
        try
        {
            // Restored is set before the audit call. If Audit throws, Restored stays set, the
            // error is shown and the list is not reloaded.
            Restored = _db.Store.Restore(entry);
            // An element id goes into the audit record only for "node" entries.
            _db.Audit("history.restore", entry.EntityType == "node" ? entry.EntityId : null,
                $"{entry.Title}: wersja z {entry.ChangedAtLocal:yyyy-MM-dd HH:mm}");
            // Reloading re-reads history, which now includes the restore, and selects the first
            // row again.
            Reload();
        }
        catch (Exception ex) { Info.Show(Controls.InfoBarSeverity.Error, L.T("reports.history.restoreFailed"), ex.Message); }
    }
}
