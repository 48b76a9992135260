/*
 * Lists, registers, renames and deletes the security keys of an account through
 * ApiConnectionStore. Each API call runs on the thread pool with Task.Run, and the list is
 * reloaded afterwards through LoadAsync and Show. Registering a key follows a fixed order:
 * BeginSecurityKey returns options, WindowsWebAuthn.MakeCredential asks the device, and
 * FinishSecurityKey submits the attestation. Adding and deleting first need a proof from Reauth.
 * IsBusy disables the commands while Add or Delete runs, and the caught API failures become status
 * or info-bar messages.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

/// <summary>One registered security key as shown in the management window.</summary>
public sealed class SecurityKeyItem
{
	public SecurityKeyItem( SecurityKeyInfo info )
	{
		Id = info.Id;
		Name = info.Name;
		// Detail joins the added date and either the last-use date or a never-used text with a
		// bullet separator.
		Detail = L.F( "security.keys.added", ( "date", Parse( info.CreatedAt ) ) ) + " • "
		         + ( info.LastUsedAt is { } used ? L.F( "security.keys.lastUsed", ( "date", Parse( used ) ) ) : L.T( "security.keys.neverUsed" ) );
	}

	public string Id { get; }
	public string Name { get; }
	public string Detail { get; }

	/// <summary>
	/// RoundtripKind keeps a trailing "Z" or offset, so the value is converted to local time
	/// correctly; unparsable text yields DateTime.MinValue unconverted.
	/// </summary>
	private static DateTime Parse( string iso )
		=> DateTime.TryParse( iso, System.Globalization.CultureInfo.InvariantCulture,
		                      System.Globalization.DateTimeStyles.RoundtripKind, out var dt )
			? dt.ToLocalTime()
			: DateTime.MinValue;
}

/// <summary>
/// Manages the registered security keys of an account.
/// </summary>
public sealed class SecurityKeysViewModel : WindowViewModel
{
	private readonly ApiConnectionStore _api;
	/// <summary>
	/// Password supplied by the caller; when present, Reauth uses it and the re-authentication
	/// fields are hidden.
	/// </summary>
	private readonly string? _knownPassword;

	private bool _isBusy;
	private bool _isRequired;
	private string _statusText = "";
	private string _newKeyName = "";
	private string _password = "";
	private string _code = "";

	public SecurityKeysViewModel( ApiConnectionStore api, string? login, string? knownPassword = null )
	{
		_api = api;
		_knownPassword = knownPassword;
		Subtitle = string.IsNullOrEmpty( login ) ? L.T( "security.keys.subtitle" ) : L.F( "security.keys.subtitleAccount", ( "login", login! ) );

		AddCommand = new RelayCommand( Add, () => !IsBusy );
		RenameCommand = new RelayCommand<SecurityKeyItem>( Rename, _ => !IsBusy );
		DeleteCommand = new RelayCommand<SecurityKeyItem>( Delete, _ => !IsBusy );
	}

	public ObservableCollection<SecurityKeyItem> Keys { get; } = new();

	public string Subtitle { get; }
	public string StatusText { get => _statusText; private set => Set( ref _statusText, value ); }
	public bool IsRequired { get => _isRequired; private set => Set( ref _isRequired, value ); }
	public bool ShowReauth => _knownPassword is null;

	/// <summary>Optional name for the key that is registered next.</summary>
	public string NewKeyName { get => _newKeyName; set => Set( ref _newKeyName, value ); }

	/// <summary>
	/// Read once at construction; Add refuses to start when it is false.
	/// </summary>
	public bool IsSupported { get; } = WindowsWebAuthn.IsAvailable;

	public string Password { get => _password; set => Set( ref _password, value ); }
	public string Code { get => _code; set => Set( ref _code, value ); }

	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			if ( Set( ref _isBusy, value ) )
				RelayCommand.Refresh();
		}
	}

	/// <summary>True when this window has registered a key during this session.</summary>
	public bool KeyAdded { get; private set; }

	public ICommand AddCommand { get; }
	public ICommand RenameCommand { get; }
	public ICommand DeleteCommand { get; }

	public InfoBarState Info { get; } = new();

	public override async void OnLoaded()
	{
		if ( !IsSupported )
			Info.Show( InfoBarSeverity.Warning, L.T( "security.keys.noApiTitle" ), L.T( "security.keys.noApi" ) );

		// LoadAsync catches the expected API failures itself, which matters because this async
		// void method cannot pass exceptions to a caller.
		await LoadAsync();
	}

	public override void OnClosed()
	{
		// Typed secrets are cleared when the window closes.
		Password = "";
		Code = "";
	}

	private async Task LoadAsync()
	{
		try
		{
			// The API call runs off the calling thread; Show runs after the await and refills
			// Keys.
			var overview = await Task.Run( _api.GetSecurityKeys );
			Show( overview );
		}
		catch ( Exception ex ) when ( ex is InvalidOperationException or UnauthorizedAccessException
		                                  or HttpRequestException or IOException )
		{
			// An unknown-method error is reported as an outdated server instead of showing the raw
			// message.
			StatusText = ApiErrors.IsUnknownMethod( ex )
				? L.T( "security.keys.serverTooOld" )
				: L.F( "security.keys.loadFailed", ( "error", ex.Message ) );
		}
	}

	public void Show( SecurityKeyOverview overview )
	{
		// The list is replaced completely, not merged.
		Keys.Clear();
		foreach ( var key in overview.Keys )
			Keys.Add( new SecurityKeyItem( key ) );

		IsRequired = overview.Required;
		// A disabled feature takes precedence over the key count, and zero keys gets its own text
		// instead of a counted one.
		StatusText = !overview.Enabled
			? L.T( "security.keys.disabled" )
			: overview.Keys.Count == 0
				? L.T( "security.keys.none" )
				: L.N( "security.keys.count", overview.Keys.Count );
	}

	/// <summary>
	/// Resolves the necessary re-authentication: a known password is used as is; otherwise the typed
	/// password or a six-digit code is taken.
	/// </summary>
	private (string? Password, string? SecurityCode)? Reauth()
	{
		if ( _knownPassword is not null )
			return ( _knownPassword, null );

		if ( !string.IsNullOrEmpty( Password ) )
			return ( Password, null );

		// Non-digits are dropped, so "123 456" gives "123456" and is used as the code; "12345"
		// falls through to the warning and null.
		var digits = new string( Code.Where( char.IsDigit ).ToArray() );
		if ( digits.Length == 6 )
			return ( null, digits );

		Info.Show( InfoBarSeverity.Warning, L.T( "security.keys.reauthTitle" ), L.T( "security.keys.reauthText" ) );
		return null;
	}

	private async void Add()
	{
		if ( !IsSupported )
		{
			Info.Show( InfoBarSeverity.Error, L.T( "security.keys.noApiTitle" ), L.T( "security.keys.noApi" ) );
			return;
		}

		// A null result from Reauth ends here, after the warning Reauth has already shown.
		if ( Reauth() is not var (passwordProof, securityProof) )
			return;

		// A name that is blank after trimming is passed as null to the device prompt.
		var name = NewKeyName.Trim();

		IsBusy = true;
		Info.Close();

		try
		{
			var api = _api;
			// The options from this call must be passed into MakeCredential, and its attestation
			// into FinishSecurityKey, in this order.
			var options = await Task.Run( () => api.BeginSecurityKey( passwordProof, securityProof ) );

			// The window handle is taken on the UI thread; the device prompt itself runs on the thread pool.
			var window = WindowsWebAuthn.ActiveWindowHandle();
			var attestation = await Task.Run( () => WindowsWebAuthn.MakeCredential( window, options,
				name.Length > 0 ? name : null ) );

			await Task.Run( () => api.FinishSecurityKey( attestation ) );

			KeyAdded = true;
			NewKeyName = "";
			Password = "";
			Code = "";
			// The list is reloaded before the success message, so it already shows the new key.
			await LoadAsync();
			Info.Show( InfoBarSeverity.Success, L.T( "security.keys.addedTitle" ), L.T( "security.keys.addedText" ) );
		}
		catch ( WebAuthnException ex ) when ( ex.Cancelled )
		{
			Info.Show( InfoBarSeverity.Warning, L.T( "security.keys.cancelledTitle" ), L.T( "security.keys.cancelledText" ) );
		}
		catch ( WebAuthnException ex ) when ( ex.AlreadyRegistered )
		{
			Info.Show( InfoBarSeverity.Warning, L.T( "security.keys.addFailed" ), L.T( "security.keys.alreadyAdded" ) );
		}
		catch ( WebAuthnException ex )
		{
			// The error name is shown when the exception carries one, otherwise its message.
			Info.Show( InfoBarSeverity.Error, L.T( "security.keys.addFailed" ), L.F( "security.keys.deviceError", ( "error", ex.Name.Length > 0 ? ex.Name : ex.Message ) ) );
		}
		catch ( Exception ex ) when ( ex is InvalidOperationException or UnauthorizedAccessException
		                                  or HttpRequestException or IOException )
		{
			Info.Show( InfoBarSeverity.Error, L.T( "security.keys.addFailed" ),
				ApiErrors.IsUnknownMethod( ex ) ? L.T( "security.keys.serverTooOld" ) : ex.Message );
		}
		finally
		{
			IsBusy = false;
		}
	}

	private async void Rename( SecurityKeyItem? item )
	{
		// A null item, a cancelled prompt or a blank name returns without calling the API.
		if ( item is null || Dialogs.Prompt( L.T( "security.keys.renameTitle" ),
				L.T( "security.keys.renamePrompt" ), false, false, item.Name ) is not { } newName
				|| string.IsNullOrWhiteSpace( newName ) )
			return;

		try
		{
			var api = _api;
			// Renaming sends no re-authentication proof, unlike adding and deleting.
			await Task.Run( () => api.RenameSecurityKey( item.Id, newName.Trim() ) );
			await LoadAsync();
		}
		catch ( Exception ex ) when ( ex is InvalidOperationException or UnauthorizedAccessException
		                                  or HttpRequestException or IOException )
		{
			Info.Show( InfoBarSeverity.Error, L.T( "security.keys.renameFailed" ), ex.Message );
		}
	}

	private async void Delete( SecurityKeyItem? item )
	{
		if ( item is null
			|| !Dialogs.Ask( L.F( "security.keys.deleteQuestion", ( "name", item.Name ) ), L.T( "security.keys.deleteTitle" ) ) )
			return;

		// Confirmation is asked before the re-authentication check, so declining never shows the
		// reauth warning.
		if ( Reauth() is not var (passwordProof, securityProof) )
			return;

		IsBusy = true;

		try
		{
			var api = _api;
			await Task.Run( () => api.DeleteSecurityKey( item.Id, passwordProof, securityProof ) );
			// Secrets are cleared only on success; after a failure they stay filled in for another
			// attempt.
			Password = "";
			Code = "";
			await LoadAsync();
			// item is the instance captured before the reload, so its name is still available for
			// the message.
			Info.Show( InfoBarSeverity.Informational, L.T( "security.keys.deletedTitle" ), L.F( "security.keys.deletedText", ( "name", item.Name ) ) );
		}
		catch ( Exception ex ) when ( ex is InvalidOperationException or UnauthorizedAccessException
		                                  or HttpRequestException or IOException )
		{
			Info.Show( InfoBarSeverity.Error, L.T( "security.keys.deleteFailed" ), ex.Message );
		}
		finally
		{
			IsBusy = false;
		}
	}
}
