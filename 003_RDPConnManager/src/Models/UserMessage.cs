namespace RDPConnManager.Models;

/// <summary>
/// A direct or group-chat message. For a group message <see cref="ChatId"/> is set and
/// <see cref="ToUserId"/> carries the chat id too.
/// </summary>
public sealed class UserMessage
{
    /// <summary>The reactions a user may put on a message, in display order.</summary>
    public static readonly string[] AllowedReactions = ["👍", "❤️", "😂", "😮", "😢", "🙏"];

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FromUserId { get; set; } = "";
    /// <summary>The sender's name and login, filled in by the server for group messages.</summary>
    public string? FromName { get; set; }
    public string? FromLogin { get; set; }
    public string ToUserId { get; set; } = "";
    public string? ChatId { get; set; }
    public string Body { get; set; } = "";
    public string SentAt { get; set; } = "";
    public string? ReadAt { get; set; }
    /// <summary>When the reading user moved the message to the trash.</summary>
    public string? DeletedAt { get; set; }
    /// <summary>One of <see cref="GroupChatMessageKinds"/>.</summary>
    public int Kind { get; set; }
    /// <summary>JSON map of user id to that user's one reaction; null when there are none.</summary>
    public string? Reactions { get; set; }
    public MessageImage? Image { get; set; }

    public bool IsSystem => Kind == GroupChatMessageKinds.System;
}

/// <summary>The stored facts of a message's picture, without its bytes.</summary>
public sealed record MessageImage(string Id, string? ContentType, long Size, int Width, int Height, string? FileName)
{
    /// <summary>The picture type read from the first bytes, or null when it is none of PNG, JPEG, GIF, WebP, BMP.</summary>
    public static string? Detect(byte[]? data)
    {
        if (data is null) return null;
        ReadOnlySpan<byte> d = data;
        if (d.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A])) return "image/png";
        if (d.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (d.StartsWith("GIF87a"u8) || d.StartsWith("GIF89a"u8)) return "image/gif";
        if (d.Length >= 12 && d.StartsWith("RIFF"u8) && d[8..12].SequenceEqual("WEBP"u8)) return "image/webp";
        if (d.StartsWith("BM"u8)) return "image/bmp";
        return null;
    }

    /// <summary>The file extension for a picture type, ".png" for an unknown one.</summary>
    public static string Extension(string? contentType) => contentType switch
    {
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        "image/bmp" => ".bmp",
        _ => ".png",
    };
}

/// <summary>Unread direct messages: how many, and the newest of them.</summary>
public sealed record UnreadSummary(int Count, List<UserMessage> Latest);
