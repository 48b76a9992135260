/*
 * Immutable records that carry chat data: an image upload with its thumbnail and size, a stored
 * image with its content type, a deleted message with its times, and a per-user conversation
 * summary with an unread count.
 */
namespace RDPConnManager.Models;

public sealed record MessageImageUpload(
    byte[] Data,
    byte[] Thumb,
    int Width,
    int Height,
    string? FileName = null);

public sealed record MessageImageData(
    string Id,
    string ContentType,
    byte[] Data);

/// <summary>
/// ChatId and ChatName default to null, so these two fields can be left out when a message is
/// created.
/// </summary>
public sealed record TrashedMessage(
    string Id,
    string OtherUserId,
    string OtherLogin,
    string OtherName,
    bool Mine,
    string Body,
    string SentAt,
    string DeletedAt,
    string? ChatId = null,
    string? ChatName = null);

public sealed record Conversation(
    string UserId,
    string Login,
    string Name,
    string Position,
    string LastBody,
    string LastAt,
    bool LastMine,
    int Unread);
