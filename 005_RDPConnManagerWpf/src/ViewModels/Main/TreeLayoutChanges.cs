/*
 * One batch of layout edits: nodes to insert or update, node ids to delete, and a summary text.
 */
using System.Collections.Generic;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed record TreeLayoutChanges(
    IReadOnlyList<ConnectionNode> Upserts,
    IReadOnlyList<string> DeleteIds,
    string Summary);
