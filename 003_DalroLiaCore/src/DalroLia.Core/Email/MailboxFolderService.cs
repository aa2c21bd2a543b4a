/*
 * Keeps a per-account database cache of server mail folders in step with folder create, rename and
 * delete operations. Each public method takes the account's gate from MailAccountLocks and loads
 * the credentials. It then tries the Graph client through TryGraphAsync and falls back to the IMAP
 * transport when that returns false. After a server change, the folder list is re-read through
 * ReplaceCacheFromServerAsync, which clears and rewrites every row for the account. The single
 * affected row is then upserted or removed, so the cache is right even when the re-read failed and
 * was only logged. Rename and delete also move or drop the cached messages and threads that point
 * at the old folder.
 */
namespace DalroLia.Core.Email;

using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;

/// <summary>
/// Server folders for the mail sidebar: cached <c>MailboxFolders</c> rows, create/rename/delete against
/// Graph (Microsoft) or IMAP (everyone else). Every operation runs under the account's
/// <see cref="MailAccountLocks"/> gate. Demo accounts stay local only.
/// </summary>
public sealed class MailboxFolderService : IMailboxFolderService
{
    /// <summary>
    /// Each helper opens and disposes its own short-lived context, so no context is shared across
    /// operations.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IEmailCredentialStore _credentials;
    /// <summary>
    /// Checked against null at each use: a null transport puts create and rename on the local-only
    /// path and makes delete skip the server.
    /// </summary>
    private readonly IEmailMailboxTransport _transport;
    /// <summary>
    /// Optional; when it is null, TryGraphAsync returns false and every server change goes through
    /// the IMAP transport.
    /// </summary>
    private readonly IGraphMailFolderClient? _graph;

    public MailboxFolderService(
        Func<VelrorixDbContext> dbFactory,
        IEmailCredentialStore credentials,
        IEmailMailboxTransport transport,
        IGraphMailFolderClient? graph = null)
    {
        _dbFactory = dbFactory;
        _credentials = credentials;
        _transport = transport;
        _graph = graph;
    }

    /// <summary>
    /// Rebuilds the cached folder list from the server, or returns untouched when there are no
    /// credentials, only demo credentials or no transport. Unlike TryRefreshAsync, listing errors
    /// reach the caller here.
    /// </summary>
    public async Task RefreshAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        // Taken before any work and released in finally, so operations that take the same gate for
        // this account run one at a time.
        var gate = MailAccountLocks.For(accountId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var server = await ServerCredentialsAsync(accountId, cancellationToken).ConfigureAwait(false);
            if (server is null || _transport is null)
            {
                return;
            }

            await ReplaceCacheFromServerAsync(accountId, server, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<MailFolderInfo> CreateAsync(Guid accountId, string name, CancellationToken cancellationToken = default)
    {
        // A null name becomes an empty string, so the policy check below decides instead of a
        // NullReferenceException; this validation runs before the gate is awaited.
        var trimmed = name?.Trim() ?? string.Empty;
        if (!MailboxFolderPolicy.IsValidCreateName(trimmed))
        {
            throw new InvalidOperationException($"„{trimmed}“ kann nicht angelegt werden.");
        }

        var gate = MailAccountLocks.For(accountId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var account = await LoadAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
            var creds = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
            MailFolderInfo created;

            // With no credentials, demo credentials or no transport, nothing is sent to a server;
            // a role-less folder carrying the trimmed name is returned and cached.
            if (creds is null || EmailInboxService.UsesDemoData(creds) || _transport is null)
            {
                created = Local(trimmed);
                AppLog.Info(AppLog.Sources.EmailAccount(account.AddressOrId), $"Ordner „{trimmed}“ lokal angelegt.");
            }
            else
            {
                // True only when the Graph call itself ran; false means Graph did not apply or
                // refused, and IMAP does the create instead.
                if (await TryGraphAsync(account, creds,
                        async g => await g.CreateAsync(creds, trimmed, cancellationToken).ConfigureAwait(false),
                        cancellationToken).ConfigureAwait(false))
                {
                    // Graph does not echo the new folder; find it back in the listing.
                    created = await FindListedAsync(creds, trimmed, cancellationToken).ConfigureAwait(false) ?? Local(trimmed);
                    AppLog.Info(AppLog.Sources.EmailAccount(account.AddressOrId), $"Ordner „{created.FullName}“ über Microsoft Graph angelegt.");
                }
                else
                {
                    created = await _transport.CreateFolderAsync(creds, trimmed, cancellationToken).ConfigureAwait(false);
                    AppLog.Info(AppLog.Sources.EmailAccount(account.AddressOrId), $"Ordner „{created.FullName}“ per IMAP angelegt.");
                }
            }

            // Checked on the result because the listing lookup or the transport may return a
            // folder the policy protects; throwing here skips caching but leaves any server-side
            // folder in place.
            if (MailboxFolderPolicy.IsProtected(created))
            {
                throw new InvalidOperationException($"„{created.DisplayName}“ ist ein geschützter Ordner.");
            }

            // Refresh first, then upsert: the upsert keeps the new row cached even if the refresh
            // failed, and it only updates the row when the refresh already listed it.
            await TryRefreshAsync(account, creds, cancellationToken).ConfigureAwait(false);
            await UpsertAsync(accountId, created, cancellationToken).ConfigureAwait(false);
            return created;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// CanRename runs before anything else; the key is then expected to start with the five
    /// characters of "imap:", which are sliced off to get the server path.
    /// </summary>
    public async Task<MailFolderInfo> RenameAsync(Guid accountId, string folderKey, string newName, CancellationToken cancellationToken = default)
    {
        if (!MailboxFolderPolicy.CanRename(folderKey))
        {
            throw new InvalidOperationException("Dieser Ordner ist geschützt.");
        }

        var trimmed = newName?.Trim() ?? string.Empty;
        if (!MailboxFolderPolicy.IsValidCreateName(trimmed))
        {
            throw new InvalidOperationException($"„{trimmed}“ ist kein gültiger Ordnername.");
        }

        // For example, "imap:Projects/Old" gives "Projects/Old"; a key shorter than the prefix
        // makes the slice throw.
        var oldFull = folderKey["imap:".Length..];

        var gate = MailAccountLocks.For(accountId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var account = await LoadAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
            var creds = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
            MailFolderInfo renamed;

            if (creds is null || EmailInboxService.UsesDemoData(creds) || _transport is null)
            {
                renamed = Local(trimmed);
            }
            else if (await TryGraphAsync(account, creds,
                         async g => await g.RenameAsync(creds, MailFolderMapping.DisplayName(oldFull, '/'), trimmed, cancellationToken).ConfigureAwait(false),
                         cancellationToken).ConfigureAwait(false))
            {
                // As in create, Graph returns no folder, so the renamed one is looked up by name,
                // falling back to a role-less local entry.
                renamed = await FindListedAsync(creds, trimmed, cancellationToken).ConfigureAwait(false) ?? Local(trimmed);
            }
            else
            {
                // IMAP gets the full old path, while the Graph branch above passes only the name
                // that MailFolderMapping.DisplayName derives from it.
                renamed = await _transport.RenameFolderAsync(creds, oldFull, trimmed, cancellationToken).ConfigureAwait(false);
            }

            if (MailboxFolderPolicy.IsProtected(renamed))
            {
                throw new InvalidOperationException($"„{renamed.DisplayName}“ ist ein geschützter Ordner.");
            }

            // Uses the role-based key when the mapping gives one; otherwise FullName
            // "Projects/New" yields "imap:Projects/New".
            var newKey = MailFolderMapping.FolderKeyFor(renamed.Role, renamed.FullName) ?? $"imap:{renamed.FullName}";

            // Re-point the cached mail before refreshing the folder list.
            await using (var db = _dbFactory())
            {
                // Messages are matched by either the old key or the old IMAP folder, so rows that
                // carry only one of the two still move.
                await RetargetMessagesAsync(db, accountId, folderKey, oldFull, newKey, renamed.FullName, cancellationToken).ConfigureAwait(false);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            await TryRefreshAsync(account, creds, cancellationToken).ConfigureAwait(false);
            await UpsertAsync(accountId, renamed, cancellationToken).ConfigureAwait(false);
            // Removed last, after the refresh and upsert, so a stale old row disappears whether
            // the refresh failed or still listed the old name.
            await RemoveCacheAsync(accountId, oldFull, cancellationToken).ConfigureAwait(false);

            AppLog.Info(AppLog.Sources.EmailAccount(account.AddressOrId), $"Ordner „{oldFull}“ umbenannt in „{renamed.FullName}“.");
            return renamed;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A server-side error throws before any local cleanup, leaving cached messages and folder rows
    /// as they were.
    /// </summary>
    public async Task DeleteAsync(Guid accountId, string folderKey, CancellationToken cancellationToken = default)
    {
        if (!MailboxFolderPolicy.CanDelete(folderKey))
        {
            throw new InvalidOperationException("Dieser Ordner ist geschützt.");
        }

        var full = folderKey["imap:".Length..];
        var gate = MailAccountLocks.For(accountId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var account = await LoadAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
            var creds = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);

            if (creds is not null && !EmailInboxService.UsesDemoData(creds) && _transport is not null)
            {
                // Graph deletes by the derived display name, while the IMAP fallback below uses
                // the full path.
                var leaf = MailFolderMapping.DisplayName(full, '/');
                if (!await TryGraphAsync(account, creds,
                        async g => await g.DeleteAsync(creds, leaf, cancellationToken).ConfigureAwait(false),
                        cancellationToken).ConfigureAwait(false))
                {
                    await _transport.DeleteFolderAsync(creds, full, cancellationToken).ConfigureAwait(false);
                }
            }

            // Runs for demo and local accounts too, so their cached mail in the folder is dropped
            // even though no server was contacted.
            await using (var db = _dbFactory())
            {
                await RemoveMessagesAsync(db, accountId, folderKey, full, cancellationToken).ConfigureAwait(false);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            await TryRefreshAsync(account, creds, cancellationToken).ConfigureAwait(false);
            // Drops the row even when the refresh failed and left the old listing in place.
            await RemoveCacheAsync(accountId, full, cancellationToken).ConfigureAwait(false);

            AppLog.Info(AppLog.Sources.EmailAccount(account.AddressOrId), $"Ordner „{full}“ gelöscht.");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns true only after work has completed on Graph. It returns false when no client is
    /// registered, the account is not Microsoft, Graph reports it cannot manage folders, or Graph
    /// refuses with 401, 403, 404 or an auth error. Any other exception propagates and aborts the
    /// caller instead of falling back to IMAP.
    /// </summary>
    private async Task<bool> TryGraphAsync(
        Account account,
        EmailAccountCredentials creds,
        Func<IGraphMailFolderClient, Task> work,
        CancellationToken cancellationToken)
    {
        // Only Microsoft accounts ever talk to Graph; everyone else goes straight to IMAP.
        if (_graph is null || !EmailAuthPolicy.IsMicrosoftAccount(account.Provider, creds.ImapHost, creds.SmtpHost))
        {
            return false;
        }

        try
        {
            if (!await _graph.CanManageAsync(creds, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            await work(_graph).ConfigureAwait(false);
            return true;
        }
        catch (GraphApiException ex) when (ex.StatusCode is 401 or 403 or 404)
        {
            // Only these refusal statuses are logged and turned into an IMAP fallback; other
            // GraphApiException status codes are not caught here.
            AppLog.Warning(AppLog.Sources.EmailAccount(account.AddressOrId), $"Graph-Ordner abgelehnt ({ex.StatusCode}), weiter mit IMAP.");
            return false;
        }
        catch (GraphAuthException ex)
        {
            AppLog.Warning(AppLog.Sources.EmailAccount(account.AddressOrId), $"Graph-Ordner ohne Berechtigung ({ex.ScopesLabel}), weiter mit IMAP.");
            return false;
        }
    }

    /// <summary>
    /// Best-effort refresh: failures other than cancellation are logged and swallowed, so a server
    /// change that already succeeded is not reported as failed.
    /// </summary>
    private async Task TryRefreshAsync(Account account, EmailAccountCredentials? creds, CancellationToken cancellationToken)
    {
        if (creds is null || EmailInboxService.UsesDemoData(creds) || _transport is null)
        {
            return;
        }

        try
        {
            await ReplaceCacheFromServerAsync(account.Id, creds, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Warning(AppLog.Sources.EmailAccount(account.AddressOrId), $"Ordnerliste konnte nicht aktualisiert werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists before opening the context, so a listing error leaves the old rows untouched. The
    /// removals and inserts then go through one SaveChanges, and an empty listing clears every row
    /// for the account.
    /// </summary>
    private async Task ReplaceCacheFromServerAsync(Guid accountId, EmailAccountCredentials creds, CancellationToken cancellationToken)
    {
        var listed = await _transport.ListFoldersAsync(creds, cancellationToken).ConfigureAwait(false);

        await using var db = _dbFactory();
        var existing = await db.MailboxFolders.Where(f => f.AccountId == accountId).ToListAsync(cancellationToken).ConfigureAwait(false);
        db.MailboxFolders.RemoveRange(existing);

        foreach (var folder in listed)
        {
            // Protected folders and folders without a server key never enter the cache.
            if (!Keep(folder))
            {
                continue;
            }

            db.MailboxFolders.Add(Row(accountId, folder));
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first listed folder whose display name, full name or derived leaf name equals
    /// name ignoring case, or null. When two parents hold the same leaf, listing order decides.
    /// </summary>
    private async Task<MailFolderInfo?> FindListedAsync(EmailAccountCredentials creds, string name, CancellationToken cancellationToken)
    {
        var listed = await _transport.ListFoldersAsync(creds, cancellationToken).ConfigureAwait(false);
        return listed.FirstOrDefault(f =>
            string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(f.FullName, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(MailFolderMapping.DisplayName(f.FullName, '/'), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches on account and exact FullName, updating display name and role or adding a row;
    /// folders rejected by Keep are skipped.
    /// </summary>
    private async Task UpsertAsync(Guid accountId, MailFolderInfo folder, CancellationToken cancellationToken)
    {
        if (!Keep(folder))
        {
            return;
        }

        await using var db = _dbFactory();
        var row = await db.MailboxFolders
            .FirstOrDefaultAsync(f => f.AccountId == accountId && f.FullName == folder.FullName, cancellationToken)
            .ConfigureAwait(false);

        if (row is null)
        {
            db.MailboxFolders.Add(Row(accountId, folder));
        }
        else
        {
            // Same blank-name fallback as Row, so a row never stores an empty display name.
            row.DisplayName = string.IsNullOrWhiteSpace(folder.DisplayName) ? folder.FullName : folder.DisplayName;
            row.Role = (int)folder.Role;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task RemoveCacheAsync(Guid accountId, string fullName, CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        var rows = await db.MailboxFolders
            .Where(f => f.AccountId == accountId && f.FullName == fullName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Nothing matched, so no SaveChanges round trip is made.
        if (rows.Count == 0)
        {
            return;
        }

        db.MailboxFolders.RemoveRange(rows);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only changes tracked entities; the caller's SaveChangesAsync persists them.
    /// </summary>
    private static async Task RetargetMessagesAsync(VelrorixDbContext db, Guid accountId, string oldKey, string oldFull, string newKey, string newFull, CancellationToken cancellationToken)
    {
        var messages = await db.Messages
            .Where(m => m.Thread.AccountId == accountId
                && (m.FolderKey == oldKey || m.ImapFolder == oldFull))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var message in messages)
        {
            message.FolderKey = newKey;
            // When the new name counts as the inbox, ImapFolder is cleared to null; otherwise it
            // holds the new full name.
            message.ImapFolder = MailFolderMapping.IsInbox(newFull) ? null : newFull;
        }
    }

    /// <summary>
    /// Saves the message deletions itself before reloading the threads, so the reloaded Messages
    /// collections no longer hold the removed rows. The thread changes are left for the caller's
    /// save.
    /// </summary>
    private static async Task RemoveMessagesAsync(VelrorixDbContext db, Guid accountId, string folderKey, string fullName, CancellationToken cancellationToken)
    {
        var messages = await db.Messages
            .Where(m => m.Thread.AccountId == accountId
                && (m.FolderKey == folderKey || m.ImapFolder == fullName))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (messages.Count == 0)
        {
            return;
        }

        // Thread ids are collected before removal because the affected threads are reloaded by id
        // afterwards.
        var threadIds = messages.Select(m => m.ThreadId).Distinct().ToList();
        db.Messages.RemoveRange(messages);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Drop the threads left without messages; recount the others.
        var threads = await db.Threads.Include(t => t.Messages)
            .Where(t => threadIds.Contains(t.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var thread in threads)
        {
            if (thread.Messages.Count == 0)
            {
                db.Threads.Remove(thread);
                continue;
            }

            // Example: three remaining messages, two incoming with one unseen, give UnreadCount 1.
            // LastMessageAt becomes the latest SentAt among the survivors.
            thread.UnreadCount = thread.Messages.Count(m => m.Direction == MessageDirection.In && !m.IsSeen);
            thread.LastMessageAt = thread.Messages.Max(m => m.SentAt);
        }
    }

    private async Task<Account> LoadAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        // FirstAsync throws for an unknown id; the caller is inside the gate, so its finally still
        // releases it.
        return await db.Accounts.AsNoTracking().FirstAsync(a => a.Id == accountId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<EmailAccountCredentials?> ServerCredentialsAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var creds = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Demo credentials count as none, which makes RefreshAsync return without listing.
        return creds is null || EmailInboxService.UsesDemoData(creds) ? null : creds;
    }

    /// <summary>
    /// Two checks are needed: protection by folder and protection by derived key, and the key must
    /// also be a server folder key.
    /// </summary>
    private static bool Keep(MailFolderInfo folder)
    {
        if (MailboxFolderPolicy.IsProtected(folder))
        {
            return false;
        }

        var key = MailFolderMapping.FolderKeyFor(folder.Role, folder.FullName);
        return MailFolderMapping.IsServerFolderKey(key) && !MailboxFolderPolicy.IsProtected(key);
    }

    private static MailboxFolderEntity Row(Guid accountId, MailFolderInfo folder) => new()
    {
        AccountId = accountId,
        FullName = folder.FullName,
        DisplayName = string.IsNullOrWhiteSpace(folder.DisplayName) ? folder.FullName : folder.DisplayName,
        Role = (int)folder.Role,
    };

    /// <summary>
    /// Role-less entry used when nothing was sent to a server or the listing lookup found no match.
    /// </summary>
    private static MailFolderInfo Local(string name) => new() { FullName = name, DisplayName = name, Role = MailFolderRole.None };
}
