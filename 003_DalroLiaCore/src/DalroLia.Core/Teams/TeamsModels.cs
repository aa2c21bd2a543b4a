using DalroLia.Core.Entities;

namespace DalroLia.Core.Teams;

// ---------------------------------------------------------------------------
// View models - everything the Teams view and the overview card touch. They hold
// Entities types on purpose: wrapping enums like MessageDirection in copies would
// buy nothing.
// ---------------------------------------------------------------------------

/// <summary>
/// Machine-wide account record. The <see cref="Label"/> is built from
/// <see cref="Address"/> as well as the display name, so two accounts with the same
/// display name stay distinguishable.
/// </summary>
public sealed record TeamsM365Account(
    Guid MailAccountId,
    string Address,
    string DisplayName)
{
    /// <summary>"Display Name · address" - never just the display name.</summary>
    public string Label => string.Equals(DisplayName, Address, StringComparison.OrdinalIgnoreCase)
        ? Address
        : $"{DisplayName} · {Address}";
}

/// <summary>One sidebar row - a CachedTeamsChat plus the small amount the row shows.</summary>
public sealed class TeamsChatListItem
{
    public Guid Id { get; init; }
    public Guid AccountId { get; init; }
    public string AccountLabel { get; init; } = string.Empty;
    public string ExternalId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string ParticipantsPreview { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "Chat" rather than empty, so a row built without a kind still shows a label.
    /// </summary>
    public string ChatKindLabel { get; init; } = "Chat";
    public DateTimeOffset? LastMessageAt { get; init; }
    /// <summary>
    /// Shows local time with day and month but no year, so 14:05 on 3 March reads "03.03. 14:05".
    /// It is empty when no message time is known. Because it derives from LastMessageAt,
    /// SameContentAs covers it through that field.
    /// </summary>
    public string LastMessageLabel => LastMessageAt is { } t
        ? t.ToLocalTime().ToString("dd.MM. HH:mm")
        : string.Empty;
    public string Snippet { get; init; } = string.Empty;
    public int UnreadCount { get; init; }
    /// <summary>
    /// Any new field the row shows must also be added to SameContentAs. Otherwise a reload that
    /// changes only that field keeps the old row. ExternalId is not part of that comparison.
    /// </summary>
    public int MessageCount { get; init; }

    /// <summary>
    /// True when this row shows the same thing as <paramref name="other"/> - lets the
    /// sidebar replace just the rows that actually changed instead of the whole
    /// collection when the chat list is reloaded.
    /// </summary>
    public bool SameContentAs(TeamsChatListItem other)
        => Id == other.Id && AccountId == other.AccountId && AccountLabel == other.AccountLabel
            && Title == other.Title && ParticipantsPreview == other.ParticipantsPreview
            && ChatKindLabel == other.ChatKindLabel && LastMessageAt == other.LastMessageAt
            && Snippet == other.Snippet && UnreadCount == other.UnreadCount && MessageCount == other.MessageCount;
}

public sealed class TeamsAttachmentViewModel
{
    public Guid Id { get; init; }
    public string FileName { get; init; } = string.Empty;
    public long Size { get; init; }

    /// <summary>
    /// Local file when fetched or sent. Null until the attachment has been
    /// downloaded.
    /// </summary>
    public string? LocalPath { get; init; }
    /// <summary>
    /// An empty path counts as not cached, the same as null.
    /// </summary>
    public bool IsCached => !string.IsNullOrEmpty(LocalPath);
}

/// <summary>
/// The reply header above a message - sender plus a short preview of what was
/// replied to. Stored as structured fields rather than HTML.
/// </summary>
public sealed record TeamsQuote(
    string MessageExternalId,
    string Sender,
    string Preview);

/// <summary>
/// One aggregated emoji for a message. <see cref="Count"/> is how many users used
/// this emoji and <see cref="Mine"/> whether the calling account is among them.
/// </summary>
public sealed record TeamsReaction(string Emoji, int Count, bool Mine);

/// <summary>
/// The Teams-only fields of one message, stored as JSON in
/// <c>CachedTeamsMessage.MetaJson</c>.
///
/// Why JSON and not columns: reactions and a reply quote are ragged and never
/// queried or filtered on, so one nullable TEXT column holds them.
/// </summary>
public sealed class TeamsMessageMeta
{
    public TeamsQuote? Reply { get; set; }
    public List<TeamsReaction> Reactions { get; set; } = [];
    /// <summary>
    /// Serialize keys off this, so a message with no reply and no reactions stores null instead of
    /// a JSON object.
    /// </summary>
    public bool IsEmpty => Reply is null && Reactions.Count == 0;

    public static TeamsMessageMeta Parse(string? json)
    {
        // Null, empty and whitespace-only input all give an empty meta, so Parse never returns
        // null.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new TeamsMessageMeta();
        }
        // Deserialize yields null for the JSON literal "null", hence the fallback. Only
        // JsonException is caught, so any other exception still propagates.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<TeamsMessageMeta>(json)
                ?? new TeamsMessageMeta();
        }
        catch (System.Text.Json.JsonException)
        {
            // A malformed blob must never take a chat view down with it - fall back to
            // no meta rather than an exception.
            return new TeamsMessageMeta();
        }
    }

    /// <summary>
    /// The read-only IsEmpty property is written into the JSON too, and is ignored when read back.
    /// </summary>
    public string? Serialize() => IsEmpty ? null : System.Text.Json.JsonSerializer.Serialize(this);

    /// <summary>
    /// Enumerates reactions once, into a list. Returns null when reply is null and the list is
    /// empty, so the stored column stays null.
    /// </summary>
    public static string? Build(TeamsQuote? reply, IEnumerable<TeamsReaction> reactions)
        => new TeamsMessageMeta
           {
               Reply = reply,
               Reactions = reactions.ToList(),
           }.Serialize();
}

public sealed class TeamsMessageViewModel
{
    public Guid Id { get; init; }
    /// <summary>
    /// An empty id, or one starting with "local-", blocks CanReact. The "local-" prefix also blocks
    /// CanModify, which additionally needs Direction Out.
    /// </summary>
    public string ExternalId { get; init; } = string.Empty;
    public MessageDirection Direction { get; init; }
    public string FromDisplay { get; init; } = string.Empty;
    public string BodyText { get; init; } = string.Empty;
    public DateTimeOffset SentAt { get; init; }
    public IReadOnlyList<TeamsAttachmentViewModel> Attachments { get; init; } = Array.Empty<TeamsAttachmentViewModel>();
    /// <summary>
    /// This is the aggregated form with one entry per emoji, unlike GraphChatMessageDto.Reactions,
    /// which has one entry per user and emoji.
    /// </summary>
    public IReadOnlyList<TeamsReaction> Reactions { get; init; } = Array.Empty<TeamsReaction>();
    public TeamsQuote? Reply { get; init; }

    /// <summary>
    /// True when reactions may be toggled on this message. Local echoes have ids
    /// that look like <c>local-{guid}</c>.
    /// </summary>
    public bool CanReact => !ExternalId.StartsWith("local-", StringComparison.Ordinal) && ExternalId.Length > 0;

    /// <summary>True when the signed-in account sent this message and may edit or delete it.</summary>
    public bool CanModify => Direction == MessageDirection.Out
        && !ExternalId.StartsWith("local-", StringComparison.Ordinal);

    /// <summary>The message this one is a reply to, when known.</summary>
    public Guid? ReplyTargetId { get; init; }
}

public sealed class TeamsChatDetail
{
    public Guid Id { get; init; }
    public Guid AccountId { get; init; }
    public string ExternalId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON array, so the value is valid JSON even when no participants were
    /// set.
    /// </summary>
    public string ParticipantsJson { get; init; } = "[]";
    public string ChatKindLabel { get; init; } = "Chat";
    public IReadOnlyList<TeamsMessageViewModel> Messages { get; init; } = Array.Empty<TeamsMessageViewModel>();
}

/// <summary>The overview card's one-line state.</summary>
public sealed class TeamsSyncStatus
{
    public DateTimeOffset? LastSyncAt { get; init; }

    /// <summary>The accounts included in the sync.</summary>
    public IReadOnlyList<TeamsM365Account> Accounts { get; init; } = Array.Empty<TeamsM365Account>();
    /// <summary>
    /// Derived from Accounts, so it cannot disagree with the list.
    /// </summary>
    public int AccountCount => Accounts.Count;
    public int ChatCount { get; init; }

    /// <summary>Accounts that could not sync and the reason - surfaced instead of silently
    /// skipping them.</summary>
    public IReadOnlyList<TeamsAccountIssue> Issues { get; init; } = Array.Empty<TeamsAccountIssue>();
}

/// <summary>
/// An account that cannot sync - surfaced instead of silently skipping it.
///
/// Carries the typed <see cref="Failure"/> rather than prose, because the reason an
/// account cannot sync is also what decides what happens next. <see cref="Message"/>
/// stays the human text to show.
/// </summary>
public sealed class TeamsAccountIssue
{
    public string Address { get; init; } = string.Empty;
    public GraphAuthFailure Failure { get; init; }

    /// <summary>Scopes still outstanding, empty when none are.</summary>
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// A message that arrived after the reader's own account last looked at the chat:
/// who wrote and a preview of what they said.
/// </summary>
public sealed class TeamsNewMessage
{
    public Guid ChatId { get; init; }
    public Guid AccountId { get; init; }
    public string ChatTitle { get; init; } = string.Empty;
    public string From { get; init; } = string.Empty;
    public string Snippet { get; init; } = string.Empty;
}

public sealed class TeamsSyncResult
{
    public int ChatsTouched { get; init; }
    public int MessagesAdded { get; init; }
    public int MessagesUpdated { get; init; }
    public int MessagesRemoved { get; init; }
    public IReadOnlyList<TeamsAccountIssue> Issues { get; init; } = Array.Empty<TeamsAccountIssue>();

    /// <summary>
    /// Incoming messages new since the last read of a chat (or arrived in a brand-new
    /// chat).
    /// </summary>
    public IReadOnlyList<TeamsNewMessage> NewIncoming { get; init; } = Array.Empty<TeamsNewMessage>();
    public string Message { get; init; } = string.Empty;
}

public sealed class TeamsSendResult
{
    public Guid MessageId { get; init; }
    public string ExternalId { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// FileName of every attachment that could not be uploaded. The message itself
    /// was sent, so the caller must surface these rather than report a clean success.
    /// </summary>
    public IReadOnlyList<string> SkippedAttachments { get; init; } = Array.Empty<string>();

    /// <summary>Non-null when the send went through but an attachment upload failed - the
    /// typed reason, so a caller can react.</summary>
    public TeamsAccountIssue? AttachmentIssue { get; init; }
}

/// <summary>A file staged for upload. FileName is what Teams shows; LocalPath is where the bytes come from.</summary>
public sealed class TeamsLocalAttachment
{
    public string FileName { get; init; } = string.Empty;
    public string LocalPath { get; init; } = string.Empty;
}

/// <summary>
/// Input to creating a chat - the members, an optional topic and an optional first
/// message.
/// </summary>
public sealed class TeamsNewChatRequest
{
    public Guid AccountId { get; init; }
    public IReadOnlyList<string> MemberAddresses { get; init; } = Array.Empty<string>();
    public string? Topic { get; init; }
    public string? FirstMessage { get; init; }
}
