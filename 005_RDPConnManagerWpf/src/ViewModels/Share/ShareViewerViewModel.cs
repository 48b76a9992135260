/*
 * Drives a WPF viewer for a remote shared screen. It subscribes to a ShareViewerSession's events,
 * re-posts each one onto the application dispatcher, and turns them into bindable state: the
 * bitmap, cursor, status, overlay and stats. Local mouse and keyboard input is sent only while the
 * host has granted control. Otherwise, with the laser on, mouse moves become throttled pointer
 * updates. RelayCommand.Refresh follows each control or connection change so command availability
 * stays current, and closing stops the timer, releases control and starts disposing the session.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RDPConnManager.Wpf.Services.Share;

namespace RDPConnManager.Wpf.ViewModels.Share;

/// <summary>
/// Visor WPF de una sesión de pantalla compartida.
///  - Las teclas/ratón sólo viajan si el servidor ha dado el control a ESTE cliente.
/// </summary>
public sealed class ShareViewerViewModel : WindowViewModel
{
    /// <summary>
    /// Event-kind codes passed as the first argument of SendMouse. MouseMoved, MouseButton and
    /// MouseWheel each pick one.
    /// </summary>
    private const byte InputMoveAbs = 0;
    private const byte InputDown = 1;
    private const byte InputUp = 2;
    private const byte InputWheel = 3;

    private readonly ShareViewerSession _session;
    private WriteableBitmap? _screen;
    private double _cursorX, _cursorY;
    private bool _cursorVisible;
    /// <summary>
    /// Set true on Connected. It is cleared by the first frame shown, or by any OverlayText
    /// assignment, because that setter resets it.
    /// </summary>
    private bool _waitingForImage = false;
    private string? _sas;
    private bool _connected;
    private bool _laserOn;
    private bool _hasControl;
    private bool _controlRequested;
    private string? _controlText;
    /// <summary>
    /// Last send times, used to throttle moves while in control and laser pointer updates while
    /// not.
    /// </summary>
    private DateTime _lastMove, _lastPointer;
    private readonly DispatcherTimer _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    public string Title { get; }
    private string _statusText = L.T("remote.share.keyExchange");
    private string? _overlayText = L.T("remote.share.connecting");
    private string _statsText = "";

    public ShareViewerViewModel(ShareViewerSession session)
    {
        _session = session;
        Title = L.F("remote.share.viewerTitle", ("owner", session.Info.OwnerName), ("node", session.Info.NodeName));
        // Every session handler below goes through BeginInvoke on this dispatcher, so property
        // changes and bitmap writes run on the UI thread.
        var dispatcher = Application.Current.Dispatcher;

        RequestControlCommand = new RelayCommand(
            () => RequestControl(), () => _connected && !_hasControl && !_controlRequested);
        ReleaseControlCommand = new RelayCommand(
            () => _session.ReleaseControl(), () => _hasControl);
        CtrlAltDelCommand = new RelayCommand(
            () => _session.SendCtrlAltDel(), () => _hasControl);
        TypeClipboardCommand = new RelayCommand(
            async () =>
            {
                string text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";
                if (text.Length == 0)
                {
                    ControlText = L.T("remote.share.clipboardEmpty");
                    return;
                }
                // Only the displayed count is capped. For example, 3500 copied characters shows
                // 2000, but the full string is still passed to TypeTextAsync.
                ControlText = L.F("remote.share.typing", ("count", System.Math.Min(text.Length, 2000)));
                await _session.TypeTextAsync(text);
                ControlText = L.T("remote.share.typed");
            },
            () => _hasControl && _session.ClipboardAllowed);

        session.ControlChanged += (granted, reason) => dispatcher.BeginInvoke(() =>
        {
            // Any answer, grant or refusal, ends the pending request. On refusal, the host's
            // reason becomes the control text.
            _controlRequested = false;
            HasControl = granted;
            ControlText = granted ? L.T("remote.share.controlGranted") : reason;
            RelayCommand.Refresh();
        });
        session.Connected += () => dispatcher.BeginInvoke(() =>
        {
            _connected = true;
            RelayCommand.Refresh();
            Sas = session.Sas;
            StatusText = L.F("remote.share.watching", ("owner", session.Info.OwnerName));
            OverlayText = L.T("remote.share.waitingImage");
            // Must follow the OverlayText assignment, because that setter clears the flag. In the
            // reverse order the first frame would not remove the waiting message.
            _waitingForImage = true;
        });
        session.FrameReady += f => dispatcher.BeginInvoke(() => Show(f));
        session.CursorMoved += (x, y, visible) => dispatcher.BeginInvoke(() =>
        {
            CursorX = x;
            CursorY = y;
            CursorVisible = visible;
        });

        // Estado del flujo
        session.PauseChanged += reason => dispatcher.BeginInvoke(() =>
            OverlayText = reason is null
                ? null
                : L.F("remote.share.pausedReason", ("reason", reason)));
        session.Ended += reason => dispatcher.BeginInvoke(() =>
        {
            // Dropping _connected and HasControl before Refresh disables every command once the
            // session ends.
            _connected = false;
            HasControl = false;
            RelayCommand.Refresh();
            StatusText = reason;
            OverlayText = L.F("remote.share.viewEndedReason", ("reason", reason));
        });

        // Refreshed once per second from the session's current Fps and Kbps values.
        _statsTimer.Tick += (_, _) => StatsText =
            L.F("remote.share.stats", ("fps", _session.Fps), ("kbps", _session.Kbps));
        _statsTimer.Start();
    }

    /// <summary>Activa/desactiva el puntero láser; al apagarlo lo oculta en el host.</summary>
    public bool LaserOn
    {
        get => _laserOn;
        set
        {
            // Set returns true only on a real change, so the host pointer is hidden once, when
            // switching from on to off.
            if (Set(ref _laserOn, value) && !value)
                _session.SendPointer(0, 0, false);
        }
    }

    public bool HasControl
    {
        get => _hasControl;
        private set => Set(ref _hasControl, value);
    }

    public string? ControlText
    {
        get => _controlText;
        private set => Set(ref _controlText, value);
    }

    public System.Windows.Input.ICommand RequestControlCommand { get; }
    public System.Windows.Input.ICommand ReleaseControlCommand { get; }
    public System.Windows.Input.ICommand CtrlAltDelCommand { get; }
    public System.Windows.Input.ICommand TypeClipboardCommand { get; }

    private void RequestControl()
    {
        _controlRequested = true;
        ControlText = L.T("remote.share.controlRequested");
        _session.RequestControl();
        RelayCommand.Refresh();
        // Si el host no responde en un minuto, volver a poder pedirlo.
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        timeout.Tick += (_, _) =>
        {
            timeout.Stop();
            // The timer fires once. If an answer already cleared the flag, or control was granted,
            // the tick does nothing.
            if (!_controlRequested || _hasControl) return;
            _controlRequested = false;
            ControlText = L.T("remote.share.controlNoAnswer");
            RelayCommand.Refresh();
        };
        timeout.Start();
    }

    /// <summary>Posición del ratón sobre el lienzo.</summary>
    public void MouseMoved(int x, int y)
    {
        var now = DateTime.UtcNow;
        // Control takes priority over the laser. Moves arriving within 15 ms of the last sent one
        // are dropped, not queued.
        if (_hasControl)
        {
            if (now - _lastMove < TimeSpan.FromMilliseconds(15)) return; // ≈66 moves/s
            _lastMove = now;
            _session.SendMouse(InputMoveAbs, x, y, 0, 0);
        }
        else if (_laserOn)
        {
            // Laser updates are limited to one per 30 ms, about 33 per second.
            if (now - _lastPointer >= TimeSpan.FromMilliseconds(30))
            {
                _lastPointer = now;
                _session.SendPointer(x, y, true);
            }
        }
    }

    public void MouseLeft()
    {
        // Hides the host pointer when the mouse leaves the canvas, but only in laser mode without
        // control.
        if (_laserOn && !_hasControl)
            _session.SendPointer(0, 0, false);
    }

    /// <summary>True = consumido (no propagar al scroll de WPF).</summary>
    public bool MouseButton(bool down, byte button, int x, int y)
    {
        // Returning false without control lets WPF handle the event normally.
        if (!_hasControl) return false;
        _session.SendMouse(down ? InputDown : InputUp, x, y, button, 0);
        return true;
    }

    public bool MouseWheel(int delta, int x, int y)
    {
        if (!_hasControl) return false;
        _session.SendMouse(InputWheel, x, y, 0, delta);
        return true;
    }

    public bool Key(int virtualKey, int scanCode, bool extended, bool up)
    {
        // Keys are forwarded with their scan code and extended flag only while in control.
        // Otherwise false leaves them to WPF.
        if (!_hasControl) return false;
        _session.SendKey(virtualKey, scanCode, extended, up);
        return true;
    }

    public WriteableBitmap? Screen { get => _screen; private set => Set(ref _screen, value); }
    public double CursorX { get => _cursorX; private set => Set(ref _cursorX, value); }
    public double CursorY { get => _cursorY; private set => Set(ref _cursorY, value); }
    public bool CursorVisible { get => _cursorVisible; private set => Set(ref _cursorVisible, value); }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public string? OverlayText
    {
        get => _overlayText;
        // Every assignment clears _waitingForImage. A pause or end message that replaces the
        // waiting text is therefore not removed by the next frame.
        private set { _waitingForImage = false; Set(ref _overlayText, value); }
    }
    public string StatsText { get => _statsText; private set => Set(ref _statsText, value); }
    public string? Sas { get => _sas; private set => Set(ref _sas, value); }

    private void Show(ShareDecodedFrame frame)
    {
        // The bitmap is recreated only when the frame size changes. Tiles are written into the
        // existing bitmap, so areas outside them keep their previous pixels.
        if (_screen == null || _screen.PixelWidth != frame.Width || _screen.PixelHeight != frame.Height)
            Screen = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null);
        foreach (var t in frame.Tiles)
            _screen!.WritePixels(t.Rect, t.Pixels, t.Stride, 0);
        if (_waitingForImage) { _waitingForImage = false; OverlayText = null; }
        // Acknowledges the frame to the session only after all its tiles are painted.
        _session.Acknowledge(frame);
    }

    public override void OnClosed()
    {
        _statsTimer.Stop();
        _session.ReleaseControl();
        // Disposal is started but not awaited, so OnClosed returns immediately.
        _ = _session.DisposeAsync();
    }
}
