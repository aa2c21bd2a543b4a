namespace DalroLia.Core.Email;

/// <summary>One attachment of a new message.</summary>
public sealed class ComposeAttachment
{
    /// <summary>
    /// Name shown for the attachment; it is not derived from LocalPath.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Fallback type for attachments whose content type is unknown.
    /// </summary>
    public string Mime { get; set; } = "application/octet-stream";
    public string LocalPath { get; set; } = string.Empty;
    /// <summary>Byte size when known (import or draft reload); 0 when unknown.</summary>
    public long Size { get; set; }

    /// <summary>Set for an inline image embedded with <c>cid:</c> in the body (signature
    /// images). Sent as an inline MIME part instead of a regular attachment.</summary>
    public string? ContentId { get; set; }
    /// <summary>
    /// A whitespace-only ContentId counts as not inline, so the part goes out as a regular
    /// attachment.
    /// </summary>
    public bool IsInline => !string.IsNullOrWhiteSpace(ContentId);
}

/// <summary>Everything send needs for one mail. A reply carries <c>ReplyToThreadId</c>; a
/// forward carries <c>ForwardOfMessageId</c>; a fresh mail carries neither.</summary>
public sealed class ComposeMessageRequest
{
    /// <summary>
    /// Account the mail is sent from; its credentials and Sent folder apply.
    /// </summary>
    public Guid AccountId { get; set; }
    public string To { get; set; } = string.Empty;
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyText { get; set; } = string.Empty;

    /// <summary>The editor's rich HTML body. When set it becomes the message's HTML alternative
    /// (with the plain text solely as a downgrade path), so fonts, lists and formatting survive;
    /// <c>BodyText</c> stays the plain rendering.</summary>
    public string? BodyHtml { get; set; }

    /// <summary>Sets the standard <c>Auto-Submitted: auto-replied</c> header.</summary>
    public bool AutoSubmitted { get; set; }

    /// <summary>When set, the outgoing message joins that thread instead of starting a new one,
    /// and gets <c>In-Reply-To</c> / <c>References</c> from its newest message.</summary>
    public Guid? ReplyToThreadId { get; set; }

    /// <summary>When set (a forward entry), resolves which local message the forward came from so
    /// its attachments can be carried along. Forwards open their own thread, so the thread cannot
    /// be used for this.</summary>
    public Guid? ForwardOfMessageId { get; set; }

    /// <summary>Attachments the user added explicitly.</summary>
    public IReadOnlyList<ComposeAttachment> Attachments { get; set; } = Array.Empty<ComposeAttachment>();

    /// <summary>Do not store a Sent entry — the caller copies the MIME to a folder instead.</summary>
    public bool SkipSentCopy { get; set; }
}
