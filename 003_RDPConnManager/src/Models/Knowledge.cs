using System.Text.Json.Serialization;
using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>A knowledge article attached to a node. Markdown body, server validated.</summary>
public sealed class KbArticle
{
    /// <summary>
    /// Limits enforced by Normalize, counted in UTF-16 chars after trimming and line ending
    /// conversion.
    /// </summary>
    public const int MaxTitleLength = 200;

    public const int MaxBodyLength = 200_000;

    public const int MaxTagsLength = 500;

    /// <summary>
    /// Fresh GUID per instance; deserialization overwrites it for stored articles.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>Client the article belongs to. Decides who can read and edit it.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>Client, branch or host it is scoped to. Null or the client id means client wide.</summary>
    public string? NodeId { get; set; }

    public string Title { get; set; } = "";

    public string Body { get; set; } = "";

    /// <summary>Comma separated tags as typed.</summary>
    public string? Tags { get; set; }

    /// <summary>
    /// Timestamps are kept as strings and read through InventoryData.ParseDate, which can yield
    /// null.
    /// </summary>
    public string CreatedAt { get; set; } = "";

    public string? CreatedBy { get; set; }

    public string UpdatedAt { get; set; } = "";

    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Version numbers match KbArticleVersion.Version for the state each history entry records.
    /// </summary>
    public int Version { get; set; }

    [JsonIgnore]
    public IReadOnlyList<string> TagList => KbTags.Split(Tags);

    [JsonIgnore]
    public DateTime? UpdatedLocal => InventoryData.ParseDate(UpdatedAt);

    [JsonIgnore]
    public DateTime? CreatedLocal => InventoryData.ParseDate(CreatedAt);

    /// <summary>Trimmed copy for the node load: bodies load on demand.</summary>
    public KbArticle WithoutBody() => new()
    {
        Id = Id, ClientId = ClientId, NodeId = NodeId, Title = Title, Body = "",
        Tags = Tags, CreatedAt = CreatedAt, CreatedBy = CreatedBy,
        UpdatedAt = UpdatedAt, UpdatedBy = UpdatedBy, Version = Version,
    };

    /// <summary>Trims and dedups in place. Returns a localization key when a field is unusable.</summary>
    public string? Normalize()
    {
        // The order matters: the trim and tag rebuild run before the length checks, so the limits
        // apply to the stored form. A null title becomes empty and then fails titleRequired.
        Title = (Title ?? "").Trim();
        // CRLF is replaced before lone CR, so "a\r\nb" becomes "a\nb" and not "a\n\nb".
        Body = (Body ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        // Rebuilding through Split drops blanks, leading '#', duplicates and anything past 30
        // tags, and leaves Tags null when none remain.
        Tags = KbTags.Join(KbTags.Split(Tags));
        // A blank NodeId becomes null, which means client wide.
        NodeId = string.IsNullOrWhiteSpace(NodeId) ? null : NodeId.Trim();

        if (Title.Length == 0)
        {
            return "knowledge.errors.titleRequired";
        }

        if (Title.Length > MaxTitleLength)
        {
            return "knowledge.errors.titleTooLong";
        }

        if (Body.Length > MaxBodyLength)
        {
            return "knowledge.errors.bodyTooLong";
        }

        // Checked on the joined form, so the ", " separators count toward the 500 chars.
        if (Tags is { Length: > MaxTagsLength })
        {
            return "knowledge.errors.tagsTooLong";
        }

        return null;
    }
}

/// <summary>One saved state of an article. Version is the version that state belongs to.</summary>
public sealed class KbArticleVersion
{
    public const string ActionCreate = "create";

    public const string ActionUpdate = "update";

    public const string ActionRestore = "restore";

    public string ArticleId { get; set; } = "";

    public int Version { get; set; }

    public string Title { get; set; } = "";

    public string Body { get; set; } = "";

    public string? Tags { get; set; }

    /// <summary>Scope at the time.</summary>
    public string? NodeId { get; set; }

    /// <summary>UpdatedAt of the version it records, so a view of it reads like that version.</summary>
    public string ChangedAt { get; set; } = "";

    public string? ChangedBy { get; set; }

    /// <summary>
    /// Unknown or missing actions show as an update in ActionText.
    /// </summary>
    public string Action { get; set; } = ActionUpdate;

    [JsonIgnore]
    public DateTime? ChangedLocal => InventoryData.ParseDate(ChangedAt);

    [JsonIgnore]
    public string ActionText => Action switch
    {
        ActionCreate => L.T("knowledge.history.actionCreate"),
        ActionRestore => L.T("knowledge.history.actionRestore"),
        _ => L.T("knowledge.history.actionUpdate"),
    };

    /// <summary>
    /// Captures the article as it is now, so call it after Version, UpdatedAt and UpdatedBy have
    /// been set for the change being recorded.
    /// </summary>
    public static KbArticleVersion From(KbArticle article, string action) => new()
    {
        ArticleId = article.Id, Version = article.Version, Title = article.Title, Body = article.Body,
        Tags = article.Tags, NodeId = article.NodeId, ChangedAt = article.UpdatedAt, ChangedBy = article.UpdatedBy,
        Action = action,
    };
}

/// <summary>Image metadata. Bytes live in the blob store.</summary>
public sealed class KbImage
{
    /// <summary>
    /// 5 MiB, which is 5,242,880 bytes.
    /// </summary>
    public const int MaxBytes = 5 * 1024 * 1024;

    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string ArticleId { get; set; } = "";

    public string ClientId { get; set; } = "";

    public string FileName { get; set; } = "";

    public string ContentType { get; set; } = "";

    public long Size { get; set; }

    public string AddedAt { get; set; } = "";

    public string? AddedBy { get; set; }

    /// <summary>Per article cap so one runaway article cannot fill the blob store.</summary>
    public const int MaxPerArticle = 50;

    /// <summary>Signature check on the first bytes, the client claim is never trusted.</summary>
    public static string? DetectContentType(byte[] data)
    {
        // Twelve bytes cover the longest signature read below, the WebP tag at offsets 8 to 11, so
        // every index check stays in range.
        if (data == null || data.Length < 12)
        {
            return null;
        }

        if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G'
            && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
        {
            return "image/png";
        }

        if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return "image/jpeg";
        }

        if (data[0] == 'G' && data[1] == 'I' && data[2] == 'F' && data[3] == '8')
        {
            return "image/gif";
        }

        if (data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F'
            && data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P')
        {
            return "image/webp";
        }

        // Only two bytes are matched, so this check runs last to keep it from catching data
        // another format would match.
        if (data[0] == 'B' && data[1] == 'M')
        {
            return "image/bmp";
        }

        return null;
    }
}

/// <summary>Image bytes with their verified content type.</summary>
public sealed class KbImageData
{
    public byte[] Data { get; set; } = [];

    public string ContentType { get; set; } = "";
}
