/*
 * Entity for one cached message, mail or chat, that belongs to a thread. It stores headers,
 * bodies, read/flag state, folder placement, attachments and AI suggestions.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.Core.Entities;

/// <summary>One cached message of a thread (mail or chat).</summary>
public sealed class MessageEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ThreadId { get; set; }
    public ThreadEntity? Thread { get; set; }
    /// <summary>
    /// The attachment catalog and the blocked-sender queries match this against the literal
    /// "email".
    /// </summary>
    public string Channel { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    /// <summary>
    /// When a sender is blocked, only messages with direction In are moved to the blocked folder.
    /// </summary>
    public MessageDirection Direction { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string FromDisplay { get; set; } = string.Empty;
    /// <summary>
    /// The blocked-sender code compares this only through Canonical, never in its raw form.
    /// </summary>
    public string FromAddress { get; set; } = string.Empty;
    public string ToAddresses { get; set; } = string.Empty;
    public string? CcAddresses { get; set; }
    public string? BccAddresses { get; set; }
    public string? InReplyTo { get; set; }
    public string? ReferencesHeader { get; set; }
    public string BodyText { get; set; } = string.Empty;
    public string? BodyHtml { get; set; }
    /// <summary>False while only the header has been fetched.</summary>
    public bool BodyLoaded { get; set; } = true;
    /// <summary>
    /// Sort key for the attachment overview, newest first.
    /// </summary>
    public DateTimeOffset SentAt { get; set; }
    public bool HasAttachments { get; set; }
    /// <summary>
    /// Defaults to true, so a message counts as read unless something sets it to false. The
    /// thread's UnreadCount tracks inbound messages whose value is false.
    /// </summary>
    public bool IsSeen { get; set; } = true;
    public string? ListUnsubscribeHeader { get; set; }
    public string? ListUnsubscribePostHeader { get; set; }
    public bool IsNewsletter { get; set; }
    public string? ImapUid { get; set; }
    public bool IsFlagged { get; set; }
    /// <summary>An inbound offer/request whose follow-up the user has dealt with.</summary>
    public bool IsOfferAttentionHandled { get; set; }
    /// <summary>Local folder key (null = inbox).</summary>
    public string? FolderKey { get; set; }
    public string? ImapFolder { get; set; }
    public string? TeamsMetaJson { get; set; }
    public ICollection<Attachment> Attachments { get; set; } = new List<Attachment>();
    public ICollection<AiSuggestion> AiSuggestions { get; set; } = new List<AiSuggestion>();
}
