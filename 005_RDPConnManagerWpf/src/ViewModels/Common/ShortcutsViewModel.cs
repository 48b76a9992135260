/*
 * Backs the keyboard shortcuts window: it holds the list of key combinations with localized action
 * text, sorts them into titled groups, filters them by the search text and lays the groups that
 * still have rows out in one or two columns. Build recomputes everything from scratch. It runs
 * once in the constructor and again whenever Filter or IsNarrow changes, and it publishes Columns,
 * ColumnCount, IsEmpty and EmptyDescription. Each key string is split into keycap objects for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RDPConnManager.Wpf.ViewModels.Common;

public sealed class ShortcutsViewModel : WindowViewModel
{
	/// <summary>
	/// Expression-bodied, so every read builds a fresh array and calls L.T again; the Keys strings
	/// must match GroupDefs entries exactly, because grouping compares them by string equality.
	/// </summary>
	public static (string Keys, string Action)[] ShortcutList => [
		("Ctrl + F", L.T("main.shortcuts.action.searchTree")),
		("Ctrl + P", L.T("main.shortcuts.action.quickConnect")),
		("Ctrl + E / Ctrl + K", L.T("main.shortcuts.action.searchEverywhere")),
		("Enter / Shift + Enter", L.T("main.shortcuts.action.connect")),
		("Ctrl + Alt + K", L.T("main.shortcuts.action.newClient")),
		("Ctrl + N", L.T("main.shortcuts.action.newConnection")),
		("Ctrl + Shift + N", L.T("main.shortcuts.action.newFolder")),
		("Ctrl + D", L.T("main.shortcuts.action.duplicate")),
		("F2 / Del", L.T("main.shortcuts.action.renameDelete")),
		("Ctrl + L", L.T("main.shortcuts.action.clientCard")),
		("Ctrl + M", L.T("main.shortcuts.action.notes")),
		("Ctrl + H", L.T("main.shortcuts.action.history")),
		("Ctrl + S", L.T("main.shortcuts.action.saveCard")),
		("Ctrl + W", L.T("main.shortcuts.action.closeTab")),
		("Ctrl + Tab / Ctrl + Shift + Tab", L.T("main.shortcuts.action.nextTab")),
		("F11", L.T("main.shortcuts.action.fullScreen")),
		("Ctrl + Shift + M", L.T("main.shortcuts.action.monitor")),
		("Ctrl + Shift + V", L.T("main.shortcuts.action.tunnels")),
		("Ctrl + Shift + R", L.T("main.shortcuts.action.workReport")),
		("Ctrl + Shift + T", L.T("main.shortcuts.action.expiring")),
		("Ctrl + Shift + P", L.T("main.shortcuts.action.manager")),
		("Ctrl + Shift + U", L.T("main.shortcuts.action.users")),
		("Ctrl + Shift + G", L.T("main.shortcuts.action.groups")),
		("Ctrl + Shift + E", L.T("main.shortcuts.action.audit")),
		("F5", L.T("main.shortcuts.action.refresh")),
		("Ctrl + Shift + L", L.T("main.shortcuts.action.signOut")),
		("Esc", L.T("main.shortcuts.action.closeWindow")),
		("F1", L.T("main.shortcuts.action.manual")),
		("Shift + F1", L.T("main.shortcuts.action.shortcuts")),
		("Ctrl + Shift + F1", L.T("main.shortcuts.action.feedback"))
	];

	/// <summary>
	/// A group with an empty key array collects every shortcut that no other group names; here that
	/// is the account group, which receives Ctrl + Shift + L, Esc, F1, Shift + F1 and Ctrl + Shift
	/// + F1.
	/// </summary>
	private static (string Name, string Glyph, string[] Keys)[] GroupDefs => [
		(L.T("main.shortcuts.group.search"), "\uE721", ["Ctrl + F", "Ctrl + P", "Ctrl + E / Ctrl + K", "Enter / Shift + Enter", "F5"]),
		(L.T("main.shortcuts.group.tree"), "\uE8B7", ["Ctrl + Alt + K", "Ctrl + N", "Ctrl + Shift + N", "Ctrl + D", "F2 / Del", "Ctrl + L", "Ctrl + M", "Ctrl + H", "Ctrl + S"]),
		(L.T("main.shortcuts.group.tabs"), "\uE7F4", ["Ctrl + W", "Ctrl + Tab / Ctrl + Shift + Tab", "F11"]),
		(L.T("main.shortcuts.group.windows"), "\uE737", ["Ctrl + Shift + M", "Ctrl + Shift + V", "Ctrl + Shift + R", "Ctrl + Shift + T"]),
		(L.T("main.shortcuts.group.admin"), "\uEA18", ["Ctrl + Shift + P", "Ctrl + Shift + U", "Ctrl + Shift + G", "Ctrl + Shift + E"]),
		(L.T("main.shortcuts.group.account"), "\uE9CE", [])
	];

	/// <summary>
	/// Computed once at construction from the 30 list entries, so it does not follow the filter.
	/// </summary>
	public string Summary { get; } = L.N("main.shortcuts.summary", ShortcutList.Length);

	private string _filter = "";
	/// <summary>
	/// Null becomes empty, and a rebuild happens only when Set reports a change.
	/// </summary>
	public string Filter { get => _filter;
		set { if (Set(ref _filter, value ?? "")) Build(); } }

	private bool _narrow;
	public bool IsNarrow { get => _narrow;
		set { if (Set(ref _narrow, value)) Build(); } }

	private IReadOnlyList<IReadOnlyList<Group>> _columns = [];
	public IReadOnlyList<IReadOnlyList<Group>> Columns { get => _columns; private set => Set(ref _columns, value); }
	/// <summary>
	/// Derived from _columns, so Build raises its change notification itself after replacing
	/// Columns.
	/// </summary>
	public int ColumnCount => _columns.Count;

	private bool _isEmpty;
	public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

	private string _emptyDescription = "";
	public string EmptyDescription { get => _emptyDescription; private set => Set(ref _emptyDescription, value); }

	public ShortcutsViewModel()
	{
		CloseCommand = new RelayCommand(() => RequestClose());
		// Fills Columns before the view first reads them.
		Build();
	}

	public System.Windows.Input.ICommand CloseCommand { get; }

	/// <summary>Rebuilds the groups from scratch: filters rows by the search text
	/// and distributes them across the columns.</summary>
	private void Build()
	{
		var filter = _filter.Trim();
		var groups = GroupDefs;
		var list = ShortcutList;

		// Everything assigned to a group; the rest goes into the group without keys.
		var assigned = groups.SelectMany(g => g.Keys).ToHashSet();

		// Rows keep ShortcutList order, not the order of a group's Keys; a row passes when its
		// keys or its action contain the trimmed text, ignoring case under the current culture,
		// and an empty filter passes every row.
		var nonEmpty = groups.Select(g => (g.Name, g.Glyph,
				Rows: list.Where(s => g.Keys.Length == 0
					? !assigned.Contains(s.Keys)
					: g.Keys.Contains(s.Keys))
			.Where(s => filter.Length == 0
						|| s.Keys.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
						|| s.Action.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
			.ToList()))
			.Where(g => g.Rows.Count > 0)
			.ToList();

		var columnCount = _narrow ? 1 : 2;
		var columns = Enumerable.Range(0, columnCount).Select(_ => new List<Group>()).ToArray();
		var heights = new double[columnCount];

		// Greedy balancing: each group goes to the column with the smallest estimated height, 60
		// per header plus 40 per row, and IndexOf picks the leftmost on ties. Unfiltered in two
		// columns: search goes left (260), tree right (420), tabs left (440), windows right (640),
		// admin left (660), account right (900).
		foreach (var (name, glyph, rows) in nonEmpty)
		{
			var shortest = Array.IndexOf(heights, heights.Min());
			// Only the first character of the action is uppercased, using the app culture; IsFirst
			// marks row 0 of each group.
			columns[shortest].Add(new Group(name, glyph, [.. rows.Select((s, i) => new Row(
				L.Culture.TextInfo.ToUpper(s.Action[0]) + s.Action[1..], Keycaps(s.Keys), i == 0))]));
			heights[shortest] += 60 + (rows.Count * 40);
		}

		Columns = columns;
		OnPropertyChanged(nameof(ColumnCount));

		IsEmpty = nonEmpty.Count == 0;
		// Filled on every rebuild, whether or not anything matched.
		EmptyDescription = L.F("main.shortcuts.noMatchText", ("filter", filter));
	}

	public sealed record Group(string Name, string Glyph, IReadOnlyList<Row> Rows);

	public sealed record Row(string Action, IReadOnlyList<object> Keycaps, bool IsFirst);

	/// <summary>Variant of the shortcut: chord keys without separators.</summary>
	public sealed record KeyVariant(IReadOnlyList<string> Keys);

	/// <summary>
	/// Carries no data; it is told apart from KeyVariant only by its type.
	/// </summary>
	public sealed record KeySeparator;

	/// <summary>Keys are separated by variants (" / "), and within a variant
	/// every key is a separate keycap. The separators are represented by
	/// KeySeparator objects between KeyVariant objects.</summary>
	private static List<object> Keycaps(string keys)
	{
		// For "Ctrl + E / Ctrl + K" the result is KeyVariant [Ctrl, E], KeySeparator, KeyVariant
		// [Ctrl, K], and "F11" gives one single-key KeyVariant. The split needs the exact spaced
		// separators, so "Ctrl+F" would stay one keycap.
		var result = new List<object>();
		var parts = keys.Split(" / ");
		for (int i = 0; i < parts.Length; i++)
		{
			if (i > 0)
				result.Add(new KeySeparator());

			result.Add(new KeyVariant(parts[i].Split(" + ")));
		}
		return result;
	}
}
