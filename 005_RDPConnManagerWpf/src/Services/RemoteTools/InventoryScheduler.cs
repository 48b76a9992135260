using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Runs the inventory collections assigned to this store as a background job -
/// as long as the app is running (no Windows service).
/// Deliberately one at a time: the first poll comes after a 3-minute start guard,
/// then at most two due nodes per round
/// (<see cref="Features.CollectInventoryAsync"/>).
/// </summary>
public sealed class InventoryScheduler : IDisposable
{
    /// <summary>
    /// Bounds for the server-suggested poll delay: 3 minutes to 1 hour.
    /// </summary>
    private static readonly TimeSpan MinPoll = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan MaxPoll = TimeSpan.FromHours(1);
    private readonly IMainHost _host;
    private readonly ApiConnectionStore _api;
    private readonly CancellationTokenSource _stop = new();

    private InventoryScheduler(IMainHost host, ApiConnectionStore api)
    {
        _host = host;
        _api = api;
    }

    /// <summary>Why a scheduled collection would skip this node right now (None if it can run).</summary>
    public static InventorySkip SkipReason(IMainHost host, ConnectionNode node) =>
        InventoryPlanner.SkipReason(node, host.Tree.ClientOf(node)?.Client,
            host.Db.User?.RequireConnectCode ?? false,
            InventoryPlanner.CredentialWithheld(host.Tree, node),
            RemoteChannel.TunnelOf(host, node) != null,
            RemoteChannel.TunnelOf(host, node) is { State: TunnelState.Up },
            RemoteChannel.TunnelOf(host, node)?.Tunnel.OtpMode == OtpMode.Prompt,
            true);

    public static InventoryScheduler? Start(IMainHost host)
    {
        var api = host.Api;
        if (api == null) return null;
        var scheduler = new InventoryScheduler(host, api);
        // Fire and forget: the loop ends on Dispose or when the server lacks the feature, and it
        // catches its own expected failures.
        _ = scheduler.LoopAsync();
        return scheduler;
    }

    private async Task LoopAsync()
    {
        // Short start guard, so the app's start-up is not instantly followed by a scan
        var delay = TimeSpan.FromMinutes(3);
        while (!_stop.IsCancellationRequested)
        {
            try { await Task.Delay(delay, _stop.Token); }
            catch (OperationCanceledException) { return; }
            // Fallback delay used when the due query fails and the loop continues.
            delay = TimeSpan.FromMinutes(10);

            InventoryDue due;
            // The request runs off the UI thread; 2 matches the per-round limit below.
            try { due = await Task.Run(() => _api.GetInventoryDue(2)); }
            catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex))
            {
                // A server without the feature does not slow anything down and no longer asks this connection
                return;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                // Server connection temporarily down - the badge simply stays; try again after the default delay
                continue;
            }

            // A server value of 30 seconds becomes 180, and one of 86400 becomes 3600.
            delay = TimeSpan.FromSeconds(Math.Clamp(due.NextPollSeconds, MinPoll.TotalSeconds, MaxPoll.TotalSeconds));
            // Take(2) still applies if the server returns more ids than requested.
            foreach (var nodeId in due.NodeIds.Take(2)) // at most two per round, one after the other - a large tree stays gentle
            {
                if (_stop.IsCancellationRequested) return;
                await RunOneAsync(nodeId);
            }
        }
    }

    private async Task RunOneAsync(string nodeId)
    {
        var node = _host.Tree.Get(nodeId);
        if (node == null || Features.RemoteToolsDenied(_host, node) != null
            || SkipReason(_host, node) != InventorySkip.None)
        {
            // Already gone, right now not reachable, or meanwhile a store setting withholds the feature from this client.
            // Reported without an error, so a plain skip is not stamped as a current error.
            await ReportAsync(nodeId, null);
            return;
        }

        // userInitiated is true here, although this path is scheduled.
        var result = await Features.CollectInventoryAsync(_host, node, userInitiated: true);
        if (result == Features.InventoryRunResult.Skipped)
        {
            // Someone else was active just now: try again after the normal poll time
            await ReportAsync(nodeId, null);
        }
    }

    private async Task ReportAsync(string nodeId, string? error)
    {
        // Reporting is best effort; a failed report is dropped and the node simply shows up as due
        // again.
        try { await Task.Run(() => _api.ReportInventoryResult(nodeId, error, null)); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or System.Net.Http.HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// Only stops the loop; a collection already running finishes its current step.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
