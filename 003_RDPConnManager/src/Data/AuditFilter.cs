/*
 * Narrows audit entries by a date range, a kind (logins or other events) and a search text, then
 * returns at most a clamped number of matches in their input order.
 */
using RDPConnManager.Models;

namespace RDPConnManager.Data;

/// <summary>
/// Filtrowanie wpisów dziennika: przedział dat, typ i tekst
/// (login/zdarzenie/szczegóły albo maszyna z listy), z limitem wyników.
/// </summary>
public static class AuditFilter
{
    public static List<AuditEntry> Apply(IEnumerable<AuditEntry> entries, AuditQuery query)
    {
        // Without node ids, the machine clause below never matches.
        var nodes = query.NodeIds?.ToHashSet() ?? new HashSet<string>();
        // Text of only whitespace trims to empty and disables the text filter.
        var text = query.Text?.Trim() ?? "";
        // From is inclusive and To exclusive, compared ordinally on the At string. Any other Kind
        // keeps every entry. Top is clamped, so 0 still yields one entry.
        return entries
            .Where(e => query.From is null || string.CompareOrdinal(e.At, query.From) >= 0)
            .Where(e => query.To is null || string.CompareOrdinal(e.At, query.To) < 0)
            .Where(e => query.Kind switch
            {
                "logins" => AuditQuery.IsLogin(e.Action),
                "events" => !AuditQuery.IsLogin(e.Action),
                _ => true
            })
            .Where(e => text.Length == 0
                || (e.UserLogin?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || e.Action.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || (e.Details?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (e.NodeId is not null && nodes.Contains(e.NodeId)))
            .Take(Math.Clamp(query.Top, 1, 5000))
            .ToList();
    }
}
