namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>A finished session that asks for a work note; AiDraft offers the server's AI summary.</summary>
public sealed record WorkNoteRequest(string SessionId, string NodeName, string? ClientName, TimeSpan Duration,
    bool Required, bool AiDraft);
