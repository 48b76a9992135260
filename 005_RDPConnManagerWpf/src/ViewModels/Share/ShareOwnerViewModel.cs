/*
 * Shows a running screen-share session: the formatted share code, the viewers, stats, pause and
 * end texts, and commands to copy the code, stop, hide, grant or revoke control. Session events
 * can arrive off the UI thread, so they are posted to the dispatcher. Each Update pulls fresh
 * state from the session. OnLoaded runs the first Update, and OnClosed detaches the Changed
 * handler.
 */
using System.Windows.Input;
namespace RDPConnManager.Wpf.ViewModels.Share;

/// <summary>The floating panel shown while a screen share is being served. Session events from other
/// threads are marshalled to the UI.</summary>
public sealed class ShareOwnerViewModel : WindowViewModel
{
	private readonly Services.Share.ShareOwnerSession _session;

	private IReadOnlyList<Services.Share.ShareViewerState> _viewers = [];
	private string _statsText = "";
	private string? _pauseText;
	private string? _endedText;
	private bool _updateQueued;

	public ShareOwnerViewModel(Services.Share.ShareOwnerSession session, Action stop)
	{
		_session = session;
		Code = Data.Share.ShareRules.Format(session.Info.Code);
		NodeName = session.Info.NodeName;
		CopyCodeCommand = new RelayCommand(() =>
		{
			// A clipboard COMException is swallowed, so a failed copy shows no error.
			try { System.Windows.Clipboard.SetText(Code); }
			catch (System.Runtime.InteropServices.COMException) { }
		});
		StopCommand = new RelayCommand(stop);
		HideCommand = new RelayCommand(() => RequestClose());
		// Control can be granted only to a viewer that lacks it and has a Sas.
		GrantCommand = new RelayCommand<Services.Share.ShareViewerState>(viewer => _session.Grant(viewer.Id),
			viewer => viewer is not null && !viewer.HasControl && viewer.Sas is not null);
		// Revoke ignores the bound row and passes null to the session.
		RevokeCommand = new RelayCommand<Services.Share.ShareViewerState>(_ => _session.Revoke(null));
		session.Changed += QueueUpdate;
		session.Ended += reason =>
			System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { EndedText = reason; Update(); });
	}

	public string Code { get; }
	public string NodeName { get; }
	public IReadOnlyList<Services.Share.ShareViewerState> Viewers { get => _viewers; private set => Set(ref _viewers, value); }
	public bool NoViewers => _viewers.Count == 0;
	public string StatsText { get => _statsText; private set => Set(ref _statsText, value); }
	public string? PauseText { get => _pauseText; private set => Set(ref _pauseText, value); }
	public string? EndedText { get => _endedText; private set => Set(ref _endedText, value); }
	public ICommand CopyCodeCommand { get; }
	public ICommand StopCommand { get; }
	public ICommand HideCommand { get; }
	public ICommand GrantCommand { get; }
	public ICommand RevokeCommand { get; }

	private void QueueUpdate()
	{
		// One dispatcher call is queued at a time, so a burst of Changed events costs a single
		// Update.
		if (_updateQueued)
			return;
		_updateQueued = true;
		System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { _updateQueued = false; Update(); });
	}

	private void Update()
	{
		Viewers = _session.Viewers;
		// NoViewers is computed from _viewers, so it needs its own notification.
		OnPropertyChanged(nameof(NoViewers));
		PauseText = _session.PauseReason;
		StatsText = _viewers.Count == 0
			? L.T("remote.share.noImageYet")
			: L.F("remote.share.stats", ("fps", _session.Fps), ("kbps", _session.Kbps));
	}

	public override void OnClosed() => _session.Changed -= QueueUpdate;
	public override void OnLoaded() => Update();
}
