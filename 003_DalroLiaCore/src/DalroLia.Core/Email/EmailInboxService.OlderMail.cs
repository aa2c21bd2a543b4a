/*
 * Adds two operations to the inbox service: paging older mail from the server into the database,
 * and building list rows for a set of threads. LoadOlderMailAsync reads a paging cursor that holds
 * a server offset and a total count, fetches the next page through the sync transport, and stores
 * the messages and the advanced cursor in one transaction. Contact observations are recorded only
 * after that commit. GetThreadListItemsAsync runs on a context the caller passes in. It loads the
 * threads, a per-thread message aggregate, snoozes, follow-ups and team info, then joins them in
 * memory by thread id.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

public sealed partial class EmailInboxService : IEmailInboxService
{
    /// <summary>
    /// Returns HasMore=false without fetching when UsesDemoData accepts the credentials or the
    /// cursor shows the server is exhausted. A fetch failure returns HasMore=true with the
    /// exception message, and cancellation is rethrown to the caller.
    /// </summary>
    public async Task<OlderMailResult> LoadOlderMailAsync(Guid accountId, int pageSize, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Konto nicht gefunden.");
        // When no credentials are stored, a Demo-kind credential object takes their place, and
        // UsesDemoData then checks it like any other credential.
        var creds = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? new EmailAccountCredentials { Kind = EmailCredentialKind.Demo };

        if (UsesDemoData(creds))
            return new OlderMailResult { HasMore = false };

        var pagingCursor = await GetPagingCursorAsync(db, accountId, cancellationToken).ConfigureAwait(false);
        // The cursor string holds both the offset already consumed on the server and the total
        // count from the last fetch.
        var (serverOffset, totalCount) = MailPaging.ParseState(pagingCursor.CursorOrWatermark);
        if (!MailPaging.HasMoreOnServer(serverOffset, totalCount))
            return new OlderMailResult { HasMore = false };

        FetchedEmailPage page;
        try
        {
            page = await _syncTransport.FetchOlderAsync(creds, account.AddressOrId, serverOffset, pageSize, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Bei Abruffehlern bleibt „Mehr“ verfügbar.
            return new OlderMailResult { HasMore = true, Error = ex.Message };
        }

        // Nachrichten und Cursor werden gemeinsam gespeichert, damit der Cursor bei einem Abbruch nicht weiterrückt.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // StoreFetchedAsync fills this list, and it is written to the contact index only after the
        // transaction commits.
        var contactObservations = new List<ContactObservation>();
        var (added, _) = await StoreFetchedAsync(
            db,
            account,
            page.Messages,
            cancellationToken,
            contacts: contactObservations).ConfigureAwait(false);
        // A non-empty page advances the offset by the number of messages, so offset 100 with 50
        // messages becomes 150. An empty page moves the offset to the reported total and never
        // backwards, so offset 100 with TotalCount 120 becomes 120.
        var nextOffset = page.Messages.Count == 0
            ? Math.Max(serverOffset, page.TotalCount)
            : serverOffset + page.Messages.Count;
        pagingCursor.CursorOrWatermark = MailPaging.FormatState(nextOffset, page.TotalCount);
        pagingCursor.UpdatedAt = DateTimeOffset.UtcNow;
        // Saving inside the open transaction means the stored messages and the new cursor become
        // visible only together, on commit.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Runs outside the transaction on a fresh context from the factory. If it fails, the
        // messages and the cursor stay committed.
        await ContactIndex.RecordAsync(_dbFactory, contactObservations, cancellationToken).ConfigureAwait(false);

        return new OlderMailResult
        {
            MessagesAdded = added,
            HasMore = MailPaging.HasMoreOnServer(nextOffset, page.TotalCount)
        };
    }

    /// <summary>Liest Listenmetadaten (Sent-Ordner, Snoozes, Follow-Ups, Team-Zuordnungen) für mehrere Threads.</summary>
    public static async Task<IReadOnlyList<ThreadListItem>> GetThreadListItemsAsync(VelrorixDbContext db, Guid? accountId, IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken)
    {
        // Thread ids with no matching row produce no list item. Result order follows this query,
        // not the order of threadIds.
        var threads = await db.Threads.AsNoTracking().Where(t => threadIds.Contains(t.Id)).ToListAsync(cancellationToken);

        // A single grouped query builds one aggregate per thread. SentFolder and ToRecipients come
        // from the newest outgoing message that has SentAt, latest is the newest SentAt of any
        // message, and Inbounds is sorted newest first.
        var messages = await db.Messages.AsNoTracking()
            .Where(m => threadIds.Contains(m.ThreadId))
            .GroupBy(m => m.ThreadId)
            .Select(group => new
            {
                ThreadId = group.Key,
                SentFolder = group.Any(m => m.Direction == MessageDirection.Out)
                    ? group.Where(m => m.Direction == MessageDirection.Out && m.SentAt != null)
                        .OrderByDescending(m => m.SentAt)
                        .Select(m => m.ImapFolder)
                        .FirstOrDefault()
                    : null,
                ToRecipients = group.Where(m => m.Direction == MessageDirection.Out && m.SentAt != null)
                    .OrderByDescending(m => m.SentAt)
                    .Select(m => m.ToAddresses)
                    .FirstOrDefault(),
                latest = group.Where(m => m.SentAt != null)
                    .OrderByDescending(m => m.SentAt)
                    .Select(m => m.SentAt)
                    .FirstOrDefault(),
                count = group.Count(),
                HasOutbound = group.Any(m => m.Direction == MessageDirection.Out),
                Inbounds = group.Where(m => m.Direction == MessageDirection.In).OrderByDescending(m => m.SentAt)
                    .Select(m => new
                    {
                        m.SentAt,
                        m.Direction,
                        m.IsSeen,
                        m.IsOfferAttentionHandled,
                        m.FromDisplay,
                        m.FromAddress,
                        m.Subject,
                        m.BodyText
                    })
                    .ToList()
            })
            .ToDictionaryAsync(x => x.ThreadId, cancellationToken);

        var snoozes = await GetSnoozesAsync(db, threadIds, cancellationToken);

        var followUps = (await GetFollowUpsAsync(db, threadIds, cancellationToken)).ToDictionary(f => f.ThreadId);
        // Because Inbounds is sorted descending, this takes the newest inbound message's display
        // name, or its address when the name is null.
        var firstMessageFromMap = messages.ToDictionary(
            p => p.Key,
            p => p.Value.Inbounds.Select(x => x.FromDisplay ?? x.FromAddress).FirstOrDefault());

        // Team info is loaded for every thread, not only those in threadIds, and looked up per
        // thread below.
        var teamByThread = await GetThreadTeamInfoAsync(db, cancellationToken);

        return threads.Select(thread =>
        {
            // The aggregate is null for threads without messages, which gives a count of 0, false
            // flags and null bubbles and sender.
            messages.TryGetValue(thread.Id, out var aggregate);
            var latestInboundDisplayName = aggregate?.Inbounds
                .Select(inbound => inbound.FromDisplay?.Trim())
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));

            return new ThreadListItem(
                thread.Id,
                thread.SubjectOrTitle,
                aggregate?.count ?? 0,
                aggregate?.latest,
                aggregate?.Inbounds.Any(x => x.Direction == MessageDirection.In && x.IsSeen == false) == true,
                followUps.TryGetValue(thread.Id, out var followUp) && !followUp.Notified,
                aggregate?.Inbounds.Any(x => x.Direction == MessageDirection.In && x.IsOfferAttentionHandled == false) == true,
                !aggregate?.HasOutbound == true && firstMessageFromMap.GetValueOrDefault(thread.Id) is { } fromValue && DalroLiaEmailIdentityFilter.MatchesPrimaryVelrorixMailbox(fromValue),
                aggregate?.SentFolder,
                aggregate?.Inbounds.Select(x => new ThreadBubbleDto
                {
                    From = x.FromDisplay ?? x.FromAddress,
                    Date = x.SentAt.ToString("dd.MM.yyyy"),
                    Text = !string.IsNullOrWhiteSpace(x.BodyText) ? x.BodyText : x.Subject ?? "",
                    Side = "left"
                }).ToList(),
                snoozes.SingleOrDefault(s => s.ThreadId == thread.Id),
                followUps.GetValueOrDefault(thread.Id),
                teamByThread.GetValueOrDefault(thread.Id),
                latestInboundDisplayName,
                aggregate?.ToRecipients);
        }).ToList();
    }

    private static async Task<IReadOnlyList<ThreadSnooze>> GetSnoozesAsync(VelrorixDbContext db, IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken) =>
        await db.ThreadSnoozes.AsNoTracking().Where(s => threadIds.Contains(s.ThreadId)).ToListAsync(cancellationToken).ConfigureAwait(false);

    private static async Task<IReadOnlyList<ThreadFollowUp>> GetFollowUpsAsync(VelrorixDbContext db, IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken) =>
        await db.ThreadFollowUps.AsNoTracking().Where(f => threadIds.Contains(f.ThreadId)).ToListAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Delegates to TeamCollaborationService and applies no filter by thread.
    /// </summary>
    private static Task<IReadOnlyDictionary<Guid, TeamListInfo>> GetThreadTeamInfoAsync(VelrorixDbContext db, CancellationToken cancellationToken) =>
        TeamCollaborationService.LoadListInfoAsync(db, cancellationToken);
}
