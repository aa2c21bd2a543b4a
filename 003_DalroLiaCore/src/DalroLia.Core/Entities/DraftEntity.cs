using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// An unsent outgoing message: the editor's
/// fields plus file attachments, saved locally so the editor can be closed and
/// reopened without losing anything. Discarding the draft deletes its row — the
/// draft is not mail.
/// </summary>
public sealed class DraftEntity
{
    /// <summary>
    /// A fresh id is assigned on construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Not nullable: a draft always carries an account id. Account is its navigation.
    /// </summary>
    public Guid AccountId { get; set; }
    public Account? Account { get; set; }

    /// <summary>Comma-separated To recipients.</summary>
    public string ToAddresses { get; set; } = string.Empty;

    /// <summary>
    /// Cc and Bcc may be null, while To defaults to an empty string.
    /// </summary>
    public string? CcAddresses { get; set; }
    public string? BccAddresses { get; set; }
    /// <summary>
    /// Defaults to empty, never null.
    /// </summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>Plain/Markdown body — what the editor shows.</summary>
    public string BodyText { get; set; } = string.Empty;

    /// <summary>Rich body HTML captured when the rich text editor is active.</summary>
    public string? BodyHtml { get; set; }

    /// <summary>JSON array of local file paths attached to the draft.</summary>
    public string AttachmentsJson { get; set; } = "[]";

    /// <summary>When replying/replying-all: the message being answered.</summary>
    public Guid? ReplyToThreadId { get; set; }

    /// <summary>
    /// When forwarding: the cached message whose attachments were carried over.
    /// </summary>
    public Guid? ForwardOfMessageId { get; set; }

    /// <summary>
    /// The thread being forwarded: carried
    /// rows are fetched server-verifiably from this thread when the draft opens,
    /// so forwarding survives restarts as long as the Sent copy is unchanged.
    /// </summary>
    public Guid? ForwardThreadId { get; set; }

    /// <summary>
    /// The synced Drafts/ copy's IMAP uid (decimal), cached by the last
    /// <c>DraftSyncAsync</c> run.
    /// </summary>
    public string? ServerUid { get; set; }

    /// <summary>
    /// Previously synced copies (decimal, comma-separated) whose removal could
    /// not be confirmed; a later sync removes them once the server no longer
    /// carries the copy (crash-safe replacement bookkeeping).
    /// </summary>
    public string? StaleServerUids { get; set; }

    /// <summary>
    /// Hash of the last content synced to Drafts (16 uppercase hex); the
    /// compare-and-swap base against other devices and manual Drafts edits.
    /// </summary>
    public string? ServerContentHash { get; set; }

    /// <summary>
    /// Both timestamps start at the construction time in UTC. UpdatedAt changes only when code sets
    /// it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
