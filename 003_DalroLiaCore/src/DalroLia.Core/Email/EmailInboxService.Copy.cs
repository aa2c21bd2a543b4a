/*
 * Builds the thread list for one mail folder and loads older IMAP history on request.
 * ListThreadsAsync first loads drafts, snoozes, follow-ups, team badges and blocked addresses. It
 * then filters and pages the stored threads in the database, merges in the drafts in memory and
 * adds snooze, follow-up, block and team details to each thread item. LoadOlderMailAsync resolves
 * an account's credentials and sync cursor, fetches an inbox page with older backfill and stores
 * it through UpsertFetchedPageAsync. Each method opens and disposes its own context from
 * dbFactory.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

public sealed partial class EmailInboxService : IEmailInboxService
{
    /// <summary>
    /// An unknown folder key returns an empty list before any database context is created.
    /// </summary>
    public async Task<IReadOnlyList<ThreadListItem>> ListThreadsAsync(
        string folderKey,
        Guid? accountId,
        string? search,
        int skip,
        int take,
        Guid? deviceId = null,
        bool? triageUnreadOnly = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsKnownFolder(folderKey))
            return [];

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Page size is kept between 1 and 100, so take 0 yields 1 row and take 500 yields 100.
        var take1 = Math.Clamp(take, 1, 100);

        var drafts = new List<ThreadListItem>();
        // Drafts appear only outside these four folders. They are capped at the 20 most recently
        // updated, regardless of take.
        if (folderKey != "newsletter" && folderKey != "later" && folderKey != "done" && folderKey != "blocked")
        {
            // Only drafts for the given device are kept, and only those with no campaign name or
            // exactly "Newsletter".
            var draftQuery = db.Drafts.AsNoTracking()
                .Where(d => d.DeviceId == deviceId
                    && (d.CampaignName == null || d.CampaignName == "Newsletter")
                    && !(d.CampaignName != null && d.CampaignName.StartsWith("QuickReply:")));
            if (accountId != null)
                draftQuery = draftQuery.Where(d => d.AccountId == accountId);
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The trimmed search term is wrapped in % so LIKE matches it anywhere inside each
                // draft field.
                var pattern = $"%{search.Trim()}%";
                draftQuery = draftQuery.Where(d =>
                    EF.Functions.Like(d.Subject, pattern)
                    || EF.Functions.Like(d.ToAddresses, pattern)
                    || EF.Functions.Like(d.CcAddresses, pattern)
                    || EF.Functions.Like(d.BccAddresses, pattern)
                    || EF.Functions.Like(d.AttachmentsJson, pattern)
                    || EF.Functions.Like(d.TextStart, pattern));
            }
            // The inner join with Accounts drops drafts whose account row is absent. Labels and
            // snippets are built in memory after ToListAsync.
            drafts = (await draftQuery
                .Join(
                    db.Accounts.AsNoTracking(),
                    d => d.AccountId,
                    a => a.Id,
                    (d, a) => new
                    {
                        d.Id,
                        d.AccountId,
                        AccountName = a.DisplayName,
                        d.Subject,
                        d.ToAddresses,
                        d.UpdatedAt,
                        d.AttachmentsJson,
                        d.TextStart,
                    })
                .OrderByDescending(d => d.UpdatedAt)
                .Take(20)
                .ToListAsync(cancellationToken))
                .Select(d => new ThreadListItem
                {
                    Id = d.Id,
                    AccountId = d.AccountId,
                    AccountLabel = d.AccountName ?? "(Konto)",
                    Subject = string.IsNullOrWhiteSpace(d.Subject) ? "(kein Betreff)" : d.Subject,
                    ParticipantsPreview = string.IsNullOrWhiteSpace(d.ToAddresses)
                        ? "Entwurf"
                        : "Entwurf · An: " + d.ToAddresses,
                    LastMessageAt = d.UpdatedAt,
                    HasAttachments = d.AttachmentsJson.Length > 2,
                    Snippet = Snippet(d.TextStart),
                    IsDraft = true,
                })
                .ToList();
        }

        // Both tables are loaded whole and keyed by thread id. ToDictionaryAsync throws if a
        // thread id appears twice. The dictionaries drive the SQL filter below and the decoration
        // of items afterwards.
        var snoozes = await db.ThreadSnoozes.AsNoTracking().ToDictionaryAsync(s => s.ThreadId, s => s.WakeAt, cancellationToken);
        var followUps = await db.ThreadFollowUps.AsNoTracking().ToDictionaryAsync(f => f.ThreadId, cancellationToken);

        IReadOnlyDictionary<Guid, TeamListInfo> badges =
            await TeamMailService.GetThreadListBadgesAsync(deviceId, maxChars: null, cancellationToken);

        // Used in two places: the SQL filter of the "blocked" folder, which compares raw
        // FromAddress values, and the in-memory check, which compares canonical addresses.
        var blocked = new HashSet<string>(await blockedSenders.GetBlockedAddressesAsync(cancellationToken));

        // Threads mit aktivem Snooze oder Nachfass zeigen sich nur im Warten-Tab.
        var excludeSnoozed = folderKey != "later";
        // For every folder except "later", threads found in either dictionary are hidden. For
        // "later", only those threads are shown.
        var query = db.Threads
            .AsNoTracking()
            .Where(t => excludeSnoozed
                ? !snoozes.Keys.Contains(t.Id) && !followUps.Keys.Contains(t.Id)
                : snoozes.Keys.Contains(t.Id) || followUps.Keys.Contains(t.Id));
        if (accountId.HasValue)
            query = query.Where(t => t.AccountId == accountId.Value);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var pattern = $"%{search.Trim()}%";
            query = query.Where(t =>
                EF.Functions.Like(t.SubjectOrTitle, pattern)
                || EF.Functions.Like(t.ParticipantsJson, pattern)
                || t.Messages.Any(m =>
                    EF.Functions.Like(m.FromAddress, pattern)
                    || (m.FromDisplay != null && EF.Functions.Like(m.FromDisplay, pattern))));
        }

        if (folderKey == "newsletter")
        {
            query = query.Where(t => t.IsNewsletter == true);
        }

        // A thread counts as done when any of its messages sits in the done, sent or drafts
        // folder.
        if (folderKey == "done")
        {
            query = query.Where(t => t.Messages.Any(m => m.FolderKey == "done" || m.FolderKey == "sent" || m.FolderKey == "drafts"));
        }

        // A thread is listed only while it has a message from a blocked address and still has a
        // message in the inbox or newsletter folder.
        if (folderKey == "blocked")
        {
            query = query.Where(t => t.Messages.Any(m => blocked.Contains(m.FromAddress))
                && t.Messages.Any(m => m.FolderKey == "inbox" || m.FolderKey == "newsletter"));
        }

        if (triageUnreadOnly == true)
        {
            query = query.Where(t => t.UnreadCount > 0);
        }

        // Sorting, skipping and taking happen before the account join. A thread without an account
        // row is therefore dropped after paging, which shortens the page. A negative skip is
        // treated as 0.
        var threads = await query
            .OrderByDescending(t => t.LastMessageAt)
            .Skip(Math.Max(skip, 0))
            .Take(take1)
            .Join(
                db.Accounts.AsNoTracking(),
                t => t.AccountId,
                a => a.Id,
                (t, a) => new
                {
                    t.Id,
                    t.AccountId,
                    AccountName = a.DisplayName,
                    t.SubjectOrTitle,
                    t.ParticipantsJson,
                    t.LastMessageAt,
                    t.UnreadCount,
                    t.IsNewsletter,
                    Messages = t.Messages
                        .Select(m => new
                        {
                            m.SentAt,
                            m.Direction,
                            m.HasAttachments,
                            m.IsFlagged,
                            m.FolderKey,
                            m.FromAddress,
                            m.FromDisplay,
                            m.TextStart,
                        })
                        .ToList(),
                })
            .ToListAsync(cancellationToken);

        // Rows are sorted again in memory, with a null LastMessageAt treated as the earliest time.
        // Drafts are appended only when skip is 0, so the first page can hold up to take plus 20
        // items. For example, with take 50 and 20 drafts it can hold 70, all ordered by time.
        var items = threads
            .OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue)
            .Select(t =>
            {
                // The newest message supplies the snippet, FolderKey and LastSender. A thread
                // without messages gets a null folder and an empty sender.
                var latest = t.Messages.OrderByDescending(m => m.SentAt).FirstOrDefault();
                // The preview shows at most the first three parsed participants.
                var participants = TryParticipants(t.ParticipantsJson);
                return new ThreadListItem
                {
                    Id = t.Id,
                    AccountId = t.AccountId,
                    AccountLabel = t.AccountName ?? "(Konto)",
                    Subject = t.SubjectOrTitle,
                    ParticipantsPreview = string.Join(", ", participants.Take(3)),
                    LastMessageAt = t.LastMessageAt,
                    UnreadCount = t.UnreadCount,
                    MessageCount = t.Messages.Count,
                    HasAttachments = t.Messages.Any(m => m.HasAttachments),
                    IsNewsletter = t.IsNewsletter,
                    Snippet = Snippet(latest?.TextStart),
                    HasInbound = t.Messages.Any(m => m.Direction == MessageDirection.In),
                    HasOutbound = t.Messages.Any(m => m.Direction == MessageDirection.Out),
                    IsFlagged = t.Messages.Any(m => m.IsFlagged),
                    FolderKey = latest?.FolderKey,
                    LastSender = latest == null
                        ? string.Empty
                        : string.IsNullOrWhiteSpace(latest.FromDisplay) ? latest.FromAddress : latest.FromDisplay,
                };
            })
            .Concat(skip > 0 ? new List<ThreadListItem>() : drafts)
            .OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue)
            .Select(item =>
            {
                // Snooze, follow-up, block and team details apply only to real threads, because
                // draft ids are not thread ids.
                if (!item.IsDraft && snoozes.TryGetValue(item.Id, out var wakeAt))
                    item.SnoozedUntil = wakeAt;
                if (!item.IsDraft && followUps.TryGetValue(item.Id, out var followUp))
                    item.FollowUpUntil = followUp.Until;
                if (!item.IsDraft)
                {
                    // First cannot fail here: every non-draft item was built from an entry in
                    // threads with the same id.
                    var lastInbound = threads.First(t => t.Id == item.Id).Messages
                        .Where(m => m.Direction == MessageDirection.In)
                        .OrderByDescending(m => m.SentAt)
                        .FirstOrDefault();
                    // The latest inbound sender is canonicalized before the lookup. For example,
                    // if that sender is blocked and the latest message is in the inbox, the item
                    // is marked blocked. If the latest message is in "sent", it is not marked
                    // blocked.
                    var senderBlocked = lastInbound != null
                        && blocked.Contains(BlockedSenderService.Canonical(lastInbound.FromAddress));
                    item.IsBlocked = item.FolderKey == "blocked"
                        || (senderBlocked && item.FolderKey is null or "inbox" or "newsletter");
                }
                // Badges were fetched for this device. Threads without an entry keep their default
                // team fields.
                if (!item.IsDraft && badges.TryGetValue(item.Id, out var badge))
                {
                    item.TeamBadge = badge.Badge;
                    item.TeamState = badge.Status;
                    item.TeamAssigneeAddress = badge.AssigneeAddress;
                }
                return item;
            })
            .ToList();
        return items;
    }

    /// <summary>Ältere Mails aus der IMAP-Historie nachladen.</summary>
    public async Task<OlderMailResult> LoadOlderMailAsync(Guid accountId, Guid? deviceId, int pageSize, CancellationToken cancellationToken = default)
    {
        // A missing account ends the call with InvalidOperationException before any credentials
        // are resolved.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken).ConfigureAwait(false);
        if (account == null)
            throw new InvalidOperationException("Konto nicht gefunden.");

        // A null credential result is turned into EmailConfigurationException, so the IMAP fetch
        // below always has a password.
        var credentials = await credentialsResolver.ResolveAsync(account, deviceId, cancellationToken).ConfigureAwait(false)
            ?? throw new EmailConfigurationException("Zugangsdaten nicht verfügbar.");

        var profiles = MailProviderProfiles.ForHost(account.ImapHost, false);
        // Without a stored cursor, null UID and UIDVALIDITY values are passed to the reader.
        var cursor = await db.SyncCursors.FirstOrDefaultAsync(c => c.AccountId == accountId, cancellationToken).ConfigureAwait(false);

        // includeOlderBackfill asks the reader to go past the cursor into older history, returning
        // up to pageSize messages.
        var page = await ImapMailReader.FetchInboxAsync(
            new() { Host = account.ImapHost, Port = account.ImapPort, UseSsl = account.ImapUseSsl, Username = account.Username, MailboxAddress = account.EmailAddress, Password = credentials.Value.Password },
            profiles,
            cursor?.LastUid,
            cursor?.UidValidity,
            pageSize,
            includeOlderBackfill: true,
            cancellationToken).ConfigureAwait(false);

        // The fetched page is written through the shared upsert helper, using this method's db
        // context.
        await UpsertFetchedPageAsync(db, account, page, cancellationToken).ConfigureAwait(false);
        // The result is true whenever the page held any messages. An empty page tells the caller
        // there was nothing more to load.
        return new(page.Messages.Count > 0);
    }
}
