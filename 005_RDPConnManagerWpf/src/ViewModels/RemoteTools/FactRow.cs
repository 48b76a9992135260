namespace RDPConnManager.Wpf.ViewModels.RemoteTools;

/// <summary>
/// One labelled row of a remote-tool result panel. Warning marks a value that
/// needs attention.
/// </summary>
public sealed record FactRow(string Label, string Value, bool Warning = false);
