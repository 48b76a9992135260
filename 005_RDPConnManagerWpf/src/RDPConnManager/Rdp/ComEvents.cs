using System.Runtime.InteropServices;

namespace RDPConnManager.Rdp;

/// <summary>
/// Event interface of the RDP client control (mstscax); only the events the sink handles are
/// declared, the control calls them by dispatch id.
/// </summary>
[ComImport]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    [DispId(1)] void OnConnecting();
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(10)] void OnFatalError(int errorCode);
}

/// <summary>Event interface of the Windows Media Player control, the events the sink handles.</summary>
[ComImport]
[Guid("6BF52A51-394A-11D3-B153-00C04F79FAA6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IWmpEvents
{
    [DispId(5101)] void PlayStateChange(int newState);
    [DispId(5202)] void PositionChange(double oldPosition, double newPosition);
    [DispId(5501)] void Error();
}
