/*
 * Builds the email views an inbox UI reads from the local store, and pulls remote mail pages into
 * that store. The public read methods (thread list, account and folder tree, thread detail) each
 * open a fresh context from the factory, query without tracking, and shape the rows into list
 * items, tree nodes or detail view models. The tree reuses the thread list, so folder placement is
 * worked out once per call. The sync path fetches pages from the transport (Gmail or the delta
 * API), trims the very first page, fills in missing folder metadata, maps and persists each page,
 * and saves the new delta link only after the last page. SyncAccountAsync holds a per-account
 * semaphore for the whole call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// MS365 read → thread store → inbox ViewModel sync.
/// </summary>
public sealed partial class EmailInboxService : IEmailInboxService
{
    /// <summary>
    /// Every method creates its own context from this factory and disposes it with await using, so
    /// no context outlives one call or is shared between concurrent calls.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IEmailCredentialStore _credentials;
    /// <summary>
    /// Character budget passed to EmailSnippetBuilder as its source argument when a thread has no
    /// stored preview and the snippet must be rebuilt from the newest message body.
    /// </summary>
    private const int SnippetSourceLength = 600;
    private readonly IEmailSyncTransport _syncTransport;
    /// <summary>
    /// Directory handed to EmailSyncPersistence for each persisted page; when the constructor gets
    /// null it falls back to AppDataPaths.GetAttachmentCacheRoot().
    /// </summary>
    private readonly string _attachmentRoot;

    /// <summary>First sync window / default page size.</summary>
    public const int NewMailWindow = 20;

    public EmailInboxService(
        Func<VelrorixDbContext> dbFactory,
        IEmailCredentialStore credentials,
        IEmailSyncTransport syncTransport,
        string? attachmentRoot = null)
    {
        _dbFactory = dbFactory;
        _credentials = credentials;
        _syncTransport = syncTransport;
        _attachmentRoot = attachmentRoot ?? AppDataPaths.GetAttachmentCacheRoot();
    }

    /// <summary>
    /// Semaphore for one account, taken from MailAccountLocks; SyncAccountAsync waits on it and
    /// releases it in a finally block.
    /// </summary>
    private static SemaphoreSlim AccountLock(Guid accountId) => MailAccountLocks.For(accountId);

    public async Task<IReadOnlyList<ThreadListItem>> GetThreadsAsync(
        Guid? accountId = null,
        CancellationToken cancellationToken = default)
    {
        // Passes null as the thread-id filter to GetInboxAsync; the context is disposed once the
        // awaited call returns.
        await using var db = _dbFactory();
        return await GetInboxAsync(db, accountId, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps thread rows to list items. It filters email threads by an optional account and an
    /// optional id set, loads all their messages in one query, then derives snippet, flags and
    /// folder presentation for each thread in memory. A null or empty threadIds means no id filter,
    /// so an empty collection yields every matching thread rather than none.
    /// </summary>
    internal static async Task<IReadOnlyList<ThreadListItem>> LoadThreadListAsync(
        VelrorixDbContext db,
        Guid? accountId,
        IReadOnlyCollection<Guid>? threadIds,
        CancellationToken cancellationToken)
    {
        var query = db.Threads.AsNoTracking().Where(t => t.Channel == "email");
        if (accountId is { } id)
        {
            query = query.Where(t => t.AccountId == id);
        }

        if (threadIds is { Count: > 0 })
        {
            // Turned into a set before the query; Contains on it becomes an IN condition in the
            // SQL that EF Core generates.
            var ids = threadIds.ToHashSet();
            query = query.Where(t => ids.Contains(t.Id));
        }

        // Newest activity first; the returned list keeps this order because items are appended in
        // the same sequence.
        var threads = await query
            .OrderByDescending(t => t.LastMessageAt)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Returns early so the message query is skipped entirely when no thread matches.
        if (threads.Count == 0)
        {
            return Array.Empty<ThreadListItem>();
        }

        // Loads the messages of all matched threads in one round trip instead of one per thread.
        // byThread maps each thread id to its messages; a thread with no messages simply has no
        // entry.
        var messages = await FetchMessagesForThreadsAsync(db, threads.Select(t => t.Id), cancellationToken)
            .ConfigureAwait(false);
        var byThread = messages
            .GroupBy(m => m.ThreadId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var items = new List<ThreadListItem>(threads.Count);
        foreach (var thread in threads)
        {
            IReadOnlyList<string> participants = Array.Empty<string>();
            // Participants are stored as a JSON string array. A JSON null deserializes to null and
            // becomes an empty list, and malformed JSON is swallowed as an empty list, so one bad
            // row does not fail the whole listing.
            if (!string.IsNullOrWhiteSpace(thread.ParticipantsJson))
            {
                try
                {
                    participants = JsonSerializer.Deserialize<List<string>>(thread.ParticipantsJson)
                        ?? new List<string>();
                }
                catch (JsonException)
                {
                    participants = Array.Empty<string>();
                }
            }

            // Defaults for a thread with no loaded messages: the stored preview and attachment
            // flag from the thread row, not seen, not flagged, not a draft, and no raw
            // presentation, so the folder kind later falls back to Inbox.
            RawPresentation? raw = null;
            var snippet = thread.LastMessagePreview;
            var hasAttachments = thread.HasAttachments;
            var isSeen = false;
            var isFlagged = false;
            var isDraft = false;

            if (byThread.TryGetValue(thread.Id, out var msgs))
            {
                // The newest message by SentAt feeds both the fallback snippet and the folder
                // presentation; First cannot fail because a GroupBy group is never empty.
                var last = msgs.OrderByDescending(m => m.SentAt).First();
                if (string.IsNullOrWhiteSpace(snippet))
                {
                    // The snippet is rebuilt only when the stored preview is null or whitespace.
                    snippet = EmailSnippetBuilder.BuildFromBody(
                        last.BodyText,
                        last.BodyHtml,
                        source: SnippetSourceLength);
                }

                // Whenever messages exist, the message-level attachment flag replaces the one
                // stored on the thread.
                hasAttachments = msgs.Any(m => m.HasAttachments);
                // Seen requires both no unread count on the thread and at least one seen message.
                // For example, UnreadCount 0 with every message unseen gives false, and
                // UnreadCount 2 gives false whatever the message flags.
                isSeen = thread.UnreadCount <= 0 && msgs.Any(m => m.IsSeen);
                isFlagged = msgs.Any(m => m.IsFlagged);
                isDraft = msgs.Any(m => m.FolderKey == "drafts");
                // Counts only Out messages whose IMAP folder is unknown or is not recognised as
                // the Gmail inbox, so an Out message filed in the Gmail inbox does not count as
                // server-side outbound mail.
                var outbound = msgs.Any(m =>
                    m.Direction == MessageDirection.Out &&
                    (m.ImapFolder is null ||
                     !AccountSystemFolderResolver.IsGmailInboxFullName(m.ImapFolder)));
                // The first participant, the numeric provider folder, the newest message's IMAP
                // folder, the labels, the newsletter flag and the newest message's
                // list-unsubscribe headers together decide the row's folder kind, filter key,
                // display label and origin.
                raw = EmailServerMailboxPresenter.ResolveListPresentation(
                    participants.FirstOrDefault(),
                    (byte)thread.ProviderFolder,
                    last.ImapFolder,
                    thread.Labels ?? string.Empty,
                    thread.IsNewsletter,
                    last.ListUnsubscribeHeader,
                    last.ListUnsubscribePostHeader,
                    serverHadOutbound: outbound);
            }

            // Without a presentation (no messages), kind, origin and display label are all
            // resolved as Inbox.
            var folderKind = raw?.FolderKind ?? MailListFolderKind.Inbox;
            // QuickTag follows the thread's ProviderFolder: 1 gives Sent, 2 Archive, 3 Spam and 4
            // Trash. Any other value gives Draft when a message carries the drafts folder key, and
            // Inbox otherwise, so ProviderFolder 3 with a draft message still shows Spam.
            items.Add(new ThreadListItem
            {
                Id = thread.Id,
                AccountId = thread.AccountId,
                Subject = thread.SubjectOrTitle,
                ParticipantsPreview = string.Join(", ", participants),
                LastMessageAt = thread.LastMessageAt,
                UnreadCount = thread.UnreadCount,
                IsNewsletter = thread.IsNewsletter,
                ProviderFolderId = thread.ProviderFolder,
                Labels = thread.Labels ?? string.Empty,
                Snippet = snippet ?? string.Empty,
                HasAttachments = hasAttachments,
                IsSeen = isSeen,
                IsFlagged = isFlagged,
                IsDraft = isDraft,
                QuickTag = thread.ProviderFolder switch
                {
                    1 => MailTagPresentation.QuickTagFor(MailQuickTag.Sent),
                    2 => MailTagPresentation.QuickTagFor(MailQuickTag.Archive),
                    3 => MailTagPresentation.QuickTagFor(MailQuickTag.Spam),
                    4 => MailTagPresentation.QuickTagFor(MailQuickTag.Trash),
                    _ when isDraft => MailTagPresentation.QuickTagFor(MailQuickTag.Draft),
                    _ => MailTagPresentation.QuickTagFor(MailQuickTag.Inbox),
                },
                FolderKey = raw?.FolderFilterKey,
                ListFolderKind = folderKind,
                ListFolderDisplayLabel = raw?.FolderDisplayLabel
                    ?? EmailServerMailboxPresenter.DisplayLabelFor(folderKind, null),
                ListOriginFolderFilterKey = raw?.OriginFolderFilterKey,
                ListOriginKind = raw?.OriginKind ?? MailListFolderKind.Inbox,
                PreferredOutboundFolderKey = raw?.PreferredOutboundFolderKey,
            });
        }

        return items;
    }

    /// <summary>
    /// Loads every message of the given threads without tracking in one query; the id sequence is
    /// materialised first so it is enumerated only once and can serve as the Contains list.
    /// </summary>
    private static async Task<List<MessageEntity>> FetchMessagesForThreadsAsync(
        VelrorixDbContext db,
        IEnumerable<Guid> threadIds,
        CancellationToken cancellationToken)
    {
        var ids = threadIds.ToList();
        return await db.Messages.AsNoTracking()
            .Where(m => ids.Contains(m.ThreadId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Email threads grouped by SSoT mail box (Gmail / MS365) for the avalonia tree.</summary>
    public async Task<IReadOnlyList<InboxTreeNode>> GetAccountTreeAsync(CancellationToken cancellationToken = default)
    {
        // Accounts, threads and cached folders are read through three separate contexts in turn;
        // the accounts context is disposed before the thread list is built.
        List<Account> accounts;
        await using (var dbAccounts = _dbFactory())
        {
            // Only Ms365, Gmail and Imap accounts appear, sorted by display name; an account with
            // any other provider gets no tree node even if it has threads.
            accounts = await dbAccounts.Accounts.AsNoTracking()
                .Where(a => a.Provider == AccountProvider.Ms365
                    || a.Provider == AccountProvider.Gmail
                    || a.Provider == AccountProvider.Imap)
                .OrderBy(a => a.DisplayName)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        // With no matching accounts, returns an empty tree without querying threads or folders.
        if (accounts.Count == 0)
        {
            return Array.Empty<InboxTreeNode>();
        }

        // Builds the thread list for all accounts at once, then buckets it by account id. An
        // account with no threads gets an empty list below and still shows its full set of fixed
        // folders.
        var allThreads = await GetThreadsAsync(null, cancellationToken).ConfigureAwait(false);
        var byAccount = allThreads.GroupBy(t => t.AccountId).ToDictionary(g => g.Key, g => g.ToList());

        Dictionary<Guid, List<MailboxFolderEntity>> foldersByAccount;
        await using (var dbFolders = _dbFactory())
        {
            // Reads the cached mailbox folders of every account; only the buckets of the listed
            // accounts are looked up later.
            var cachedFolders = await dbFolders.MailboxFolders.AsNoTracking()
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            foldersByAccount = cachedFolders
                .GroupBy(f => f.AccountId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        var nodes = new List<InboxTreeNode>(accounts.Count);
        foreach (var account in accounts)
        {
            if (!byAccount.TryGetValue(account.Id, out var mine))
            {
                mine = new List<ThreadListItem>();
            }

            var inbox = InboxFolderPlacement.Filter(mine, account.Id, "inbox");
            var sent = InboxFolderPlacement.Filter(mine, account.Id, "sent");
            var newsletters = InboxFolderPlacement.Filter(mine, account.Id, "newsletter");
            var drafts = InboxFolderPlacement.Filter(mine, account.Id, "drafts");
            var archive = InboxFolderPlacement.Filter(mine, account.Id, "archive");
            var trash = InboxFolderPlacement.Filter(mine, account.Id, "trash");
            // Eight system folders in a fixed order for every account. Outbox always gets an empty
            // thread list here, and the blocked list is filtered inline.
            var folderChildren = new List<InboxTreeNode>
            {
                BuildFolderNode(account.Id, "inbox", InboxFolderPlacement.DisplayTitle("inbox"), inbox),
                BuildFolderNode(account.Id, "sent", InboxFolderPlacement.DisplayTitle("sent"), sent),
                BuildFolderNode(account.Id, "drafts", InboxFolderPlacement.DisplayTitle("drafts"), drafts),
                BuildFolderNode(account.Id, "outbox", InboxFolderPlacement.DisplayTitle("outbox"), Array.Empty<ThreadListItem>()),
                BuildFolderNode(account.Id, "archive", InboxFolderPlacement.DisplayTitle("archive"), archive),
                BuildFolderNode(account.Id, "trash", InboxFolderPlacement.DisplayTitle("trash"), trash),
                BuildFolderNode(account.Id, "newsletter", InboxFolderPlacement.DisplayTitle("newsletter"), newsletters),
                BuildFolderNode(
                    account.Id,
                    "blocked",
                    InboxFolderPlacement.DisplayTitle("blocked"),
                    InboxFolderPlacement.Filter(mine, account.Id, "blocked")),
            };

            // Adds one node per distinct server folder key found on this account's threads. Keys
            // are compared ordinally for distinctness but sorted case-insensitively, so keys that
            // differ only by case produce separate nodes.
            foreach (var serverKey in mine
                         .Select(InboxFolderPlacement.FolderKeyFor)
                         .Where(MailFolderMapping.IsServerFolderKey)
                         .Distinct(StringComparer.Ordinal)
                         .OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                folderChildren.Add(BuildFolderNode(
                    account.Id,
                    serverKey,
                    InboxFolderPlacement.DisplayTitle(serverKey),
                    InboxFolderPlacement.Filter(mine, account.Id, serverKey)));
            }

            // Persisted folders add server folders that have no threads yet; they are visited in
            // current-culture, case-insensitive display-name order.
            if (foldersByAccount.TryGetValue(account.Id, out var persisted))
            {
                foreach (var entity in persisted.OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    var folder = new MailFolderInfo
                    {
                        FullName = entity.FullName,
                        DisplayName = entity.DisplayName,
                        Role = (MailFolderRole)entity.Role,
                    };
                    // Protection is checked twice, once on the folder info and again on the
                    // derived key; a null key or a key that is not a server key is skipped as
                    // well.
                    if (MailboxFolderPolicy.IsProtected(folder))
                    {
                        continue;
                    }

                    var key = MailFolderMapping.FolderKeyFor(folder.Role, folder.FullName);
                    if (key is null || !MailFolderMapping.IsServerFolderKey(key) ||
                        MailboxFolderPolicy.IsProtected(key))
                    {
                        continue;
                    }

                    // A key already present, from the fixed list or from the thread-derived
                    // folders, is not added again, so a persisted folder never duplicates an
                    // existing node.
                    if (folderChildren.Any(f => string.Equals(f.FolderKey, key, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    // The entity's display name wins; a blank one falls back to the generic title
                    // for the key.
                    var title = string.IsNullOrWhiteSpace(entity.DisplayName)
                        ? InboxFolderPlacement.DisplayTitle(key)
                        : entity.DisplayName;
                    folderChildren.Add(BuildFolderNode(
                        account.Id,
                        key,
                        title,
                        InboxFolderPlacement.Filter(mine, account.Id, key)));
                }
            }

            // Unread counts every thread of the account, drafts included, while ChildCount leaves
            // drafts out. For example, three threads with unread 1, 0 and 2, one of them a draft,
            // give UnreadCount 3 and ChildCount 2.
            var accountUnread = mine.Sum(t => t.UnreadCount);
            nodes.Add(new InboxTreeNode
            {
                Kind = InboxTreeNodeKind.Account,
                Key = $"account:{account.Id:N}",
                Title = account.DisplayName,
                Subtitle = account.AddressOrId,
                AccountId = account.Id,
                UnreadCount = accountUnread,
                ChildCount = mine.Count(t => !t.IsDraft),
                Children = folderChildren,
            });
        }

        return nodes;
    }

    /// <summary>
    /// Wraps a thread list into a folder node whose children are thread leaf nodes. Keys use the N
    /// GUID format (32 hex digits, no hyphens), so a folder key reads folder:{guid}:{folderKey} and
    /// is unique per account and folder. The subtitle is a fixed label for zero threads and a count
    /// label otherwise, and unread is the sum over the given threads.
    /// </summary>
    private static InboxTreeNode BuildFolderNode(
        Guid accountId,
        string folderKey,
        string title,
        IReadOnlyList<ThreadListItem> threads)
    {
        var children = threads.Select(t => new InboxTreeNode
        {
            Kind = InboxTreeNodeKind.Thread,
            Key = $"thread:{t.Id:N}",
            Title = t.Subject,
            Subtitle = t.ParticipantsPreview,
            AccountId = accountId,
            FolderKey = folderKey,
            ThreadId = t.Id,
            Thread = t,
            UnreadCount = t.UnreadCount,
            ChildCount = 0,
        }).ToList();

        return new InboxTreeNode
        {
            Kind = InboxTreeNodeKind.Folder,
            Key = $"folder:{accountId:N}:{folderKey}",
            Title = title,
            Subtitle = children.Count == 0 ? "leer" : $"{children.Count} Konversation(en)",
            AccountId = accountId,
            FolderKey = folderKey,
            UnreadCount = threads.Sum(t => t.UnreadCount),
            ChildCount = children.Count,
            Children = children,
        };
    }

    /// <summary>
    /// Loads one email thread with its messages and attachments, untracked; returns null when the
    /// id is unknown or the thread is not on the email channel.
    /// </summary>
    public async Task<ThreadDetail?> GetThreadAsync(Guid threadId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var thread = await db.Threads
            .AsNoTracking()
            .Include(t => t.Messages)
            .ThenInclude(m => m.Attachments)
            .FirstOrDefaultAsync(t => t.Id == threadId && t.Channel == "email", cancellationToken)
            .ConfigureAwait(false);
        if (thread is null)
        {
            return null;
        }

        // Messages come in chronological order. The plain body is derived from the resolved HTML,
        // or from the raw HTML when nothing resolved, together with the text, so the HTML and
        // plain views come from the same source.
        var messages = thread.Messages
            .OrderBy(m => m.SentAt)
            .Select(m =>
            {
                // Unsubscribe info is attached only when the parser reports an unsubscribe option;
                // otherwise UnsubscribeInfo stays null.
                var unsub = ListUnsubscribeParser.Parse(m.ListUnsubscribeHeader, m.ListUnsubscribePostHeader);
                var html = EmailHtml.ResolveHtmlBody(m.BodyHtml, m.BodyText);
                var plain = EmailHtml.SafePlainBody(html ?? m.BodyHtml, m.BodyText);
                return new MessageViewModel
                {
                    Id = m.Id,
                    Direction = m.Direction,
                    FromDisplay = m.FromDisplay,
                    FromAddress = m.FromAddress,
                    ToAddresses = m.ToAddresses,
                    CcAddresses = m.CcAddresses,
                    Subject = m.Subject,
                    BodyText = plain,
                    BodyHtml = html,
                    SentAt = m.SentAt,
                    HasAttachments = m.HasAttachments,
                    IsNewsletter = m.IsNewsletter,
                    BodyLoaded = m.BodyLoaded,
                    IsSeen = m.IsSeen,
                    IsFlagged = m.IsFlagged,
                    CanUnsubscribe = unsub.HasUnsubscribe,
                    UnsubscribeInfo = unsub.HasUnsubscribe ? unsub : null,
                    Attachments = m.Attachments.Select(a => new AttachmentViewModel
                    {
                        Id = a.Id,
                        FileName = a.FileName,
                        Mime = a.Mime,
                        Size = a.Size,
                        LocalPath = a.LocalPathOrBlobRef,
                    }).ToList(),
                };
            })
            .ToList();
        // Prefers the newest inbound message that offers unsubscribe. Only if there is none does
        // it take the newest message of any direction that offers it, and the id is null when no
        // message does.
        var unsubMessage = messages
            .Where(m => m.CanUnsubscribe && m.Direction == MessageDirection.In)
            .OrderByDescending(m => m.SentAt)
            .FirstOrDefault()
            ?? messages.Where(m => m.CanUnsubscribe).OrderByDescending(m => m.SentAt).FirstOrDefault();

        return new ThreadDetail
        {
            Id = thread.Id,
            AccountId = thread.AccountId,
            Subject = thread.SubjectOrTitle,
            ParticipantsJson = thread.ParticipantsJson,
            IsNewsletter = thread.IsNewsletter,
            Labels = thread.Labels ?? string.Empty,
            UnsubscribeMessageId = unsubMessage?.Id,
            Messages = messages,
        };
    }

    /// <summary>
    /// Public sync entry. It waits on the per-account semaphore (cancellation is honoured while
    /// waiting), runs FullSyncAccountAsync, and releases in finally so an exception inside the sync
    /// still frees the gate. A cancelled wait throws before the try, so a semaphore that was never
    /// acquired is not released.
    /// </summary>
    public async Task<SyncResult> SyncAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var gate = AccountLock(accountId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await FullSyncAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Pages through remote changes until the transport returns no continuation token, persisting
    /// each page in its own context, then stores the final delta link. A missing credential throws
    /// before any remote call.
    /// </summary>
    private async Task<SyncResult> SyncAccountCoreAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var credential = await _credentials.GetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Missing email credential for account {accountId}.");

        // The stored delta link also serves as the starting token. When it is absent, this is a
        // first sync, which changes the Gmail page size and trims the first page.
        var syncToken = credential.MicrosoftDeltaLink;
        var isFirstDelta = string.IsNullOrWhiteSpace(syncToken);
        string? newDeltaLink = null;
        DateTimeOffset? pageEarliestNewMail = null;
        var pageNewWithAttachments = 0;
        var page = 0;

        do
        {
            MailSyncPage remote;
            if (credential.Provider == AccountProvider.Gmail)
            {
                // Gmail gets NewMailWindow (20) as its size argument on the first sync, and 0
                // afterwards.
                remote = await _syncTransport.GetGmailMessagesPageAsync(
                    credential.AccessToken,
                    isFirstDelta ? NewMailWindow : 0,
                    syncToken,
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The delta transport is asked for one page per call; further pages come from
                // NextLinkOrMoreToken on later loop passes.
                remote = await _syncTransport.GetMailDeltaPageAsync(
                    credential.AccessToken,
                    syncToken,
                    maxPages: 1,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            // Keeps the last non-null delta link across pages. It is written only after the loop,
            // so an exception on a later page leaves the previously stored link in place.
            if (remote.NewDeltaLink is not null)
            {
                newDeltaLink = remote.NewDeltaLink;
            }

            // A fresh context per page, disposed at the end of each iteration, limits change
            // tracking to one page.
            await using var db = _dbFactory();
            var hasLocalStore = await db.Threads.AnyAsync(t => t.AccountId == accountId, cancellationToken)
                .ConfigureAwait(false);

            // On the first page of a first sync, the page is cut to the newest NewMailWindow
            // changes, so 50 returned changes become 20.
            if (page == 0 && isFirstDelta)
            {
                remote = EmailInitialSyncWindow.TakeNewest(remote, NewMailWindow);
            }

            // Once any change on the page needs folder data, enrichment runs for every change on
            // it; changes that already carry folder names return from EnsureFolderMetadataAsync
            // without a remote call.
            if (NeedsFolderMetadataEnrichment(db, accountId, remote.Changes))
            {
                foreach (var change in remote.Changes)
                {
                    change.Message = await EnsureFolderMetadataAsync(
                        db,
                        credential,
                        accountId,
                        change.Message,
                        cancellationToken).ConfigureAwait(false);
                }
            }

            // FixInboundThreadDirections pairs messages with remote.Changes by position, so the
            // mapped list must keep the order and length of the changes.
            var messages = EmailMessageMimeMapper.MapAll(accountId, remote.Changes);
            FixInboundThreadDirections(accountId, remote.Changes, messages);

            // Returns the earliest new-mail time of the page, or null, and how many new messages
            // had attachments.
            var (earliest, withAtt) = await EmailSyncPersistence.PersistPageAsync(
                db,
                _attachmentRoot,
                accountId,
                remote.Changes,
                messages,
                cancellationToken).ConfigureAwait(false);

            // Keeps the minimum across pages: earliest values 10:00 then 09:30 leave 09:30, and a
            // null page value leaves the running value unchanged.
            if (earliest is not null)
            {
                pageEarliestNewMail = pageEarliestNewMail is null
                    ? earliest
                    : earliest < pageEarliestNewMail ? earliest : pageEarliestNewMail;
            }

            pageNewWithAttachments += withAtt;
            // The loop ends when this continuation token is null.
            syncToken = remote.NextLinkOrMoreToken;
            page++;
        }
        while (syncToken is not null);

        if (newDeltaLink is not null)
        {
            await _credentials.SaveDeltaLinkAsync(accountId, newDeltaLink, cancellationToken)
                .ConfigureAwait(false);
        }

        return new SyncResult(pageEarliestNewMail, pageNewWithAttachments);
    }

    /// <summary>
    /// Fills in folder key, full name and role from the first source that applies: folder names
    /// already on the message, then a Gmail per-message folder lookup, then a scan of MS365
    /// candidate folders. If none yields data, the message is returned unchanged. Results are new
    /// records built with with, so the input record is not modified.
    /// </summary>
    private async Task<MailMessage> EnsureFolderMetadataAsync(
        VelrorixDbContext db,
        EmailCredentialRecord credential,
        Guid accountId,
        MailMessage message,
        CancellationToken cancellationToken)
    {
        var hasFolderMeta = !string.IsNullOrWhiteSpace(message.FolderFullName)
            || !string.IsNullOrWhiteSpace(message.ServerFolderFullName);
        if (hasFolderMeta)
        {
            // FolderFullName takes precedence over ServerFolderFullName; an existing FolderKey is
            // kept, and only a blank one is replaced by the mapped local folder.
            var folderFullName = string.IsNullOrWhiteSpace(message.FolderFullName)
                ? message.ServerFolderFullName
                : message.FolderFullName;
            var localFolder = MailFolderMapping.ToV1Folder(
                folderFullName ?? string.Empty,
                message.ProviderFolderRole);
            return message with
            {
                FolderKey = string.IsNullOrWhiteSpace(message.FolderKey) ? localFolder : message.FolderKey,
                FolderFullName = folderFullName,
                ProviderFolderRole = message.ProviderFolderRole,
            };
        }

        if (credential.Provider == AccountProvider.Gmail &&
            !string.IsNullOrWhiteSpace(message.ExternalId) &&
            message.ExternalId.StartsWith("gmail:", StringComparison.Ordinal))
        {
            // Strips the six-character gmail: prefix, so gmail:abc becomes abc.
            var gmailId = message.ExternalId[6..];
            var meta = await _syncTransport.GetGmailMessageFolderAsync(
                credential.AccessToken,
                gmailId,
                cancellationToken).ConfigureAwait(false);
            if (meta is not null)
            {
                // Key and role keep any non-null value the message already has; the full name
                // comes from the lookup, falling back to its local folder.
                return message with
                {
                    FolderKey = message.FolderKey ?? meta.LocalFolder,
                    FolderFullName = meta.FolderFullName ?? meta.LocalFolder,
                    ProviderFolderRole = message.ProviderFolderRole ?? meta.Role,
                };
            }
        }

        // The MS365 search runs only when the message role is unknown or Inbox.
        if (credential.Provider == AccountProvider.Ms365 &&
            !string.IsNullOrWhiteSpace(message.ExternalId) &&
            (message.ProviderFolderRole is null or ProviderFolderRole.Inbox))
        {
            var candidates = await MailboxNamespaceTrace.ListCandidatesAsync(
                (uri, ct) => _syncTransport.GetAsync(credential.AccessToken, uri, ct),
                accountId,
                cancellationToken).ConfigureAwait(false);
            foreach (var member in candidates)
            {
                var folderId = member.Id;
                if (string.IsNullOrWhiteSpace(folderId))
                {
                    continue;
                }

                var folderDisplayName = member.DisplayName
                    ?? member.AdditionalData.GetString("displayName");
                // Each candidate folder is probed for its first five messages. The message matches
                // only if its external id appears among those five, compared ordinally with each
                // element's id.
                var checkUri = $"{OutlookMailActionsClient.MailApiRoot}/mailfolders/{Uri.EscapeDataString(folderId)}/messages?$top=5";
                var payload = await _syncTransport.GetAsync(
                    credential.AccessToken,
                    new Uri(checkUri),
                    cancellationToken).ConfigureAwait(false);
                // Skips a folder whose response has no messages node.
                if (!payload.AdditionalData.TryGetValue("messages", out var messagesNode) ||
                    messagesNode is null)
                {
                    continue;
                }

                var page = ProtoJson.SerializeBackingStore(messagesNode);
                if (page.Value.EnumerateArray().Any(el =>
                        el.TryGetProperty("id", out var id) &&
                        string.Equals(id.GetString(), message.ExternalId, StringComparison.Ordinal)))
                {
                    // On the first matching folder, the role comes from ResolveMs365SubfolderRole
                    // and the full name is the display name, or the folder id when that is blank.
                    // A non-empty existing FolderKey and a non-null FolderFullName are preserved.
                    var role = ResolveMs365SubfolderRole(folderDisplayName, folderId, message.FolderKey);
                    var folderFullName = string.IsNullOrWhiteSpace(folderDisplayName)
                        ? folderId
                        : folderDisplayName;
                    return message with
                    {
                        FolderKey = message.FolderKey is { Length: > 0 }
                            ? message.FolderKey
                            : MailFolderMapping.ToV1Folder(folderFullName, role),
                        FolderFullName = message.FolderFullName ?? folderFullName,
                        ProviderFolderRole = role,
                    };
                }
            }
        }
        return message;
    }

    /// <summary>
    /// Decides for a page whether any change lacks folder information. A change not yet stored
    /// needs it only when key, full name and server full name are all blank. A stored change is
    /// satisfied by a key or full name, or by a server full name while the stored row has no IMAP
    /// folder; every other stored case needs enrichment, and the first such change returns true.
    /// </summary>
    private static bool NeedsFolderMetadataEnrichment(
        VelrorixDbContext db,
        Guid accountId,
        IReadOnlyList<MailboxChange> changes)
    {
        var externalIds = changes
            .Select(c => c.Message.ExternalId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToList();
        if (externalIds.Count == 0)
        {
            return false;
        }

        // Rows already stored for this account, keyed ordinally by external id.
        var stored = db.Messages
            .Where(m => externalIds.Contains(m.ExternalId) && m.Thread!.AccountId == accountId)
            .ToDictionary(m => m.ExternalId!, StringComparer.Ordinal);

        foreach (var change in changes)
        {
            MessageEntity? row = null;
            if (!string.IsNullOrWhiteSpace(change.Message.ExternalId))
            {
                stored.TryGetValue(change.Message.ExternalId, out row);
            }

            if (row is null)
            {
                if (!string.IsNullOrWhiteSpace(change.Message.FolderKey) ||
                    !string.IsNullOrWhiteSpace(change.Message.FolderFullName) ||
                    !string.IsNullOrWhiteSpace(change.Message.ServerFolderFullName))
                {
                    continue;
                }

                return true;
            }

            if (!string.IsNullOrWhiteSpace(change.Message.FolderKey) ||
                !string.IsNullOrWhiteSpace(change.Message.FolderFullName))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(change.Message.ServerFolderFullName) &&
                string.IsNullOrWhiteSpace(row.ImapFolder))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Demotes mapped Out messages to In when their source change is not flagged outbound; In
    /// messages are never promoted. messages[i] must belong to changes[i].
    /// </summary>
    private static void FixInboundThreadDirections(
        Guid accountId,
        IReadOnlyList<MailboxChange> changes,
        IReadOnlyList<MessageEntity> messages)
    {
        for (var i = 0; i < changes.Count; i++)
        {
            var message = messages[i];
            if (message.Direction != MessageDirection.Out)
            {
                continue;
            }

            if (!changes[i].Message.IsOutbound)
            {
                message.Direction = MessageDirection.In;
            }
        }
    }

    /// <summary>MS365 display name → SSoT role.</summary>
    private static ProviderFolderRole ResolveMs365SubfolderRole(
        string? displayName,
        string providerId,
        string? fallbackFolderKey)
    {
        // Looks up a well-known role by display name first, then by folder id. If neither matches,
        // a non-blank fallback key is mapped with Inbox as the default; with no key, the role is
        // Inbox.
        var wellKnown = AccountSystemFolderResolver.Ms365WellKnownRoleFor(displayName)
            ?? AccountSystemFolderResolver.Ms365WellKnownRoleFor(providerId);
        if (wellKnown is not null)
        {
            return wellKnown.Value;
        }

        if (!string.IsNullOrWhiteSpace(fallbackFolderKey))
        {
            return MailFolderMapping.ToProviderRole(fallbackFolderKey, ProviderFolderRole.Inbox);
        }

        return ProviderFolderRole.Inbox;
    }
}
