using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// Plays one session recording: its segments one after another in the system media player
/// (<see cref="WmpHost"/>), with one timeline across all segments and the session's events.
/// </summary>
public partial class RecordingWindow : Window
{
    readonly RecordingViewModel _vm;
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    WmpHost? _player;
    bool _dragging;

    public RecordingWindow(DatabaseSession db, SessionInfo session, bool isAdmin,
                           string? startAt = null, long? startAtMs = null)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new RecordingViewModel(db, session, isAdmin, startAt, startAtMs));
        _vm.IndexReady += () => Seek(_vm.InitialSeekMs ?? 0);
        _vm.SeekRequested += Seek;
        _vm.ReleasePlayerRequested += ReleasePlayer;
        _clock.Tick += (_, _) => Tick();
        Loaded += (_, _) => CreatePlayer();
        Closed += (_, _) => ReleasePlayer();
    }

    /// <summary>True when the recording was deleted from this window.</summary>
    public bool RecordingDeleted => _vm.RecordingDeleted;

    dynamic? Ocx => _player?.Ocx;

    void CreatePlayer()
    {
        if (!WmpHost.IsAvailable())
        {
            _vm.StatusText = L.T("core.rdpSession.wmpMissing");
            return;
        }
        _player = new WmpHost();
        PlayerHost.Child = _player;
        _player.Sink.StateChanged += state =>
        {
            // At the end of a segment the next one follows.
            if (state == WmpHost.StateMediaEnded)
                Dispatcher.BeginInvoke(() => PlaySegment(_vm.CurrentSegment + 1, 0));
        };
        _vm.HasPlayer = true;
        _clock.Start();
    }

    void ReleasePlayer()
    {
        _clock.Stop();
        if (_player is null) return;
        try { Ocx!.close(); } catch (Exception) { }
        PlayerHost.Child = null;
        _player.Dispose();
        _player = null;
        _vm.HasPlayer = false;
    }

    /// <summary>Jumps to a position on the whole timeline: finds its segment and the offset within it.</summary>
    void Seek(double timelineMs)
    {
        var index = 0;
        while (index + 1 < _vm.Segments.Count && _vm.SegmentOffsetMs(index + 1) <= timelineMs) index++;
        PlaySegment(index, timelineMs - _vm.SegmentOffsetMs(index));
    }

    void PlaySegment(int index, double offsetMs)
    {
        if (index < 0 || index >= _vm.Segments.Count || _player is null) return;
        _vm.CurrentSegment = index;
        _vm.EnsureSegment(index, path =>
        {
            if (_player is null || _vm.CurrentSegment != index) return;
            Ocx!.URL = path;
            Ocx.settings.rate = _vm.Speed;
            Ocx.controls.currentPosition = offsetMs / 1000.0;
            Ocx.controls.play();
            // The next segment is fetched ahead, so playback runs on without a pause.
            _vm.EnsureSegment(index + 1, null);
        });
    }

    void Tick()
    {
        if (_player is null || _dragging || _vm.Segments.Count == 0) return;
        double position;
        try { position = (double)Ocx!.controls.currentPosition * 1000.0; }
        catch (Exception) { return; }
        var timeline = _vm.SegmentOffsetMs(_vm.CurrentSegment) + position;
        Timeline.Value = Math.Min(timeline, _vm.TimelineMaximum);
        _vm.UpdateCaption((int)timeline);
    }

    void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_player is null) return;
        if ((int)Ocx!.playState == WmpHost.StatePlaying) Ocx.controls.pause();
        else Ocx.controls.play();
    }

    void Speed_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_player is not null) Ocx!.settings.rate = _vm.Speed;
    }

    void Timeline_DragStarted(object sender, RoutedEventArgs e) => _dragging = true;

    void Timeline_DragCompleted(object sender, RoutedEventArgs e)
    {
        _dragging = false;
        Seek(Timeline.Value);
    }

    void Event_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (((ListView)sender).SelectedItem is RecordingViewModel.EventRow row) _vm.SeekToEvent(row);
    }
}
