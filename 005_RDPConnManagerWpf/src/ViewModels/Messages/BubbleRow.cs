using System.Windows;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>A bubble in the current channel: <see cref="ChatMessage"/> for chat history,
/// <see cref="UserMessage"/> for direct messages. Identity is <see cref="Id"/> on both sides.</summary>
public sealed class BubbleRow
{
    private IReadOnlyList<ReactionOption>? _options;

    private string? _signature;

    public required string Id { get; init; }

    public string Login { get; init; } = "";

    public string Name { get; init; } = "";

    public required string Body { get; init; }

    public bool Mine { get; init; }

    public DateTime SentAt { get; init; }

    public string TimeToolTip { get; init; } = "";

    public IReadOnlyList<ReactionChip> Reactions { get; init; } = [];

    /// <summary>Every emoji the user may react with, in display order, with own reactions marked.</summary>
    public IReadOnlyList<ReactionOption> ReactionOptions => _options ??=
        [.. UserMessage.AllowedReactions.Select(e => new ReactionOption(this, e, e == MyReaction))];

    /// <summary>
    /// A single reaction shows no number; only counts above one get text, formatted invariantly so
    /// digits never vary by culture.
    /// </summary>
    public string? ReactionCountText => ReactionCount > 1
        ? ReactionCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : null;

    public bool CanReact => !Pending;

    public BubblePosition Position { get; init; }

    public CornerRadius Corners { get; init; }

    public bool ShowAvatar { get; init; }

    public bool GroupStart { get; init; }

    public string? SenderLabel { get; init; }

    public bool HasSenderLabel => SenderLabel is not null;

    public bool IsEmojiOnly { get; init; }

    public SendState State { get; init; }

    /// <summary>
    /// Anything not yet Sent, including Failed, counts as pending and blocks reacting.
    /// </summary>
    public bool Pending => State is not SendState.Sent;

    public bool Failed => State is SendState.Failed;

    public int ReactionCount { get; init; }

    public string? MyReaction { get; init; }

    public string? ReactionsToolTip { get; init; }

    public bool HasReactions => ReactionCount > 0;

    /// <summary>The picture this bubble shows, or null for a text bubble.</summary>
    public ChatImageItem? Image { get; init; }

    public bool HasImage => Image is not null;

    /// <summary>
    /// An empty body with an image gives an image-only bubble; an empty body without one shows
    /// neither.
    /// </summary>
    public bool HasText => Body.Length > 0;

    /// <summary>An image with no body around it: the picture is the whole message, so it alone
    /// decides the bubble's width.</summary>
    public bool IsImageOnly => Image is not null && Body.Length == 0;

    /// <summary>Fade in on first insert (new messages); false on the initial history load.</summary>
    public bool Animate { get; set; }

    // Rebuilding the collection on every regroup forced WrapPanel to re-measure each pill; with
    // word-wrapped bodies that cascaded into multi-second stalls per message.
    public string Signature => _signature ??= string.Join("|",
        Id, Position, State, ShowAvatar, GroupStart, MyReaction, ReactionsToolTip, Name,
        Image?.Meta.Id, TimeToolTip, SenderLabel);
}
