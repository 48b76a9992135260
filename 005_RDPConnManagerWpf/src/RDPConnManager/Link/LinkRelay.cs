using System.IO;

namespace RDPConnManager.Link;

/// <summary>Joins two byte streams both ways until either side ends.</summary>
public static class LinkRelay
{
    /// <summary>Copies <paramref name="a"/> to <paramref name="b"/> and back; when one direction ends
    /// (end of stream, error or <paramref name="cancel"/>) the other is stopped too.</summary>
    public static async Task PumpAsync(Stream a, Stream b, CancellationToken cancel)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var up = a.CopyToAsync(b, stop.Token);
        var down = b.CopyToAsync(a, stop.Token);
        try
        {
            await Task.WhenAny(up, down);
        }
        finally
        {
            await stop.CancelAsync();
            try { await Task.WhenAll(up, down); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }
}
