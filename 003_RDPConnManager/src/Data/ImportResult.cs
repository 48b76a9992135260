/*
 * Holds what an import produced. Connections and Folders recount Nodes by IsFolder on each read,
 * so together they always equal Nodes.Count.
 */
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public sealed class ImportResult
{
    public List<ConnectionNode> Nodes { get; } = [];
    public Dictionary<string, string> Passwords { get; } = new();
    public List<string> Warnings { get; } = [];
    public int PasswordsSkipped { get; set; }
    public int Connections => Nodes.Count(n => !n.IsFolder);
    public int Folders => Nodes.Count(n => n.IsFolder);
}
