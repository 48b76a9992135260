using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RDPConnManager.Rdp;

/// <summary>
/// Odbiornik zdarzeń kontrolki ActiveX klienta RDP: kontrolka woła go przez punkt połączenia COM, a on przekazuje wywołania do zdarzeń .NET.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RdpEventSink : IMsTscAxEvents
{
    public event Action? Connecting;
    public event Action? Connected;
    public event Action? LoginComplete;
    public event Action<int>? Disconnected;
    public event Action<int>? FatalError;

    public void OnConnecting() => Connecting?.Invoke();
    public void OnConnected() => Connected?.Invoke();
    public void OnLoginComplete() => LoginComplete?.Invoke();
    public void OnDisconnected(int discReason) => Disconnected?.Invoke(discReason);
    public void OnFatalError(int errorCode) => FatalError?.Invoke(errorCode);
}

/// <summary>
/// Wbudowany klient RDP: kontrolka ActiveX z mstscax.dll hostowana w Windows Forms.
/// Gdy kontrolki brak, Ocx rzuca InvalidOperationException.
/// </summary>
[ToolboxItem(false)]
public sealed class RdpClientHost : AxHost
{
    /// <summary>
    /// CLSID of MsRdpClient9; AxHost creates the control from it.
    /// </summary>
    public const string ClsidMsRdpClient9 = "8B918B82-7985-4C24-89DF-C33AD2BBFBCD";

    public RdpEventSink Sink { get; } = new();

    // Cookie ConnectionPoint umożliwia odłączenie odbiorników bez rozbijania kontrolki w momencie odłączenia.
    private ConnectionPointCookie? _cookie;

    public RdpClientHost() : base(ClsidMsRdpClient9) { }

    public bool EventsAttached => _cookie is not null;

    /// <summary>Obiekt kontrolki ActiveX; rzuca InvalidOperationException, gdy nie udało się jej utworzyć.</summary>
    public object Ocx => GetOcx() ?? throw new InvalidOperationException(L.T("core.rdpSession.controlMissing"));

    /// <summary>
    /// AxHost calls this once the control exists, so GetOcx returns the live object here.
    /// </summary>
    protected override void CreateSink()
    {
        // Podpięcie odbiornika zdarzeń; błąd tutaj nie może przerwać tworzenia kontrolki.
        try
        {
            var ocx = GetOcx();
            if (ocx is not null)
                _cookie = new ConnectionPointCookie(ocx, Sink, typeof(IMsTscAxEvents));
        }
        catch (Exception)
        {
            // With no cookie, EventsAttached stays false and callers can tell events will not
            // fire.
            _cookie = null; // widok bez zdarzeń lepszy niż rozbity wątek UI
        }
    }

    protected override void DetachSink()
    {
        // A failed Disconnect during teardown is ignored so disposal can finish; the cookie is
        // cleared either way.
        try { _cookie?.Disconnect(); } catch (Exception) { }
        _cookie = null;
    }
}
