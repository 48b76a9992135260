using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>Stav stránky Přehled: sestavené dlaždice pro zobrazení, uložení rozložení a ovládání režimu úprav.
/// UI (přetahování, posun scrollu) zůstává ve <see cref="Views.Dashboard.DashboardView"/>.</summary>
public sealed class DashboardViewModel : WindowViewModel
{
	/// <summary>Interval hodin a průběžné aktualizace dlaždic; <see cref="VisibilityChanged"/> je zastavuje mimo stránku.</summary>
	private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
	private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(15) };
	/// <summary>Zpoždění zápisu; rozložení se ukládá až po krátké pauze, ne hned při každé změně.</summary>
	private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };

	private bool _loaded, _visible, _editing;
	/// <summary>Obsluha zpráv hostitele; uchovává se, aby ji šlo při změně hostitele odhlásit.</summary>
	private System.Action<int>? _messagesHandler;
	private DashboardLayout _layout = new();
	private string? _saveError;
	private string _greeting = "", _subtitle = "";
	private bool _subtitleIsError;

	public ObservableCollection<DashTileViewModel> Tiles { get; } = [];

	public DashboardViewModel()
	{
		_clock.Tick += (_, _) => { foreach (var t in Tiles.OfType<ClockTileViewModel>()) t.RefreshLocal(); };
		_tick.Tick += (_, _) => Tick();
		_saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveNow(); };
		EditCommand = new RelayCommand(() => SetEditing(!Editing));
		AddCommand = new RelayCommand(AddTile);
		ResetCommand = new RelayCommand(ResetLayout);
	}

	/// <summary>Stránku dodává domácí zobrazení; poskytuje jí spojení, zprávy a texty.</summary>
	public IDashboardHost? Host { get; private set; }

	/// <summary>Pozdrav a podtitulek z dat stránky Domů.</summary>
	public StartPageData? Start { get; private set; }

	/// <summary>Rozložení už bylo jednou načteno.</summary>
	public bool IsLayoutLoaded => _loaded;

	/// <summary>Posunutí a změna velikosti dlaždic fungují jen při úpravách. Mimo ně smí uživatel scrollovat sám.</summary>
	public bool Editing
	{
		get => _editing;
		private set
		{
			if (!Set(ref _editing, value)) return;
			// Ikona i nápis se mění s Editing a není na nich vlastní PropertyChanged; bez tohoto upozornění by tlačítko zůstalo stejné.
			OnPropertyChanged(nameof(EditText));
			OnPropertyChanged(nameof(EditIcon));
		}
	}

	public string EditText => _editing ? L.T("reports.dashboard.done") : L.T("reports.dashboard.editBoard");
	public string EditIcon => _editing ? "\uE73E" : "\uE70F";

	public string Greeting
	{
		get => _greeting;
		private set => Set(ref _greeting, value);
	}

	public string Subtitle
	{
		get => _subtitle;
		private set => Set(ref _subtitle, value);
	}

	public bool SubtitleIsError
	{
		get => _subtitleIsError;
		private set => Set(ref _subtitleIsError, value);
	}

	public ICommand EditCommand { get; }
	public ICommand AddCommand { get; }
	public ICommand ResetCommand { get; }

	/// <summary>Vyvolá se při každé změně rozložení nebo jeho zobrazení.</summary>
	public event EventHandler? LayoutChanged;

	/// <summary>Žádost o posun zobrazení na nově přidanou dlaždici.</summary>
	public event Action<DashTileViewModel>? BringIntoViewRequested;

	/// <summary>Propojí zprávy z hostitele s obnovením dlaždic. Při změně hostitele se obsluha
	/// u předchozího hostitele nejdřív odhlásí.</summary>
	public void Attach(IDashboardHost host)
	{
		if (ReferenceEquals(Host, host)) return;
		if (Host is not null && _messagesHandler is not null) Host.MessagesChanged -= _messagesHandler;
		Host = host;
		// Změna zpráv obnoví dlaždice zpráv hned, ne až s dalším tikem.
		_messagesHandler = _ => { foreach (var t in Tiles.OfType<MessagesTileViewModel>()) t.RefreshRemote(forceForeground: true); };
		host.MessagesChanged += _messagesHandler;
	}

	public void Show(StartPageData data)
	{
		Start = data; Greeting = data.Greeting;
		UpdateHeader();
		if (Host is null) return;
		if (!_loaded)
		{
			// Nejdřív místní rozložení, server ho případně nahradí později.
			_loaded = true;
			Apply(Host.LoadLocalLayout() ?? DefaultLayout());
			_ = LoadFromServerAsync();
		}
		RefreshTiles();
		UpdateTimers();
	}

	public void VisibilityChanged(bool visible)
	{
		_visible = visible;
		if (visible && Start is not null) RefreshTiles();
		UpdateTimers();
	}

	public void Unloaded()
	{
		// A pending save is flushed on unload; stopping the timer alone would lose the last
		// change.
		if (_saveTimer.IsEnabled) { _saveTimer.Stop(); SaveNow(); }
		_clock.Stop(); _tick.Stop();
	}

	private void RefreshTiles()
	{
		foreach (var t in Tiles) { t.RefreshLocal(); t.RefreshRemote(); }
		LayoutChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Obnovuje dlaždice jen na viditelné stránce.</summary>
	private void Tick()
	{
		if (!_visible) return;
		foreach (var t in Tiles) { t.RefreshLocal(); t.RefreshRemote(); }
	}

	private void UpdateTimers()
	{
		// The tick runs only while the page is visible and a host is attached; the clock runs only
		// when a clock tile exists.
		_tick.IsEnabled = _visible && Host is not null;
		_clock.IsEnabled = _visible && Tiles.Any(t => t is ClockTileViewModel);
	}

	private DashboardLayout DefaultLayout()
	{
		var layout = DashboardLayout.Default(Host!.IsAdmin);
		layout.Tiles.RemoveAll(t => !DashCatalog.Available(t.Type, Host!));
		// Bez připojení k serveru se do výchozího rozložení přidá rychlé spuštění a poznámka.
		if (Host!.Api is null)
		{
			// Quick launch goes second, or first when the default layout is empty, which Math.Min
			// handles.
			layout.Tiles.Insert(Math.Min(1, layout.Tiles.Count), new() { Type = "quick", Size = "m" });
			layout.Tiles.Add(new() { Type = "note", Size = "m" });
		}
		return layout;
	}

	private async Task LoadFromServerAsync()
	{
		var api = Host?.Api;
		if (api is null) return;
		try
		{
			var remote = await Task.Run(api.GetMyDashboard);
			// Přepíše se jen tehdy, když uživatel mezitím nic neměnil a rozložení se liší.
			if (Editing || _saveTimer.IsEnabled || remote.ToJson() == _layout.ToJson()) return;
			Apply(remote);
			Host.SaveLocalLayout(remote);
		}
		catch { }
	}

	/// <summary>Nahradí rozložení a znovu sestaví dostupné dlaždice.</summary>
	public void Apply(DashboardLayout layout)
	{
		// The layout is sanitized before use; the tiles are rebuilt only from types available for
		// this host.
		_layout = layout.Sanitized();
		Tiles.Clear();
		foreach (var model in _layout.Tiles.Where(t => DashCatalog.Available(t.Type, Host!)))
			Tiles.Add(DashTileViewModel.Create(this, model));
		LayoutChanged?.Invoke(this, EventArgs.Empty);
		UpdateTimers();
		// Forced foreground refresh fills newly created tiles at once instead of waiting for the
		// 15 s tick.
		foreach (var t in Tiles) t.RefreshRemote(forceForeground: true);
	}

	private void Changed()
	{
		// Restarting the timer debounces saves: a burst of changes is written once, 700 ms after
		// the last one.
		_saveTimer.Stop();
		_saveTimer.Start();
		LayoutChanged?.Invoke(this, EventArgs.Empty);
	}

	private async void SaveNow()
	{
		if (Host is null) return;
		// A sanitized copy is saved, so edits made during the await do not change what is sent.
		var layout = _layout.Sanitized();
		// Nejdřív místně: i bez připojení k serveru zůstane rozložení zachováno.
		Host.SaveLocalLayout(layout);
		var api = Host.Api;
		if (api is null) return;
		try { await Task.Run(() => api.SaveMyDashboard(layout)); _saveError = null; }
		catch (Exception ex) { _saveError = L.F("reports.dashboard.saveFailed", ("message", ex.Message)); }
		UpdateHeader();
	}

	/// <summary>Podtitulek: chyba ukládání má přednost před textem stránky.</summary>
	private void UpdateHeader()
	{
		Subtitle = _saveError ?? Start?.Subtitle ?? "";
		SubtitleIsError = _saveError is not null;
	}

	public void SetEditing(bool on)
	{
		Editing = on;
		UpdateHeader();
		LayoutChanged?.Invoke(this, EventArgs.Empty);
	}

	public void AddTile()
	{
		if (Host is null) return;
		// Nabídnou se jen dostupné druhy; jinak by přidaná dlaždice od první chvíle nefungovala.
		var picker = new DashTilePickerWindow(
			DashCatalog.Kinds.Where(k => DashCatalog.Available(k.Type, Host)).ToList(),
			Tiles.Select(t => t.Model.Type).ToHashSet());
		if (!Dialogs.ShowDialog(picker).GetValueOrDefault() || picker.Chosen is null) return;
		// Counts the saved layout, including unavailable tiles, so the limit of 30 covers hidden
		// ones too.
		if (_layout.Tiles.Count >= DashboardLayout.MaxTiles)
		{
			Dialogs.Info(L.N("reports.dashboard.maxTiles", DashboardLayout.MaxTiles), L.T("reports.dashboard.caption"));
			return;
		}
		var model = new DashboardTile { Type = picker.Chosen.Type, Size = picker.Chosen.DefaultSize };
		_layout.Tiles.Add(model);
		var tile = DashTileViewModel.Create(this, model);
		Tiles.Add(tile);
		UpdateTimers();
		Changed();
		// Počasí potřebuje místo, proto se hned otevře nastavení.
		if (tile is WeatherTileViewModel) EditTileSettings(tile);
		tile.RefreshRemote(forceForeground: true);
		BringIntoViewRequested?.Invoke(tile);
	}

	public void RemoveTile(DashTileViewModel tile)
	{
		// A note with text asks before removal; an empty or whitespace-only note is removed
		// without asking.
		if (tile is NoteTileViewModel && !string.IsNullOrWhiteSpace(tile.Setting("text"))
			&& !Dialogs.Ask(L.T("reports.dashboard.deleteNoteAsk"), L.T("reports.dashboard.caption"), false)) return;
		_layout.Tiles.Remove(tile.Model);
		Tiles.Remove(tile);
		UpdateTimers();
		Changed();
	}

	public void ResizeTile(DashTileViewModel tile, string size)
	{
		tile.Model.Size = size;
		Changed();
		tile.SizeChanged();
	}

	public void EditTileSettings(DashTileViewModel tile)
	{
		if (!tile.EditSettings()) return;
		Changed();
		tile.RefreshLocal();
		tile.RefreshRemote(forceForeground: true);
	}

	/// <summary>Posune dlaždici o danou vzdálenost v pořadí. Na okraji nic nedělá.</summary>
	private void MoveBy(DashTileViewModel tile, int delta)
	{
		// Neighbours are taken from the visible tiles, not from _layout, so a step never lands on
		// a tile that is hidden because it is unavailable.
		var all = Tiles.Select(t => t.Model).ToList();
		var i = all.IndexOf(tile.Model) + delta;
		if (!_layout.Tiles.Contains(tile.Model) || i < 0 || i >= all.Count) return;
		MoveTo(tile.Model, all[i]);
	}

	public void MoveTo(DashboardTile model, DashboardTile target)
	{
		var to = _layout.Tiles.IndexOf(target);
		_layout.Tiles.Remove(model);
		// After removing the model, the target index may equal the list length (moving toward the
		// end), so it is clamped before inserting.
		_layout.Tiles.Insert(Math.Min(to, _layout.Tiles.Count), model);
		// Tiles holds only available tiles, so its order is rebuilt from the layout order and
		// applied with Move, keeping the existing view models instead of recreating them.
		var ordered = Tiles.OrderBy(t => _layout.Tiles.IndexOf(t.Model)).ToList();
		for (var i = 0; i < ordered.Count; i++)
			if (!ReferenceEquals(Tiles[i], ordered[i])) Tiles.Move(Tiles.IndexOf(ordered[i]), i);
		Changed();
	}

	/// <summary>Akce nástrojů dlaždice v režimu úprav; velikost se střídá s → m → l.</summary>
	public void ToolClicked(DashTileViewModel tile, string tool)
	{
		switch (tool)
		{
			case "left": MoveBy(tile, -1); break;
			case "right": MoveBy(tile, 1); break;
			// Any size other than s or m, including an unknown one, wraps to s.
			case "size": ResizeTile(tile, tile.Model.Size switch { "s" => "m", "m" => "l", _ => "s" }); break;
			case "settings": EditTileSettings(tile); break;
			case "remove": RemoveTile(tile); break;
		}
	}

	private void ResetLayout()
	{
		if (Host is null || !Dialogs.Ask(L.T("reports.dashboard.resetAsk"), L.T("reports.dashboard.caption"), false)) return;
		_saveTimer.Stop(); // Naplánované uložení nesmí přepsat obnovené výchozí rozložení.
		var api = Host.Api;
		// The server reset runs without waiting; the empty continuation keeps its exception from
		// going unobserved.
		if (api is not null) _ = Task.Run(api.ResetMyDashboard).ContinueWith(_ => { });
		var def = DefaultLayout();
		Apply(def);
		Host.SaveLocalLayout(def);
	}
}
