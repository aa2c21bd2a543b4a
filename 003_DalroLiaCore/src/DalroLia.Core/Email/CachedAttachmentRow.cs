using System;
using DalroLia.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace DalroLia.Core.Email;

/// <summary>
/// One row of the attachment overview:
/// one cached attachment with its message context. Read-only view model — the
/// row's mail still lives in the cache, the entity is never touched.
/// </summary>
public sealed class CachedAttachmentRow
{
    /// <summary>
    /// The ids and the other values are copies taken at query time. The row keeps no reference to
    /// the attachment or message entity.
    /// </summary>
    public Guid AttachmentId { get; init; }
    public Guid MessageId { get; init; }
    public Guid ThreadId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Mime { get; init; } = string.Empty;
    public long Size { get; init; }

    /// <summary>Local cache path or blob reference of the attachment.</summary>
    public string? LocalPath { get; init; }

    public string Subject { get; init; } = string.Empty;
    public string FromDisplay { get; init; } = string.Empty;
    public DateTimeOffset SentAt { get; init; }

    /// <summary>
    /// Computed on every read from Mime and FileName and never stored. Both are init-only, so the
    /// result cannot change for a given row.
    /// </summary>
    public AttachmentKind Kind => MailAttachments.Classify(Mime, FileName);
}
