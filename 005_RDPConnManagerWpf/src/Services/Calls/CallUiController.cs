using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Sounds;
using RDPConnManager.Wpf.ViewModels.Calls;
using RDPConnManager.Wpf.Views.Calls;

namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>
/// The call windows of the main window: the call bar while a call runs, the picker that adds
/// people to it or starts a meeting, and the ring of an incoming or outgoing call. Works on the
/// call manager in <see cref="CallServices.Manager"/>; without one, calls stay unavailable.
/// </summary>
public sealed class CallUiController
{
    private readonly Window _owner;
    private readonly ApiConnectionStore _api;
    private readonly string _myId;
    private readonly ICallManager? _manager;
    private CallBarWindow? _bar;
    private CallPickerWindow? _picker;
    private readonly Dictionary<string, IncomingCallWindow> _incoming = [];
    private CallVideoWindow? _video;

    private CallUiController(Window owner, ApiConnectionStore api, string myId)
    {
        _owner = owner;
        _api = api;
        _myId = myId;
        _manager = CallServices.Manager;
        CallUiState.Instance.Attach(_manager);
        if (_manager is null) return;
        _manager.Changed += () => owner.Dispatcher.BeginInvoke(Update);
        _manager.MediaError += message => owner.Dispatcher.BeginInvoke(() => Dialogs.Warning(owner, message, L.T("calls.title")));
        _manager.IncomingCall += (call, callerId) => owner.Dispatcher.BeginInvoke(() =>
        {
            SoundService.Current.Notify(SoundEvent.IncomingCall);
            ShowIncoming(call, callerId);
        });
        _manager.CallEnded += (_, _) => owner.Dispatcher.BeginInvoke(() =>
        {
            _ = SoundService.Current.StopRingAsync();
            SoundService.Current.Notify(SoundEvent.CallEnded);
        });
    }

    public static CallUiController? Current { get; private set; }

    /// <summary>Starts the call windows for a main window on a server back-end.</summary>
    public static void Attach(Window owner, ApiConnectionStore api, string myId)
    {
        var controller = new CallUiController(owner, api, myId);
        Current = controller;
        owner.Closed += (_, _) =>
        {
            controller._picker?.Close();
            controller._bar?.Close();
            controller._video?.Close();
            foreach (var window in controller._incoming.Values.ToList()) window.Close();
            CallUiState.Instance.Attach(null);
            if (ReferenceEquals(Current, controller)) Current = null;
        };
    }

    /// <summary>The picker for a meeting started now, over the given window.</summary>
    public void OpenMeetingPicker(Window over)
    {
        if (Picker(meeting: true) is { } vm) _picker = CallPickerWindow.ShowOver(over, vm);
    }

    /// <summary>The picker that adds people to the running call, under the call bar.</summary>
    private void OpenPicker()
    {
        if (_bar is null || Picker(meeting: false) is not { } vm) return;
        _picker = CallPickerWindow.ShowUnder(_bar, vm);
    }

    private CallPickerViewModel? Picker(bool meeting)
    {
        if (_manager is null) return null;
        _picker?.Close();
        return new CallPickerViewModel(_manager, _myId,
            () => Task.Run(() => (IReadOnlyList<DirectoryEntry>)_api.GetDirectory()),
            () => Task.FromResult(_manager.MaxParticipants), meeting);
    }

    /// <summary>The call's video window, one at a time, on the shared engine and the saved camera settings.</summary>
    private void OpenVideo()
    {
        if (_manager is null) return;
        if (_video is null)
        {
            var engine = CallServices.Engine;
            var view = engine as CallEngine;
            var vm = new CallVideoViewModel(_manager, _myId, view is null ? null : view.SetLayoutAsync, engine,
                WpfSettings.Current.Audio, () => WpfSettings.Current.Save());
            _video = new CallVideoWindow(vm, view, _owner);
            _video.Closed += (_, _) => _video = null;
            _video.Show();
        }
        _video.Activate();
    }

    /// <summary>One answer window per ringing call; it closes itself once the call is answered elsewhere or gone.</summary>
    private void ShowIncoming(CallInfo call, string callerId)
    {
        if (_manager is null || _incoming.ContainsKey(call.Id)) return;
        var window = new IncomingCallWindow(new IncomingCallViewModel(_manager, call, callerId, _myId), _owner);
        _incoming[call.Id] = window;
        window.Closed += (_, _) => _incoming.Remove(call.Id);
        window.Show();
    }

    /// <summary>The bar shows while a call runs; an outgoing call rings until someone joins.</summary>
    private void Update()
    {
        if (_manager?.Active is { Ended: false } call)
        {
            if (_bar is null)
            {
                _bar = new CallBarWindow(new CallBarViewModel(_manager, _myId, OpenPicker, OpenVideo), _owner);
                _bar.Closed += (_, _) => _bar = null;
                _bar.Show();
            }
            var ringing = call.StartedBy == _myId
                && call.Participants.All(p => p.UserId == _myId || p.State == CallParticipantState.Ringing);
            if (ringing && SoundService.Current.Ringing is null) SoundService.Current.Notify(SoundEvent.OutgoingCall);
            else if (!ringing && SoundService.Current.Ringing == SoundEvent.OutgoingCall)
            {
                _ = SoundService.Current.StopRingAsync();
                SoundService.Current.Notify(SoundEvent.CallConnected);
            }
        }
        else
        {
            _bar?.Close();
            if (_manager?.Incoming.Count is null or 0 && SoundService.Current.Ringing is not null)
                _ = SoundService.Current.StopRingAsync();
        }
    }
}
