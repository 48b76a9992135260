/*
 * Finds a place for the weather tile: SearchAsync trims the query, calls the API lookup on a
 * background thread and wraps each result in a PlaceItem for display. Each successful search sets
 * Results, Status and Selected together, preselecting the first result. OnLoaded searches right
 * away for the tile's current place. AcceptCommand closes the window only when a place is chosen,
 * while Accept reports the missing choice in Status instead.
 */
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>Vyhledávání místa pro dlaždici počasí. Hledání běží na pozadí přes API;
/// výsledky, výběr a stav drží VM.</summary>
public sealed class WeatherPlaceViewModel : WindowViewModel
{
	public sealed record PlaceItem(WeatherPlace Place)
	{
		/// <summary>
		/// Blank parts are skipped, so a place named "Brno" with empty region and country shows as
		/// just "Brno".
		/// </summary>
		public override string ToString() =>
			string.Join(", ", new[] { Place.Name, Place.Region, Place.Country }.Where(t => !string.IsNullOrWhiteSpace(t)));
	}

	private readonly ApiConnectionStore _api;
	private string _query;
	private IReadOnlyList<PlaceItem> _results = [];
	private PlaceItem? _selected;
	private string _status = "";

	public WeatherPlaceViewModel(ApiConnectionStore api, string? current)
	{
		_api = api;
		_query = current ?? "";
		SearchCommand = new AsyncRelayCommand(SearchAsync);
		AcceptCommand = new RelayCommand(() => { if (Chosen is not null) RequestClose(true); });
	}

	public string Query
	{
		get => _query;
		set => Set(ref _query, value);
	}

	public IReadOnlyList<PlaceItem> Results
	{
		get => _results;
		private set => Set(ref _results, value);
	}

	public PlaceItem? Selected
	{
		get => _selected;
		set => Set(ref _selected, value);
	}

	public string Status
	{
		get => _status;
		private set => Set(ref _status, value);
	}

	public WeatherPlace? Chosen => _selected?.Place;

	/// <summary>Při otevření se hned vyhledá stávající místo dlaždice.</summary>
	public override void OnLoaded()
	{
		if (_query.Length >= 2) SearchCommand.Execute(null);
	}

	public AsyncRelayCommand SearchCommand { get; }
	public ICommand AcceptCommand { get; }

	private async Task SearchAsync()
	{
		var query = _query.Trim();
		// Queries shorter than two characters after trimming never reach the API; only the status
		// changes.
		if (query.Length < 2) { Status = L.T("reports.dashboard.minLetters"); return; }
		Status = L.T("reports.dashboard.searching");
		List<WeatherPlace> found;
		try { found = await Task.Run(() => _api.FindPlaces(query)); }
		catch (Exception ex)
		{
			Results = [];
			Status = L.F("reports.dashboard.error", ("message", ex.Message));
			return;
		}
		Results = found.Select(p => new PlaceItem(p)).ToList();
		Status = found.Count == 0 ? L.T("reports.dashboard.placeNotFound") : L.F("reports.dashboard.placesFound", ("count", found.Count));
		// With no results Selected becomes null, so Chosen is null and accepting is refused.
		Selected = Results.Count > 0 ? Results[0] : null;
	}

	public bool Accept()
	{
		if (Chosen is not null) return true;
		Status = L.T("reports.dashboard.choosePlaceFirst");
		return false;
	}
}
