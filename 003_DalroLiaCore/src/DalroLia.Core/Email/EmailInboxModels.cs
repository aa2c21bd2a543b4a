using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Row view-model for the available-threads list.</summary>
public sealed class ThreadListItem
{
    /// <summary>
    /// Parameterless form for object-initializer construction; all members keep their defaults.
    /// </summary>
    public ThreadListItem()
    {
    }

    /// <summary>Listenzeile aus den Listenmetadaten eines Threads (siehe <c>GetThreadListItemsAsync</c>).</summary>
    public ThreadListItem(
        Guid id,
        string subject,
        int messageCount,
        DateTimeOffset? lastMessageAt,
        bool hasUnread,
        bool followUpPending,
        bool offerAttentionOpen,
        bool sentFromOwnMailbox,
        string? sentFolder,
        IReadOnlyList<ThreadBubbleDto>? bubbles,
        ThreadSnooze? snooze,
        ThreadFollowUp? followUp,
        TeamListInfo? team,
        string? latestInboundDisplayName,
        string? toRecipients)
    {
        Id = id;
        Subject = subject;
        MessageCount = messageCount;
        LastMessageAt = lastMessageAt;
        // Only "any unread" is known here, so UnreadCount is 0 or 1, never the real number of
        // unread mails.
        IsSeen = !hasUnread;
        UnreadCount = hasUnread ? 1 : 0;
        // Outbound when the thread was sent from the own mailbox or has a sent folder, even if no
        // message reached that folder.
        HasOutbound = sentFromOwnMailbox || sentFolder is not null;
        // Null and empty bubble lists both mean no inbound mail.
        HasInbound = bubbles is { Count: > 0 };
        PreferredOutboundFolderKey = sentFolder;
        // The first bubble's text becomes the snippet; no bubbles gives an empty snippet.
        Snippet = bubbles?.FirstOrDefault()?.Text ?? string.Empty;
        SnoozedUntil = snooze?.WakeAt;
        // A follow-up that exists but is not pending is dropped, so FollowUpUntil stays null.
        FollowUpUntil = followUpPending ? followUp?.Until : null;
        TeamBadge = team?.Badge ?? string.Empty;
        // No team info leaves TeamState at the enum's default value.
        TeamState = team?.Status ?? default;
        TeamAssigneeAddress = team?.AssigneeAddress ?? string.Empty;
        LastSender = latestInboundDisplayName ?? string.Empty;
        ParticipantsPreview = toRecipients ?? string.Empty;
    }

    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public string AccountLabel { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string ParticipantsPreview { get; set; } = string.Empty;
    /// <summary>WHO / WIR / WER etc. from <c>InboxThread.TeamStatus</c>; empty when nothing is assigned.</summary>
    public string TeamBadge { get; set; } = string.Empty;
    /// <summary>Person a PLS mail is addressed from — so the assignee stays visible on the row. Empty otherwise.</summary>
    public string TeamAssigneeAddress { get; set; } = string.Empty;
    public string Snippet { get; set; } = string.Empty;
    public string LastSender { get; set; } = string.Empty;
    public DateTimeOffset? LastMessageAt { get; set; }
    /// <summary>
    /// Local time with day and month but no year, e.g. "03.07. 14:05"; empty when there is no last
    /// message.
    /// </summary>
    public string LastMessageLabel => LastMessageAt?.ToLocalTime().ToString("dd.MM. HH:mm") ?? string.Empty;
    public int UnreadCount { get; set; }
    public int MessageCount { get; set; }
    public bool HasAttachments { get; set; }
    public bool IsNewsletter { get; set; }
    /// <summary>
    /// At exactly the wake time IsSnoozedAt is false and IsWoken is true, so a thread is never both
    /// at once.
    /// </summary>
    public DateTimeOffset? SnoozedUntil { get; set; }

    /// <summary>Kept out of the inbox until this moment; null means not snoozed.</summary>
    public bool IsSnoozedAt(DateTimeOffset now) => SnoozedUntil is { } until && until > now;

    /// <summary>A snoozed thread whose date has come and gone.</summary>
    public bool IsWoken(DateTimeOffset now) =>
        SnoozedUntil is { } until && until <= now;

    /// <summary>Follow-up date for this thread; null means no follow-up is set.</summary>
    public DateTimeOffset? FollowUpUntil { get; set; }

    /// <summary>True once the follow-up date has been reached.</summary>
    public bool IsFollowUpDue(DateTimeOffset now) =>
        FollowUpUntil is { } until && until <= now;
    /// <summary>Muted for everyone: no inbox placement and no owner notifications.</summary>
    public bool IsBlocked { get; set; }

    /// <summary>Marketing mail grouped by sender domain.</summary>
    public bool IsNewsletterBundle { get; set; }
    public int NewsletterCount { get; set; }

    public TeamStatus TeamState { get; set; }

    /// <summary>Short badge text for the list row (empty when not a newsletter).</summary>
    public string NewsletterBadge => IsNewsletter ? "Newsletter" : string.Empty;
    public bool HasInbound { get; set; }
    public bool HasOutbound { get; set; }
    /// <summary>Unsent local reply draft (dashed border in the list).</summary>
    public bool IsDraft { get; set; }
    /// <summary>Follow-up reminder — shown as a flag icon like newsletters.</summary>
    public bool IsFlagged { get; set; }

    /// <summary>
    /// IMAP folder this row lives in — what breadcrumbs sort by. Null when the row has no
    /// folder membership yet.
    /// </summary>
    public string? FolderKey { get; set; }

    /// <summary>All mails of the thread are read.</summary>
    public bool IsSeen { get; set; }

    /// <summary>Provider category labels as a JSON array (see <see cref="ThreadEntity.Labels"/>).</summary>
    public string Labels { get; set; } = string.Empty;

    /// <summary>Server folder number of the thread (0 inbox, 1 sent, 2 archive, 3 spam, 4 trash).</summary>
    public int ProviderFolderId { get; set; }

    /// <summary>Short folder tag for the row (Posteingang, Gesendet, …).</summary>
    public string QuickTag { get; set; } = string.Empty;

    public MailListFolderKind ListFolderKind { get; set; }
    public string ListFolderDisplayLabel { get; set; } = string.Empty;
    public string? ListOriginFolderFilterKey { get; set; }
    public MailListFolderKind ListOriginKind { get; set; }

    /// <summary>Folder key where replies in this thread are filed.</summary>
    public string? PreferredOutboundFolderKey { get; set; }
}

/// <summary>One message inside the selected thread viewer.</summary>
public sealed class MessageViewModel
{
    public Guid Id { get; set; }
    public MessageDirection Direction { get; set; }
    public string FromDisplay { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string ToAddresses { get; set; } = string.Empty;
    public string? CcAddresses { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyText { get; set; } = string.Empty;
    public string? BodyHtml { get; set; }
    public DateTimeOffset SentAt { get; set; }
    public bool HasAttachments { get; set; }

    /// <summary>This mail is marketing — drives the visible newsletter marking (badge + header
    /// card) and the unsubscribe button.</summary>
    public bool IsNewsletter { get; set; }

    /// <summary>This mail carries a usable <c>List-Unsubscribe</c> action — drives the
    /// unsubscribe button in the header card.</summary>
    public bool CanUnsubscribe { get; set; }

    /// <summary>The parsed <c>List-Unsubscribe</c> / <c>List-Unsubscribe-Post</c> action behind
    /// <see cref="CanUnsubscribe"/>. Null when absent or unusable.</summary>
    public ListUnsubscribeInfo? UnsubscribeInfo { get; set; }
    /// <summary>Follow-up reminder — shown as a small flag on the bubble head.</summary>
    public bool IsFlagged { get; set; }
    public IReadOnlyList<AttachmentViewModel> Attachments { get; set; } = Array.Empty<AttachmentViewModel>();
    /// <summary>False during the fast header pass; body arrives after a second IMAP pass.</summary>
    public bool BodyLoaded { get; set; } = true;
    /// <summary>
    /// Defaults to read, so messages built without seen state do not show as unread.
    /// </summary>
    public bool IsSeen { get; set; } = true;
}

public sealed class AttachmentViewModel
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Mime { get; set; } = string.Empty;
    public long Size { get; set; }
    public string? LocalPath { get; set; }
    /// <summary>
    /// Kind and SizeLabel are recomputed on every read from Mime, FileName and Size.
    /// </summary>
    public AttachmentKind Kind => MailAttachments.Classify(Mime, FileName);
    public string SizeLabel => MailAttachments.FormatSize(Size);
    /// <summary>
    /// Checks the file system on every read, so a deleted cache file turns this false without any
    /// update.
    /// </summary>
    public bool IsCached => !string.IsNullOrWhiteSpace(LocalPath) && File.Exists(LocalPath);
}

/// <summary>Selected thread metadata plus its messages (oldest first).</summary>
public sealed class ThreadDetail
{
    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public string Subject { get; set; } = string.Empty;
    /// <summary>
    /// An empty JSON array by default, so parsing never meets an empty string.
    /// </summary>
    public string ParticipantsJson { get; set; } = "[]";
    public string Labels { get; set; } = string.Empty;
    /// <summary>Marketing grouped into its own thread: visible marking on every bubble and the
    /// unsubscribe button (see <see cref="MessageViewModel.IsNewsletter"/>).</summary>
    public bool IsNewsletter { get; set; }

    /// <summary>The newest mail of this thread carrying a usable unsubscribe action — the one
    /// the header button fires for. Null when the thread has no such mail.</summary>
    public Guid? UnsubscribeMessageId { get; set; }
    public IReadOnlyList<MessageViewModel> Messages { get; set; } = Array.Empty<MessageViewModel>();
}

/// <summary>Per-sync mode + counters for the status bar.</summary>
public sealed class SyncResult
{
    public SyncResult()
    {
    }

    /// <summary>Result of a delta sync: the earliest new mail of the run and how many new mails carry attachments.</summary>
    public SyncResult(DateTimeOffset? earliestNewMail, int newWithAttachments)
    {
        EarliestNewMail = earliestNewMail;
        NewWithAttachments = newWithAttachments;
    }

    /// <summary>
    /// Get-only; only the two-argument constructor sets these, and the parameterless one leaves
    /// null and 0.
    /// </summary>
    public DateTimeOffset? EarliestNewMail { get; }
    public int NewWithAttachments { get; }

    public string Mode { get; set; } = string.Empty;
    public int ThreadsTouched { get; set; }
    public int MessagesAdded { get; set; }
    public string? Warning { get; set; }

    /// <summary>Set when the check died outright and nothing was fetched — as opposed to
    /// <see cref="Warning"/>, which a check that still added mail can carry.</summary>
    public string? Error { get; set; }

    /// <summary>
    /// Only Error marks a failure; a Warning alone leaves the run counted as successful.
    /// </summary>
    public bool Failed => Error is not null;
}

/// <summary>Result of an ad-hoc account connection test (no account row required).</summary>
public sealed class EmailConnectionTestResult
{
    public bool Ok { get; init; }
    public string Mode { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string? Detail { get; init; }
}

/// <summary>One row in the collapsible inbox sidebar tree.</summary>
public sealed class InboxTreeNode
{
    public InboxTreeNodeKind Kind { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public Guid? AccountId { get; init; }
    public string? FolderKey { get; init; }
    public Guid? ThreadId { get; init; }
    public ThreadListItem? Thread { get; init; }
    public int UnreadCount { get; init; }
    public IReadOnlyList<InboxTreeNode> Children { get; init; } = Array.Empty<InboxTreeNode>();
    /// <summary>
    /// Set apart from Children, so it need not equal Children.Count.
    /// </summary>
    public int ChildCount { get; init; }

    /// <summary>
    /// With a subtitle the row reads e.g. "Inbox · 3 unread"; a blank subtitle shows the title
    /// alone.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Subtitle) ? Title : $"{Title} · {Subtitle}";
}
