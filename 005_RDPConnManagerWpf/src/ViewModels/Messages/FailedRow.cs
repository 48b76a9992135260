namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>One row in the failure panel.</summary>
public sealed record FailedRow(string MessageId, string Text, string ToolTip);
