/*
 * Binds a settings page for calls to a shared AudioSettings object and an optional ICallEngine.
 * Device lists come from the engine, and each edit is written into the settings, saved through the
 * injected save callback and, when relevant, pushed to the engine. ActivateAsync must run before
 * devices appear: it initialises the engine, subscribes to microphone-level and camera-stats
 * events and fills the four device lists. DeactivateAsync stops the camera preview and microphone
 * test when the page is left. Every setter funnels into Changed, which persists first and then may
 * reapply settings, restart the mic test or restart the preview. The echo and TURN tests run as
 * async commands guarded by busy flags and report through InfoBarState objects.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.ViewModels.Calls;

namespace RDPConnManager.Wpf.ViewModels.Appearance;

/// <summary>
/// Karta ustawień połączeń głosowo-wideo: urządzenia, próba mikrofonu i dzwonka, test echa,
/// test serwera TURN oraz opcje kamery.
/// </summary>
public sealed class AudioSettingsViewModel : ObservableObject
{
    /// <summary>
    /// A null Id stands for the system default entry that Fill puts first in every list. Missing
    /// marks a saved device that the engine no longer reports, and Display then wraps the label in
    /// the localized missing text.
    /// </summary>
    public sealed record DeviceChoice(string? Id, string Label, bool Missing = false)
    {
        /// <summary>
        /// ToString returns this same text, so anything that renders the record as plain text shows
        /// the same wording as a template would.
        /// </summary>
        public string Display => Missing ? L.F("ui.settings.audio.missing", ("name", Label)) : Label;
        public override string ToString() => Display;
    }

    /// <summary>
    /// Value is what gets stored in AudioSettings.VideoResolution, and Display is only the
    /// localized caption.
    /// </summary>
    public sealed record ResolutionChoice(string Value, string Display)
    {
        public override string ToString() => Display;
    }

    /// <summary>
    /// Used twice: as the recording length passed to the engine, and as the starting value of the
    /// one-second countdown shown during the echo test.
    /// </summary>
    public const int EchoSeconds = 5;
    /// <summary>
    /// An echo test peak below this level, 8 on the 0–100 scale shown to the user, gives a warning
    /// instead of success.
    /// </summary>
    public const double QuietPeak = 0.08;

    /// <summary>
    /// Stays null when the engine could not be created; the constructor then sets EngineError, so
    /// every command that needs the engine stays disabled.
    /// </summary>
    private readonly ICallEngine? _engine;
    private readonly AudioSettings _settings;
    private readonly Action _save;
    private readonly Func<CallConfig>? _loadConfig;
    private readonly Func<bool> _callActive;
    /// <summary>
    /// Set only after InitializeAsync succeeds, so a failed activation is retried the next time the
    /// page is activated or refreshed.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Guards ActivateAsync against re-entry and disables RefreshCommand while loading.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while FillDevices assigns the selected devices, so the setters update only the field
    /// and leave the settings alone.
    /// </summary>
    private bool _applying;
    private string? _engineError;

    private DeviceChoice? _microphone;
    private DeviceChoice? _speaker;
    private DeviceChoice? _ringer;
    private DeviceChoice? _camera;
    private ResolutionChoice? _resolution;
    private bool _previewRunning;
    private bool _previewBusy;
    private VideoEffectChoice? _effect;
    private string _previewInfo = "";
    private string _effectInfo = "";
    /// <summary>
    /// Returns a chosen file path, or null or empty when the user cancels; by default it opens the
    /// file dialog in PickBackgroundFile.
    /// </summary>
    private readonly Func<string?> _pickBackground;
    /// <summary>
    /// Destination handed to VideoBackgroundImage.Import; after a successful import this path is
    /// stored as CustomBackgroundPath.
    /// </summary>
    private readonly string _backgroundTarget;
    private readonly bool _thumbnails;
    private double _micLevel;
    private bool _micTestRunning;

    private bool _echoBusy;
    private bool _turnBusy;
    /// <summary>
    /// Drives the echo test countdown. It is cancelled when playback starts, when the test ends or
    /// when the page is deactivated.
    /// </summary>
    private CancellationTokenSource? _countdown;

    public ObservableCollection<DeviceChoice> Microphones { get; } = [];
    public ObservableCollection<DeviceChoice> Speakers { get; } = [];
    public ObservableCollection<DeviceChoice> Ringers { get; } = [];
    public ObservableCollection<DeviceChoice> Cameras { get; } = [];
    public InfoBarState EchoResult { get; } = new();
    public InfoBarState TurnResult { get; } = new();

    public AudioSettingsViewModel(ICallEngine? engine, AudioSettings settings, Action save,
        Func<CallConfig>? loadConfig, Func<bool>? callActive = null,
        Func<string?>? pickBackground = null, string? backgroundTarget = null, bool thumbnails = true)
    {
        _engine = engine;
        _settings = settings;
        _save = save;
        _loadConfig = loadConfig;
        // Without a callback a call is never considered active, so changes are pushed to the
        // engine only while the preview is running.
        _callActive = callActive ?? (() => false);
        _pickBackground = pickBackground ?? PickBackgroundFile;
        _backgroundTarget = backgroundTarget ?? VideoBackgroundImage.DefaultPath;
        _thumbnails = thumbnails;
        ChooseBackgroundCommand = new RelayCommand(ChooseBackground);

        Effects = new ObservableCollection<VideoEffectChoice>(VideoEffectChoice.Build(settings.CustomBackgroundPath, thumbnails));
        // The stored effect is normalised before the lookup; an unknown value falls back to the
        // first tile.
        _effect = Effects.FirstOrDefault(e => e.Value == VideoEffects.Normalize(settings.VideoEffect)) ?? Effects[0];
        // Unlike the other engine commands, Refresh ignores EngineError. It stays usable after a
        // failure, and a successful device reload clears the error.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _engine is not null && !_loading);
        MicTestCommand = new AsyncRelayCommand(ToggleMicTestAsync, () => EngineAvailable);
        PlayTestSoundCommand = new AsyncRelayCommand(PlayTestSoundAsync, () => EngineAvailable);
        EchoTestCommand = new AsyncRelayCommand(RunEchoTestAsync, () => EngineAvailable && !_echoBusy);
        // Does not require the engine, because the call configuration is checked first and a
        // missing engine is reported in TurnResult.
        TurnTestCommand = new AsyncRelayCommand(RunTurnTestAsync, () => !_turnBusy);
        PreviewCommand = new AsyncRelayCommand(TogglePreviewAsync, () => EngineAvailable && !_previewBusy);
        Resolutions =
        [
            new("auto", L.T("ui.settings.audio.resolutionAuto")),
            new("1080", L.T("ui.settings.audio.resolution1080")),
            new("720", L.T("ui.settings.audio.resolution720")),
            new("480", L.T("ui.settings.audio.resolution480"))
        ];
        // The lookup uses the normalised stored value against the four fixed entries built just
        // above.
        _resolution = Resolutions.First(r => r.Value == VideoResolutions.Normalize(settings.VideoResolution));
        // With no engine, the error names WebView2 as the cause, which makes EngineAvailable false
        // from the start.
        if (engine is null)
            _engineError = L.F("ui.settings.audio.engineUnavailable", ("error", "WebView2"));
    }

    /// <summary>
    /// Reading CallServices.Engine may throw. The exception is logged and the page opens with no
    /// engine instead of failing. The TURN test gets a config loader only when an API store is
    /// given, and a call counts as active when the manager holds one.
    /// </summary>
    public static AudioSettingsViewModel ForProgram(ApiConnectionStore? api)
    {
        ICallEngine? engine;
        try
        {
            engine = CallServices.Engine;
        }
        catch (Exception e)
        {
            ErrorLog.Write("Ustawienia audio", e);
            engine = null;
        }

        return new AudioSettingsViewModel(engine, WpfSettings.Current.Audio, () => WpfSettings.Current.Save(),
            api is null ? null : api.GetCallConfig,
            () => CallServices.Manager?.Active != null);
    }

    public ICommand RefreshCommand { get; }
    public ICommand MicTestCommand { get; }
    public ICommand PlayTestSoundCommand { get; }
    public ICommand EchoTestCommand { get; }
    public ICommand TurnTestCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand ChooseBackgroundCommand { get; }

    /// <summary>
    /// Needs both an engine and no recorded error. A failure in activation, device loading, the mic
    /// test or the test sound disables the engine commands until a later success clears
    /// EngineError.
    /// </summary>
    public bool EngineAvailable => _engine is not null && _engineError is null;

    public string? EngineError
    {
        get => _engineError;
        private set
        {
            // Set returns false when the value is unchanged, so there is no extra notification or
            // command refresh.
            if (!Set(ref _engineError, value))
                return;
            OnPropertyChanged(nameof(EngineAvailable));
            // Re-evaluates CanExecute, so buttons that depend on EngineAvailable enable or disable
            // right away.
            RelayCommand.Refresh();
        }
    }

    public DeviceChoice? SelectedMicrophone
    {
        get => _microphone;
        set
        {
            // A null that arrives while a list is being cleared is ignored, so the saved device is
            // kept.
            if (value is null || !Set(ref _microphone, value))
                return;
            // During FillDevices the selection is only mirrored; any change to the saved Id goes
            // through the rematch callback instead.
            if (_applying)
                return;
            _settings.MicrophoneId = value.Id;
            // A label is kept only for a concrete device, so Fill can later match it by name; the
            // default entry stores none.
            _settings.MicrophoneLabel = value.Id is null ? null : value.Label;
            // A new microphone must restart a running mic test so that the meter reflects the new
            // device.
            Changed(restartMicTest: true);
        }
    }

    public DeviceChoice? SelectedSpeaker
    {
        get => _speaker;
        set
        {
            if (value is null || !Set(ref _speaker, value))
                return;
            if (_applying)
                return;
            _settings.SpeakerId = value.Id;
            _settings.SpeakerLabel = value.Id is null ? null : value.Label;
            Changed();
        }
    }

    public DeviceChoice? SelectedRinger
    {
        get => _ringer;
        set
        {
            if (value is null || !Set(ref _ringer, value))
                return;
            if (_applying)
                return;
            _settings.RingerId = value.Id;
            _settings.RingerLabel = value.Id is null ? null : value.Label;
            Changed();
        }
    }

    public DeviceChoice? SelectedCamera
    {
        get => _camera;
        set
        {
            if (value is null || !Set(ref _camera, value))
                return;
            if (_applying)
                return;
            _settings.CameraId = value.Id;
            _settings.CameraLabel = value.Id is null ? null : value.Label;
            // A different camera restarts a running preview so the preview shows the new device.
            Changed(restartPreview: true);
        }
    }

    public IReadOnlyList<ResolutionChoice> Resolutions { get; }

    public ResolutionChoice? SelectedResolution
    {
        get => _resolution;
        set
        {
            // Has no _applying check because FillDevices never sets the resolution.
            if (value is null || !Set(ref _resolution, value))
                return;
            _settings.VideoResolution = value.Value;
            Changed(restartPreview: true);
        }
    }

    public bool StartWithCameraOff
    {
        get => _settings.StartWithCameraOff;
        set => SetSetting(value, _settings.StartWithCameraOff, v => _settings.StartWithCameraOff = v);
    }

    public bool PreviewRunning
    {
        get => _previewRunning;
        private set
        {
            if (!Set(ref _previewRunning, value))
                return;
            OnPropertyChanged(nameof(PreviewButton));
        }
    }

    /// <summary>
    /// Raised again from the PreviewRunning setter, so the caption follows the preview state.
    /// </summary>
    public string PreviewButton => L.T(_previewRunning ? "ui.settings.audio.previewStop" : "ui.settings.audio.previewStart");

    public string PreviewInfo
    {
        get => _previewInfo;
        private set => Set(ref _previewInfo, value);
    }

    private async Task TogglePreviewAsync()
    {
        if (_engine is null)
            return;
        if (_previewRunning)
        {
            await StopPreviewAsync();
            return;
        }
        // W trakcie połączenia kamera jest zajęta — lepiej powiedzieć zawczasu niż pokazać błąd z silnika.
        if (_callActive())
        {
            PreviewInfo = L.T("ui.settings.audio.previewBusy");
            return;
        }
        await StartPreviewAsync();
    }

    /// <summary>
    /// _previewBusy disables the preview button until the engine answers. The finally block
    /// re-enables it whether the start succeeded or failed.
    /// </summary>
    private async Task StartPreviewAsync()
    {
        _previewBusy = true;
        RelayCommand.Refresh();
        try
        {
            // The engine cannot be null here, because TogglePreviewAsync returns early when it is
            // missing.
            var info = await _engine!.StartCameraPreviewAsync(_settings);
            PreviewRunning = true;
            PreviewInfo = DescribePreview(info);
        }
        catch (Exception e)
        {
            PreviewRunning = false;
            PreviewInfo = L.F("ui.settings.audio.previewFailed", ("error", e.Message));
        }
        finally
        {
            _previewBusy = false;
            RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// State is cleared before the engine call. The button flips at once, and OnCameraStats ignores
    /// stats that arrive late.
    /// </summary>
    private async Task StopPreviewAsync()
    {
        if (!_previewRunning || _engine is null)
            return;
        PreviewRunning = false;
        PreviewInfo = "";
        EffectInfo = "";
        try
        {
            await _engine.StopCameraPreviewAsync();
        }
        catch (Exception e)
        {
            // Zatrzymanie nie powinno wyglądać jak błąd.
            ErrorLog.Write("Ustawienia audio – podgląd kamery", e);
        }
    }

    /// <summary>
    /// Returns an empty string for null info or zero dimensions; for example, 1280×720 at 30 fps
    /// fills the previewInfo text with those three numbers.
    /// </summary>
    public static string DescribePreview(CameraPreviewInfo? info)
        => info is { Width: > 0, Height: > 0 }
            ? L.F("ui.settings.audio.previewInfo", ("width", info.Width), ("height", info.Height), ("fps", info.FrameRate))
            : "";

    /// <summary>
    /// The same format as DescribePreview, except that the measured text is chosen when the stats
    /// come from real frames rather than the requested mode.
    /// </summary>
    public static string DescribeStats(CameraStats stats)
        => stats is { Width: > 0, Height: > 0 }
            ? L.F(stats.Measured ? "ui.settings.audio.previewMeasured" : "ui.settings.audio.previewInfo",
                ("width", stats.Width), ("height", stats.Height), ("fps", stats.FrameRate))
            : "";

    /// <summary>
    /// Ignored once the preview has stopped. Empty stats keep the previous resolution text, while
    /// the effect status is refreshed on every event.
    /// </summary>
    private void OnCameraStats(CameraStats stats)
    {
        if (!_previewRunning)
            return;
        var info = DescribeStats(stats);
        if (info is { Length: > 0 })
            PreviewInfo = info;
        EffectInfo = VideoEffectChoice.StateText(stats.Effect);
    }

    public ObservableCollection<VideoEffectChoice> Effects { get; }

    public VideoEffectChoice? SelectedEffect
    {
        get => _effect;
        set
        {
            if (value is null || !Set(ref _effect, value))
                return;
            // Własne tło bez wskazanego pliku — najpierw wybór obrazu.
            if (value.Value == "bg:custom" && VideoBackgroundImage.Key(_settings.CustomBackgroundPath) is null)
            {
                // ChooseBackground either imports an image and selects the custom tile, or puts
                // the selection back on the stored effect; VideoEffect is not written here.
                ChooseBackground();
                return;
            }
            _settings.VideoEffect = value.Value;
            EffectInfo = "";
            // The effect reaches the engine only during a call or while the preview is running;
            // otherwise it is only saved.
            Changed(applyVideo: true);
        }
    }

    public string EffectInfo
    {
        get => _effectInfo;
        private set => Set(ref _effectInfo, value);
    }

    public bool MirrorPreview
    {
        get => _settings.MirrorPreview;
        set => SetSetting(value, _settings.MirrorPreview, v => _settings.MirrorPreview = v, applyVideo: true);
    }

    public bool LowLightBoost
    {
        get => _settings.LowLightBoost;
        set => SetSetting(value, _settings.LowLightBoost, v => _settings.LowLightBoost = v, applyVideo: true);
    }

    /// <summary>
    /// Picks a file, imports it to _backgroundTarget and makes the custom background the active
    /// effect. Cancelling or a failed import restores the previous selection.
    /// </summary>
    private void ChooseBackground()
    {
        var path = _pickBackground();
        if (string.IsNullOrEmpty(path))
        {
            RestoreEffect();
            return;
        }
        bool imported;
        try
        {
            imported = VideoBackgroundImage.Import(path, _backgroundTarget);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException
            or ArgumentException or InvalidOperationException)
        {
            imported = false;
        }
        if (!imported)
        {
            EffectInfo = L.T("ui.settings.audio.backgroundUnsupported");
            RestoreEffect();
            return;
        }
        _settings.CustomBackgroundPath = _backgroundTarget;
        _settings.VideoEffect = "bg:custom";
        // The custom tile is replaced in place with a freshly built one, so the list shows the new
        // thumbnail at the same position.
        var slot = Effects.IndexOf(Effects.First(e => e.Value == "bg:custom"));
        var tile = VideoEffectChoice.Build(_backgroundTarget, _thumbnails).First(e => e.Value == "bg:custom");
        Effects[slot] = tile;
        // Written to the field rather than through SelectedEffect. This avoids re-running the
        // custom-background check and a second Changed call.
        _effect = tile;
        OnPropertyChanged(nameof(SelectedEffect));
        EffectInfo = "";
        Changed(applyVideo: true);
    }

    private void RestoreEffect()
    {
        // Writes the field directly and then notifies, so the bound control snaps back without
        // saving anything.
        _effect = Effects.FirstOrDefault(e => e.Value == VideoEffects.Normalize(_settings.VideoEffect)) ?? Effects[0];
        OnPropertyChanged(nameof(SelectedEffect));
    }

    private static string? PickBackgroundFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = L.T("ui.settings.audio.backgroundPick"),
            Filter = L.T("ui.settings.audio.backgroundFilter") + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif",
            CheckFileExists = true
        };
        var owner = Dialogs.Owner(null);
        // The dialog is owned by the application window when one is available, so it stays in
        // front of it.
        var ok = owner is not null ? dialog.ShowDialog(owner) == true : dialog.ShowDialog() == true;
        return ok ? dialog.FileName : null;
    }

    public double MicLevel
    {
        get => _micLevel;
        private set => Set(ref _micLevel, value);
    }

    public bool MicTestRunning
    {
        get => _micTestRunning;
        private set
        {
            if (!Set(ref _micTestRunning, value))
                return;
            OnPropertyChanged(nameof(MicTestButton));
        }
    }

    public string MicTestButton => L.T(_micTestRunning ? "ui.settings.audio.micTestStop" : "ui.settings.audio.micTestStart");

    public double MicrophoneGain
    {
        // The UI works in percent while the settings store a factor: 1.234 is shown as 123.
        get => Math.Round(_settings.MicrophoneGain * 100);
        // Accepts 0–200 percent, so a slider value of 150 is stored as 1.5, and values outside the
        // range are clamped first.
        set => SetSetting(Math.Clamp(value, 0, 200) / 100,
            _settings.MicrophoneGain, v => _settings.MicrophoneGain = v, restartMicTest: true);
    }

    public bool EchoCancellation
    {
        get => _settings.EchoCancellation;
        // These processing switches change the captured signal, so a running mic test is restarted
        // to apply them.
        set => SetSetting(value, _settings.EchoCancellation, v => _settings.EchoCancellation = v, restartMicTest: true);
    }

    public bool NoiseSuppression
    {
        get => _settings.NoiseSuppression;
        set => SetSetting(value, _settings.NoiseSuppression, v => _settings.NoiseSuppression = v, restartMicTest: true);
    }

    public bool AutoGainControl
    {
        get => _settings.AutoGainControl;
        set => SetSetting(value, _settings.AutoGainControl, v => _settings.AutoGainControl = v, restartMicTest: true);
    }

    public double SpeakerVolume
    {
        get => Math.Round(_settings.SpeakerVolume * 100);
        // Accepts 0–100 percent, stored as 0–1; 75 becomes 0.75.
        set => SetSetting(Math.Clamp(value, 0, 100) / 100, _settings.SpeakerVolume, v => _settings.SpeakerVolume = v);
    }

    public double RingVolume
    {
        get => Math.Round(_settings.RingVolume * 100);
        set => SetSetting(Math.Clamp(value, 0, 100) / 100, _settings.RingVolume, v => _settings.RingVolume = v);
    }

    public bool RingWhenDoNotDisturb
    {
        get => _settings.RingWhenDoNotDisturb;
        set => SetSetting(value, _settings.RingWhenDoNotDisturb, v => _settings.RingWhenDoNotDisturb = v);
    }

    public string EchoStatus
    {
        get => _echoStatus;
        private set => Set(ref _echoStatus, value);
    }

    public bool TurnBusy
    {
        get => _turnBusy;
        private set => Set(ref _turnBusy, value);
    }

    private string _echoStatus = "";

    /// <summary>
    /// Runs only once successfully; after that, RefreshCommand reloads the devices. Without an
    /// engine the lists hold only the default entries and any saved devices marked missing.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (_loaded || _loading)
            return;
        if (_engine is null)
        {
            FillDevices([]);
            return;
        }
        _loading = true;
        try
        {
            await _engine.InitializeAsync();
            // Unsubscribing first keeps one handler each when activation is retried after an
            // earlier attempt subscribed.
            _engine.MicLevel -= OnMicLevel;
            _engine.MicLevel += OnMicLevel;
            _engine.CameraStatsChanged -= OnCameraStats;
            _engine.CameraStatsChanged += OnCameraStats;
            // Set before loading devices, because LoadDevicesAsync reports its own errors and
            // those errors must not force the engine to initialise again.
            _loaded = true;
            EngineError = null;
            await LoadDevicesAsync();
        }
        catch (Exception e)
        {
            // An initialisation failure leaves _loaded false and fills the lists with defaults
            // only, so the saved choices stay visible.
            EngineError = L.F("ui.settings.audio.engineUnavailable", ("error", e.Message));
            FillDevices([]);
        }
        finally
        {
            _loading = false;
            RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// Bez sprzątania podgląd kamery i próba mikrofonu pracowałyby dalej za kartą.
    /// </summary>
    public async Task DeactivateAsync()
    {
        // Also called by RunEchoTestAsync, so the preview and mic test are stopped before the echo
        // test records.
        _countdown?.Cancel();
        await StopPreviewAsync();
        if (!_micTestRunning || _engine is null)
            return;
        MicTestRunning = false;
        MicLevel = 0;
        try
        {
            await _engine.StopMicTestAsync();
        }
        catch (Exception e)
        {
            ErrorLog.Write("Ustawienia audio", e);
        }
    }

    private async Task RefreshAsync()
    {
        // The first refresh goes through full activation, including engine initialisation and
        // event subscription.
        if (!_loaded)
        {
            await ActivateAsync();
            return;
        }
        await LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        if (_engine is null)
            return;
        try
        {
            FillDevices(await _engine.GetDevicesAsync());
            EngineError = null;
        }
        catch (Exception e)
        {
            EngineError = L.F("ui.settings.audio.engineUnavailable", ("error", e.Message));
            FillDevices([]);
        }
    }

    /// <summary>
    /// Splits the engine's devices by kind into four lists. The ringer list is built from the same
    /// output devices as the speaker list, but with its own default label.
    /// </summary>
    public void FillDevices(IReadOnlyList<AudioDevice> devices)
    {
        var changed = false;
        // Assigning the Selected properties here must not rewrite the settings, so the setters see
        // _applying and only notify.
        _applying = true;
        try
        {
            var microphones = devices.Where(d => d.Kind == "audioinput").ToList();
            var speakers = devices.Where(d => d.Kind == "audiooutput").ToList();
            var cameras = devices.Where(d => d.Kind == "videoinput").ToList();

            // Gdy zapamiętany Id przestaje wskazywać urządzenie, dopasowanie po nazwie ratuje wybór
            // i od razu zapisuje nowy Id.
            SelectedMicrophone = Fill(Microphones, microphones, L.T("ui.settings.audio.systemDefault"),
                _settings.MicrophoneId, _settings.MicrophoneLabel, (id, label) =>
                {
                    _settings.MicrophoneId = id;
                    _settings.MicrophoneLabel = label;
                    changed = true;
                });
            SelectedSpeaker = Fill(Speakers, speakers, L.T("ui.settings.audio.systemDefault"),
                _settings.SpeakerId, _settings.SpeakerLabel, (id, label) =>
                {
                    _settings.SpeakerId = id;
                    _settings.SpeakerLabel = label;
                    changed = true;
                });
            SelectedRinger = Fill(Ringers, speakers, L.T("ui.settings.audio.ringerDefault"),
                _settings.RingerId, _settings.RingerLabel, (id, label) =>
                {
                    _settings.RingerId = id;
                    _settings.RingerLabel = label;
                    changed = true;
                });
            SelectedCamera = Fill(Cameras, cameras, L.T("ui.settings.audio.systemDefault"),
                _settings.CameraId, _settings.CameraLabel, (id, label) =>
                {
                    _settings.CameraId = id;
                    _settings.CameraLabel = label;
                    changed = true;
                });
        }
        finally
        {
            _applying = false;
        }
        // Saves once, and only when at least one device was matched again by name with a new Id.
        if (changed)
            Persist();
    }

    /// <summary>
    /// Rebuilds the list with the default entry first and picks the choice to select. No saved Id
    /// gives the default; otherwise the exact Id, then a case-insensitive label match, then a new
    /// missing entry. For example, a saved Id "abc" labelled "USB Mic" with a device now reported
    /// as "xyz" labelled "usb mic" returns "xyz", and the callback stores that new Id.
    /// </summary>
    private static DeviceChoice Fill(ObservableCollection<DeviceChoice> list, List<AudioDevice> devices,
        string defaultLabel, string? savedId, string? savedLabel, Action<string?, string?> rematched)
    {
        list.Clear();
        var byDefault = new DeviceChoice(null, defaultLabel);
        list.Add(byDefault);
        // These pseudo Ids are skipped because the first entry already stands for the system
        // default. A device without a label is shown by its Id.
        foreach (var d in devices.Where(d => d.Id is not ("" or "default" or "communications")))
            list.Add(new DeviceChoice(d.Id, string.IsNullOrWhiteSpace(d.Label) ? d.Id : d.Label));

        if (savedId is null)
            return byDefault;
        var byId = list.FirstOrDefault(c => c.Id == savedId);
        if (byId is not null)
            return byId;
        if (!string.IsNullOrWhiteSpace(savedLabel))
        {
            var byName = list.FirstOrDefault(c => c.Id is not null
                && string.Equals(c.Label, savedLabel, StringComparison.CurrentCultureIgnoreCase));
            if (byName is not null)
            {
                rematched(byName.Id, byName.Label);
                return byName;
            }
        }
        // The missing entry keeps the saved Id, so the setting survives until the device comes
        // back.
        var missing = new DeviceChoice(savedId, string.IsNullOrWhiteSpace(savedLabel) ? savedId : savedLabel,
            Missing: true);
        list.Add(missing);
        return missing;
    }

    /// <summary>
    /// Wszystkie zmiany karty przechodzą przez jeden wzór: wartość, zapis, przekazanie do silnika,
    /// próba mikrofonu i podgląd. Ustawienia są zapisywane za każdym razem — żadne nie czeka
    /// na zamknięcie okna.
    /// </summary>
    private void SetSetting<T>(T value, T current, Action<T> apply, bool restartMicTest = false,
        bool applyVideo = false, [CallerMemberName] string? name = null)
    {
        // Equal values return before anything is saved or sent to the engine.
        if (EqualityComparer<T>.Default.Equals(value, current))
            return;
        apply(value);
        OnPropertyChanged(name);
        Changed(restartMicTest, false, applyVideo);
    }

    /// <summary>
    /// Returns void, so callers do not wait; engine errors are caught inside. The settings are
    /// saved before the engine check, so they persist even without an engine. During a call the
    /// whole settings object goes to the engine; outside a call, only video changes do, and only
    /// while the preview is running.
    /// </summary>
    private async void Changed(bool restartMicTest = false, bool restartPreview = false, bool applyVideo = false)
    {
        Persist();
        if (_engine is null || !EngineAvailable)
            return;
        try
        {
            if (_callActive())
            {
                await _engine.ApplyAudioSettingsAsync(_settings);
            }
            else if (applyVideo && _previewRunning)
            {
                await _engine.ApplyAudioSettingsAsync(_settings);
            }
            if (restartMicTest && _micTestRunning)
            {
                await _engine.StopMicTestAsync();
                await _engine.StartMicTestAsync(_settings);
            }
            if (restartPreview && _previewRunning)
                PreviewInfo = DescribePreview(await _engine.StartCameraPreviewAsync(_settings));
        }
        catch (CallEngineException e) when ((restartPreview || applyVideo) && _previewRunning)
        {
            PreviewRunning = false;
            PreviewInfo = L.F("ui.settings.audio.previewFailed", ("error", e.Message));
        }
        catch (Exception e)
        {
            ErrorLog.Write("Ustawienia audio", e);
        }
    }

    /// <summary>
    /// Only file and access errors are logged; any other exception from the save callback
    /// propagates.
    /// </summary>
    private void Persist()
    {
        try
        {
            _save();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Ustawienia audio – zapis", e);
        }
    }

    /// <summary>
    /// Ignored when no test is running, so late events after a stop leave the meter at zero. For
    /// example, a level of 0.4567 is shown as 45.7.
    /// </summary>
    private void OnMicLevel(double level)
    {
        if (_micTestRunning)
            MicLevel = Math.Round(Math.Clamp(level, 0, 1) * 100, 1);
    }

    /// <summary>
    /// The state flips before the engine call, so the button caption changes at once. On failure
    /// the state is reset and EngineError is set, which disables engine commands until a refresh
    /// succeeds.
    /// </summary>
    private async Task ToggleMicTestAsync()
    {
        if (_engine is null)
            return;
        try
        {
            if (_micTestRunning)
            {
                MicTestRunning = false;
                MicLevel = 0;
                await _engine.StopMicTestAsync();
            }
            else
            {
                MicTestRunning = true;
                await _engine.StartMicTestAsync(_settings);
            }
        }
        catch (Exception e)
        {
            MicTestRunning = false;
            MicLevel = 0;
            EngineError = L.F("ui.settings.audio.engineUnavailable", ("error", e.Message));
        }
    }

    private async Task PlayTestSoundAsync()
    {
        if (_engine is null)
            return;
        try
        {
            await _engine.PlayTestSoundAsync(_settings);
        }
        catch (Exception e)
        {
            EngineError = L.F("ui.settings.audio.engineUnavailable", ("error", e.Message));
        }
    }

    /// <summary>
    /// Disables its own button, clears the previous result and stops the preview and mic test. It
    /// then runs the engine test alongside a visible countdown, and finally clears the status and
    /// re-enables the button.
    /// </summary>
    private async Task RunEchoTestAsync()
    {
        if (_engine is null)
            return;
        _echoBusy = true;
        RelayCommand.Refresh();
        EchoResult.Close();
        await DeactivateAsync();
        _countdown = new CancellationTokenSource();
        // The countdown is started but not awaited here; it runs while the engine records.
        var countdown = CountdownAsync(_countdown.Token);
        try
        {
            ShowEchoResult(await _engine.RunEchoTestAsync(_settings, EchoSeconds,
                new Progress<string>(OnEchoProgress)));
        }
        catch (Exception e)
        {
            EchoResult.Show(InfoBarSeverity.Error, L.T("ui.settings.audio.echoTest"),
                L.F("ui.settings.audio.echoTestFailed", ("error", e.Message)));
        }
        finally
        {
            // Cancelling and then awaiting the countdown ensures it cannot overwrite the status
            // cleared on the next line.
            _countdown.Cancel();
            await countdown;
            EchoStatus = "";
            _echoBusy = false;
            RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// The peak is shown in percent: 0.05 gives "5" with a warning because it is below QuietPeak,
    /// and 0.3 gives "30" with success. A failed test shows its error, or "?" when it has none.
    /// </summary>
    public void ShowEchoResult(EchoTestResult result)
    {
        var level = Math.Round(Math.Clamp(result.PeakLevel, 0, 1) * 100).ToString(CultureInfo.CurrentCulture);
        if (!result.Ok)
        {
            EchoResult.Show(InfoBarSeverity.Error, L.T("ui.settings.audio.echoTest"),
                L.F("ui.settings.audio.echoTestFailed", ("error", result.Error ?? "?")));
            return;
        }
        if (result.PeakLevel < QuietPeak)
            EchoResult.Show(InfoBarSeverity.Warning, L.T("ui.settings.audio.echoTest"),
                L.F("ui.settings.audio.echoTestQuiet", ("level", level)));
        else
            EchoResult.Show(InfoBarSeverity.Success, L.T("ui.settings.audio.echoTest"),
                L.F("ui.settings.audio.echoTestOk", ("level", level)));
    }

    /// <summary>
    /// Shows 5, 4, 3, 2, 1 at one-second steps and then the playing text; cancellation ends it
    /// silently.
    /// </summary>
    private async Task CountdownAsync(CancellationToken cancel)
    {
        try
        {
            var left = EchoSeconds;
            while (left > 0)
            {
                EchoStatus = L.F("ui.settings.audio.echoTestRecording", ("seconds", left));
                await Task.Delay(1000, cancel);
                left--;
            }
            EchoStatus = L.T("ui.settings.audio.echoTestPlaying");
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Only a stage whose name starts with "play", in any case, matters; it ends the countdown
    /// early and switches to the playing text.
    /// </summary>
    private void OnEchoProgress(string stage)
    {
        if (!stage.StartsWith("play", StringComparison.OrdinalIgnoreCase))
            return;
        _countdown?.Cancel();
        EchoStatus = L.T("ui.settings.audio.echoTestPlaying");
    }

    /// <summary>
    /// Loads the call configuration, stops at the first configuration problem, then asks the engine
    /// to test the TURN server and turns the result into an InfoBar message.
    /// </summary>
    private async Task RunTurnTestAsync()
    {
        var title = L.T("ui.settings.audio.turnTest");
        if (_loadConfig is null)
        {
            TurnResult.Show(InfoBarSeverity.Informational, title, L.T("ui.settings.audio.noApi"));
            return;
        }
        TurnBusy = true;
        RelayCommand.Refresh();
        TurnResult.Show(InfoBarSeverity.Informational, title, L.T("ui.settings.audio.turnTesting"));
        try
        {
            CallConfig config;
            try
            {
                // The loader is synchronous, so it runs on the thread pool to keep the UI
                // responsive.
                config = await Task.Run(_loadConfig);
            }
            catch (Exception e) when (ApiErrors.IsUnknownMethod(e))
            {
                TurnResult.Show(InfoBarSeverity.Warning, title, L.T("ui.settings.audio.needsServer"));
                return;
            }
            catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
            {
                TurnResult.Show(InfoBarSeverity.Error, title,
                    L.F("ui.settings.audio.configFailed", ("error", e.Message)));
                return;
            }
            var problem = DescribeConfig(config);
            if (problem is not null)
            {
                TurnResult.Show(problem.Value.severity, title, problem.Value.text);
                return;
            }
            // The engine is checked only after the configuration, so configuration problems are
            // reported even without an engine.
            if (_engine is null || !EngineAvailable)
            {
                TurnResult.Show(InfoBarSeverity.Error, title,
                    _engineError ?? L.F("ui.settings.audio.engineUnavailable", ("error", "WebView2")));
                return;
            }
            TurnTestResult result;
            try
            {
                // Turn cannot be null here, because DescribeConfig returns null only when Turn has
                // at least one URL.
                result = await _engine.TestTurnAsync(config.Turn!);
            }
            catch (Exception e)
            {
                TurnResult.Show(InfoBarSeverity.Error, title,
                    L.F("ui.settings.audio.engineUnavailable", ("error", e.Message)));
                return;
            }
            var (severity, text) = DescribeTurn(result);
            TurnResult.Show(severity, title, text);
        }
        finally
        {
            TurnBusy = false;
            RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// The checks run in order: calls disabled, user not allowed, then TURN missing or without
    /// URLs. Null means the test can proceed.
    /// </summary>
    public static (InfoBarSeverity severity, string text)? DescribeConfig(CallConfig config)
    {
        if (!config.Enabled)
            return (InfoBarSeverity.Informational, L.T("ui.settings.audio.callsDisabled"));
        if (!config.Allowed)
            return (InfoBarSeverity.Informational, L.T("ui.settings.audio.notAllowed"));
        if (!config.TurnConfigured || config.Turn?.Urls is not { Count: > 0 })
            return (InfoBarSeverity.Warning, L.T("ui.settings.audio.turnNotConfigured"));
        return null;
    }

    /// <summary>
    /// The protocol is upper-cased before the TCP check. For example, "udp" with 42 ms gives the
    /// timed success text, and a missing round-trip time gives the text without a time.
    /// </summary>
    public static (InfoBarSeverity severity, string text) DescribeTurn(TurnTestResult result)
    {
        if (!result.Ok)
            return (InfoBarSeverity.Error, L.F("ui.settings.audio.turnFailed",
                ("error", string.IsNullOrWhiteSpace(result.Error) ? "?" : result.Error)));
        var protocol = (result.Protocol ?? "").ToUpperInvariant();
        var text = result.RoundTripMs is { } ms
            ? L.F("ui.settings.audio.turnOk", ("protocol", protocol), ("ms", ms))
            : L.F("ui.settings.audio.turnOkNoTime", ("protocol", protocol));
        // Samo TCP działa, ale to tylko droga awaryjna — stąd ostrzeżenie.
        return protocol == "TCP"
            ? (InfoBarSeverity.Warning, text + " " + L.T("ui.settings.audio.turnTcpOnly"))
            : (InfoBarSeverity.Success, text);
    }
}
