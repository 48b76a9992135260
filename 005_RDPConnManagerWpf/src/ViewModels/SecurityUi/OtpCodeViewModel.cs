/*
 * Collects a one-time code for a tunnel, either typed by the user or fetched from the API through
 * OtpUi.GenerateAsync. A 250 ms dispatcher timer, started in the constructor, calls Tick. Tick
 * counts down a generated code against _expires, clears the code when it runs out and flags its
 * last five seconds. _generated ties the displayed text to the last generation, so editing
 * CodeText to a different code drops it and hides the ring. OnClosed stops the timer and sets
 * _closed so that a generation still being awaited leaves the state alone afterwards.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.SecurityUi;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

/// <summary>
/// Asks for the one-time code of a tunnel - either typed in or generated, shown with its remaining validity.
/// </summary>
public sealed class OtpCodeViewModel : WindowViewModel
{
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds( 250 ) };
	private readonly ApiConnectionStore? _api;
	private readonly TunnelDefinition _tunnel;
	private readonly string? _nodeId;

	private string _codeText = "";
	/// <summary>
	/// Raw code of the last generation without grouping spaces; null when none is active, which
	/// also makes Tick return at once.
	/// </summary>
	private string? _generated;
	/// <summary>
	/// UTC instant at which the generated code stops being valid, derived from the server's
	/// remaining seconds.
	/// </summary>
	private DateTime _expires;
	private int _ringPeriod = 30;
	private bool _ringVisible;
	private double _ringSecondsLeft;
	private string _validityText = "";
	private bool _validityDanger;
	private bool _isBusy;
	private bool _focusCode;
	private bool _closed;

	public OtpCodeViewModel( ApiConnectionStore? api, TunnelDefinition tunnel, string? nodeId, string? error )
	{
		_api = api;
		_tunnel = tunnel;
		_nodeId = nodeId;
		Subtitle = L.F( "security.otpCode.subtitle", ( "name", tunnel.Name ) );
		// Generation needs both an API store and a tunnel that allows it; otherwise the window
		// only accepts a typed code.
		CanGenerate = api is not null && tunnel.CanGenerateOtp;
		if ( CanGenerate )
		{
			var entryName = tunnel.OtpEntryName;
			if ( !string.IsNullOrEmpty( entryName ) )
			{
				EntryText = L.F( "security.otpCode.entry", ( "name", entryName! ) );
				ShowEntryBadge = true;
			}
		}
		InfoText = !CanGenerate
			? L.F( "security.otpCode.info.enter", ( "name", tunnel.Name ) )
			: tunnel.OtpEntryName is { Length: > 0 } entry
				? L.F( "security.otpCode.info.generateEntry", ( "name", tunnel.Name ), ( "entry", entry ) )
				: L.F( "security.otpCode.info.generate", ( "name", tunnel.Name ) );
		// A null error becomes an empty string, which closes the info bar instead of showing an
		// empty message.
		ShowError( error ?? "" );

		OkCommand = new RelayCommand( Ok );
		// Both generate commands are disabled while busy; the IsBusy setter triggers the command
		// re-query.
		GenerateCommand = new RelayCommand( async () => await GenerateAsync( false ), () => !_isBusy );
		GenerateConnectCommand = new RelayCommand( async () => await GenerateAsync( true ), () => !_isBusy );
		_timer.Tick += ( _, _ ) => Tick();
		_timer.Start();
	}

	public InfoBarState Info { get; } = new();

	public string Subtitle { get; }
	public string? EntryText { get; }
	public bool ShowEntryBadge { get; }
	public string InfoText { get; }
	public bool CanGenerate { get; }

	public string CodeText
	{
		get => _codeText;
		set
		{
			if ( !Set( ref _codeText, value ) )
				return;

			// editing by hand abandons the result of the last generation
			if ( _generated is not null && Code != _generated )
			{
				_generated = null;
				RingVisible = false;
				ValidityText = "";
			}

			OnPropertyChanged( nameof( GenerateFirst ) );
		}
	}

	/// <summary>
	/// For example, "123 456" gives "123456".
	/// </summary>
	public string Code => _codeText.Replace( " ", "" ).Trim();

	/// <summary>The combined button only makes sense when there is something to generate.</summary>
	public bool GenerateFirst => CanGenerate && Code.Length == 0;

	public bool RingVisible { get => _ringVisible; private set => Set( ref _ringVisible, value ); }
	public int RingPeriod { get => _ringPeriod; private set => Set( ref _ringPeriod, value ); }
	public double RingSecondsLeft { get => _ringSecondsLeft; private set => Set( ref _ringSecondsLeft, value ); }
	public string ValidityText { get => _validityText; private set => Set( ref _validityText, value ); }
	public bool ValidityDanger { get => _validityDanger; private set => Set( ref _validityDanger, value ); }

	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			if ( Set( ref _isBusy, value ) )
				RelayCommand.Refresh();
		}
	}

	public bool FocusCode { get => _focusCode; private set => Set( ref _focusCode, value ); }

	public ICommand OkCommand { get; }
	public ICommand GenerateCommand { get; }
	public ICommand GenerateConnectCommand { get; }

	public override void OnLoaded()
	{
		RequestCodeFocus();
	}

	public override void OnClosed()
	{
		// A generation can still be running here; it checks this flag once it returns.
		_closed = true;
		_timer.Stop();
	}

	private void RequestCodeFocus()
	{
		// Going through false first makes Set report a change even when the flag was already true,
		// so the view is asked to focus again.
		FocusCode = false;
		FocusCode = true;
	}

	private void ShowError( string text ) => ShowMessage( InfoBarSeverity.Error, text );

	private void ShowMessage( InfoBarSeverity severity, string text )
	{
		if ( text.Length == 0 )
		{
			Info.Close();
			return;
		}

		Info.Show( severity, text );
	}

	private void Ok()
	{
		var code = Code;
		// "123 456" becomes "123456" (6 characters) and is accepted; "12-34" fails on the hyphen
		// and "123" is too short.
		if ( code.Length is < 4 or > 12 || !code.All( char.IsAsciiLetterOrDigit ) )
		{
			ShowMessage( InfoBarSeverity.Warning, L.T( "security.otpCode.codeRequired" ) );
			RequestCodeFocus();
			return;
		}

		RequestClose( true );
	}

	private async Task GenerateAsync( bool connect )
	{
		// A second call while a generation is running returns without doing anything.
		if ( _api is not { } api || _isBusy )
			return;

		IsBusy = true;
		ValidityDanger = false;
		ValidityText = L.T( "security.otpCode.generating" );

		try
		{
			var nodeId = _nodeId;
			// When a node id is known, only it identifies the target and the tunnel id is passed
			// as null.
			var tunnelId = _nodeId is null ? _tunnel.Id : null;
#pragma warning disable RSEAL1
			var generated = await OtpUi.GenerateAsync( Dialogs.Owner, api,
				() => api.GenerateTunnelOtp( nodeId, tunnelId ),
				_nodeId, L.F( "security.otpCode.generatedTitle", ( "name", _tunnel.Name ) ),
				ShowError );
#pragma warning restore RSEAL1

			// The window may have closed during the await; nothing more is updated then.
			if ( _closed )
				return;

			// A null result clears the "generating" text; errors have already gone to ShowError
			// through the callback.
			if ( generated is null )
			{
				ValidityText = "";
				return;
			}

			ShowError( "" );
			ShowGenerated( generated.Code, generated.SecondsLeft, generated.Period );

			if ( connect )
				RequestClose( true );
		}
		finally
		{
			if ( !_closed )
				IsBusy = false;
		}
	}

	/// <summary>Displays a code together with its remaining validity.</summary>
	public void ShowGenerated( string code, int secondsLeft, int period )
	{
		// CodeText is set before _generated, so the setter compares against the previous
		// generation; any reset it makes is overwritten by the lines that follow.
		CodeText = OtpUi.Group( code );
		_generated = code;
		RingPeriod = period;
		// For example, secondsLeft 20 puts the expiry 20 seconds after now, whatever the period.
		_expires = DateTime.UtcNow.AddSeconds( secondsLeft );
		RingVisible = true;
		// Updates the display at once instead of up to 250 ms later.
		Tick();
	}

	private void Tick()
	{
		if ( _generated is null )
			return;

		var remaining = ( _expires - DateTime.UtcNow ).TotalSeconds;
		if ( remaining <= 0 )
		{
			// the code has expired - it can no longer be used to connect
			_generated = null;
			CodeText = "";
			RingVisible = false;
			ValidityDanger = true;
			ValidityText = L.T( "security.otpCode.expired" );
			return;
		}

		// With 4.3 seconds left, the text turns to danger and shows 5, because of Math.Ceiling,
		// while the ring gets the exact 4.3.
		ValidityDanger = remaining <= 5;
		ValidityText = L.F( "security.otpCode.validity", ( "seconds", Math.Ceiling( remaining ) ) );
		RingSecondsLeft = remaining;
	}
}
