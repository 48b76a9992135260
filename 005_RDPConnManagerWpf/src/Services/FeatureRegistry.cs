/*
 * Maps feature identifiers, compared ordinally and case-sensitively, to a handler taking a
 * FeatureContext; callers register with Add and later probe with Contains or fetch with TryGet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Rejestr obsługi funkcji według identyfikatora; każda funkcja może mieć tylko jedną obsługę.
/// </summary>
public sealed class FeatureRegistry
{
    private readonly Dictionary<string, Action<FeatureContext>> _handlers = new(StringComparer.Ordinal);

    public void Add(string id, Action<FeatureContext> handler)
    {
        // TryAdd keeps the first handler, so a duplicate id surfaces as an
        // InvalidOperationException instead of silently replacing existing behaviour.
        if (!_handlers.TryAdd(id, handler))
            throw new InvalidOperationException(
                "Funkcja „" + id + "” ma już obsługę – sprawdź pliki Services/Features.*.cs.");
    }

    public bool Contains(string id) => _handlers.ContainsKey(id);

    public bool TryGet(string id, [MaybeNullWhen(false)] out Action<FeatureContext> handler)
        => _handlers.TryGetValue(id, out handler);
}
