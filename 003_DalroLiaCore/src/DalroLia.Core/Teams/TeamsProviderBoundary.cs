using System.Text.Json;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Teams;

/// <summary>
/// The signed-in user as Graph returns it.
/// </summary>
public sealed record GraphMe(string Id, string DisplayName, string UserPrincipalName);

/// <summary>
/// A 1:1 or group chat as Graph returns it.
/// </summary>
public sealed class GraphChatDto
{
    public string ExternalId { get; init; } = string.Empty;
    public string TopicOrTitle { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "oneOnOne" when the value is not set.
    /// </summary>
    public string ChatType { get; init; } = "oneOnOne"; // oneOnOne | group | meeting
    public IReadOnlyList<string> Participants { get; init; } = Array.Empty<string>();
    public DateTimeOffset? LastMessageAt { get; init; }
    public string? LastMessageSnippet { get; init; }
}

public sealed class GraphAttachmentDto
{
    public string ExternalId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// True for "hostedContents" - inline images Teams embedded in the HTML body
    /// rather than listing them as chatMessage attachments.
    /// </summary>
    public bool IsHostedContent { get; init; }
}

/// <summary>One user's reaction on one message, and whether that user is the synced account.</summary>
public sealed record GraphReactionDto(string Emoji, string UserId, bool IsMine);

public sealed class GraphChatMessageDto
{
    public string ExternalId { get; init; } = string.Empty;

    /// <summary>The sender's display name.</summary>
    public string FromDisplay { get; init; } = string.Empty;
    public string FromId { get; init; } = string.Empty;

    /// <summary>
    /// The raw HTML body exactly as Graph returned it. <see cref="BodyText"/> is a
    /// flattened render of this.
    /// </summary>
    public string? BodyHtml { get; init; }

    /// <summary>The visible text, already rendered out of the HTML.</summary>
    public string BodyText { get; init; } = string.Empty;
    public IReadOnlyList<GraphAttachmentDto> Attachments { get; init; } = Array.Empty<GraphAttachmentDto>();
    public DateTimeOffset SentAt { get; init; }
    public DateTimeOffset? LastModifiedAt { get; init; }
    public bool IsFromSelf { get; init; }
    /// <summary>
    /// A deleted message still arrives as a DTO and is flagged here rather than left out of the
    /// page.
    /// </summary>
    public bool IsDeleted { get; init; }
    /// <summary>
    /// Defaults to "message" when the value is not set.
    /// </summary>
    public string MessageType { get; init; } = "message"; // message | chatEvent | systemEventMessage

    /// <summary>The reactions on this message, one entry per user and emoji.</summary>
    public IReadOnlyList<GraphReactionDto> Reactions { get; init; } = Array.Empty<GraphReactionDto>();

    /// <summary>The message this one replies to. Null for a plain message.</summary>
    public TeamsQuote? Reply { get; init; }
}

/// <summary>
/// One page of a Graph list, plus where to ask for more.
/// </summary>
public sealed class GraphPage<T>
{
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();
    /// <summary>
    /// Null when there is no further page to request.
    /// </summary>
    public string? NextLink { get; init; }
}
