namespace RDPConnManager.Models;

/// <summary>One on-demand JPEG frame from a live Windows Remote Assistance session.</summary>
public sealed class SessionSnapshot
{
    /// <summary>
    /// Empty on a new instance; the class does not parse or check the value.
    /// </summary>
    public string At { get; set; } = "";
    /// <summary>Base64-encoded JPEG (no data: URL prefix).</summary>
    public string Jpeg { get; set; } = "";
}

/// <summary>A generated summary of a session, with the model that produced it.</summary>
public sealed class SessionSummaryResult
{
    /// <summary>
    /// Null when no model is recorded; Text is never null on construction.
    /// </summary>
    public string? Model { get; set; }
    public string Text { get; set; } = "";
}
