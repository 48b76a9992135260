using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http;
using System.Security.Cryptography;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Stan inwentaryzacji maszyn oraz zdalne wybudzanie.
///
/// Działa z serwerem (przez <see cref="ApiConnectionStore"/>) i bez niego
/// (przez <see cref="DatabaseSession.Store"/>).
/// </summary>
public static class RemoteToolsData
{
    /// <summary>
    /// Rozpoznaje błąd „serwer nie zna tej metody” (starszy serwer) i zamienia go
    /// na czytelny komunikat.
    /// </summary>
    public static Exception Friendly(Exception ex)
    {
        // Only InvalidOperationException that the API marks as an unknown method is replaced; any
        // other exception is returned as it is.
        if (ex is InvalidOperationException && ApiErrors.IsUnknownMethod(ex))
            return new InvalidOperationException(L.T("remote.data.serverTooOld"), ex);
        return ex;
    }

    /// <summary>
    /// Zgłaszane po <see cref="SaveInventory"/> i <see cref="ReportFailure"/>.
    /// Argument to identyfikator węzła.
    /// </summary>
    public static event Action<string>? InventorySaved;

    /// <summary>Ostatnie zebranie stanu maszyny lub <c>null</c>.</summary>
    public static InventoryRecord? GetInventory(IMainHost host, string nodeId)
    {
        try { return host.Db.Store.GetInventory(nodeId); }
        catch (InvalidOperationException ex) { throw Friendly(ex); }
    }

    /// <summary>Ostatnie zebrania dla wskazanych maszyn.</summary>
    public static List<InventoryRecord> GetInventories(IMainHost host, IReadOnlyCollection<string> nodeIds)
    {
        try { return host.Db.Store.GetInventories(nodeIds); }
        catch (InvalidOperationException ex) { throw Friendly(ex); }
    }

    /// <summary>Zapisuje zebranie stanu maszyny i zgłasza <see cref="InventorySaved"/>.</summary>
    public static InventoryRecord SaveInventory(IMainHost host, ConnectionNode node, InventoryData data)
    {
        // The collection time is UTC in round-trip ("o") form. The collector is the database
        // login, or the Windows user when there is none.
        var record = new InventoryRecord
        {
            NodeId = node.Id,
            CollectedAt = DateTime.UtcNow.ToString("o"),
            CollectedBy = host.Db.UserLogin ?? Environment.UserName,
            DataJson = data.ToJson(),
        };
        try { host.Db.Store.SaveInventory(record); }
        catch (InvalidOperationException ex) { throw Friendly(ex); }
        // The event fires only after the store call succeeds, since a failed save throws first.
        InventorySaved?.Invoke(node.Id);
        // Bez serwera wpis do dziennika zapisujemy lokalnie.
        if (host.Api is null)
            host.Db.Audit("remote.inventory", node.Id,
                $"{node.Name}: {data.OsText}, {data.Programs.Count} programów" +
                (data.ErpText is { Length: > 0 } ? ", " + data.ErpText : ""));
        return record;
    }

    /// <summary>
    /// Notuje nieudaną próbę zebrania; błędy zapisu są pomijane.
    /// </summary>
    public static void ReportFailure(IMainHost host, ConnectionNode node, string error)
    {
        // The event is inside the try, so it fires only when the failure was stored; the listed
        // store errors are swallowed so reporting can never hide the first error.
        try { host.Db.Store.SaveInventoryFailure(node.Id, error, host.Db.UserLogin ?? Environment.UserName); InventorySaved?.Invoke(node.Id); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or DbException) { }
    }

    /// <summary>Zbiorczy stan maszyn; lokalnie filtrowany przez <paramref name="canSee"/>. <c>null</c>, gdy serwer nie zna tej metody.</summary>
    public static InventorySummary? Summary(IMainHost host, Func<string, bool> canSee)
    {
        if (host.Api is { } api)
        {
            try { return api.GetInventorySummary(); }
            catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex)) { return null; }
        }
        // Without a server, the thresholds come from the local schedule settings and the rows are
        // filtered by canSee.
        var settings = new InventoryScheduleSettings();
        return new InventorySummary
        {
            IntervalDays = settings.IntervalDays,
            WarnPercent = settings.WarnPercent,
            CriticalPercent = settings.CriticalPercent,
            Rows = host.Db.Store.GetInventoryStatuses().Where(s => canSee(s.NodeId)).ToList(),
        };
    }

    /// <summary>Szuka programu w zebranym oprogramowaniu.</summary>
    public static List<InventoryHit> Search(IMainHost host, string program, string? version)
    {
        if (host.Api is { } api)
        {
            try { return api.SearchInventory(program, version); }
            catch (InvalidOperationException ex) { throw Friendly(ex); }
        }
        // Null passed to GetInventories asks for every stored record. The resolver drops a missing
        // node, a folder or a node without access by returning null.
        return InventorySearch.Search(host.Db.Store.GetInventories(null), program, version, id =>
        {
            var node = host.Tree.Get(id);
            return node is null || node.IsFolder || !host.Access.HasAccess(node) ? null : (node.Name, host.Tree.PathOf(node));
        });
    }

    /// <summary>
    /// Zapisuje akcję zdalną w dzienniku: na serwerze albo lokalnie.
    /// </summary>
    public static void Audit(IMainHost host, ConnectionNode node, string action, string details)
    {
        try
        {
            if (host.Api is { } api) api.AuditRemoteAction(node.Id, action, details);
            else host.Db.Audit(action, node.Id, node.Name + ": " + details);
        }
        catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex) && host.Api is not null)
        {
            // Starszy serwer nie zna tej metody: wpis lokalny.
            host.Db.Audit(action, node.Id, node.Name + ": " + details);
        }
    }

    /// <summary>
    /// MAC i adres broadcast do wybudzenia; MAC z ustawień węzła ma pierwszeństwo przed zebranym.
    /// </summary>
    public static (string? Mac, string? BroadcastIp) WakeTarget(ConnectionNode node, InventoryData? inventory)
    {
        (string? Mac, string? BroadcastIp) zebrane = inventory?.MacFor(node.Host) ?? (null, null);
        // A MAC in the node settings overrides the collected one; if it does not normalize, the
        // collected pair is returned unchanged.
        var devField = WakeOnLan.NormalizeMac(node.Settings.MacAddress);
        if (devField is null) return zebrane;
        // Broadcast z inwentaryzacji tylko wtedy, gdy MAC się zgadza.
        return (devField,
            string.Equals(devField, zebrane.Mac, StringComparison.OrdinalIgnoreCase) ? zebrane.BroadcastIp : null);
    }

    /// <summary>Powód, dla którego maszyny nie da się wybudzić, albo <c>null</c>.</summary>
    public static string? CannotWake(IMainHost host, ConnectionNode node, InventoryData? inventory)
    {
        // Waking is only possible through the server, so without one the login reason comes first.
        if (host.Api is null) return L.T("remote.data.wakeNeedsLogin");
        return RemoteToolsAccess.CannotWake(host.Access.HasAccess(node),
            RemoteChannel.TunnelOf(host, node)?.Tunnel, WakeTarget(node, inventory).Mac);
    }

    /// <summary>Wysyła pakiet wybudzający (tylko z serwerem).</summary>
    public static async Task<string> WakeAsync(IMainHost host, ConnectionNode node, InventoryData? inventory)
    {
        var api = host.Api ?? throw new InvalidOperationException(L.T("remote.data.wakeNeedsServer"));
        var (mac, broadcast) = WakeTarget(node, inventory);
        if (mac is null) throw new InvalidOperationException(L.T("remote.data.noMac"));
        // The API call runs on the thread pool so the caller's thread is not blocked while it
        // waits.
        try { return await Task.Run(() => api.WakeOnLan(node.Id, mac, broadcast)); }
        catch (InvalidOperationException ex) { throw Friendly(ex); }
    }
}
