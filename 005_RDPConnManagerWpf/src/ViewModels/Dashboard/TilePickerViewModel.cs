using System.Windows.Input;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>Výběr druhu nové dlaždice. Okno zobrazuje seznam, výběr drží VM;
/// zavírá se potvrzením vybraného druhu.</summary>
public sealed class TilePickerViewModel : WindowViewModel
{
	/// <summary>Řádek seznamu: druh dlaždice a zda už je na přehledu.</summary>
	public sealed record KindRow(DashTileKind Kind, bool Present);

	private int _selectedIndex;

	public TilePickerViewModel(List<DashTileKind> kinds, HashSet<string> present)
	{
		Rows = kinds.Select(k => new KindRow(k, present.Contains(k.Type))).ToList();
		// Předvybere se první druh, který na přehledu ještě není.
		_selectedIndex = Math.Max(kinds.FindIndex(k => !present.Contains(k.Type)), 0);
		AcceptCommand = new RelayCommand(() => { if (Chosen is not null) RequestClose(true); });
	}

	public IReadOnlyList<KindRow> Rows { get; }

	public int SelectedIndex
	{
		get => _selectedIndex;
		set => Set(ref _selectedIndex, value);
	}

	/// <summary>
	/// Chosen is null whenever the index falls outside the rows, so Accept does nothing.
	/// </summary>
	public DashTileKind? Chosen => _selectedIndex >= 0 && _selectedIndex < Rows.Count ? Rows[_selectedIndex].Kind : null;

	public ICommand AcceptCommand { get; }
}
