using System;
using System.Collections.Generic;

namespace DalroLia.Core.Entities;

/// <summary>
/// One conversation of one account, holding its messages plus cached summary values (unread count,
/// preview, folder) kept beside them.
/// </summary>
public sealed class ThreadEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Channel { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string SubjectOrTitle { get; set; } = string.Empty;
    /// <summary>JSON array of participant display strings.</summary>
    public string ParticipantsJson { get; set; } = "[]";
    /// <summary>
    /// Nullable; null when no message time is recorded.
    /// </summary>
    public DateTimeOffset? LastMessageAt { get; set; }
    /// <summary>
    /// Maintained unread count: equals the
    /// number of inbound messages with <c>IsSeen == false</c>.
    /// </summary>
    public int UnreadCount { get; set; }
    /// <summary>
    /// True for mail-channel threads located in the newsletter folder (own archive
    /// of archivable bulk mail). Sticky while in
    /// that folder — a user's manual archive/folder-back overrides server changes.
    /// </summary>
    public bool IsNewsletter { get; set; }

    /// <summary>
    /// Provider category labels (Outlook) as a JSON array, e.g.
    /// <c>["Wichtig","Rechnungen"]</c>.
    /// </summary>
    public string? Labels { get; set; }

    /// <summary>Stored one-line preview of the newest message; null means derive it from the body.</summary>
    public string? LastMessagePreview { get; set; }

    /// <summary>
    /// Defaults to false until set.
    /// </summary>
    public bool HasAttachments { get; set; }

    /// <summary>Server folder of the thread: 0 inbox, 1 sent, 2 archive, 3 spam, 4 trash.</summary>
    public int ProviderFolder { get; set; }
    /// <summary>
    /// Not nullable: every thread belongs to one account. Account is its navigation.
    /// </summary>
    public Guid AccountId { get; set; }
    public Account? Account { get; set; }
    /// <summary>
    /// Created on construction, so it is never null on a new instance.
    /// </summary>
    public ICollection<MessageEntity> Messages { get; set; } = new List<MessageEntity>();
}
