using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Client-side call engine boundary.</summary>
public interface ICallEngine : IAsyncDisposable
{
    /// <summary>
    /// Declared without a default, so every engine must implement it, unlike the optional SFU,
    /// camera and screen members below.
    /// </summary>
    Task InitializeAsync();

    /// <summary>Joins the SFU path. Default: unsupported.</summary>
    Task JoinSfuAsync(CallSfuAccess access, TurnCredentials turn, AudioSettings settings) => throw new NotSupportedException();

    /// <summary>Leaves the SFU path. Default: no-op.</summary>
    Task LeaveSfuAsync() => Task.CompletedTask;

    /// <summary>Raised when the SFU state changes. Default: never raised.</summary>
    event Action<string, string>? SfuStateChanged
    {
        // An empty accessor discards the handler, so subscribing to an engine that does not
        // override this event is harmless and the handler is never called.
        add { }
        remove { }
    }

    Task<IReadOnlyList<AudioDevice>> GetDevicesAsync();
    Task StartMicTestAsync(AudioSettings settings);
    Task StopMicTestAsync();
    event Action<double> MicLevel;
    Task PlayTestSoundAsync(AudioSettings settings);
    /// <summary>
    /// The progress callback is optional; callers may pass null and still get the final result.
    /// </summary>
    Task<EchoTestResult> RunEchoTestAsync(AudioSettings settings, int seconds, IProgress<string>? progress = null);
    Task<TurnTestResult> TestTurnAsync(TurnCredentials turn);
    Task CreatePeerAsync(string peerUserId, TurnCredentials turn, AudioSettings settings, bool initiator);
    Task ApplySignalAsync(string peerUserId, CallSignal signal);
    /// <summary>
    /// Signals raised here are meant for the remote peer identified by the first argument.
    /// </summary>
    event Action<string, CallSignal> SignalReady;
    event Action<string, PeerState> PeerStateChanged;
    event Action<string, double> PeerLevel;
    Task ClosePeerAsync(string peerUserId);
    Task CloseAllAsync();
    Task SetMutedAsync(bool muted);
    Task ApplyAudioSettingsAsync(AudioSettings settings);
    Task PlayRingtoneAsync(AudioSettings settings, bool incoming);
    Task StopRingtoneAsync();

    /// <summary>Starts/stops local camera only. Default: unsupported (returns false).</summary>
    Task<bool> SetCameraAsync(AudioSettings settings, bool on) => Task.FromResult(false);

    /// <summary>Starts display-share video. Default: unsupported.</summary>
    Task StartScreenShareAsync() => throw new NotSupportedException();

    /// <summary>Stops display-share video. Default: no-op.</summary>
    Task StopScreenShareAsync() => Task.CompletedTask;

    /// <summary>Raised when screen share ends. Default: never raised.</summary>
    event Action? ScreenShareEnded
    {
        // Subscribing is accepted and ignored here, so callers can attach unconditionally without
        // checking whether screen sharing is supported.
        add { }
        remove { }
    }

    /// <summary>Starts the local camera preview. Default: no preview (returns null).</summary>
    Task<CameraPreviewInfo?> StartCameraPreviewAsync(AudioSettings settings) => Task.FromResult<CameraPreviewInfo?>(null);

    /// <summary>Stops the local camera preview. Default: no-op.</summary>
    Task StopCameraPreviewAsync() => Task.CompletedTask;

    /// <summary>Sets the local view mode. Default: no-op.</summary>
    Task SetViewAsync(CallViewMode mode) => Task.CompletedTask;

    /// <summary>Sets the group video layout. Default: no-op.</summary>
    Task SetLayoutAsync(CallVideoLayout layout) => Task.CompletedTask;

    /// <summary>Raised when camera statistics change. Default: never raised.</summary>
    event Action<CameraStats>? CameraStatsChanged
    {
        // Handlers added here are dropped; an engine without camera support never reports
        // statistics.
        add { }
        remove { }
    }
}
