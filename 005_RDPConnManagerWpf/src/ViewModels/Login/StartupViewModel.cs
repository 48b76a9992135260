/*
 * Startup dialog model that lets the user choose a local SQLite file or a server API address,
 * check the connection and open a connection store. The constructor copies values from the shared
 * AppConfig into editable fields. ReadForm validates those fields and writes them back into that
 * same AppConfig, so both Test and Open change the in-memory config before any I/O. Open saves the
 * config and exposes the result through Store before closing with a true result.
 */
using System.Windows.Input;

using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.ViewModels.Login;

/// <summary>
/// Dialog startowy: wybór bazy (SQLite lokalne / API serwera), test połączenia.
/// Wynik: Store (4b) — ekran główny otwiera listę po zamknięciu, bez przepinania
/// singletonów po drodze.
/// </summary>
public sealed class StartupViewModel : WindowViewModel {
	/// <summary>
	/// Host substituted when a saved plain-http, non-loopback API address is displayed; only the
	/// scheme and host change, the port is kept.
	/// </summary>
	private const string DefaultApiHost = "server.example";
	private readonly AppConfig _config;
	private bool _isLocal;
	private string _sqlitePath;
	private string _apiUrl;
	private bool _skipStartup;

	public string[] Headline { get; } = { L.T("ui.startup.headline1"), L.T("ui.startup.headline2") };

	public StartupViewModel(AppConfig config) {
		_config = config;
		_isLocal = config.DatabaseType == DatabaseType.Sqlite;
		_apiUrl = config.ApiUrl;
		// Zapisany adres http (nie lokalny) pokaż jako https na domyślnym hoście, z tym samym portem
		if(Uri.TryCreate(config.ApiUrl, UriKind.Absolute, out var current) &&
			current.Scheme == Uri.UriSchemeHttp && !current.IsLoopback) {
			_apiUrl = $"https://{DefaultApiHost}:{current.Port}";
		}
		_sqlitePath = config.SqlitePath;
		_skipStartup = config.SkipStartupDialog;

		BrowseCommand = new RelayCommand(Browse);
		TestCommand = new RelayCommand(Test);
		OpenCommand = new RelayCommand(Open);
		// Only raises the event; whoever subscribes decides how the tutorial is started.
		TutorialCommand = new RelayCommand(() => TutorialRequested?.Invoke());
		// Closes with a false result, so Store stays null.
		ExitCommand = new RelayCommand(() => RequestClose(false));
	}

	public override string Title => L.T("ui.startup.windowTitle");

	public bool IsLocal {
		get => _isLocal;
		set => Set(ref _isLocal, value);
	}

	public string SqlitePath {
		get => _sqlitePath;
		set => Set(ref _sqlitePath, value);
	}

	public string ApiUrl {
		get => _apiUrl;
		set => Set(ref _apiUrl, value);
	}

	public bool SkipStartup {
		get => _skipStartup;
		set => Set(ref _skipStartup, value);
	}

	public bool StartTutorial => _config.TutorialEnabled;

	public AppConfig Config => _config;

	/// <summary>Otwarty magazyn — ustaw po sukcesie „Otwórz".</summary>
	public IConnectionStore? Store { get; private set; }

	/// <summary>Prawda, jeżeli z poziomu dialogu zainstalowano aktualizację.</summary>
	public bool UpdateInstalled { get; private set; }

	public ICommand BrowseCommand { get; }
	public ICommand TestCommand { get; }
	public ICommand OpenCommand { get; }

	/// <summary>Samouczek z dialogu startowego — lista ma być jeszcze zamknięta.</summary>
	public ICommand TutorialCommand { get; }
	public event Action? TutorialRequested;
	public ICommand ExitCommand { get; }

	private void Browse() {
		var d = new Microsoft.Win32.SaveFileDialog {
			Title = L.T("ui.startup.fileDialogTitle"),
			Filter = L.T("ui.startup.fileFilter"),
			OverwritePrompt = false,
			FileName = Path.GetFileName(SqlitePath),
			InitialDirectory = Path.GetDirectoryName(SqlitePath) ?? ""
		};
		var owner = Dialogs.Owner;
		if((owner != null ? d.ShowDialog(owner) : d.ShowDialog()) == true) {
			SqlitePath = d.FileName;
		}
	}

	/// <summary>
	/// Favorites, favorite groups and recent lists are keyed by server address, so a changed
	/// address would otherwise start empty. Each list is copied to the new key only if the old key
	/// has one and the new key has none, so existing data under the new address is never
	/// overwritten.
	/// </summary>
	private void CarryOverFavorites(string oldUrl, string newUrl) {
		string Key(string url) => "api:" + url.Trim().TrimEnd('/').ToLowerInvariant();
		var oldKey = Key(oldUrl);
		var newKey = Key(newUrl);

		if(_config.Favorites.TryGetValue(oldKey, out var favs) && !_config.Favorites.ContainsKey(newKey)) {
			// Copies are made with ToList, and groups are rebuilt field by field, so later edits
			// under one key do not show up under the other.
			_config.Favorites[newKey] = favs.ToList();
		}
		if(_config.FavoriteGroups.TryGetValue(oldKey, out var groups) && groups != null && !_config.FavoriteGroups.ContainsKey(newKey)) {
			_config.FavoriteGroups[newKey] = groups.Select(g => new FavoriteGroup {
				Id = g.Id,
				Name = g.Name,
				Items = g.Items.ToList(),
				Collapsed = g.Collapsed
			}).ToList();
		}
		if(_config.Recent.TryGetValue(oldKey, out var recent) && !_config.Recent.ContainsKey(newKey)) {
			_config.Recent[newKey] = recent.ToList();
		}
	}

	/// <summary>
	/// Returns false after a warning without touching the config. Otherwise it writes every field
	/// into the config, but it does not save it.
	/// </summary>
	private bool ReadForm() {
		var isLocal = IsLocal;
		if(isLocal && string.IsNullOrWhiteSpace(SqlitePath)) {
			Dialogs.Warning(L.T("ui.startup.pathMissing"), Title);
			return false;
		}
		// Only the field for the chosen mode is validated; the other one is still stored, trimmed.
		if(!isLocal && !Uri.TryCreate(ApiUrl.Trim(), UriKind.Absolute, out _)) {
			Dialogs.Warning(L.T("ui.startup.urlMissing"), Title);
			return false;
		}
		_config.DatabaseType = isLocal ? DatabaseType.Sqlite : DatabaseType.Api;
		var newApiUrl = ApiUrl.Trim();
		// Must run before ApiUrl is overwritten below, since it compares against the old address,
		// ignoring case and trailing slashes.
		if(_config.DatabaseType == DatabaseType.Api && !string.Equals(_config.ApiUrl.TrimEnd('/'), newApiUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) {
			CarryOverFavorites(_config.ApiUrl, newApiUrl);
		}
		_config.ApiUrl = newApiUrl;
		_config.SqlitePath = SqlitePath.Trim();
		_config.SkipStartupDialog = SkipStartup;
		return true;
	}

	/// <summary>
	/// Test leaves the form values in the in-memory config; only Open calls Save.
	/// </summary>
	private void Test() {
		if(!ReadForm()) {
			return;
		}
		try {
			WaitCursor.Show();
			if(_config.DatabaseType == DatabaseType.Api) {
				// Test połączenia bez zarządzania credentialami
				using var probe = new ApiConnectionStore(_config.ApiUrl);
				var info = probe.GetInfo();
				string compat;
				bool ok = true;
				try {
					ApiConnectionStore.CheckCompatibility(info);
					compat = L.T("ui.startup.compatible");
				}
				catch(VersionMismatchException ex) {
					ok = false;
					compat = "✖ " + ex.Message;
				}
				WaitCursor.Hide();
				var text = L.F("ui.startup.serverInfo", ("name", info.Name), ("version", info.Version), ("protocol", info.Protocol), ("schema", info.SchemaVersion), ("program", Versions.CurrentText))
					+ (info.SetupRequired ? "\n" + L.T("ui.startup.setupRequired") + "\n" : "")
					+ "\n" + compat;
				if(ok) {
					Dialogs.Info(text, Title);
				}
				else {
					Dialogs.Warning(text, Title);
				}
			}
			else {
				// SQLite: otwórz plik (tworzy go, jeżeli trzeba) i potwierdź zgodność schematu
				var store = _config.CreateStore();
				store.EnsureSchema();
				WaitCursor.Hide();
				Dialogs.Info(L.T("ui.startup.fileOk"), Title);
			}
		}
		catch(Exception ex) {
			WaitCursor.Hide();
			Dialogs.Error(L.F("ui.startup.connectionError", ("error", ex.Message)), Title);
		}
		finally {
			WaitCursor.Hide();
		}
	}

	private void Open() {
		if(!ReadForm()) {
			return;
		}
		try {
			WaitCursor.Show();
			var store = _config.CreateStore();
			try {
				// Otwiera/zakłada plik SQLite lub sprawdza zgodność z serwerem
				store.EnsureSchema();
			}
			catch(VersionMismatchException ex) when(store is ApiConnectionStore apiStore) {
				// Serwer za stary: zapamiętaj wpisane dane (jak przy pozostałych ostrzeżeniach),
				// a aktualizację wykonaj bezpośrednio — w tle, z animacją klepsydry.
				_config.Save();
				WaitCursor.Hide();
				// On a successful update the dialog closes with false and UpdateInstalled set,
				// leaving Store null; otherwise the rethrow reaches the outer catch and shows the
				// open error.
				if(UpdateService.UpdateBecauseTooOld(Dialogs.Owner, apiStore, ex)) {
					UpdateInstalled = true;
					RequestClose(false);
					return;
				}
				throw;
			}
			// Saved only after the schema check passes. Store is set before RequestClose(true) so
			// the caller can read it once the dialog closes.
			_config.Save();
			Store = store;
			RequestClose(true);
		}
		catch(Exception ex) {
			WaitCursor.Hide();
			Dialogs.Error(L.F("ui.startup.openFailed", ("error", ex.Message)), Title);
		}
		finally {
			WaitCursor.Hide();
		}
	}
}
