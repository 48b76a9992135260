using System.Runtime.CompilerServices;
using RDPConnManager.Data;

namespace RDPConnManager.Models;

/// <summary>Device-fact cache over the stored inventories, keyed by node id. The facts payload is
/// the large part of each record, so re-pulling every record on each refresh would pay the full
/// decode cost per device.
///
/// Not TTL only: once the snapshot is older than <see cref="Freshness"/>, a read asks the store for
/// the cheap inventory statuses first and re-pulls only records whose CollectedAt changed (or drops
/// those whose node disappeared). One index is kept per store instance. Invalidate() collapses the
/// TTL check after writes through the same store.</summary>
public sealed class InventoryHostIndex
{
    /// <summary>Maximum age of a snapshot before it is re-checked against the store.</summary>
    public static TimeSpan Freshness { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A weak table lets an index be collected together with its store, so indexes for discarded
    /// stores do not accumulate.
    /// </summary>
    private static readonly ConditionalWeakTable<IConnectionStore, InventoryHostIndex> Indexes = new();

    /// <summary>The index observing <paramref name="store"/>; created on first use.</summary>
    public static InventoryHostIndex For(IConnectionStore store) => Indexes.GetValue(store, _ => new InventoryHostIndex());

    /// <summary>
    /// Guards the cache, the snapshot and the check time together; readers on different threads
    /// share one refresh.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>Cached facts keyed by node id.</summary>
    private readonly Dictionary<string, InventoryHostFacts> _facts = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced wholesale on each refresh and never mutated afterwards, so callers may keep the
    /// list they were handed.
    /// </summary>
    private IReadOnlyList<InventoryHostFacts> _snapshot = [];
    /// <summary>
    /// MinValue makes the first read after construction or Invalidate always refresh.
    /// </summary>
    private DateTime _checkedUtc = DateTime.MinValue;

    /// <summary>Drop the snapshot so the next read sees the store's current state.</summary>
    public void Invalidate()
    {
        lock (_gate)
            _checkedUtc = DateTime.MinValue;
    }

    /// <summary>Facts for every node with a stored inventory.</summary>
    public IReadOnlyList<InventoryHostFacts> Current(IConnectionStore store)
    {
        lock (_gate)
        {
            // Within Freshness the same list instance is returned, so writes made through another
            // store can stay unseen for up to that long.
            if (DateTime.UtcNow - _checkedUtc < Freshness)
                return _snapshot;
            // One status pass gives the CollectedAt of every collected node; nodes
            // no longer listed are dropped from the cache.
            var statuses = store.GetInventoryStatuses()
                .Where(s => !string.IsNullOrEmpty(s.CollectedAt))
                .GroupBy(s => s.NodeId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().CollectedAt, StringComparer.Ordinal);
            // Materialised with ToList because removing keys while enumerating the dictionary
            // would throw.
            foreach (var id in _facts.Keys.Where(id => !statuses.ContainsKey(id)).ToList())
                _facts.Remove(id);
            // Pull only the node ids whose collection time changed, overlaying them
            // onto the retained cache rather than rebuilding from an empty dictionary.
            foreach (var batch in statuses
                         .Where(s => !_facts.TryGetValue(s.Key, out var old) || old.CollectedAt != s.Value)
                         .Select(s => s.Key).ToList().Chunk(500))
                foreach (var rec in store.GetInventories(batch))
                    _facts[rec.NodeId] = InventoryHostFacts.From(rec);
            // A fresh list, so a caller still holding the previous snapshot never sees it change.
            _snapshot = _facts.Values.ToList();
            // Stamped after the refresh, so a store that throws leaves the old time and the next
            // read retries.
            _checkedUtc = DateTime.UtcNow;
            return _snapshot;
        }
    }
}
