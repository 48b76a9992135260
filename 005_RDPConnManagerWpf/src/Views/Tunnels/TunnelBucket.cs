namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>Jeden časový koš historie tunelu pro graf: přenesená data,
/// počty připojení, latence a podíl času tunelu v Up.</summary>
internal sealed record TunnelBucket(DateTime Start, long Received, long Sent, int Connections,
    int Failed, double? ConnectMs, double UpShare, int Starts);
