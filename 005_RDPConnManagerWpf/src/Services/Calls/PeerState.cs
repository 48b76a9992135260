namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>State of one peer in a call: the engine's connection states (New to Closed) and the
/// states a call manager adds on top of them.</summary>
public enum PeerState
{
    New,
    Connecting,
    Connected,
    Disconnected,
    Failed,
    Closed,
    /// <summary>Connected and the peer confirmed the media path.</summary>
    Verified,
    /// <summary>The connection dropped and is being set up again.</summary>
    Reconnecting,
    /// <summary>Waiting before the next reconnect attempt.</summary>
    Backoff,
    /// <summary>Reconnect attempts ran out.</summary>
    TimedOut,
    /// <summary>The peer left the call.</summary>
    Gone,
}
