/*
 * Searches mail in two ways: by LIKE matching over locally stored messages, and by IMAP SEARCH on
 * each mail account's server, with the server hits stored locally. Both return thread ids or inbox
 * rows that the list can show. The server path runs up to four accounts at once and checks their
 * folders one after another. It saves each page of hits through a single gate shared by every call
 * on this instance. It keeps results that had no errors in a small in-memory cache for five
 * minutes, keyed by scope and lowercased query.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Local FTS-less search plus on-demand IMAP SEARCH across all mail accounts.</summary>
public sealed class EmailSearchService : IEmailSearchService
{
    /// <summary>
    /// Hit limit passed to the transport for each folder search, so one all-folders search over one
    /// account asks for at most 300 messages.
    /// </summary>
    public const int ServerMaxResultsPerFolder = 100;
    public static readonly TimeSpan ServerCacheTtl = TimeSpan.FromMinutes(5);
    public const int MaxParallelAccounts = 4;

    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IEmailCredentialStore _credentials;
    private readonly IEmailMailboxTransport _transport;
    /// <summary>
    /// Keyed by CacheKey. Guarded by locking the dictionary itself, because concurrent searches can
    /// read and write it.
    /// </summary>
    private readonly Dictionary<string, (DateTime Stored, ServerSearchResult Result)> _cache = new();
    /// <summary>
    /// Serializes StoreHitsAsync across all accounts and all concurrent searches on this instance,
    /// so only one page is written at a time even while several accounts search in parallel.
    /// </summary>
    private readonly SemaphoreSlim _storeGate = new(1, 1);

    public EmailSearchService(
        Func<VelrorixDbContext> dbFactory,
        IEmailCredentialStore credentials,
        IEmailMailboxTransport transport)
    {
        _dbFactory = dbFactory;
        _credentials = credentials;
        _transport = transport;
    }

    public async Task<IReadOnlyList<ThreadListItem>> SearchLocalAsync(
        MailSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        // A query with no terms returns nothing instead of matching every message.
        var query = MailSearchQuery.Parse(request.Text);
        if (query.IsEmpty)
            return Array.Empty<ThreadListItem>();

        await using var db = _dbFactory();
        // A null account means the search covers every account.
        Guid? accountId = request.AllFolders ? null : request.AccountId;

        var threadIds = await BuildLocalQuery(db.Messages.AsNoTracking(), query, accountId)
            .Select(m => m.ThreadId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Threads the caller asks to keep are added even when no message matched. If both sets are
        // empty, nothing is loaded.
        var merged = threadIds.Concat(request.IncludeThreadIds).Distinct().ToList();
        if (merged.Count == 0)
            return Array.Empty<ThreadListItem>();

        IEnumerable<ThreadListItem> items = await EmailInboxService.GetInboxAsync(db, accountId, merged.ToArray(), cancellationToken)
            .ConfigureAwait(false);

        // The folder filter runs on the loaded rows, after the database query, and only for a
        // single-folder search.
        if (!request.AllFolders && !string.IsNullOrWhiteSpace(request.FolderKey))
            items = items.Where(t => InboxFolderPlacement.FolderKeyFor(t) == request.FolderKey);

        return items.Take(request.MaxResults).ToList();
    }

    public static IQueryable<MessageEntity> BuildLocalQuery(
        IQueryable<MessageEntity> messages,
        MailSearchQuery query,
        Guid? accountId)
    {
        // Every term adds its own Where, so a message must match all terms. Each term may match
        // any one of the six fields. Backslash is the LIKE escape character for the pattern.
        var q = messages.Where(m => m.Channel == "email");
        if (accountId is { } acc)
            q = q.Where(m => m.Thread.AccountId == acc);

        foreach (var term in query.Terms)
        {
            var pattern = MailSearchQuery.LikePattern(term);
            q = q.Where(m =>
                EF.Functions.Like(m.Subject, pattern, "\\")
                || EF.Functions.Like(m.FromDisplay, pattern, "\\")
                || EF.Functions.Like(m.FromAddress, pattern, "\\")
                || EF.Functions.Like(m.ToAddresses, pattern, "\\")
                || (m.CcAddresses != null && EF.Functions.Like(m.CcAddresses, pattern, "\\"))
                || EF.Functions.Like(m.BodyText, pattern, "\\"));
        }

        return q;
    }

    public async Task<ServerSearchResult> SearchServerAsync(
        MailSearchRequest request,
        CancellationToken cancellationToken = default,
        IProgress<IReadOnlyList<Guid>>? partial = null)
    {
        var query = MailSearchQuery.Parse(request.Text);
        // A missing transport or an empty query gives an empty result with no server contact.
        if (query.IsEmpty || _transport == null)
            return new ServerSearchResult();

        List<Account> accounts;
        await using (var db = _dbFactory())
        {
            var accountQuery = db.Accounts.AsNoTracking()
                .Where(a => a.Provider == AccountProvider.Ms365
                            || a.Provider == AccountProvider.Gmail
                            || a.Provider == AccountProvider.Imap);
            // A single-folder search without an AccountId still covers every account of the three
            // providers.
            if (!request.AllFolders && request.AccountId is { } single)
                accountQuery = accountQuery.Where(a => a.Id == single);
            accounts = await accountQuery.ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        var cacheKey = CacheKey(query, request);
        // A cache hit reports its whole thread list once through partial and returns without
        // contacting any server.
        if (!request.BypassCache && TryGetCached(cacheKey) is { } cached)
        {
            partial?.Report(cached.ThreadIds);
            return cached;
        }

        var folders = ServerFoldersFor(request);
        var threadIds = new HashSet<Guid>();
        var errors = new List<string>();
        var found = 0;
        var added = 0;
        var sync = new object();
        var slots = new SemaphoreSlim(MaxParallelAccounts);

        try
        {
            // Every account starts a task, but the semaphore lets at most MaxParallelAccounts of
            // them run at the same time.
            await Task.WhenAll(accounts.Select(async account =>
            {
                await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var creds = await _credentials.TryGetAsync(account.Id, cancellationToken).ConfigureAwait(false);
                    // Accounts with no stored credentials, or with credentials that
                    // EmailInboxService treats as demo data, are skipped without an error.
                    if (creds is null || EmailInboxService.UsesDemoData(creds))
                        return;

                    foreach (var folder in folders)
                    {
                        try
                        {
                            var page = await _transport.SearchAsync(
                                    creds,
                                    folder,
                                    query,
                                    ServerMaxResultsPerFolder,
                                    cancellationToken)
                                .ConfigureAwait(false);

                            await _storeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                            try
                            {
                                // Ids are collected into a local set first and merged under sync.
                                // The shared set is written by other accounts' tasks.
                                var ids = new HashSet<Guid>();
                                var stored = await StoreHitsAsync(account.Id, page, ids, cancellationToken).ConfigureAwait(false);
                                lock (sync)
                                {
                                    found += page.Messages.Count;
                                    added += stored;
                                    threadIds.UnionWith(ids);
                                }
                            }
                            finally
                            {
                                _storeGate.Release();
                            }

                            // Progress goes out only for a page that had hits. The snapshot is
                            // copied under the lock so the receiver never sees a set that is being
                            // changed.
                            if (page.Messages.Count > 0)
                            {
                                List<Guid> snapshot;
                                lock (sync)
                                    snapshot = threadIds.ToList();
                                partial?.Report(snapshot);
                            }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            var message = $"Serversuche in {folder.FullName ?? folder.Role.ToString()} fehlgeschlagen: {ex.Message}";
                            lock (sync)
                                errors.Add($"{account.AddressOrId}: {message}");
                            AppLog.Error(AppLog.Sources.EmailAccount(account.AddressOrId), message, null);
                        }
                    }
                }
                finally
                {
                    slots.Release();
                }
            })).ConfigureAwait(false);

            var result = new ServerSearchResult
            {
                ThreadIds = threadIds.ToList(),
                MessagesFound = found,
                MessagesAdded = added,
                Errors = errors,
            };

            // Results with any folder error are not cached, so the next identical search asks the
            // servers again.
            if (errors.Count == 0)
                PutCached(cacheKey, result);

            return result;
        }
        finally
        {
            // Runs after every task has finished, including when cancellation escapes from
            // Task.WhenAll.
            slots.Dispose();
        }
    }

    /// <summary>
    /// An all-folders key ignores account and folder. Example: account g, folder "inbox" and query
    /// "Foo Bar" give "g|inbox|foo bar", while the same query across all folders gives "all|foo
    /// bar".
    /// </summary>
    private static string CacheKey(MailSearchQuery query, MailSearchRequest request) =>
        request.AllFolders
            ? "all|" + query.ToString().ToLowerInvariant()
            : $"{request.AccountId}|{request.FolderKey}|{query.ToString().ToLowerInvariant()}";

    private ServerSearchResult? TryGetCached(string key)
    {
        lock (_cache)
        {
            // An expired entry is treated as a miss but stays in the dictionary until PutCached
            // prunes it.
            if (_cache.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.Stored < ServerCacheTtl)
                return entry.Result;
            return null;
        }
    }

    private void PutCached(string key, ServerSearchResult result)
    {
        lock (_cache)
        {
            // At 50 entries, expired ones are dropped first. If all 50 are still fresh, the whole
            // cache is cleared.
            if (_cache.Count >= 50)
            {
                foreach (var staleKey in _cache.Where(e => DateTime.UtcNow - e.Value.Stored >= ServerCacheTtl)
                                               .Select(e => e.Key)
                                               .ToList())
                {
                    _cache.Remove(staleKey);
                }

                if (_cache.Count >= 50)
                    _cache.Clear();
            }

            // The stored copy has MessagesAdded reset to 0, so a later cache hit does not claim
            // that it stored messages again.
            _cache[key] = (DateTime.UtcNow, new ServerSearchResult
            {
                ThreadIds = result.ThreadIds,
                MessagesFound = result.MessagesFound,
                MessagesAdded = 0,
                Errors = result.Errors,
            });
        }
    }

    public static IReadOnlyList<MailFolderTarget> ServerFoldersFor(MailSearchRequest request)
    {
        if (!request.AllFolders)
            return new[] { MailFolderMapping.TargetFor(request.FolderKey) };

        // An all-folders server search covers only inbox, archive and sent. Spam and trash are not
        // searched.
        return new[]
        {
            MailFolderTarget.Inbox,
            MailFolderTarget.Archive,
            MailFolderTarget.Sent,
        };
    }

    private async Task<int> StoreHitsAsync(
        Guid accountId,
        ServerSearchPage page,
        HashSet<Guid> threadIds,
        CancellationToken cancellationToken)
    {
        // An empty page returns before taking the per-account lock or opening a context.
        if (page.Messages.Count == 0)
            return 0;

        // A per-account lock, presumably shared with other code that writes this account's mail.
        // It is held while StoreFetchedAsync writes.
        var gate = MailAccountLocks.For(accountId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        await using var db = _dbFactory();
        // FirstAsync throws when the account row is gone. The caller records that as a folder
        // error.
        var account = await db.Accounts.FirstAsync(a => a.Id == accountId, cancellationToken)
            .ConfigureAwait(false);

        // Inbox hits are stored with no folder key or IMAP folder. Other folders pass their mapped
        // key and server folder name.
        var isInboxFetch = page.Role == MailFolderRole.Inbox || MailFolderMapping.IsInbox(page.Folder);
        var contactObservations = new List<ContactObservation>();
        var (added, _) = await EmailInboxService.StoreFetchedAsync(
                db,
                account,
                page.Messages,
                cancellationToken,
                folderKey: isInboxFetch
                    ? null
                    : MailFolderMapping.FolderKeyFor(page.Role, page.Folder),
                imapFolder: isInboxFetch ? null : page.Folder,
                contacts: contactObservations)
            .ConfigureAwait(false);

        // Saved before the contact index and the thread lookup, which would otherwise not see the
        // new messages.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await ContactIndex.RecordAsync(_dbFactory, contactObservations, cancellationToken).ConfigureAwait(false);

        // The thread lookup runs by external id, so hits that were already stored locally also
        // count toward the result, not just the new ones that added counts.
        var externalIds = page.Messages.Select(m => m.ExternalId).Distinct().ToList();
        var ids = await db.Messages.AsNoTracking()
            .Where(m => m.Thread.AccountId == accountId && externalIds.Contains(m.ExternalId))
            .Select(m => m.ThreadId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        threadIds.UnionWith(ids);
        return added;
        }
        finally
        {
            gate.Release();
        }
    }
}
