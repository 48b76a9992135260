using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RDPConnManager.Rdp;

public enum RdpSessionState
{
    Idle,
    Connecting,
    Connected,
    Disconnected,
}

/// <summary>Disconnect reason codes of the RDP client control that the tabs act on.</summary>
public static class RdpDisconnectReason
{
    /// <summary>The local side disconnected on purpose.</summary>
    public const int LocalDisconnect = 1;
    /// <summary>The remote user disconnected.</summary>
    public const int RemoteByUser = 2;
    /// <summary>Extended reason: the remote user logged off.</summary>
    public const int LogoffByUser = 12;
}

/// <summary>
/// One embedded RDP session: hosts <see cref="RdpClientHost"/>, configures and connects it, reports
/// its state, and gives the recorder and the screen share the surface and the input.
/// </summary>
public sealed class RdpSessionControl : UserControl
{
    /// <summary>Kinds of a remote mouse event; the numbers are those of the share protocol.</summary>
    public enum RemoteMouse : byte { Move = 0, Down = 1, Up = 2, Wheel = 3 }

    private RdpClientHost? _client;
    private bool _userDisconnect;
    private bool _reconnecting;

    public RdpConnectInfo? Info { get; private set; }
    public RdpSessionState State { get; private set; }
    /// <summary>Connecting or connected.</summary>
    public bool IsActive => State is RdpSessionState.Connecting or RdpSessionState.Connected;

    public event EventHandler? StateChanged;
    public event EventHandler<RdpDisconnectedEventArgs>? Disconnected;
    /// <summary>The session ended for good (logoff or a disconnect the user asked for).</summary>
    public event EventHandler? Closed;

    public void Connect(RdpConnectInfo info)
    {
        Info = info;
        _userDisconnect = false;
        // During Reconnect, DropClient leaves State as it was instead of resetting it to Idle.
        DropClient();
        var client = new RdpClientHost { Dock = DockStyle.Fill };
        Controls.Add(client);
        // Forces the window handle now, before the OCX is configured and connected.
        client.CreateControl();
        _client = client;
        client.Sink.Connecting += () => SetState(RdpSessionState.Connecting);
        client.Sink.Connected += () => SetState(RdpSessionState.Connected);
        client.Sink.LoginComplete += () => SetState(RdpSessionState.Connected);
        // Each handler captures its own client, so events from a replaced client can be told apart
        // and ignored.
        client.Sink.Disconnected += reason => OnDisconnected(client, reason);
        client.Sink.FatalError += code => OnDisconnected(client, code);

        dynamic ocx = client.Ocx;
        var screen = Screen.FromControl(this).Bounds;
        RdpConfigurator.Apply(ocx, info, ClientSize, screen);
        SetState(RdpSessionState.Connecting);
        ocx.Connect();
    }

    public void Reconnect()
    {
        if (Info is not { } info) return;
        // The old connection is dropped without the Closed event, then the same target is dialled.
        _reconnecting = true;
        try { Connect(info); }
        finally { _reconnecting = false; }
    }

    public void Disconnect()
    {
        _userDisconnect = true;
        // No Disconnected event will follow here, so Closed is raised directly.
        if (_client is null || State is RdpSessionState.Idle or RdpSessionState.Disconnected)
        {
            Closed?.Invoke(this, EventArgs.Empty);
            return;
        }
        // On success, Closed comes later from OnDisconnected because _userDisconnect is set.
        try { ((dynamic)_client.Ocx).Disconnect(); }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            SetState(RdpSessionState.Disconnected);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ToggleFullScreen()
    {
        if (_client is null || State != RdpSessionState.Connected) return;
        dynamic ocx = _client.Ocx;
        ocx.FullScreen = !(bool)ocx.FullScreen;
    }

    public void FocusSession()
    {
        if (_client is { IsDisposed: false } client) client.Focus();
    }

    /// <summary>The session's picture as drawn on screen; null when it cannot be seen.</summary>
    public Bitmap? CaptureFrame()
    {
        if (_client is not { IsHandleCreated: true } client || !Visible || client.Width < 2 || client.Height < 2)
            return null;
        var bitmap = new Bitmap(client.Width, client.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            var dc = g.GetHdc();
            bool ok;
            // The bitmap is returned undisposed, so the caller owns it.
            try { ok = PrintWindow(client.Handle, dc, PrintRenderFullContent); }
            finally { g.ReleaseHdc(dc); }
            if (ok) return bitmap;
        }
        bitmap.Dispose();
        return null;
    }

    /// <summary>A mouse event from a remote viewer, in the session's client coordinates.</summary>
    public void InjectMouse(RemoteMouse kind, int x, int y, byte button, int delta)
    {
        if (InputWindow() is not { } target) return;
        var point = new Point(Math.Clamp(x, 0, Math.Max(0, Width - 1)), Math.Clamp(y, 0, Math.Max(0, Height - 1)));
        // Packs y into the high 16 bits and x into the low 16 bits. The point is first clamped
        // into the control's size.
        var lParam = (IntPtr)((point.Y << 16) | (point.X & 0xFFFF));
        switch (kind)
        {
            case RemoteMouse.Move:
                PostMessage(target, WmMouseMove, IntPtr.Zero, lParam);
                break;
            case RemoteMouse.Down or RemoteMouse.Up:
                // 2 is right and 3 is middle; any other value, including 1, maps to left.
                var (down, up, flag) = button switch
                {
                    2 => (WmRButtonDown, WmRButtonUp, MkRButton),
                    3 => (WmMButtonDown, WmMButtonUp, MkMButton),
                    _ => (WmLButtonDown, WmLButtonUp, MkLButton),
                };
                PostMessage(target, kind == RemoteMouse.Down ? down : up, kind == RemoteMouse.Down ? flag : IntPtr.Zero, lParam);
                break;
            case RemoteMouse.Wheel:
                var screen = PointToScreen(point);
                // The wheel delta goes in the high word of wParam and the position in screen
                // coordinates; a delta of 120 gives 0x00780000.
                PostMessage(target, WmMouseWheel, (IntPtr)(delta << 16), (IntPtr)((screen.Y << 16) | (screen.X & 0xFFFF)));
                break;
        }
    }

    /// <summary>A key from a remote viewer.</summary>
    public void InjectKey(int virtualKey, int scanCode, bool extended, bool up)
    {
        if (InputWindow() is not { } target) return;
        // Repeat count 1, scan code in bits 16–23, extended in bit 24. Key up sets bits 30 and 31.
        // For example, scan 0x1E down gives 0x001E0001.
        var lParam = 1 | ((scanCode & 0xFF) << 16) | (extended ? 1 << 24 : 0) | (up ? unchecked((int)0xC0000000) : 0);
        PostMessage(target, up ? WmKeyUp : WmKeyDown, (IntPtr)virtualKey, (IntPtr)lParam);
    }

    /// <summary>Lets go of every modifier and mouse button a viewer may still hold.</summary>
    public void ReleaseRemoteInput()
    {
        // Shift, Ctrl, Alt and the left Windows key are released.
        foreach (var (vk, scan, extended) in new[] { (0x10, 0x2A, false), (0x11, 0x1D, false), (0x12, 0x38, false), (0x5B, 0x5B, true) })
            InjectKey(vk, scan, extended, up: true);
        for (byte button = 1; button <= 3; button++)
            InjectMouse(RemoteMouse.Up, 0, 0, button, 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _userDisconnect = true;
            DropClient();
        }
        base.Dispose(disposing);
    }

    private void OnDisconnected(RdpClientHost client, int reason)
    {
        // Events of a client replaced by a reconnect are ignored.
        if (!ReferenceEquals(client, _client)) return;
        var extended = 0;
        var message = "";
        try
        {
            dynamic ocx = client.Ocx;
            extended = (int)ocx.ExtendedDisconnectReason;
            message = (string)ocx.GetErrorDescription((uint)reason, (uint)extended);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        // A logoff in the extended code replaces the reason, so listeners see LogoffByUser.
        if (extended == RdpDisconnectReason.LogoffByUser) reason = RdpDisconnectReason.LogoffByUser;
        // With no description available, the text becomes e.g. "RDP 3".
        if (string.IsNullOrWhiteSpace(message)) message = "RDP " + reason;
        SetState(RdpSessionState.Disconnected);
        Disconnected?.Invoke(this, new RdpDisconnectedEventArgs(reason, message, _userDisconnect));
        if (_userDisconnect) Closed?.Invoke(this, EventArgs.Empty);
    }

    private void SetState(RdpSessionState state)
    {
        // Connected and LoginComplete both report Connected; only the first of them raises
        // StateChanged.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void DropClient()
    {
        if (_client is not { } old) return;
        // Cleared first, so disconnect events raised by the old client count as stale.
        _client = null;
        if (!_reconnecting) State = RdpSessionState.Idle;
        try
        {
            if (old.IsHandleCreated && (int)((dynamic)old.Ocx).Connected != 0)
                ((dynamic)old.Ocx).Disconnect();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        Controls.Remove(old);
        old.Dispose();
    }

    /// <summary>The client's input window, the innermost child that takes keyboard and mouse.</summary>
    private IntPtr? InputWindow()
    {
        if (_client is not { IsHandleCreated: true } client) return null;
        var window = client.Handle;
        // Follows the first-child chain down to the deepest window.
        for (var child = GetWindow(window, GwChild); child != IntPtr.Zero; child = GetWindow(child, GwChild))
            window = child;
        return window;
    }

    private const uint PrintRenderFullContent = 2;
    private const uint GwChild = 5;
    private const uint WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmMouseMove = 0x0200, WmLButtonDown = 0x0201, WmLButtonUp = 0x0202,
        WmRButtonDown = 0x0204, WmRButtonUp = 0x0205, WmMButtonDown = 0x0207, WmMButtonUp = 0x0208, WmMouseWheel = 0x020A;
    private static readonly IntPtr MkLButton = 1, MkRButton = 2, MkMButton = 0x10;

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint command);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
}
