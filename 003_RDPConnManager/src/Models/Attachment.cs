namespace RDPConnManager.Models;

/// <summary>Attachment for a client card (file remains in the node folder).</summary>
public sealed class Attachment
{
    /// <summary>
    /// A new identifier is drawn per instance; stored attachments carry their own.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string ClientId { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string? Description { get; set; }
    public string? AddedBy { get; set; }
    public string AddedAt { get; set; } = "";

    /// <summary>Restricting attachment size (bytes).</summary>
    public const long MaxSize = 25 * 1024 * 1024;

    /// <summary>
    /// Below 1 MB whole kB, floored but never shown as 0 (500 bytes -&gt; "1 kB"); from 1 MB one
    /// decimal, e.g. 1572864 -&gt; "1.5 MB".
    /// </summary>
    public static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} kB" : $"{bytes / 1024.0 / 1024.0:0.0} MB";
}
