/*
 * Applies inbox actions to sets of conversations: marking read or unread, flagging, moving to
 * trash, archive or another folder, and permanent deletion. Every action goes through
 * ForEachAccountAsync. It groups the conversation ids by account and takes that account's lock. It
 * then loads the tracked threads with their messages into a fresh context and hands an
 * AccountContext to the action's core method. Flag and move actions save locally first. They call
 * the mailbox transport only for accounts with non-demo credentials, and restore a pre-change
 * snapshot if the server call throws. Permanent deletion contacts the server before removing any
 * records.
 */
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// E-Mail-Aktionen aus der Inbox: gelesen/ungelesen, Markieren, Löschen, Archivieren, Verschieben.
/// Sie wirken lokal sofort und bei Server-Konten zusätzlich auf dem Server. Lehnt der Server ab,
/// wird die lokale Änderung zurückgerollt. „Löschen“ verschiebt in den Papierkorb, „Archivieren“
/// ins Archiv. Das endgültige Löschen (<see cref="DeletePermanentlyAsync"/>) betrifft nur
/// Nachrichten in Ordnern, in denen Löschen endgültig ist.
/// </summary>
public sealed class EmailMailActionService : IEmailMailActionService
{
    /// <summary>
    /// Each call yields a new context that is disposed after use: one context for grouping the
    /// threads by account and one per account processed.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IEmailCredentialStore _credentials;
    /// <summary>
    /// May be null; then every action stays local, and ListFoldersAsync returns the fixed default
    /// folders.
    /// </summary>
    private readonly IEmailMailboxTransport? _transport;

    public EmailMailActionService(
        Func<VelrorixDbContext> dbFactory,
        IEmailCredentialStore credentials,
        IEmailMailboxTransport? transport)
    {
        _dbFactory = dbFactory;
        _credentials = credentials;
        _transport = transport;
    }

    /// <summary>
    /// Marking read targets every unseen message plus every incoming one, while marking unread
    /// targets only the newest message. Example: a thread with three read incoming messages marked
    /// unread gets only the newest unseen, so UnreadCount becomes 1.
    /// </summary>
    public Task<MailActionResult> SetSeenAsync(IReadOnlyCollection<Guid> threadIds, bool seen, CancellationToken cancellationToken = default) =>
        ForEachAccountAsync(threadIds, seen ? "Als gelesen markieren" : "Als ungelesen markieren",
            (ctx, ct) => ChangeFlagsAsync(ctx, MailFlags.Seen, seen,
                thread => seen ? thread.Messages.Where(m => !m.IsSeen || m.Direction == MessageDirection.In).ToList() : Newest(thread),
                m => m.IsSeen = seen, ct),
            cancellationToken);

    /// <summary>
    /// Flagging touches only the newest message, preferring incoming ones. Unflagging clears the
    /// flag on every flagged message of the thread, including older ones flagged elsewhere.
    /// </summary>
    public Task<MailActionResult> SetFlaggedAsync(IReadOnlyCollection<Guid> threadIds, bool flagged, CancellationToken cancellationToken = default) =>
        ForEachAccountAsync(threadIds, flagged ? "Markieren" : "Markierung entfernen",
            (ctx, ct) => ChangeFlagsAsync(ctx, MailFlags.Flagged, flagged,
                thread => flagged ? Newest(thread) : thread.Messages.Where(m => m.IsFlagged).ToList(),
                m => m.IsFlagged = flagged, ct),
            cancellationToken);

    /// <inheritdoc />
    public Task<MailActionResult> MoveToTrashAsync(IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken = default) =>
        MoveAsync(threadIds, MailFolderTarget.Trash, cancellationToken);

    /// <inheritdoc />
    public Task<MailActionResult> ArchiveAsync(IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken = default) =>
        MoveAsync(threadIds, MailFolderTarget.Archive, cancellationToken);

    /// <inheritdoc />
    public Task<MailActionResult> MoveAsync(IReadOnlyCollection<Guid> threadIds, MailFolderTarget target, CancellationToken cancellationToken = default)
    {
        // The label is used only in the error log when an account fails.
        var action = target.Role switch
        {
            MailFolderRole.Trash => "Löschen",
            MailFolderRole.Archive => "Archivieren",
            _ => $"Verschieben nach {target.FullName ?? target.Role.ToString()}",
        };
        // Which folder key the messages get locally and on the server is decided in MoveCoreAsync.
        return ForEachAccountAsync(threadIds, action, (ctx, ct) => MoveCoreAsync(ctx, target, ct),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<MailActionResult> DeletePermanentlyAsync(IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken = default) =>
        ForEachAccountAsync(threadIds, "Endgültig löschen", DeleteCoreAsync, cancellationToken);

    /// <summary>
    /// Credentials are looked up first, so an account without stored credentials, or with demo
    /// credentials, also gets the three fixed entries.
    /// </summary>
    public async Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var server = await ServerCredentialsAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (server is null || _transport is null)
        {
            // Ohne Server-Verbindung die Standard-Ziele statt einer leeren Liste.
            return new[]
            {
                new MailFolderInfo { FullName = "INBOX", DisplayName = InboxFolderPlacement.DisplayTitle("inbox"), Role = MailFolderRole.Inbox },
                new MailFolderInfo { FullName = "Archive", DisplayName = InboxFolderPlacement.DisplayTitle("archive"), Role = MailFolderRole.Archive },
                new MailFolderInfo { FullName = "Trash", DisplayName = InboxFolderPlacement.DisplayTitle("trash"), Role = MailFolderRole.Trash },
            };
        }

        return await _transport.ListFoldersAsync(server, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gruppiert die Konversationen nach Konto und führt die Aktion je Konto unter dessen Sperre
    /// aus. Fehler eines Kontos werden gezählt und protokolliert, die übrigen Konten laufen weiter.
    /// </summary>
    private async Task<MailActionResult> ForEachAccountAsync(
        IReadOnlyCollection<Guid> threadIds,
        string action,
        Func<AccountContext, CancellationToken, Task> work,
        CancellationToken cancellationToken)
    {
        // An empty request returns without opening a database context.
        if (threadIds.Count == 0)
        {
            return new MailActionResult();
        }

        // Counts come from the threads found, not from the ids passed in. Unknown ids and
        // non-email threads are therefore counted neither as succeeded nor as failed.
        var ids = threadIds.Distinct().ToList();
        List<(Guid AccountId, int Count)> threadsPerAccount;
        await using (var db = _dbFactory())
        {
            // Read without tracking, because only the account id of each email thread is needed
            // here.
            var accountOfThread = await db.Threads.AsNoTracking()
                .Where(t => ids.Contains(t.Id) && t.Channel == "email")
                .Select(t => t.AccountId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // Example: threads A and B of account 1 and thread C of account 2 give [(1, 2), (2,
            // 1)].
            threadsPerAccount = accountOfThread
                .GroupBy(a => a)
                .Select(g => (AccountId: g.Key, Count: g.Count()))
                .ToList();
        }

        var succeeded = 0;
        var failed = 0;
        var errors = new List<string>();
        foreach (var entry in threadsPerAccount)
        {
            // The wait happens before the try block, so Release in finally only runs once the lock
            // is held. If cancellation happens during the wait, the exception leaves without
            // releasing the lock.
            var gate = MailAccountLocks.For(entry.AccountId);
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Stays null if loading the account fails, so the error log entry then has no account
            // address.
            string? source = null;
            try
            {
                await using var accountDb = _dbFactory();
                // Throws if the account row is missing, which counts all of that account's
                // conversations as failed.
                var account = await accountDb.Accounts.FirstAsync(a => a.Id == entry.AccountId, cancellationToken).ConfigureAwait(false);
                source = account.AddressOrId;
                // This second load is tracked and includes the messages, because the core methods
                // modify and save these entities. It filters by account and id but does not
                // re-check the channel.
                var perAccount = await accountDb.Threads
                    .Include(t => t.Messages)
                    .Where(t => t.AccountId == entry.AccountId && ids.Contains(t.Id))
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                var ctx = new AccountContext
                {
                    Db = accountDb,
                    Account = account,
                    Threads = perAccount,
                    // Demo-Konten haben keine Server-Zugangsdaten — dort bleibt die Aktion lokal.
                    Server = await ServerCredentialsAsync(entry.AccountId, cancellationToken).ConfigureAwait(false),
                };
                // Success and failure are counted per conversation for the whole account. One
                // exception from the action marks all of that account's conversations as failed.
                await work(ctx, cancellationToken).ConfigureAwait(false);
                succeeded += entry.Count;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here, so it leaves the loop and discards the counts.
                // Accounts not yet processed are skipped, while finally still releases the current
                // lock.
                failed += entry.Count;
                errors.Add(ex.Message);
                AppLog.Error(
                    AppLog.Sources.EmailAccount(source),
                    $"{action} fehlgeschlagen ({entry.Count} Konversation(en)): {ex.Message}", null);
            }
            finally
            {
                gate.Release();
            }
        }

        return new MailActionResult { Succeeded = succeeded, Failed = failed, Errors = errors };
    }

    private async Task ChangeFlagsAsync(
        AccountContext ctx,
        MailFlags flag,
        bool set,
        Func<ThreadEntity, IReadOnlyList<MessageEntity>> select,
        Action<MessageEntity> apply,
        CancellationToken cancellationToken)
    {
        // Each thread's selector chooses which of its messages the flag applies to.
        var targets = ctx.Threads.SelectMany(select).ToList();
        var snapshot = Capture(ctx, targets); // vor der Änderung für die Rückabwicklung
        foreach (var message in targets)
        {
            apply(message);
        }

        // Runs before saving, so the new unread counts are written in the same save as the flags.
        RecountUnread(ctx.Threads);
        await ctx.Db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var refs = ServerRefs(targets);
        // Without a server path the local change stays saved as is.
        if (ctx.Server is null || _transport is null || refs.Count == 0)
        {
            return; // Demo-Konto oder keine Nachricht mit Server-Bezug — nur lokal.
        }

        try
        {
            await _transport.SetFlagsAsync(ctx.Server, refs, flag, set, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rolls back the already saved local change. The rethrow lets ForEachAccountAsync
            // count the failure and log it.
            await RestoreAsync(ctx, snapshot).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Verschiebt die Nachrichten lokal und danach auf dem Server; lehnt der Server ab, wird die
    /// lokale Änderung zurückgerollt. Danach werden Zielordner und neue Server-UIDs übernommen.
    /// </summary>
    private async Task MoveCoreAsync(AccountContext ctx, MailFolderTarget target, CancellationToken cancellationToken)
    {
        // Every message of each conversation is moved, whatever folder it is currently in.
        var targets = ctx.Threads.SelectMany(t => t.Messages).ToList();
        var snapshot = Capture(ctx, targets);
        // The provisional local folder key, derived from the requested target.
        var destinationKey = MailFolderMapping.FolderKeyFor(target);

        foreach (var message in targets)
        {
            message.FolderKey = destinationKey;
        }

        // Lokal sofort verschieben; ein Server-Fehler wird unten zurückgerollt.
        await ctx.Db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var refs = ServerRefs(targets);
        if (ctx.Server is null || _transport is null || refs.Count == 0)
        {
            return; // Demo-Konto oder keine Nachricht mit Server-Bezug — nur lokal.
        }

        ImapMoveResult moved;
        try
        {
            moved = await _transport.MoveAsync(ctx.Server, refs, target, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await RestoreAsync(ctx, snapshot).ConfigureAwait(false);
            throw;
        }

        // The server reports the actual destination, which may resolve to a different key than the
        // one requested. Only messages sent to the server receive this key.
        var destinationFolderKey = MailFolderMapping.FolderKeyFor(moved.DestinationRole, moved.DestinationFolder);
        // Messages without a server reference keep the provisional key set above.
        var onServer = refs.Select(r => r.MessageId).ToHashSet();
        foreach (var message in targets.Where(m => onServer.Contains(m.Id)))
        {
            message.FolderKey = destinationFolderKey;
            // The inbox is stored as a null server folder.
            message.ImapFolder = MailFolderMapping.IsInbox(moved.DestinationFolder) ? null : moved.DestinationFolder;
            // A message with no new UID reported by the server is left with a null UID.
            message.ImapUid = moved.NewImapUids.TryGetValue(message.Id, out var uid) ? uid : null;
        }

        // Uses no cancellation token, so the new folder and UIDs are saved even if cancellation
        // arrives after the server has already moved the messages.
        await ctx.Db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Endgültiges Löschen der Nachrichten, deren Ordner das erlaubt: zuerst auf dem Server,
    /// dann die Datensätze und leer gewordene Konversationen.
    /// </summary>
    private async Task DeleteCoreAsync(AccountContext ctx, CancellationToken cancellationToken)
    {
        // Only messages in folders where deletion is permanent are removed. Other messages in the
        // same conversation stay.
        var targets = ctx.Threads.SelectMany(t => t.Messages)
            .Where(m => MailFolderMapping.DeleteIsPermanent(m.FolderKey))
            .ToList();
        if (targets.Count == 0)
        {
            return;
        }

        var refs = ServerRefs(targets);
        // The server is called first. If it throws, no local record has been removed yet and the
        // exception propagates to ForEachAccountAsync.
        if (ctx.Server is not null && _transport is not null && refs.Count > 0)
        {
            await _transport.DeleteAsync(ctx.Server, refs, cancellationToken).ConfigureAwait(false);
        }

        var gone = targets.Select(m => m.Id).ToHashSet();
        foreach (var thread in ctx.Threads)
        {
            // The matching messages are copied to a list first, so the thread's collection can be
            // modified while looping.
            foreach (var message in thread.Messages.Where(m => gone.Contains(m.Id)).ToList())
            {
                thread.Messages.Remove(message);
                ctx.Db.Messages.Remove(message);
            }

            // Any loaded thread left with no messages is removed, not only threads that lost
            // messages in this call.
            if (thread.Messages.Count == 0)
            {
                ctx.Db.Threads.Remove(thread);
            }
        }

        RecountUnread(ctx.Threads);
        // Uses no cancellation token, because the server deletion has already happened and the
        // local records must follow it.
        await ctx.Db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        AppLog.Info(AppLog.Sources.EmailAccount(ctx.Account.AddressOrId), $"{targets.Count} Nachricht(en) endgültig gelöscht.");
    }

    /// <summary>
    /// Zugangsdaten für die Server-Aktionen — <c>null</c> bei Demo-Konten (lokaler Entwurfspfad).
    /// </summary>
    private async Task<EmailAccountCredentials?> ServerCredentialsAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var credentials = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Demo-data credentials are treated like missing ones, so actions for those accounts stay
        // local.
        return credentials is null || EmailInboxService.UsesDemoData(credentials) ? null : credentials;
    }

    /// <summary>Neueste eingehende Nachricht, sonst die neueste überhaupt — Ziel von „als ungelesen markieren“ und „Markieren“.</summary>
    private static IReadOnlyList<MessageEntity> Newest(ThreadEntity thread)
    {
        // Example: two outgoing messages and no incoming one give the newer outgoing message. An
        // empty thread gives an empty list, because MaxBy returns null.
        var newestIncoming = thread.Messages.Where(m => m.Direction == MessageDirection.In)
            .MaxBy(m => m.SentAt) ?? thread.Messages.MaxBy(m => m.SentAt);
        return newestIncoming is null ? Array.Empty<MessageEntity>() : new[] { newestIncoming };
    }

    /// <summary>
    /// Server-Verweise der Nachrichten, die eine Server-UID oder einen Server-Ordner haben.
    /// </summary>
    public static IReadOnlyList<ImapMessageRef> ServerRefs(IEnumerable<MessageEntity> messages) =>
        messages.Where(m => m.ImapUid is not null || m.ImapFolder is not null)
            .Select(m => new ImapMessageRef { MessageId = m.Id, Folder = m.ImapFolder, ImapUid = m.ImapUid, ExternalId = m.ExternalId })
            .ToList();

    /// <summary>Zählt die ungelesenen eingehenden Nachrichten je Konversation neu.</summary>
    private static void RecountUnread(IEnumerable<ThreadEntity> threads)
    {
        foreach (var thread in threads)
        {
            // Only incoming unseen messages count, so outgoing messages never raise the count.
            thread.UnreadCount = thread.Messages.Count(m => m.Direction == MessageDirection.In && !m.IsSeen);
        }
    }

    /// <summary>
    /// Message values are keyed by entity reference, and duplicates are removed before building the
    /// dictionary. The unread count of every thread in the context is captured, not just the
    /// targeted ones.
    /// </summary>
    private static (Dictionary<MessageEntity, Snapshot> Messages, Dictionary<ThreadEntity, int> Unread) Capture(
        AccountContext ctx,
        IEnumerable<MessageEntity> messages) =>
        (
            messages.Distinct().ToDictionary(m => m, m => new Snapshot(m.IsSeen, m.IsFlagged, m.FolderKey, m.ImapFolder, m.ImapUid)),
            ctx.Threads.ToDictionary(t => t, t => t.UnreadCount)
        );

    /// <summary>
    /// Writes back all five captured fields and every captured unread count, whichever of them the
    /// action changed. The save uses no cancellation token, so the rollback is not aborted by the
    /// same cancellation.
    /// </summary>
    private static async Task RestoreAsync(AccountContext ctx, (Dictionary<MessageEntity, Snapshot> Messages, Dictionary<ThreadEntity, int> Unread) snapshot)
    {
        foreach (var (message, values) in snapshot.Messages)
        {
            message.IsSeen = values.IsSeen;
            message.IsFlagged = values.IsFlagged;
            message.FolderKey = values.FolderKey;
            message.ImapFolder = values.ImapFolder;
            message.ImapUid = values.ImapUid;
        }

        foreach (var (thread, count) in snapshot.Unread)
        {
            thread.UnreadCount = count;
        }

        await ctx.Db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// The per-message values the flag and move actions can change, which RestoreAsync writes back.
    /// </summary>
    private sealed record Snapshot(bool IsSeen, bool IsFlagged, string? FolderKey, string? ImapFolder, string? ImapUid);

    /// <summary>
    /// Holds the state for one account during one action: its tracked context, the account row, the
    /// threads loaded for it, and server credentials that are null when the action must stay local.
    /// </summary>
    private sealed class AccountContext
    {
        public required VelrorixDbContext Db { get; init; }
        public required Entities.Account Account { get; init; }
        public required List<ThreadEntity> Threads { get; init; }
        public EmailAccountCredentials? Server { get; init; }
    }
}
