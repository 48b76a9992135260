namespace RDPConnManager.Models;

/// <summary>In-process, time-limited, per-device claims with a per-holder cap.</summary>
public sealed class InventoryLeases
{
    /// <summary>How long a claim is honored without a release.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromMinutes(15); // orphaned claims expire after 15 minutes

    /// <summary>
    /// A holder may renew a lease it already has while at the cap; it cannot take new nodes.
    /// </summary>
    public const int MaxPerHolder = 2; // at most two live claims per holder

    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Node id to holder and expiry; expired entries are purged while counting.
    /// </summary>
    private readonly Dictionary<string, (string Holder, DateTime Until)> _leases;
    /// <summary>
    /// Skip marks are keyed by node and who; an expired one is removed only when it is looked up.
    /// </summary>
    private readonly Dictionary<(string NodeId, string Who), DateTime> _skipped;
    private readonly object _lock;

    /// <remarks>
    /// Injecting the clock keeps lease behavior testable without waiting:
    /// only lease Duration and skip holds are time-limited.
    /// </remarks>
    public InventoryLeases(Func<DateTime>? clock = null)
    {
        // Every time comparison uses this clock, so a test can move it forward.
        _clock = clock ?? (() => DateTime.UtcNow);
        _leases = [];
        _skipped = [];
        _lock = new object();
    }

    /// <summary>Claims a node. False when someone else holds it, or when the holder
    /// is already at the cap on other nodes.</summary>
    /// <remarks>
    /// A holder at <see cref="MaxPerHolder"/> live leases may only renew a lease it already holds.
    /// </remarks>
    public bool TryAcquire(string nodeId, string holder)
    {
        lock (_lock)
        {
            var now = _clock();
            // An expired lease held by someone else does not block; it is overwritten below.
            if (_leases.TryGetValue(nodeId, out var existing)
                && existing.Until > now && existing.Holder != holder)
                return false;

            // Counting also purges expired leases, so only live claims count toward the cap.
            if (ActiveForLocked(holder, now) >= MaxPerHolder
                && !(_leases.TryGetValue(nodeId, out var own)
                     && own.Holder == holder && own.Until > now))
                return false;

            // Acquiring or renewing always pushes the expiry a full Duration from now.
            _leases[nodeId] = (holder, now + Duration);
            return true;
        }
    }

    /// <summary>Releases a node. Without holder, unconditional; with holder, only if
    /// that holder owns the lease.</summary>
    public void Release(string nodeId, string? holder = null)
    {
        lock (_lock)
        {
            // A holder that does not match leaves the lease in place without any error.
            if (_leases.TryGetValue(nodeId, out var lease) && (holder == null || lease.Holder == holder))
                _leases.Remove(nodeId);
        }
    }

    /// <summary>True while a live (unexpired) lease exists, held by anyone.</summary>
    public bool IsLeased(string nodeId)
    {
        // Does not purge; an expired entry just reads as not leased.
        lock (_lock)
            return _leases.TryGetValue(nodeId, out var lease) && lease.Until > _clock();
    }

    /// <summary>Live leases held by one holder.</summary>
    public int ActiveFor(string holder)
    {
        // Counting through ActiveForLocked also drops expired leases.
        lock (_lock)
            return ActiveForLocked(holder, _clock());
    }

    /// <remarks>Expired leases are dropped while counting, so they do not pile up. Caller holds the lock.</remarks>
    private int ActiveForLocked(string holder, DateTime now)
    {
        // Materialised before removing, because the dictionary cannot change during enumeration.
        foreach (var key in _leases.Where(l => l.Value.Until <= now).Select(l => l.Key).ToList())
            _leases.Remove(key);
        return _leases.Values.Count(l => l.Holder == holder);
    }

    /// <summary>Mark a device so no further collection is attempted for a day. Keyed by who, so a
    /// mark taken against one account does not hide the device from every other one.</summary>
    public void Skip(string nodeId, string who) { lock (_lock) _skipped[(nodeId, who)] = _clock().AddDays(1); }

    /// <summary>Whether <see cref="Skip"/> applies to this pair. Lapses with the hold, so a device
    /// that fails once is not written off forever.</summary>
    public bool IsSkipped(string nodeId, string who)
    {
        lock (_lock)
        {
            // Unknown pairs are not skipped.
            if (!_skipped.TryGetValue((nodeId, who), out var until))
                return false;
            if (until > _clock())
                return true;
            _skipped.Remove((nodeId, who)); // past its hold: free the entry, honor retry
            return false;
        }
    }
}
