using System.Collections.Concurrent;
using System.Net.Sockets;

namespace RDPConnManager.Rdp;

/// <summary>
/// TCP reachability of targets, measured in the background — opening a remote desktop blocks the
/// caller until it times out, not the whole list. There is no ICMP: in restricted networks it is
/// usually filtered while the service ports are open.
/// </summary>
public sealed class ReachabilityChecker
{
    /// <summary>Key "nodeId" — result and the moment it was measured.</summary>
    private readonly ConcurrentDictionary<string, (bool Open, DateTime At)> _state = new();

    private int _running;

    public event Action? Updated;

    /// <summary>Null — not measured yet (grey dot), true/false — reachable.</summary>
    public bool? Get(string nodeId) => _state.TryGetValue(nodeId, out var found) ? found.Open : null;

    public DateTime? CheckedAt(string nodeId) => _state.TryGetValue(nodeId, out var found) ? found.At : null;

    /// <summary>Measures the targets. A call while a previous measurement is running does nothing.</summary>
    public void Start(IReadOnlyCollection<(string NodeId, string Host, int Port)> targets)
    {
        // Interlocked.Exchange sets the flag and reports the old value in one step, so two
        // concurrent calls cannot both start a pass; the flag is cleared only in the finally
        // below.
        if (targets.Count == 0 || Interlocked.Exchange(ref _running, 1) == 1)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // At most 16 connection attempts run at once; with a 1500 ms timeout, 64
                // unreachable targets take about 4 × 1.5 s = 6 s.
                using var throttle = new SemaphoreSlim(16);
                await Task.WhenAll(targets.Select(async target =>
                {
                    await throttle.WaitAsync();
                    try
                    {
                        // Each result is stored as soon as it is known, so Get can return a mix of
                        // new and older values while a pass runs.
                        _state[target.NodeId] = (await IsOpen(target.Host, target.Port), DateTime.Now);
                    }
                    finally
                    {
                        throttle.Release();
                    }
                }));
                // Raised once per pass on a thread-pool thread, not the UI thread; subscribers
                // that touch controls must marshal themselves.
                Updated?.Invoke();
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        });
    }

    public static async Task<bool> IsOpen(string host, int port, int timeoutMs = 1500)
    {
        try
        {
            // Any failure, whether refused, unresolved or timed out, counts as closed.
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            await client.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
