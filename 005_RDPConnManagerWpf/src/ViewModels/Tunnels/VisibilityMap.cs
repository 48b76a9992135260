using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>
/// A self-notifying map of named boolean flags. It raises a single
/// property-change notification (<c>Item[]</c>) whenever an entry's value actually
/// changes, so any binding through the matching <c>this[string]</c> indexer
/// follows the current values, while an unchanged re-application stays silent.
/// </summary>
public sealed class VisibilityMap : ObservableObject {

    /// <summary>
    /// Determines whether the item with specified id is to be displayed or not.
    /// This property should be bound using the standard "dictionary"-like [default property/indexer]
    /// as in {Binding Visibility[id]}.
    /// </summary>
    public bool this[string key] => _visible.TryGetValue(key, out var visible) && visible;

    /// <summary>
    /// Ordinal comparison means keys differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, bool> _visible = new(StringComparer.Ordinal);

    /// <summary>
    /// Merges the per-key <paramref name="visible"/> flags for the given
    /// <paramref name="keys"/> into the map. Only keys whose value actually
    /// changes fire the change notification. Keys that are not present in
    /// <paramref name="keys"/> are left as they are.
    /// </summary>
    public void Update(IEnumerable<string> keys, Func<string, bool> visible) {
        // Starts false, so an empty key sequence stays silent.
        var changed = false;
        foreach (var key in keys) {
            var value = visible(key);
            // A key absent from the map counts as changed even when its new value is false, which
            // the indexer already reports, so the first update always notifies.
            if (!_visible.TryGetValue(key, out var existing) || existing != value) {
                _visible[key] = value;
                changed = true;
            }
        }

        // One notification covers every changed key; "Item[]" tells WPF to re-read all indexer
        // bindings at once.
        if (changed)
            OnPropertyChanged("Item[]");
    }
}
