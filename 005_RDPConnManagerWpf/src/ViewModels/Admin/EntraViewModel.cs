/*
 * Backs the Entra ID admin page: it loads the settings, the optional setup info, the access groups
 * and the sync status from the server through the API store, and copies them into editable
 * properties. Every editable setter calls MarkDirty, but MarkDirty does nothing while _loading is
 * set, so a load never counts as a user edit. Save runs BuildSettings to validate and assemble an
 * EntraSettings, sends it, and shows the settings the server returns. Server calls go through
 * WithWait or TryApi, which set IsBusy, and IsBusy disables the commands built by Cmd. The nested
 * MappingItem and AccessGroupCheck classes edit the EntraGroupMapping objects in place, and the
 * sync and e-mail linking commands fill their own result lists.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Entra;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

// Entra-ID-Einstellungen: Anmeldemodus, MFA, Gruppenzuordnungen,
// Zertifikat/Secret, automatische App-Registrierung, Sync-Steuerung inkl.
// Freigabe blockierter Läufe, E-Mail-Verlinkung. Alles gegen den Server.
public sealed class EntraViewModel : AdminPageViewModel
{
	public InfoBarState Info { get; } = new();
	public ObservableCollection<string> StatusLines { get; } = new();
	public string ConfiguredText { get; private set; } = "";

	public IReadOnlyList<string> Modes { get; }

	public IReadOnlyList<string> MfaModes { get; }

	public IReadOnlyList<ChoiceItem<UserRole?>> RoleChoices { get; }

	public ObservableCollection<MappingItem> Mappings { get; } = [];
	public ObservableCollection<ChangeRow> Changes { get; } = [];
	public ObservableCollection<CandidateRow> Candidates { get; } = [];
	public ObservableCollection<AddressRow> Addresses { get; } = [];

	private readonly ApiConnectionStore _api;
	/// <summary>
	/// Supplies the data key bytes: SetDataKey calls it and sends the result to the server, and the
	/// auto-setup server adapter also receives it.
	/// </summary>
	private readonly Func<byte[]?> _exportKey;

	/// <summary>
	/// Holds the last settings the server returned; Load and Save replace it. The certificate,
	/// secret and data key displays read from it, and the data key commands change its HasDataKey
	/// flag locally.
	/// </summary>
	private EntraSettings _settings = new();
	private EntraSetupInfo? _setupInfo;
	private List<AccessGroup> _groups = [];
	/// <summary>
	/// _loaded stops repeat loads on each activation, _loading mutes MarkDirty during ShowSettings,
	/// _dirty decides whether ConfirmDiscard asks, and _busy disables the commands.
	/// </summary>
	private bool _loaded;
	private bool _loading;
	private bool _dirty;
	private bool _busy;
	private int _modeIndex;
	private int _mfaIndex;
	private bool _strict;
	/// <summary>
	/// Edits to the secret and certificate wait in these fields until BuildSettings turns them into
	/// request values; _pfx holds the raw PFX file as Base64.
	/// </summary>
	private bool _removeSecret;
	private string? _pfx;
	private string? _pfxPassword;
	private bool _removeCert;
	private MappingItem? _selectedMapping;

	/// <summary>
	/// The order of each text list below must match the numeric values of its enum, because
	/// ShowSettings casts the enum to an index and BuildSettings casts the index back.
	/// </summary>
	public EntraViewModel(ApiConnectionStore api, Func<byte[]?> exportKey)
	{
		_api = api;
		_exportKey = exportKey;

		Modes =
		[
			L.T("entraui.admin.mode.rcmOnly"), L.T("entraui.admin.mode.mixed"), L.T("entraui.admin.mode.entraOnly"),
		];

		MfaModes =
		[
			L.T("entraui.admin.mfa.entra"), L.T("entraui.admin.mfa.rcm"), L.T("entraui.admin.mfa.both"),
		];

		// The leading null entry stands for a mapping that keeps the role unchanged; with it and
		// one entry per enum value, MappingItem.Role finds a match for every possible
		// Mapping.Role.
		RoleChoices =
		[
			new ChoiceItem<UserRole?>(null, L.T("entraui.admin.mappings.roleUnchanged")),
			.. Enum.GetValues<UserRole>().Select(r => new ChoiceItem<UserRole?>(r, AdminUi.RoleShort(r))),
		];

		// Cmd makes a command run only while no server call is in progress; the commands built
		// directly with RelayCommand add their own conditions on selection or state.
		SaveCommand = Cmd(() => Save());
		RefreshCommand = Cmd(() => Load());
		TestCommand = Cmd(Test);
		AutoSetupCommand = Cmd(AutoSetup);
		GenerateCertCommand = Cmd(GenerateCertificate);
		LoadPfxCommand = Cmd(LoadPfx);
		RemoveCertCommand = Cmd(() =>
		{
			_removeCert = true;
			_pfx = null;
			PendingCertText = L.T("entraui.admin.cert.removePending");
			MarkDirty();
		});
		RemoveSecretCommand = Cmd(() =>
		{
			_removeSecret = true;
			NewSecret = "";
			OnPropertyChanged(nameof(SecretText));
			MarkDirty();
		});
		SetDataKeyCommand = Cmd(SetDataKey);
		DeleteDataKeyCommand = Cmd(DeleteDataKey);
		AddMappingCommand = Cmd(AddMapping);
		RemoveMappingCommand = new RelayCommand(RemoveMapping, () => _selectedMapping != null && !_busy);
		PreviewCommand = Cmd(() => Sync(true, false));
		RunSyncCommand = Cmd(() => Sync(false, false));
		ConfirmBlockedCommand = new RelayCommand(ConfirmBlocked, () => CanConfirmBlocked && !_busy);
		FindLinksCommand = Cmd(FindLinks);
		// This condition depends on the checkboxes, so FindLinks subscribes each row's
		// PropertyChanged so that a toggle re-queries it.
		ApplyLinksCommand = new RelayCommand(ApplyLinks, () => Candidates.Any(c => c.IsChecked) && !_busy);
		CopyCommand = new RelayCommand<string>(Copy);
	}

	/// <summary>
	/// Every command made here is re-queried through RelayCommand.Refresh whenever IsBusy changes.
	/// </summary>
	private RelayCommand Cmd(Action action) => new(action, () => !_busy);

	/// <summary>
	/// Loading waits until the page is shown. A failed Load leaves _loaded false, so the next load
	/// or activation tries again.
	/// </summary>
	public override void OnLoaded()
	{
		base.OnLoaded();
		if (!_loaded)
		{
			Load();
		}
	}

	public override void PageActivated()
	{
		base.PageActivated();
		if (!_loaded)
		{
			Load();
		}
	}

	public override bool CanLeave() => ConfirmDiscard();

	public override bool CanClose() => ConfirmDiscard();

	/// <summary>
	/// Yes saves and returns whether saving worked, so a failed save keeps the user on the page; No
	/// returns true and leaves the edits in place; Cancel (null) returns false.
	/// </summary>
	private bool ConfirmDiscard()
	{
		if (!_dirty)
		{
			return true;
		}
		bool? answer = Dialogs.AskYesNoCancel(L.T("entraui.admin.unsaved"), L.T("entraui.admin.title"));
		return answer == true ? Save() : answer == false;
	}

	/// <summary>
	/// Changing the busy state re-evaluates every command's can-execute condition.
	/// </summary>
	public bool IsBusy
	{
		get => _busy;
		private set
		{
			if (Set(ref _busy, value))
			{
				RelayCommand.Refresh();
			}
		}
	}

	public bool IsDirty => _dirty;

	// ---- Verbindung ----

	public int ModeIndex
	{
		get => _modeIndex;
		set
		{
			if (Set(ref _modeIndex, value))
			{
				MarkDirty();
			}
		}
	}

	public string TenantId
	{
		get => _tenantId;
		set
		{
			if (Set(ref _tenantId, value ?? ""))
			{
				MarkDirty();
			}
		}
	}

	/// <summary>
	/// The client ID feeds the broker redirect address and the scope hint, so both are rebuilt
	/// here.
	/// </summary>
	public string ClientId
	{
		get => _clientId;
		set
		{
			if (Set(ref _clientId, value ?? ""))
			{
				MarkDirty();
				UpdateAddresses();
				OnPropertyChanged(nameof(ScopeHint));
			}
		}
	}

	public string Scope
	{
		get => _scope;
		set
		{
			if (Set(ref _scope, value ?? ""))
			{
				MarkDirty();
				OnPropertyChanged(nameof(ScopeHint));
			}
		}
	}

	// Info neben dem Scope-Feld — was tatsächlich angefragt wird.
	public string ScopeHint =>
		L.F("entraui.admin.tenant.scopeHint", ("full", "api://" + (_clientId.Trim().Length > 0 ? _clientId.Trim() : "…") + "/" + _scope.Trim()));

	private string _statusText = "";
	public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

	private string _tenantId = "";
	private string _clientId = "";
	/// <summary>
	/// This default matches the fallback BuildSettings uses when the scope box is left blank.
	/// </summary>
	private string _scope = "access_as_user";

	/// <summary>
	/// Takes free text; on save, ParseDomains splits it into a normalised list, and ShowSettings
	/// shows the stored list one domain per line.
	/// </summary>
	public string DomainsText
	{
		get => _domains;
		set
		{
			if (Set(ref _domains, value ?? ""))
			{
				MarkDirty();
			}
		}
	}

	public string PublicUrl
	{
		get => _publicUrl;
		set
		{
			// The public URL feeds the web redirect and notification addresses, so they are
			// recomputed here.
			if (Set(ref _publicUrl, value ?? ""))
			{
				MarkDirty();
				UpdateAddresses();
			}
		}
	}

	private string _domains = "";
	private string _publicUrl = "";

	// ---- Anmeldung ----

	public int MfaIndex
	{
		get => _mfaIndex;
		set
		{
			if (Set(ref _mfaIndex, value))
			{
				MarkDirty();
			}
		}
	}

	public bool StrictAssignments
	{
		get => _strict;
		set
		{
			if (Set(ref _strict, value))
			{
				MarkDirty();
			}
		}
	}

	// ---- Kontenartefakte ----

	public bool AutoProvision
	{
		get => _autoProvision;
		set
		{
			if (Set(ref _autoProvision, value))
			{
				MarkDirty();
			}
		}
	}

	/// <summary>
	/// The minute fields are strings so that any typed text can be kept; BuildSettings checks that
	/// sync minutes are 1 to 1440 and token minutes are 5 to 1440.
	/// </summary>
	public string SyncMinutes
	{
		get => _syncMinutes;
		set
		{
			if (Set(ref _syncMinutes, value ?? ""))
			{
				MarkDirty();
			}
		}
	}

	public string TokenMinutes
	{
		get => _tokenMinutes;
		set
		{
			if (Set(ref _tokenMinutes, value ?? ""))
			{
				MarkDirty();
			}
		}
	}

	/// <summary>
	/// These are the values before the first load; ShowSettings overwrites all of them.
	/// </summary>
	private bool _autoProvision = true;
	private string _syncMinutes = "5";
	private string _tokenMinutes = "50";
	private bool _notifications = true;
	private bool _guard = true;

	// ---- Optionen ----

	public bool ChangeNotifications
	{
		get => _notifications;
		set
		{
			if (Set(ref _notifications, value))
			{ MarkDirty(); }
		}
	}

	// Sperre gegen Massendeaktivierung durch einen Sync-Lauf — bewusst abschaltbar.
	public bool MassDisableGuard
	{
		get => _guard;
		set
		{
			if (Set(ref _guard, value))
			{ MarkDirty(); }
		}
	}

	// ---- Zertifikat ----

	public bool IsConfigured { get; private set; }

	/// <summary>
	/// A removal that is still pending already shows as no certificate, even though the server
	/// still holds one until Save.
	/// </summary>
	public string CertText
	{
		get
		{
			if (!_settings.HasCertificate || _removeCert)
			{
				return L.T("entraui.admin.cert.none");
			}
			return L.F("entraui.admin.cert.info",
				("thumbprint", _settings.CertificateThumbprint ?? "—"),
				("expires", LocalDate(_settings.CertificateExpires)));
		}
	}

	/// <summary>
	/// Shows the PFX chosen or the removal requested but not yet saved; ShowSettings and a
	/// successful certificate generation clear it.
	/// </summary>
	public string? PendingCertText
	{
		get => _pendingCertText;
		private set => Set(ref _pendingCertText, value);
	}

	// ---- Geheimnis ----

	private string _newSecret = "";

	/// <summary>
	/// A pending removal comes first, then the server's HasClientSecret flag.
	/// </summary>
	public string SecretText =>
		_removeSecret ? L.T("entraui.admin.secret.removePending")
		              : _settings.HasClientSecret ? L.T("entraui.admin.secret.set")
		                                          : L.T("entraui.admin.secret.none");

	/// <summary>
	/// Typing any text cancels a pending removal and marks the page dirty. Clearing the box back to
	/// empty does neither, because the block runs only for non-empty text.
	/// </summary>
	public string NewSecret
	{
		get => _newSecret;
		set
		{
			if (Set(ref _newSecret, value ?? "") && _newSecret.Length > 0)
			{
				_removeSecret = false;
				MarkDirty();
				OnPropertyChanged(nameof(SecretText));
			}
		}
	}

	// ---- Datenschlüssel ----

	public bool HasDataKey => _settings.HasDataKey;

	/// <summary>
	/// Reads _settings, so it changes when the data key commands update the local flag, without a
	/// reload.
	/// </summary>
	public string DataKeyText => _settings.HasDataKey
		? L.T("entraui.admin.dataKey.has")
		: L.T("entraui.admin.dataKey.none");

	// ---- Gruppenzuordnungen ----

	public MappingItem? SelectedMapping
	{
		get => _selectedMapping;
		set
		{
			// Removing a mapping depends on the selection, so the commands are re-queried along
			// with HasSelectedMapping.
			if (Set(ref _selectedMapping, value))
			{
				OnPropertyChanged(nameof(HasSelectedMapping));
				RelayCommand.Refresh();
			}
		}
	}

	public bool HasSelectedMapping => _selectedMapping != null;

	/// <summary>
	/// False also when the group list could not be fetched, because Load then uses an empty list.
	/// </summary>
	public bool HasAccessGroups => _groups.Count > 0;

	// ---- Synchronisierung ----

	private string _syncInfo = "";
	public string SyncInfo { get => _syncInfo; private set => Set(ref _syncInfo, value); }

	private bool _canConfirmBlocked;
	/// <summary>
	/// True while the last plan shown is blocked; ShowPlan sets it, and a status without a pending
	/// plan clears it.
	/// </summary>
	public bool CanConfirmBlocked
	{
		get => _canConfirmBlocked;
		private set
		{
			if (Set(ref _canConfirmBlocked, value))
			{
				RelayCommand.Refresh();
			}
		}
	}

	// ---- Verlinkung ----

	private string _linkInfo = "";
	public string LinkInfo { get => _linkInfo; private set => Set(ref _linkInfo, value); }

	// ---- Befehle ----

	public ICommand SaveCommand { get; }
	public ICommand RefreshCommand { get; }
	public ICommand TestCommand { get; }
	public ICommand AutoSetupCommand { get; }
	public ICommand GenerateCertCommand { get; }
	public ICommand LoadPfxCommand { get; }
	public ICommand RemoveCertCommand { get; }
	public ICommand RemoveSecretCommand { get; }
	public ICommand SetDataKeyCommand { get; }
	public ICommand DeleteDataKeyCommand { get; }
	public ICommand AddMappingCommand { get; }
	public ICommand RemoveMappingCommand { get; }
	public ICommand PreviewCommand { get; }
	public ICommand RunSyncCommand { get; }
	public ICommand ConfirmBlockedCommand { get; }
	public ICommand FindLinksCommand { get; }
	public ICommand ApplyLinksCommand { get; }
	public ICommand CopyCommand { get; }

	/// <summary>
	/// Internal so the nested mapping and checkbox classes can report their in-place edits. Calls
	/// made while ShowSettings is copying server values are ignored.
	/// </summary>
	internal void MarkDirty()
	{
		if (_loading)
		{
			return;
		}
		_dirty = true;
		OnPropertyChanged(nameof(IsDirty));
	}

	// ---- Laden ----

	private void Load(bool keepInfo = false)
	{
		// The settings and status calls must succeed. The setup info and the group list are
		// optional and fall back to null and empty. A failure of a required call shows an error,
		// and _loaded stays false.
		try
		{
			WithWait(() =>
			{
				// Setup info and groups are fetched before ShowSettings, because it uses the setup
				// info for the public URL and addresses, and the groups to build each mapping's
				// checklist.
				_settings = _api.GetEntraSettings();
				try
				{
					_setupInfo = _api.GetEntraSetupInfo();
				}
				catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
				{
					_setupInfo = null; // ohne Einrichtungsinfo — Bedienung bleibt möglich
				}

				try
				{
					// Sorted by name, case-insensitive in the current culture, so every mapping's
					// checklist shows the groups in the same order.
					_groups = _api.GetGroups().OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
				}
				catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
				{
					_groups = [];
				}
				ShowSettings(_settings);
				ShowStatus(_api.GetEntraStatus());
			});

			_loaded = true;
			// GenerateCertificate passes keepInfo so a reload does not close its message.
			if (!keepInfo)
			{
				Info.Close();
			}
		}
		catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
		{
			Info.Show(InfoBarSeverity.Error, L.T("entraui.admin.title"),
				L.F("entraui.admin.loadFailed", ("error", ex.Message)));
		}
	}

	/// <summary>
	/// The setters below run with _loading set so they raise change notifications without marking
	/// the page dirty; the end of the method resets the dirty state itself.
	/// </summary>
	private void ShowSettings(EntraSettings s)
	{
		_loading = true;

		ModeIndex = (int)s.Mode;
		TenantId = s.TenantId ?? "";
		ClientId = s.ClientId ?? "";
		Scope = s.Scope;
		DomainsText = string.Join(Environment.NewLine, s.Domains);
		// A public URL missing from the settings falls back to the one reported in the setup info.
		PublicUrl = s.PublicUrl ?? _setupInfo?.PublicUrl ?? "";
		MfaIndex = (int)s.MfaMode;
		StrictAssignments = s.StrictAssignments;
		AutoProvision = s.AutoProvision;
		SyncMinutes = s.SyncMinutes.ToString();
		TokenMinutes = s.TokenRefreshMinutes.ToString();
		ChangeNotifications = s.ChangeNotifications;
		MassDisableGuard = s.MassDisableGuard;

		// The field is set directly because the NewSecret setter ignores empty text; pending
		// secret and certificate edits are discarded along with it.
		_newSecret = "";
		OnPropertyChanged(nameof(NewSecret));
		_removeSecret = _removeCert = false;
		_pfx = _pfxPassword = null;
		PendingCertText = "";

		Mappings.Clear();
		foreach (EntraGroupMapping mapping in s.Mappings)
		{
			Mappings.Add(new MappingItem(this, mapping, _groups));
		}
		// Selects the first mapping, or null when there are none, which disables the remove
		// command.
		SelectedMapping = Mappings.FirstOrDefault();

		// These read-only properties come from _settings and the group list, so they are announced
		// by hand.
		foreach (string name in new[]
		{
			nameof(CertText), nameof(SecretText), nameof(HasDataKey), nameof(DataKeyText), nameof(HasAccessGroups),
		})
		{
			OnPropertyChanged(name);
		}

		UpdateAddresses();

		_loading = false;
		_dirty = false;
		OnPropertyChanged(nameof(IsDirty));
	}

	/// <summary>
	/// Updates the configured flag and the status lines, and shows any plan the server still holds.
	/// </summary>
	private void ShowStatus(EntraStatus status)
	{
		IsConfigured = status.Configured;
		ConfiguredText = status.Configured
			? L.T("entraui.admin.status.configured")
			: L.T("entraui.admin.status.notConfigured");
		OnPropertyChanged(nameof(IsConfigured));
		OnPropertyChanged(nameof(ConfiguredText));

		StatusLines.Clear();
		foreach (string line in DescribeStatus(status))
		{
			StatusLines.Add(line);
		}

		if (status.PendingPlan is { } plan)
		{
			ShowPlan(plan, false); // Blockade bleibt auch nach Neuladen sichtbar
		}
		else
		{
			CanConfirmBlocked = false;
		}
	}

	/// <summary>
	/// Always yields five lines (mode, last sync, account counts, data key, notifications) and a
	/// sixth only when the status has a last error. For notifications, an error wins over the end
	/// time, and no end time shows notifications as off.
	/// </summary>
	public static IEnumerable<string> DescribeStatus(EntraStatus status)
	{
		yield return L.F("entraui.admin.status.mode", ("mode", EntraSettingsText.ModeName(status.Mode)));
		yield return string.IsNullOrEmpty(status.LastSyncAt)
			? L.T("entraui.admin.status.never")
			: L.F("entraui.admin.status.lastSync",
				("when", AdminUi.Local(status.LastSyncAt, "yyyy-MM-dd HH:mm")),
				("result", EntraSettingsText.ResultName(status.LastSyncResult)));
		yield return L.F("entraui.admin.status.accounts",
			("linked", status.LinkedAccounts),
			("unlinked", status.UnlinkedAccounts),
			("breakGlass", status.BreakGlassAccounts));
		yield return status.HasDataKey
			? L.T("entraui.admin.status.dataKeyYes")
			: L.T("entraui.admin.status.dataKeyNo");
		yield return string.IsNullOrEmpty(status.NotificationsError)
			? string.IsNullOrEmpty(status.NotificationsUntil)
				? L.T("entraui.admin.status.notificationsOff")
				: L.F("entraui.admin.status.notificationsUntil",
					("until", AdminUi.Local(status.NotificationsUntil, "yyyy-MM-dd HH:mm")))
			: L.F("entraui.admin.status.notificationsError", ("error", status.NotificationsError));
		if (!string.IsNullOrEmpty(status.LastError))
		{
			yield return L.F("entraui.admin.status.lastError", ("error", status.LastError));
		}
	}

	// Domain-Adressen für die Kachel „Verbindung": lokal berechnet, ohne Server-Roundtrip.
	private void UpdateAddresses()
	{
		// Builds four rows: broker, loopback, web redirect and notification URL. A row that has no
		// value shows a hint with CanCopy false instead.
		Addresses.Clear();
		string clientId = _clientId.Trim();
		string template = _setupInfo?.BrokerRedirectTemplate
		    ?? "ms-appx-web://microsoft.aad.brokerplugin/{ClientId}";
		// Both placeholder styles are replaced, so a server template may use either; with client
		// ID abc the placeholder becomes abc.
		string broker = template.Replace("{ClientId}", clientId).Replace("{0}", clientId);
		Addresses.Add(clientId.Length > 0
			? new AddressRow(L.T("entraui.admin.setup.brokerUri"), broker, true)
			: new AddressRow(L.T("entraui.admin.setup.brokerUri"), L.T("entraui.admin.setup.noClientId"), false));
		Addresses.Add(new AddressRow(L.T("entraui.admin.setup.loopbackUri"),
			_setupInfo?.LoopbackRedirect ?? "http://localhost", true));
		// Values from the saved settings win over the setup info; only when both are missing is
		// the address derived from the public URL typed on the page.
		string? web = _settings.WebRedirectUri ?? _setupInfo?.WebRedirectUri
			?? EntraAutoSetup.WebRedirectFrom(_publicUrl);
		Addresses.Add(web is null
			? new AddressRow(L.T("entraui.admin.setup.webRedirect"), L.T("entraui.admin.setup.noPublicUrl"), false)
			: new AddressRow(L.T("entraui.admin.setup.webRedirect"), web, true));
		// The fallback strips trailing slashes from the trimmed public URL before appending
		// /api/entra/notify, so a URL ending in a slash does not produce a double slash.
		string? notify = _settings.NotificationUrl
			?? _setupInfo?.NotificationUrl
			?? (_publicUrl.Trim().Length > 0 ? _publicUrl.Trim().TrimEnd('/') + "/api/entra/notify" : null);
		Addresses.Add(notify is null
			? new AddressRow(L.T("entraui.admin.setup.notifyUrl"), L.T("entraui.admin.setup.noPublicUrl"), false)
			: new AddressRow(L.T("entraui.admin.setup.notifyUrl"), notify, true));
	}

	// ---- Speichern ----

	public EntraSettings? BuildSettings()
	{
		// Validation keeps only the first error, because each check uses ??=. The object is still
		// built, but with any error the method shows it and returns null, so Save sends nothing.
		string? error = null;

		// Returns min on bad input only so construction can go on; for example, sync minutes "0"
		// fails the 1 to 1440 range and sets the error.
		int Number(string text, string field, int min, int max)
		{
			if (int.TryParse(text.Trim(), out int value) && value >= min && value <= max)
			{
				return value;
			}
			error ??= L.F("entraui.admin.invalidNumber", ("field", field), ("min", min), ("max", max));
			return min;
		}

		// Named like the type, so the body must write System.Guid. An empty field passes, and only
		// non-empty text that does not parse as a GUID is an error.
		void Guid(string text, string field)
		{
			if (text.Trim().Length > 0 && !System.Guid.TryParse(text.Trim(), out _))
			{
				error ??= L.F("entraui.admin.invalidGuid", ("field", field));
			}
		}

		Guid(_tenantId, L.T("entraui.admin.tenant.tenantId"));
		Guid(_clientId, L.T("entraui.admin.tenant.clientId"));
		if (_publicUrl.Trim().Length > 0
			&& !_publicUrl.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
		{
			error ??= L.T("entraui.setup.publicUrlInvalid");
		}

		// The mappings list holds the same EntraGroupMapping objects that the page edits in place.
		// ClientSecret ends up as the typed secret, an empty string when removal is pending, or
		// null otherwise; CertificatePfx follows the same pattern, and the password is sent only
		// with a new PFX.
		var s = new EntraSettings
		{
			Mode = (EntraLoginMode)Math.Clamp(_modeIndex, 0, 2),
			TenantId = Trim(_tenantId),
			ClientId = Trim(_clientId),
			Scope = Trim(_scope) ?? "access_as_user",
			Domains = ParseDomains(_domains),
			MfaMode = (EntraMfaMode)Math.Clamp(_mfaIndex, 0, 2),
			StrictAssignments = _strict,
			AutoProvision = _autoProvision,
			SyncMinutes = Number(_syncMinutes, L.T("entraui.admin.options.syncMinutes"), 1, 1440),
			TokenRefreshMinutes = Number(_tokenMinutes, L.T("entraui.admin.options.tokenMinutes"), 5, 1440),
			ChangeNotifications = _notifications,
			MassDisableGuard = _guard,
			Mappings = Mappings.Select(m => m.Mapping).ToList(),
			PublicUrl = Trim(_publicUrl)?.TrimEnd('/'),
			ClientSecret = _newSecret.Length > 0 ? _newSecret : _removeSecret ? "" : null,
			CertificatePfx = _pfx ?? (_removeCert ? "" : null),
			CertificatePassword = _pfx != null ? _pfxPassword : null,
		};

		// Checked only after every field is valid, and against the data key state last known from
		// the server or changed by the data key commands.
		if (error == null && s.Mode == EntraLoginMode.EntraOnly && !_settings.HasDataKey)
		{
			error = L.T("entraui.admin.entraOnlyNeeds");
		}

		if (error != null)
		{
			Info.Show(InfoBarSeverity.Error, L.T("entraui.admin.title"), error);
			return null;
		}
		return s;
	}

	/// <summary>
	/// Text that is empty or only whitespace becomes null, so blank optional fields are sent as
	/// null.
	/// </summary>
	private static string? Trim(string text)
	{
		string t = text.Trim();
		return t.Length > 0 ? t : null;
	}

	public static List<string> ParseDomains(string text)
	{ return text.Split(['\r', '\n', ',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(d => d.TrimStart('@').ToLowerInvariant())
			.Where(d => d.Length > 0)
			.Distinct()
			.ToList();
	}

	/// <summary>
	/// Returns whether the server accepted the settings, which ConfirmDiscard relies on. The
	/// server's reply is stored and shown, which clears the dirty state. The status refresh
	/// afterwards may fail without turning the save into a failure.
	/// </summary>
	private bool Save()
	{
		EntraSettings? settings = BuildSettings();
		if (settings == null)
		{
			return false;
		}
		try
		{
			WithWait(() => ShowSettings(_settings = _api.SaveEntraSettings(settings)));
			Info.Show(InfoBarSeverity.Success, L.T("entraui.admin.title"), L.T("entraui.admin.saved"));
			try
			{
				ShowStatus(_api.GetEntraStatus());
			}
			catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
			{ /* Status ist Zugabe */ }
			return true;
		}
		catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
		{
			Info.Show(InfoBarSeverity.Error, L.T("entraui.admin.title"),
				L.F("entraui.admin.saveFailed", ("error", ex.Message)));
			return false;
		}
	}

	/// <summary>
	/// The finally block clears the busy state even when the action throws, so the commands are
	/// enabled again before the caller's catch runs.
	/// </summary>
	private void WithWait(Action action)
	{
		IsBusy = true;
		WaitCursor.Show();
		try
		{
			action();
		}
		finally
		{
			WaitCursor.Hide();
			IsBusy = false;
		}
	}

	/// <summary>
	/// Turns the three exception types that API calls throw here into an error message built by
	/// failure from the exception text, and returns false; any other exception propagates.
	/// </summary>
	private bool TryApi(Action action, Func<string, string> failure)
	{
		try
		{
			WithWait(action);
			return true;
		}
		catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
		{
			Info.Show(InfoBarSeverity.Error, L.T("entraui.admin.title"), failure(ex.Message));
			return false;
		}
	}

	// ---- Test & Automatik ----

	private void Test()
	{
		// A call that returns normally can still report a failed test through LastError, so both
		// outcomes are checked after the status is shown.
		EntraStatus? status = null;
		if (TryApi(() => status = _api.TestEntraConnection(),
			error => L.F("entraui.admin.status.testFailed", ("error", error))) && status != null)
		{
			ShowStatus(status);
			if (!string.IsNullOrEmpty(status.LastError))
			{
				Info.Show(InfoBarSeverity.Error, L.T("entraui.admin.status.test"),
					L.F("entraui.admin.status.testFailed", ("error", status.LastError)));
			}
			else
			{
				Info.Show(InfoBarSeverity.Success, L.T("entraui.admin.status.test"),
					L.T("entraui.admin.status.testOk"));
			}
		}
	}

	/// <summary>
	/// The wizard receives the public URL typed on the page, falling back to the one from the setup
	/// info, and a reload follows only when the wizard reports success.
	/// </summary>
	private void AutoSetup()
	{
		if (!ConfirmDiscard())
		{
			return; // Einrichtung legt serverseitig an — erst sichern
		}
		var window = new EntraAutoSetupWindow(new EntraAutoSetup(
			new MsalEntraAdminSignIn(),
			token => new HttpEntraGraph(token),
			new ApiEntraSetupServer(_api, _exportKey)), _api.ServerHost, _publicUrl.Trim().Length > 0 ? _publicUrl.Trim()
		                                                                                           : _setupInfo?.PublicUrl);
		Dialogs.ShowDialog(window);
		if (window.Succeeded)
		{
			Load();
		}
	}

	// ---- Zertifikat ----

	private string? _pendingCertText = "";

	/// <summary>
	/// Replacing an existing certificate needs a confirmation. The server generates the
	/// certificate, and its public part can be saved as a .cer file named after the server host.
	/// </summary>
	private void GenerateCertificate()
	{
		if (_settings.HasCertificate
			&& !Dialogs.Ask(L.T("entraui.admin.cert.generateQuestion"),
				L.T("entraui.admin.title"), true, DialogKind.Warning))
		{
			return;
		}

		EntraCertificateInfo? cert = null;
		if (!TryApi(() => cert = _api.GenerateEntraCertificate(),
			error => L.F("entraui.admin.cert.generateFailed", ("error", error))) || cert is null)
		{
			return;
		}

		string? saved = null;
		var dialog = new Microsoft.Win32.SaveFileDialog
		{
			Title = L.T("entraui.admin.cert.saveCerTitle"),
			Filter = L.T("entraui.admin.cert.cerFilter"),
			FileName = "RDPConnManager-" + _api.ServerHost + ".cer",
		};
		if (dialog.ShowDialog(Dialogs.Owner) == true)
		{
			try
			{
				// The server returns the certificate as Base64; bad Base64 or a failed write
				// becomes the message shown instead of a success note.
				File.WriteAllBytes(dialog.FileName, Convert.FromBase64String(cert.CerBase64));
				saved = L.F("entraui.admin.cert.generated", ("file", Path.GetFileName(dialog.FileName)));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
			{
				saved = L.F("entraui.admin.cert.loadFailed", ("error", ex.Message));
			}
		}
		else
		{
			saved = L.T("entraui.admin.cert.generatedNoFile");
		}

		// Erst neu laden, danach erst die Meldung — ein späteres Laden
		// ließe sie sofort wieder verschwinden.
		bool keep = _dirty;
		// With unsaved edits, only _settings is fetched again so the page fields keep their
		// values, and any pending PFX or removal is dropped in favour of the new certificate.
		if (keep)
		{
			// Only the certificate state is refreshed, so unsaved edits on the page are kept.
			TryApi(() => _settings = _api.GetEntraSettings(),
				error => L.F("entraui.admin.loadFailed", ("error", error)));
			_removeCert = false;
			_pfx = _pfxPassword = null;
			PendingCertText = "";
			OnPropertyChanged(nameof(CertText));
		}
		else
		{
			Load(true);
		}
		Info.Show(InfoBarSeverity.Success, L.T("entraui.admin.cert.header"), saved);
		// The page still holds unsaved edits, so it stays flagged as dirty after the certificate
		// refresh.
		if (keep)
		{
			MarkDirty();
		}
	}

	/// <summary>
	/// The PFX is opened once with the given password to check that it is readable and has a
	/// private key. Only the file bytes as Base64 and the password are kept until Save, and the
	/// loaded certificate is disposed. A cancelled password prompt returns null, while an empty
	/// password is still tried.
	/// </summary>
	private void LoadPfx()
	{
		var open = new Microsoft.Win32.OpenFileDialog { Filter = L.T("entraui.admin.cert.pfxFilter") };
		if (open.ShowDialog(Dialogs.Owner) != true)
		{
			return;
		}
		string? password = Dialogs.Prompt(L.T("entraui.admin.cert.pfxPasswordTitle"),
			L.F("entraui.admin.cert.pfxPasswordPrompt", ("file", Path.GetFileName(open.FileName))));
		if (password == null)
		{
			return; // abgebrochen
		}
		try
		{
			byte[] pfx = File.ReadAllBytes(open.FileName);
			using System.Security.Cryptography.X509Certificates.X509Certificate2 certificate =
				System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(pfx, password,
					System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
			if (!certificate.HasPrivateKey)
			{
				Info.Show(InfoBarSeverity.Error, L.T("entraui.admin.cert.header"),
					L.T("entraui.admin.cert.noPrivateKey"));
				return;
			}
			_pfx = Convert.ToBase64String(pfx);
			_pfxPassword = password;
			_removeCert = false;
			PendingCertText = L.F("entraui.admin.cert.pending",
				("thumbprint", certificate.Thumbprint), ("expires", certificate.NotAfter.ToString("d")));
			MarkDirty();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or System.Security.Cryptography.CryptographicException)
		{
			Info.Show(InfoBarSeverity.Error, L.T("entraui.admin.cert.header"),
				L.F("entraui.admin.cert.loadFailed", ("error", ex.Message)));
		}
	}

	/// <summary>
	/// RoundtripKind keeps the time zone marker of an ISO timestamp, so ToLocalTime converts UTC
	/// values correctly. Unparseable text is shown as given, and null shows a dash.
	/// </summary>
	private static string LocalDate(string? iso)
	{
		if (DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime date))
		{
			return date.ToLocalTime().ToString("d");
		}
		return iso ?? "—";
	}

	// ---- Datenschlüssel ----

	private void SetDataKey()
	{
		// Runs right away on the server and not through Save, so only the local HasDataKey flag is
		// updated afterwards instead of reloading the page.
		if (!Dialogs.Ask(L.T("entraui.admin.dataKey.setWarning"),
			L.T("entraui.admin.dataKey.header"), true, DialogKind.Warning))
		{
			return;
		}
		if (!TryApi(() => _api.SetEntraDataKey(_exportKey!()),
			error => L.F("entraui.admin.dataKey.failed", ("error", error))))
		{
			return;
		}
		_settings.HasDataKey = true;
		OnPropertyChanged(nameof(HasDataKey));
		OnPropertyChanged(nameof(DataKeyText));
		Info.Show(InfoBarSeverity.Success, L.T("entraui.admin.dataKey.header"), L.T("entraui.admin.dataKey.setDone"));
	}

	/// <summary>
	/// Like SetDataKey, this acts on the server at once and then clears the local flag, which makes
	/// BuildSettings reject the EntraOnly mode from then on.
	/// </summary>
	private void DeleteDataKey()
	{
		if (!Dialogs.Ask(L.T("entraui.admin.dataKey.removeQuestion"),
			L.T("entraui.admin.dataKey.header"), true, DialogKind.Warning))
		{
			return;
		}
		if (!TryApi(_api.DeleteEntraDataKey,
			error => L.F("entraui.admin.dataKey.failed", ("error", error))))
		{
			return;
		}
		_settings.HasDataKey = false;
		OnPropertyChanged(nameof(HasDataKey));
		OnPropertyChanged(nameof(DataKeyText));
		Info.Show(InfoBarSeverity.Success, L.T("entraui.admin.dataKey.header"), L.T("entraui.admin.dataKey.removeDone"));
	}

	// ---- Gruppenzuordnungen ----

	private void AddMapping()
	{
		// Zielgruppe per Name suchen statt Raw-GUID tippen.
		string? query = Dialogs.Prompt(L.T("entraui.admin.mappings.searchTitle"),
			L.T("entraui.admin.mappings.searchPrompt"), true);
		// A null query means the prompt was cancelled. The search is trimmed and only the first
		// eight results are offered.
		if (query is null)
		{
			return;
		}
		List<EntraDirectoryGroup> found = [];
		if (!TryApi(() => found = _api.SearchEntraGroups(query.Trim()),
			error => L.F("entraui.admin.mappings.searchFailed", ("error", error))))
		{
			return;
		}
		if (found.Count == 0)
		{
			Info.Show(InfoBarSeverity.Warning, L.T("entraui.admin.mappings.header"),
				L.F("entraui.admin.mappings.searchNone", ("query", query.Trim())));
			return;
		}
		List<EntraDirectoryGroup> page = [.. found.Take(8)];
		List<string> choices = page
			.Select(g => g.MemberCount is int n
				? g.DisplayName + " (" + L.N("entraui.admin.mappings.members", n) + ")"
				: g.DisplayName)
			.ToList();
		// Cancel is appended as the last choice, so it always sits at index page.Count. With three
		// results, picking index 3 falls into the range check below and adds nothing.
		choices.Add(L.T("common.cancel"));
		int pick = Dialogs.Choose(L.T("entraui.admin.mappings.pickTitle"), null,
			string.Join(Environment.NewLine, page.Select(g => g.DisplayName
				+ (g.Description is { Length: > 0 } desc ? " – " + desc : ""))),
			DialogKind.Question, choices, 0, choices.Count - 1);
		if (pick < 0 || pick >= page.Count)
		{
			return;
		}
		EntraDirectoryGroup group = page[pick];
		// A directory group can be mapped only once; the duplicate check compares the group IDs.
		if (Mappings.Any(m => m.Mapping.EntraGroupId == group.Id))
		{
			Info.Show(InfoBarSeverity.Warning, L.T("entraui.admin.mappings.header"),
				L.F("entraui.admin.mappings.alreadyMapped", ("name", group.DisplayName)));
			return;
		}
		var item = new MappingItem(this,
			new EntraGroupMapping { EntraGroupId = group.Id, EntraGroupName = group.DisplayName }, _groups);
		Mappings.Add(item);
		SelectedMapping = item;
		MarkDirty();
	}

	/// <summary>
	/// After removal the selection moves to the item that took the removed one's place, or to the
	/// new last item. Removing index 2 of 3 selects index Math.Min(2, 1), which is 1.
	/// </summary>
	private void RemoveMapping()
	{
		if (_selectedMapping is not { } item)
		{
			return;
		}
		int index = Mappings.IndexOf(item);
		Mappings.Remove(item);
		SelectedMapping = Mappings.Count == 0 ? null : Mappings[Math.Min(index, Mappings.Count - 1)];
		MarkDirty();
	}

	/// <summary>
	/// ToString returns Name so that a control without a display template shows the label.
	/// </summary>
	public sealed record ChoiceItem<T>(T Value, string Name)
	{
		public override string ToString() => Name;
	}

	// Checkliste der angelegten Zugriffsgruppen statt einer Rohliste von Guids.
	public sealed class AccessGroupCheck : ObservableObject
	{
		public AccessGroup Group { get; }
		public string Name => Group.Name;

		public bool IsChecked
		{
			// The checked state is not stored here; it is read from the mapping's AccessGroupIds
			// list, so it always reflects the mapping that Save will send.
			get => _mapping.Mapping.AccessGroupIds.Contains(Group.Id);
			set
			{
				if (value == IsChecked)
				{
					return;
				}
				// Each toggle edits the mapping's list directly, then refreshes the mapping's
				// summary and marks the page dirty.
				if (value)
				{
					_mapping.Mapping.AccessGroupIds.Add(Group.Id);
				}
				else
				{
					_mapping.Mapping.AccessGroupIds.Remove(Group.Id);
				}
				OnPropertyChanged(nameof(IsChecked));
				_mapping.Refresh();
				_owner.MarkDirty();
			}
		}

		public AccessGroupCheck(EntraViewModel owner, MappingItem mapping, AccessGroup group)
		{
			_owner = owner;
			_mapping = mapping;
			Group = group;
		}
		private readonly EntraViewModel _owner;
		private readonly MappingItem _mapping;
	}

	// Eine Zuordnung in der Liste — die Felder werden an Ort und Stelle gepflegt.
	public sealed class MappingItem : ObservableObject
	{
		private readonly EntraViewModel _owner;

		public EntraGroupMapping Mapping { get; }
		public IReadOnlyList<AccessGroupCheck> AccessGroups { get; }

		/// <summary>
		/// Falls back to the group ID when no display name is stored.
		/// </summary>
		public string Name =>
			string.IsNullOrEmpty(Mapping.EntraGroupName) ? Mapping.EntraGroupId : Mapping.EntraGroupName;

		public string IdText => L.F("entraui.admin.mappings.groupId", ("id", Mapping.EntraGroupId));

		/// <summary>
		/// Joins the names of the checked access groups with commas, or shows a dash when none are
		/// checked.
		/// </summary>
		public string Summary
		{
			get
			{
				string groups = AccessGroups.Where(g => g.IsChecked).Select(g => g.Name)
					.DefaultIfEmpty("—").Aggregate((a, b) => a + ", " + b);
				return L.F("entraui.admin.mappings.summary", ("groups", groups));
			}
		}

		public ChoiceItem<UserRole?> Role
		{
			// Mapping.Role is null, meaning unchanged, or an enum value, and RoleChoices has an
			// entry for each, so First finds a match.
			get => _owner.RoleChoices.First(r => r.Value == Mapping.Role);
			set
			{
				if (value != null && value.Value != Mapping.Role)
				{
					Mapping.Role = value.Value;
					OnPropertyChanged(nameof(Role));
					_owner.MarkDirty();
				}
			}
		}

		/// <summary>
		/// The three flags are nullable, so each can also be left unset. Their setters mark the
		/// page dirty even when the value does not change.
		/// </summary>
		public bool? AllowClientNetwork
		{
			get => Mapping.AllowClientNetwork;
			set
			{
				Mapping.AllowClientNetwork = value;
				OnPropertyChanged(nameof(AllowClientNetwork));
				_owner.MarkDirty();
			}
		}

		public bool? AllowCalls
		{
			get => Mapping.AllowCalls;
			set
			{
				Mapping.AllowCalls = value;
				OnPropertyChanged(nameof(AllowCalls));
				_owner.MarkDirty();
			}
		}

		public bool? RequireConnectCode
		{
			get => Mapping.RequireConnectCode;
			set
			{
				Mapping.RequireConnectCode = value;
				OnPropertyChanged(nameof(RequireConnectCode));
				_owner.MarkDirty();
			}
		}

		public MappingItem(EntraViewModel owner, EntraGroupMapping mapping, IReadOnlyList<AccessGroup> groups)
		{
			_owner = owner;
			Mapping = mapping;
			// The checklist is built once from the group list given at construction, so
			// MappingItems created before a reload keep the old group list.
			AccessGroups = groups.Select(g => new AccessGroupCheck(owner, this, g)).ToList();
		}

		public void Refresh() => OnPropertyChanged(nameof(Summary));
	}

	// ---- Synchronisierung ----

	public sealed record ChangeRow(string Kind, string Login, string Detail);

	/// <summary>
	/// Preview asks for a plan only; a real run passes confirm, which ConfirmBlocked sets to
	/// release a blocked run. A real run then reloads the status to show when it ran and how it
	/// ended; status errors are ignored.
	/// </summary>
	private void Sync(bool preview, bool confirm)
	{
		EntraSyncPlan? plan = null;
		if (!TryApi(() => plan = preview ? _api.PreviewEntraSync() : _api.RunEntraSync(confirm),
			error => L.F("entraui.admin.sync.error", ("error", error))) || plan == null)
		{
			return;
		}
		ShowPlan(plan, preview);
		if (!preview)
		{
			try
			{
				ShowStatus(_api.GetEntraStatus()); // Zeitpunkt + Art des Laufs nachziehen
				// ShowStatus clears CanConfirmBlocked when the status has no pending plan, so a
				// blocked plan is shown again here to keep the confirm command available.
				if (plan.Blocked)
				{
					ShowPlan(plan, false); // Blockade wieder anzeigen
				}
			}
			catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
			{ }
		}
	}

	/// <summary>
	/// The info line checks in this order: error, then blocked, then no changes, then a count of
	/// changes worded for a preview or a finished run.
	/// </summary>
	private void ShowPlan(EntraSyncPlan plan, bool preview)
	{
		Changes.Clear();
		foreach (EntraSyncChange change in plan.Changes)
		{
			Changes.Add(new ChangeRow(EntraSettingsText.ChangeKind(change.Kind), change.Login, change.Detail ?? ""));
		}
		CanConfirmBlocked = plan.Blocked;
		SyncInfo = !string.IsNullOrEmpty(plan.Error)
			? L.F("entraui.admin.sync.error", ("error", plan.Error))
			: plan.Blocked
				? L.T("entraui.admin.sync.blockedInfo")
				: plan.Changes.Count == 0
					? L.T("entraui.admin.sync.noChanges")
					: preview
						? L.F("entraui.admin.sync.previewInfo", ("count", plan.Changes.Count))
						: L.F("entraui.admin.sync.done", ("count", plan.Changes.Count));
	}

	private void ConfirmBlocked()
	{
		// The count in the question is the number of change rows shown from the blocked plan.
		if (!Dialogs.Ask(L.F("entraui.admin.sync.confirmQuestion", ("count", Changes.Count)),
			L.T("entraui.admin.sync.header"), true, DialogKind.Warning))
		{
			return;
		}
		Sync(false, true);
	}

	// ---- E-Mail-Verlinkung ----

	private void FindLinks()
	{
		// Passing false and null only asks for candidates; ApplyLinks later sends true with the
		// chosen user IDs.
		List<EntraLinkCandidate> found = [];
		if (!TryApi(() => found = _api.LinkEntraAccountsByEmail(false, null),
			error => L.F("entraui.admin.link.failed", ("error", error))))
		{
			return;
		}
		Candidates.Clear();
		foreach (EntraLinkCandidate candidate in found)
		{
			var row = new CandidateRow(candidate);
			row.PropertyChanged += (_, _) => RelayCommand.Refresh(); // Befehl hängt an der Auswahl
			Candidates.Add(row);
		}
		LinkInfo = found.Count == 0 ? L.T("entraui.admin.link.none") : "";
		RelayCommand.Refresh();
	}

	private void ApplyLinks()
	{
		// Only checked rows are linked. The list is cleared only after the server call succeeds,
		// so a failed call leaves the choices in place.
		List<string> ids = [.. Candidates.Where(c => c.IsChecked).Select(c => c.Candidate.UserId)];
		if (ids.Count == 0)
		{
			return;
		}
		if (!TryApi(() => _api.LinkEntraAccountsByEmail(true, ids),
			error => L.F("entraui.admin.link.failed", ("error", error))))
		{
			return;
		}
		Candidates.Clear();
		LinkInfo = L.F("entraui.admin.link.done", ("count", ids.Count));
		RelayCommand.Refresh();
	}

	public sealed class CandidateRow : ObservableObject
	{
		public EntraLinkCandidate Candidate { get; }
		public string Text => L.F("entraui.admin.link.row",
			("login", Candidate.Login), ("upn", Candidate.UserPrincipalName), ("by", Candidate.MatchedBy));

		private bool _isChecked;

		/// <summary>
		/// Rows start checked, so applying without changes links every candidate found.
		/// </summary>
		public CandidateRow(EntraLinkCandidate candidate)
		{
			// Standard: vorausgewählt, einzeln abwählbar.
			_isChecked = true;
			Candidate = candidate;
		}

		public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
	}

	// ---- Domain-Adressen ----

	public sealed record AddressRow(string Label, string Value, bool CanCopy);

	/// <summary>
	/// Empty values, as well as hint rows that have no copy action, copy nothing; a successful copy
	/// is reported in StatusText.
	/// </summary>
	private void Copy(string? value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return;
		}
		try
		{
			System.Windows.Clipboard.SetText(value);
			StatusText = L.F("entraui.admin.setup.copied", ("value", value));
		}
		catch (System.Runtime.InteropServices.COMException)
		{
			// Zwischenablage gerade blockiert — kein Fehlerdialog.
		}
	}
}
