namespace RDPConnManager.Link;

/// <summary>Joins two streams: bytes flow both ways until either side closes or the token fires.</summary>
public static class LinkRelay
{
    public static async Task PumpAsync(Stream a, Stream b, CancellationToken cancel)
    {
        using var done = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var ab = a.CopyToAsync(b, done.Token);
        var ba = b.CopyToAsync(a, done.Token);
        // When one direction ends, the other is stopped too.
        var first = await Task.WhenAny(ab, ba);
        done.Cancel();
        try { await Task.WhenAll(ab, ba); }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        await first;
    }
}
