using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calls.Native;
using RDPConnManager.Wpf.Services.Sounds;
using LM = RDPConnManager.Localization.L;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Appearance;

/// <summary>
/// The sound section of the settings window. Lets the person turn each event's
/// sound on or off, choose one of the built-in sounds or import their
/// own, set a volume, and test any of it.
/// </summary>
public sealed class SoundSettingsViewModel : ObservableObject
{
    private readonly SoundService _service;
    private readonly SoundSettings _settings;
    private readonly Services.Calls.AudioSettings _audio;
    private readonly Action _save;
    private ScopeChoice _scope;

    public SoundSettingsViewModel(SoundService service, SoundSettings settings,
        Services.Calls.AudioSettings audio, Action save, Func<string?> pickFile)
    {
        _service = service;
        _settings = settings;
        _audio = audio;
        _save = save;

        Scopes = new[]
        {
            new ScopeChoice("selected", LM.T("ui.settings.sounds.scopeSelected")),
            new ScopeChoice("all", LM.T("ui.settings.sounds.scopeAll"))
        };
        // Normalize maps the stored scope onto one of the two values listed above. First throws if
        // the result matches neither, so both lists must stay in step.
        _scope = Scopes.First(s => s.Value == OnlineScopes.Normalize(settings.OnlineScope));

        Events = new ObservableCollection<EventRow>(
            Enum.GetValues<SoundEvent>().Select(e => new EventRow(this, e, pickFile)));

        StopTestCommand = new AsyncRelayCommand(_service.StopTestAsync);
    }

    /// <summary>The section as the program uses it, on the program's own settings.</summary>
    public static SoundSettingsViewModel ForProgram() => new(SoundService.Current,
        WpfSettings.Current.Sounds, WpfSettings.Current.Audio, () => WpfSettings.Current.Save(), PickFile);

    private static string? PickFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = LM.T("ui.settings.sounds.fileFilter"),
            CheckFileExists = true
        };
        // When an owner window is available, the dialog is shown modal to it. Otherwise it is
        // shown unowned.
        var owner = Dialogs.Owner(null);
        var picked = owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        // A cancelled or closed dialog yields null, and Browse then does nothing.
        return picked.GetValueOrDefault() ? dialog.FileName : null;
    }

    /// <summary>One row for each event that can make a sound.</summary>
    public ObservableCollection<EventRow> Events { get; }

    public IReadOnlyList<ScopeChoice> Scopes { get; }

    public ICommand StopTestCommand { get; }

    /// <summary>Stops any preview the person was still hearing.</summary>
    public Task DeactivateAsync() => _service.StopTestAsync();

    public bool MuteAll
    {
        get => _settings.MuteAll;
        set
        {
            // Returning early when nothing changes keeps the service from cutting off a sound that
            // is playing.
            if (_settings.MuteAll == value) return;
            // Through the service, which silences whatever is playing rather than
            // leaving a ring or a message going on under the new setting.
            _service.MuteAll = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Percentage, shown and edited as such. Acts on every sound.</summary>
    public double MasterVolume
    {
        // The stored scalar is shown as a whole percentage: 0.756 reads as 76.
        get => Math.Round(_settings.Master * 100);
        // Clamping happens before division, so 120 is stored as 1.0 and 35 as 0.35.
        set => Change(() => _settings.MasterVolume = Math.Clamp(value, 0, 100) / 100);
    }

    public bool QuietWhenDoNotDisturb
    {
        get => _settings.QuietWhenDoNotDisturb;
        set => Change(() => _settings.QuietWhenDoNotDisturb = value);
    }

    public ScopeChoice SelectedScope
    {
        get => _scope;
        set
        {
            // A null is ignored so that clearing the selection in the view never writes an empty
            // scope to settings.
            if (value is null || !Set(ref _scope, value)) return;
            _settings.OnlineScope = value.Value;
            _save();
        }
    }

    /// <summary>
    /// Picks up anything that changed behind this window: the ringing and
    /// presence tabs act on the same settings, and a volume already chosen for one
    /// of them has to show under it here.
    /// </summary>
    public void Refresh()
    {
        // Volumes are re-raised because the incoming call row reads a value that the ringing tab
        // can change.
        foreach (var row in Events) row.RaiseVolume();
        OnPropertyChanged(nameof(MuteAll));
    }

    /// <summary>Applies and saves a change that is not a sound in particular.</summary>
    private void Change(Action apply, [CallerMemberName] string? name = null)
    {
        // The change is applied and saved before notifying, so any view that reads it back sees
        // the saved value.
        apply();
        _save();
        OnPropertyChanged(name);
    }

    public sealed record SoundChoice(string Value, string Display) { public override string ToString() => Display; }
    public sealed record ScopeChoice(string Value, string Display) { public override string ToString() => Display; }

    /// <summary>One sound, its controls, and what this row says about them.</summary>
    public sealed class EventRow : ObservableObject
    {
        private readonly SoundSettingsViewModel _owner;
        private readonly Func<string?> _pickFile;
        private SoundChoice? _sound;
        private string? _error;

        internal EventRow(SoundSettingsViewModel owner, SoundEvent e, Func<string?> pickFile)
        {
            _owner = owner;
            _pickFile = pickFile;
            Event = e;

            var settings = owner._settings.For(e);
            // Only the two call events are treated as looping ringtones here. Every other event
            // prefers the non-ringtone sounds.
            var loop = e is SoundEvent.IncomingCall or SoundEvent.OutgoingCall;
            // Every built-in is offered; the ones made for this kind of event come first.
            foreach (var b in SoundLibrary.Builtin
                .OrderBy(b => b.Ringtone != loop)
                .Select(b => new SoundChoice(b.Id, b.Name)))
                Sounds.Add(b);

            // An imported sound this event uses: without this its name never
            // appears and nothing can show as selected.
            if (SoundSettings.IsCustom(settings.Sound)) Sounds.Add(Custom(settings.Sound));

            // A stored sound that is no longer listed falls back to the first entry. Thanks to the
            // ordering, that entry is one suited to this kind of event.
            _sound = Sounds.FirstOrDefault(s => s.Value == settings.Sound) ?? Sounds[0];

            TestCommand = new AsyncRelayCommand(
                () => owner._service.TestAsync(e, _sound?.Value ?? settings.Sound, Volume / 100));
            BrowseCommand = new RelayCommand(Browse);
        }

        public SoundEvent Event { get; }

        public string Title => Event switch
        {
            SoundEvent.IncomingCall => LM.T("ui.settings.sounds.event.incomingCall"),
            SoundEvent.OutgoingCall => LM.T("ui.settings.sounds.event.outgoingCall"),
            SoundEvent.CallConnected => LM.T("ui.settings.sounds.event.callConnected"),
            SoundEvent.CallEnded => LM.T("ui.settings.sounds.event.callEnded"),
            SoundEvent.Message => LM.T("ui.settings.sounds.event.message"),
            SoundEvent.CalendarReminder => LM.T("calendar.sound.title"),
            _ => LM.T("ui.settings.sounds.event.personOnline"),
        };

        public string Description => Event switch
        {
            SoundEvent.IncomingCall => LM.T("ui.settings.sounds.event.incomingCallDescription"),
            SoundEvent.OutgoingCall => LM.T("ui.settings.sounds.event.outgoingCallDescription"),
            SoundEvent.CallConnected => LM.T("ui.settings.sounds.event.callConnectedDescription"),
            SoundEvent.CallEnded => LM.T("ui.settings.sounds.event.callEndedDescription"),
            SoundEvent.Message => LM.T("ui.settings.sounds.event.messageDescription"),
            SoundEvent.CalendarReminder => LM.T("calendar.sound.description"),
            _ => LM.T("ui.settings.sounds.event.personOnlineDescription"),
        };

        public string Glyph => Event switch
        {
            SoundEvent.IncomingCall => "\uE717",
            SoundEvent.OutgoingCall => "\uE8EA",
            SoundEvent.CallConnected => "\uE8FB",
            SoundEvent.CallEnded => "\uE778",
            SoundEvent.Message => "\uE8BD",
            SoundEvent.CalendarReminder => "\uE787",
            _ => "\uE77B",
        };

        /// <summary>Presence has a scope. Nothing else does.</summary>
        public bool IsOnline => Event == SoundEvent.PersonOnline;

        public ObservableCollection<SoundChoice> Sounds { get; } = new();

        public ICommand TestCommand { get; }

        public ICommand BrowseCommand { get; }

        private SoundEventSettings Settings => _owner._settings.For(Event);

        public bool Enabled
        {
            get => Settings.Enabled;
            set
            {
                if (Settings.Enabled == value) return;
                Settings.Enabled = value;
                _owner._save();
                // Turning the sound off also stops a ring already playing for this event, instead
                // of letting it run on. The stop is not awaited, so the setter returns at once.
                if (!value && _owner._service.Ringing == Event)
                    _ = _owner._service.StopRingAsync();
                OnPropertyChanged();
            }
        }

        public SoundChoice? SelectedSound
        {
            get => _sound;
            set
            {
                // A null is ignored so that a list change that clears the view's selection, such
                // as the removal in Import, does not overwrite the saved sound.
                if (value is null || !Set(ref _sound, value)) return;
                Settings.Sound = value.Value;
                _owner._save();
                // Whatever this one used to use may have been the last thing
                // using it, and prune only looks once.
                if (!SoundSettings.IsCustom(value.Value)) SoundLibrary.Prune(_owner._settings);
                Error = null;
            }
        }

        /// <summary>Percentage, shown and edited as such.</summary>
        public double Volume
        {
            get
            {
                // The incoming call's volume is stored in the audio settings, not in this event's
                // own settings. That lets this row and the ringing tab show one value.
                var raw = Event == SoundEvent.IncomingCall
                    ? SoundSettings.Clamp(_owner._audio.RingVolume, 0.8)
                    : Settings.Volume;
                return Math.Round(raw * 100);
            }
            set
            {
                // Out-of-range input is clamped before scaling: 150 becomes 1.0 and -5 becomes 0.
                var scalar = Math.Clamp(value, 0, 100) / 100;
                // This is the same setting the ringing tab uses.
                if (Event == SoundEvent.IncomingCall) _owner._audio.RingVolume = scalar;
                else Settings.Volume = scalar;
                _owner._save();
                OnPropertyChanged();
            }
        }

        /// <summary>Picks up a change that did not come from this row's own slider.</summary>
        internal void RaiseVolume() => OnPropertyChanged(nameof(Volume));

        /// <summary>Why the last import did not happen, or nothing at all.</summary>
        public string? Error
        {
            get => _error;
            private set => Set(ref _error, value);
        }

        public void Browse()
        {
            var path = _pickFile();
            if (path is not null) Import(path);
        }

        /// <summary>
        /// Imports a sound for this event and selects it, but fails cleanly rather
        /// than half-imported. The error stays on the row until the next import so
        /// it can be read.
        /// </summary>
        public bool Import(string path)
        {
            var check = SoundLibrary.Check(path);
            // A file that fails the check is rejected before anything is copied, and the reason is
            // left on the row.
            if (!check.Ok) { Error = check.Error; return false; }

            string value;
            try { value = SoundLibrary.Import(path, Event); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Error = LM.F("ui.settings.sounds.error.read", ("error", ex.Message));
                return false;
            }

            // Only one imported sound is listed per event: importing another replaces it.
            foreach (var old in Sounds.Where(s => SoundSettings.IsCustom(s.Value)).ToList())
                Sounds.Remove(old);

            var choice = Custom(value);
            Sounds.Add(choice);
            // PropertyChanged does not always fire when the value it sets was
            // already the one selected; the view is bound to a chosen *item*, not
            // the path, so the same path imported after one of another event would
            // name nothing.
            _sound = null;
            SelectedSound = choice;
            // This is raised again because the setter does not notify when Set reports no change.
            OnPropertyChanged(nameof(SelectedSound));
            Error = null;
            return true;
        }

        private static SoundChoice Custom(string value) => new(value,
            LM.F("ui.settings.sounds.customFile", ("name", SoundLibrary.CustomFileName(value))));
    }
}
