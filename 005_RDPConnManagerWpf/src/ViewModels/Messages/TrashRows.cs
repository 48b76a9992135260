/*
 * Two immutable records with value equality: one for a single row, and one for a group row that
 * carries a list of ids.
 */
using System.Collections.Generic;

namespace RDPConnManager.Wpf.ViewModels.Messages;

public sealed record TrashRow(
    string Id, string Body, string Meta, bool Mine,
    string Login, string Name);

/// <summary>
/// Record equality compares Ids with the list's own Equals, not element by element.
/// </summary>
public sealed record TrashGroupRow(
    string OtherUserId, string Login, string Name, string Detail,
    IReadOnlyList<string> Ids);
