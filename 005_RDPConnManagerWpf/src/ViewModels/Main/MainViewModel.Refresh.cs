using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>The main window.</summary>
public sealed partial class MainViewModel : WindowViewModel
{
    /// <summary>Reloads the active sessions from the connection store; a request
    /// made during a load runs again once that load ends.</summary>

    private async void RefreshActiveSessionsAsync()
    {
        // Before the first load the gate is bypassed, so nothing here sets or clears the loading
        // flags.
        if (!_loadedOnce)
        {
            RefreshActiveSessionsNow();    // first fetch, outside the gate
            return;
        }
        // A request during a load only marks a rerun; several such requests collapse into one.
        if (_sessionsLoading) { _sessionsAgain = true; return; }
        _sessionsLoading = true;

        // _db, not Api
        var store = _db.Store;
        List<SessionInfo>? sessions = null;
        try
        {
            // The store read runs off the UI thread; the code after the await touches view state.
            sessions = await Task.Run(store.GetActiveSessions);
        }
        catch (Exception ex)
        {
            // After close the failure is swallowed, so no message outlives the window.
            if (!_closed) SessionProblem(L.T("main.sessions.listFailed"), ex);
        }

        // Cleared before the close check, so the gate is never left stuck on a failed or closed
        // load.
        _sessionsLoading = false;
        if (_closed) return;
        if (sessions is not null) ApplyActiveSessions(sessions);
        // The rerun goes through RefreshActiveSessions rather than calling itself, after the flag
        // is cleared.
        if (_sessionsAgain) { _sessionsAgain = false; RefreshActiveSessions(); }
    }

    /// <summary>Per-host reachability of the active API library. Best-effort:
    /// a failed read keeps the last badges.</summary>

    private async void RefreshHostHealth()
    {
        // Api is read once, so the whole refresh uses one library even if Api changes during the
        // await.
        var api = Api;
        if (api is null || !_config.CheckReachability) return;
        List<HostHealth> list;
        try
        {
            list = await Task.Run(api.GetHostHealth);
        }
        catch (Exception)
        {
            // Any failure keeps the previous _hostHealth and icons untouched.
            return;
        }
        if (_closed) return;
        // ToDictionary throws on a duplicate NodeId, and since this runs outside the try, that
        // exception is not caught here.
        _hostHealth = list.ToDictionary(h => h.NodeId);
        UpdateTreeIcons();
    }

    /// <summary>Remote-tools marks. Best-effort: a failed read keeps the last
    /// badges.</summary>

    private async void RefreshInventoryStates()
    {
        if (!TreeStatusIcons || _closed) return;
        if (_inventoryLoading)
        {
            _inventoryReloadPending = true;
            return;
        }
        _inventoryLoading = true;
        try
        {
            // only the nodes in the tree; the scan runs off the UI thread
            var host = _view.Host;
            // The keys are copied on the UI thread; the background scan sees only this snapshot.
            var visible = _items.Keys.ToHashSet(StringComparer.Ordinal);
            var summary = await Task.Run(() => RemoteToolsData.Summary(host, visible.Contains));
            if (_closed) return;
            _inventorySummary = summary;
            // A null summary yields an empty map, so every badge is cleared rather than kept.
            _inventoryStates = summary?.Rows.ToDictionary(r => r.NodeId, StringComparer.Ordinal)
                ?? new Dictionary<string, InventoryStatus>(StringComparer.Ordinal);
            foreach (var item in _items.Values)
                ApplyStatusBadges(item);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // the marks just stay until the next reload
        }
        finally
        {
            // Released in finally, so even an early return after close frees the gate.
            _inventoryLoading = false;
        }
        // The pending rerun is also honoured after a failed scan.
        if (_inventoryReloadPending)
        {
            _inventoryReloadPending = false;
            RefreshInventoryStates();
        }
    }

    /// <summary>Sticky tile stations. Best-effort: a failed read keeps the last
    /// list; a disabled service or an unknown method stops the polling at once.</summary>

    private async void RefreshStationsAsync()
    {
        // Unlike the other refreshes, a call during a load is dropped, not queued.
        if (Api is not { } api
            || _stationsUnavailable || _stationsLoading || _closed) return;
        _stationsLoading = true;
        try
        {
            var list = await Task.Run(() => api.GetStations());
            if (!_closed) SetStations(list);
        }
        catch (InvalidOperationException ex) when (
            (ex as ApiRpcException)?.Code == "stations.server.disabled"
            || ApiErrors.IsUnknownMethod(ex))
        {
            // Sticky: once set, no later call polls stations again.
            _stationsUnavailable = true;
            _stationTimer?.Stop();
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                       or UnauthorizedAccessException or HttpRequestException
                                       or IOException or TaskCanceledException)
        {
            // transient: try again at the next turn
        }
        finally { _stationsLoading = false; }
    }

    /// <summary>
    /// Values are fixed from 0 to 3, with None as the default.
    /// </summary>
    public enum TunnelsHealth
    {
        None = 0,
        Ok = 1,
        Partial = 2,
        Failed = 3,
    }
}
