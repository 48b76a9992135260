/*
 * Drives the video call window from an ICallManager. A one-second DispatcherTimer and the
 * manager's Changed event both call Refresh, which copies mute, camera, screen-share and
 * video-availability state into bindable properties and builds the status and elapsed-time texts.
 * Refresh then sends a CallVideoLayout through the optional push delegate, but only when its JSON
 * differs from the last one sent; clearing _lastLayout forces the next send. When both a call
 * engine and audio settings are supplied, the window also offers video effect choices and a camera
 * preview, and the preview is stopped whenever the in-call camera turns on. OnLoaded starts the
 * timer, OnClosed unhooks the events and stops the preview, and Refresh asks the window to close
 * once the call it showed is no longer live.
 */
using RDPConnManager;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;

namespace RDPConnManager.Wpf.ViewModels.Calls
{
    /// <summary>
    /// Rozmowa wideo to zwykła rozmowa, ale widać ludzi zamiast samych
    /// przycisków. Ten sam <see cref="ICallManager"/>, te same
    /// przyciski, te same czasy na ekranach.
    /// </summary>
    public sealed class CallVideoViewModel : WindowViewModel
    {
        private readonly ICallManager _manager;
        /// <summary>
        /// Local user's id: participants with this id are left out of the others list and are shown
        /// only as the own tile.
        /// </summary>
        private readonly string _myId;

        /// <summary>Wysyła rzut rzutnikowi.</summary>
        private readonly Func<CallVideoLayout, Task>? _pushLayout;
        /// <summary>
        /// JSON of the layout last handed to _pushLayout. Null means the next Refresh sends the
        /// layout whatever its content.
        /// </summary>
        private string? _lastLayout;

        /// <summary>
        /// Ticks every second so the elapsed time keeps moving between manager Changed events. It
        /// is started in OnLoaded and stopped in OnClosed.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public CallVideoViewModel(ICallManager manager, string myId,
                                  Func<CallVideoLayout, Task>? pushLayout,
                                  ICallEngine? engine = null,
                                  AudioSettings? settings = null,
                                  Action? save = null)
        {
            _manager = manager;
            _myId = myId;
            _pushLayout = pushLayout;
            // The engine is kept only together with settings, because preview and effects need
            // both. Without settings _engine stays null, so CameraStatsChanged is not subscribed
            // and the preview command can never execute.
            _engine = settings is null ? null : engine;
            _settings = settings;
            _save = save;

            var effects = new List<VideoEffectChoice>();
            if (settings is not null)
            {
                // The custom background entry is kept only when VideoBackgroundImage.Key returns a
                // non-null key for the configured path. Every other choice passes the filter
                // unchanged.
                effects.AddRange(VideoEffectChoice.Build(
                    settings.CustomBackgroundPath)
                    .Where(e => e.Value != "bg:custom"
                        || VideoBackgroundImage.Key(settings.CustomBackgroundPath) is not null));
            }
            Effects = effects;
            // Picks the entry whose Value equals the normalized saved effect, falls back to the
            // first entry, and gives null for an empty list. The field is assigned directly,
            // bypassing the setter, so nothing is saved or applied during construction.
            _effect = Effects.FirstOrDefault(
                e => e.Value == VideoEffects.Normalize(settings?.VideoEffect))
                ?? Effects.FirstOrDefault();

            // Preview starts only during a call while the in-call camera is off and video is
            // available. While the preview runs the command stays enabled, so the preview can
            // still be stopped after video becomes unavailable.
            TogglePreviewCommand = new AsyncRelayCommand(TogglePreviewAsync,
                () => _hasCall && _engine is not null && !_cameraOn
                    && (_previewOn || _videoAvailable),
                ex => Error(ex));
            if (_engine is not null)
            {
                _engine.CameraStatsChanged += OnCameraStats;
            }

            // Toggles against the manager's current Muted value at execution time, not against the
            // cached _muted field.
            ToggleMuteCommand = new AsyncRelayCommand(() => _manager.SetMutedAsync(!_manager.Muted),
                () => _hasCall, ex => Error(ex));
            // Camera and screen commands stay enabled while their feature is on, even without
            // available video, so the user can always switch them off.
            ToggleCameraCommand = new AsyncRelayCommand(ToggleCameraAsync,
                () => _hasCall && (_cameraOn || _videoAvailable), ex => Error(ex));
            ToggleScreenCommand = new AsyncRelayCommand(ToggleScreenAsync,
                () => _hasCall && (_screenOn || _videoAvailable), ex => Error(ex));
            HangUpCommand = new AsyncRelayCommand(() => _manager.HangUpAsync(),
                () => _hasCall, ex => Error(ex));
            ToggleFullScreenCommand = new RelayCommand(() => IsFullScreen = !IsFullScreen);
            ExitFullScreenCommand = new RelayCommand(() => IsFullScreen = false,
                () => _isFullScreen);

            _timer.Tick += (_, _) => Refresh();
            _manager.Changed += Refresh;
            // Runs once here so the bindings are filled before the window is loaded.
            Refresh();
        }

        public ICommand ToggleMuteCommand { get; }
        public ICommand ToggleCameraCommand { get; }
        public ICommand ToggleScreenCommand { get; }
        public ICommand HangUpCommand { get; }

        public ICommand ToggleFullScreenCommand { get; }
        public ICommand ExitFullScreenCommand { get; }
        public string Title => L.T("calls.video.title");

        private bool _hasCall;
        public bool HasCall { get => _hasCall; private set => Set(ref _hasCall, value); }

        private string _elapsedText = "";
        public string ElapsedText { get => _elapsedText; private set => Set(ref _elapsedText, value); }

        private string _statusText = "";
        public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

        private bool _muted;
        public bool Muted
        {
            get => _muted;
            private set
            {
                // Set returns false when the value is unchanged; in that case the derived glyph
                // and tooltip need no notification.
                if (!Set(ref _muted, value)) { return; }
                OnPropertyChanged(nameof(MuteGlyph));
                OnPropertyChanged(nameof(MuteToolTip));
            }
        }

        private bool _cameraOn;
        public bool CameraOn
        {
            get => _cameraOn;
            private set
            {
                if (!Set(ref _cameraOn, value)) { return; }
                OnPropertyChanged(nameof(CameraGlyph));
                OnPropertyChanged(nameof(CameraToolTip));
            }
        }

        private bool _screenOn;
        public bool ScreenSharing
        {
            get => _screenOn;
            private set
            {
                if (Set(ref _screenOn, value))
                {
                    OnPropertyChanged(nameof(ScreenToolTip));
                }
            }
        }

        private bool _videoAvailable;
        public bool VideoAvailable { get => _videoAvailable; private set => Set(ref _videoAvailable, value); }

        private bool _isFullScreen;
        public bool IsFullScreen
        {
            get => _isFullScreen;
            set
            {
                if (!Set(ref _isFullScreen, value)) { return; }
                OnPropertyChanged(nameof(FullScreenGlyph));
                OnPropertyChanged(nameof(FullScreenToolTip));
                // Re-queries CanExecute, because ExitFullScreenCommand can only run while
                // _isFullScreen is true.
                RelayCommand.Refresh();
            }
        }

        public string MuteGlyph => _muted ? "\uEC54" : "\uE720";
        public string MuteToolTip => L.T(
            _muted ? "calls.bar.unmute" : "calls.bar.mute");

        /// <summary>Glif kamery jest stały – zmienia się tylko podpowiedź
        /// przycisku.</summary>
        public string CameraGlyph => "\uE714";
        public string CameraToolTip => L.T(
            _cameraOn ? "calls.bar.cameraOff" : "calls.bar.cameraOn");
        public string ScreenToolTip => L.T(
            _screenOn ? "calls.video.screenStop" : "calls.video.screenStart");

        public string FullScreenGlyph => _isFullScreen ? "\uE73F" : "\uE740";
        public string FullScreenToolTip => L.T(
            _isFullScreen ? "calls.video.exitFullScreen" : "calls.video.fullScreen");

        private readonly ICallEngine? _engine;
        private readonly AudioSettings? _settings;
        private readonly Action? _save;

        public ICommand TogglePreviewCommand { get; }
        public IReadOnlyList<VideoEffectChoice> Effects { get; }
        public bool HasEffects => Effects.Count > 0;

        private VideoEffectChoice? _effect;
        public VideoEffectChoice? SelectedEffect
        {
            get => _effect;
            set
            {
                // Null values, a missing settings object and an unchanged choice all return early.
                // Otherwise the choice is stored in settings, the earlier effect message is
                // cleared, and saving and applying run in the background.
                if (value is null || _settings is null || !Set(ref _effect, value))
                {
                    return;
                }
                _settings.VideoEffect = value.Value;
                EffectStatus = "";
                _ = ApplyEffectAsync();
            }
        }

        private string _effectStatus = "";
        public string EffectStatus { get => _effectStatus; private set => Set(ref _effectStatus, value); }

        private bool _previewOn;
        public bool PreviewOn
        {
            get => _previewOn;
            private set
            {
                if (Set(ref _previewOn, value))
                {
                    OnPropertyChanged(nameof(PreviewToolTip));
                }
            }
        }

        public string PreviewToolTip => L.T(
            _previewOn ? "calls.effects.previewStop" : "calls.effects.previewStart");

        private async Task ApplyEffectAsync()
        {
            try
            {
                // Saving comes first. A file error is only logged, so the effect is still applied
                // to the engine afterwards.
                _save?.Invoke();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.Write("Rozmowa wideo – zapis efektu", ex);
            }

            if (_engine is null || _settings is null)
            {
                return;
            }
            try
            {
                // An InvalidOperationException from the engine appears in EffectStatus rather than
                // in a dialog.
                await _engine.ApplyAudioSettingsAsync(_settings);
            }
            catch (InvalidOperationException ex)
            {
                EffectStatus = ex.Message;
            }
        }

        private async Task TogglePreviewAsync()
        {
            if (_engine is null || _settings is null)
            {
                return;
            }
            if (_previewOn)
            {
                await StopPreviewAsync();
                return;
            }
            try
            {
                // PreviewOn becomes true only after the engine has started the preview; on
                // CallEngineException it stays false and the message goes to EffectStatus.
                // Clearing _lastLayout makes Refresh push the layout with the preview flag.
                await _engine.StartCameraPreviewAsync(_settings);
                PreviewOn = true;
                _lastLayout = null;
                Refresh();
            }
            catch (CallEngineException ex)
            {
                EffectStatus = ex.Message;
            }
        }

        private async Task StopPreviewAsync()
        {
            if (!_previewOn || _engine is null)
            {
                return;
            }
            // State is cleared before awaiting the engine, so the layout without the preview is
            // pushed at once. An InvalidOperationException while stopping is ignored.
            PreviewOn = false;
            EffectStatus = "";
            _lastLayout = null;
            Refresh();
            try
            {
                await _engine.StopCameraPreviewAsync();
            }
            catch (InvalidOperationException)
            {
                // Podgląd już padł sam.
            }
        }

        private void OnCameraStats(CameraStats stats)
        {
            // Engine stats update the effect text only while the camera or the preview is showing.
            // When neither is showing, the stats are ignored.
            if (_cameraOn || _previewOn)
            {
                EffectStatus = VideoEffectChoice.StateText(stats.Effect);
            }
        }

        public override void OnLoaded()
        {
            _timer.Start();
            // Forces a layout push on load, even if identical JSON was sent earlier.
            _lastLayout = null;
            Refresh();
        }

        public override void OnClosed()
        {
            _timer.Stop();
            _manager.Changed -= Refresh;
            if (_engine is not null)
            {
                _engine.CameraStatsChanged -= OnCameraStats;
            }
            // Not awaited. StopPreviewAsync returns immediately when no preview is running.
            _ = StopPreviewAsync();
        }

        /// <summary>Kamera w trakcie rozmowy wyłącza podgląd – dwa otwarcia
        /// jednej kamery by się biły.</summary>
        private async Task ToggleCameraAsync()
        {
            try
            {
                // Toggles relative to the manager's state. If the camera ends up on, any running
                // preview is stopped; the stop does nothing when no preview runs.
                await _manager.SetCameraAsync(!_manager.CameraOn);
                if (_manager.CameraOn)
                {
                    await StopPreviewAsync();
                }
            }
            catch (InvalidOperationException ex)
            {
                Dialogs.Error(
                    L.F("calls.video.cameraFailed", ("error", ex.Message)), Title);
            }
            // Runs after both success and failure, so the buttons match the manager's actual
            // state.
            Refresh();
        }

        private async Task ToggleScreenAsync()
        {
            try
            {
                // A cancellation is swallowed silently. An invalid or unsupported request shows an
                // error dialog.
                await _manager.SetScreenShareAsync(!_manager.ScreenSharing);
            }
            catch (OperationCanceledException)
            {
                // Cofnięty wybór ekranu.
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
            {
                Dialogs.Error(
                    L.F("calls.video.screenFailed", ("error", ex.Message)), Title);
            }
            Refresh();
        }

        public void Refresh()
        {
            var call = _manager.Active;
            // A call counts only if one exists and it has not ended.
            call = call is { Ended: false } ? call : null;
            // The previous HasCall is captured before it is overwritten. This lets the window
            // close only on the change from a live call to none, not when it opens without a call.
            var hadCall = _hasCall;

            HasCall = call is not null;
            Muted = _manager.Muted;
            CameraOn = _manager.CameraOn;
            ScreenSharing = _manager.ScreenSharing;
            VideoAvailable = _manager.VideoAvailable;

            if (call is null)
            {
                ElapsedText = "";
                StatusText = "";
                if (hadCall)
                {
                    RequestClose();
                }
                return;
            }

            // Leaves out the local user and everyone whose state is Left.
            var others = call.Participants.Where(p => p.UserId != _myId && p.State != CallParticipantState.Left).ToList();
            // True only if at least one other remains and every one of them is still Ringing. For
            // example, two others both Ringing give the calling text with their names joined by ",
            // " and an empty elapsed text.
            var calling = others.Count > 0 && others.All(p => p.State == CallParticipantState.Ringing);
            // True when some Joined participant has a peer state of Failed or Gone. A participant
            // missing from PeerStates does not count.
            var reconnecting = others.Any(p => p.State == CallParticipantState.Joined
                && _manager.PeerStates.TryGetValue(p.UserId, out var s)
                && s is PeerState.Failed or PeerState.Gone);
            // The texts take priority in this order: calling, then reconnecting, then connecting
            // while Elapsed is zero or less, otherwise empty.
            StatusText = calling
                ? L.F("calls.bar.calling", ("names", string.Join(", ", others.Select(p => p.Name))))
                : reconnecting
                    ? L.T("calls.bar.reconnecting")
                    : _manager.Elapsed <= TimeSpan.Zero ? L.T("calls.bar.connecting") : "";
            ElapsedText = calling ? "" : CallUiState.Duration(_manager.Elapsed);

            // The preview flag is passed only while the in-call camera is off, so the own tile
            // never shows both states at once.
            PushLayout(BuildLayout(_manager, _myId, preview: _previewOn && !_manager.CameraOn));
        }

        /// <summary>
        /// Pakiet idzie tylko wtedy, gdy coś się zmieniło.
        /// </summary>
        private void PushLayout(CallVideoLayout layout)
        {
            if (_pushLayout is null)
            {
                return;
            }
            // Layouts are compared as serialized strings; an equal string means nothing visible
            // changed, so no send happens.
            var json = JsonSerializer.Serialize(layout, ApiCrypto.Json);
            if (json == _lastLayout)
            {
                return;
            }
            _lastLayout = json;
            // _lastLayout is set before the send completes, so Refresh calls made during the send
            // do not repeat it.
            _ = PushAsync(layout);
        }

        private async Task PushAsync(CallVideoLayout layout)
        {
            try
            {
                // If the send fails, _lastLayout is reset, so the next Refresh resends even when
                // nothing changed. That includes the next timer tick.
                await _pushLayout!(layout);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                // Rzutnik mógł zniknąć akurat teraz – wyśle się sam przy
                // następnej zmianie.
                _lastLayout = null;
            }
        }

        /// <summary>
        /// Z rozmowy tworzy rzut rzutnikowi.
        /// </summary>
        public static CallVideoLayout BuildLayout(ICallManager manager, string myId,
                                                  bool preview = false)
        {
            // Static and fed only by the manager's state. With no active call, the own tile still
            // gets built and the others list is empty.
            var call = manager.Active;
            // Sharing text wins over preview text for the own tile's action; with neither, the
            // action is empty.
            var ownAction = manager.ScreenSharing
                ? L.T("calls.bar.sharing")
                : preview ? L.T("calls.effects.previewOnly") : "";
            // The own login is looked up among the participants by myId and is empty when there is
            // no call or no match. The last argument, which for other tiles carries the ringing
            // flag, is always false here.
            var own = new CallVideoTile(myId, L.T("calls.bar.me"),
                call?.Participants.FirstOrDefault(p => p.UserId == myId)?.Login ?? "",
                ownAction, manager.Muted,
                manager.CameraOn, manager.ScreenSharing, false);

            var others = new List<CallVideoTile>();
            foreach (var p in (call?.Participants ?? [])
                .Where(p => p.UserId != myId && p.State != CallParticipantState.Left))
            {
                // The TryGetValue result is not checked. A missing entry leaves state at the
                // enum's default value.
                manager.PeerStates.TryGetValue(p.UserId, out var state);
                var ringing = p.State == CallParticipantState.Ringing;
                // The action takes priority in this order: ringing, then lost for Failed or Gone,
                // then joining for Connecting or Reconnecting, then sharing when the participant
                // shares the screen, otherwise empty.
                var action = ringing ? L.T("calls.bar.ringing")
                    : state is PeerState.Failed or PeerState.Gone ? L.T("calls.bar.lost")
                    : state is PeerState.Connecting or PeerState.Reconnecting ? L.T("calls.bar.joining")
                    : p.Screen ? L.T("calls.bar.sharing") : "";
                others.Add(new CallVideoTile(p.UserId, p.Name, p.Login, action,
                    p.Muted, p.Video, p.Screen, ringing));
            }

            return new CallVideoLayout(own, others, manager.MediaFlags);
        }

        /// <summary>
        /// Failures of commands built with this handler all go to one error dialog that shows the
        /// exception message.
        /// </summary>
        private void Error(Exception ex) => Dialogs.Error(L.F("calls.action.failed", ("error", ex.Message)), L.T("calls.title"));
    }
}
