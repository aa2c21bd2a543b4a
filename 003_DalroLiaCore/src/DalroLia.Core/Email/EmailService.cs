/*
 * Loads and stores a stored message's remote content for the inbox, and keeps the account's mail
 * in step with the server. Inline images and attachments follow one path: a short-lived context
 * from _dbFactory, credentials from _credentials, a part list from _syncTransport, then downloads
 * into the message's cache folder under _attachmentRoot. SyncNewAsync and LoadOlderAsync take the
 * same per-account semaphore from AccountLock, so paging and syncing one account never overlap.
 * The helpers that touch the "email.paging" SyncCursor only change tracked entities, so the
 * caller's SaveChangesAsync must follow. The remaining static helpers fill in missing bodies,
 * build list snippets and merge participant lists.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// Liest und verwaltet das E-Mail-Backend: Konten synchronisieren, neue und ältere Nachrichten holen und
/// speichern, Anhänge und eingebettete Bilder laden.
/// </summary>
public sealed partial class EmailInboxService : IEmailInboxService
{
    /// <summary>
    /// Stellt die im HTML-Inhalt eingebetteten Bilder einer Mail lokal bereit: aus dem Cache oder,
    /// falls dort noch nichts liegt, per IMAP-Teilabruf.
    /// </summary>
    public async Task<InlineImageSet?> EnsureInlineImagesAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // Each call opens its own context, and the finally block disposes it on every return path.
        VelrorixDbContext db = _dbFactory();
        try
        {
            // The query only reads, so nothing is tracked. Thread is included because its
            // AccountId picks both the cache folder and the credentials.
            MessageEntity? message = await db.Messages.AsNoTracking()
                .Include(m => m.Thread)
                .FirstOrDefaultAsync(m => m.Id == messageId, cancellationToken).ConfigureAwait(false);
            // This runs before the null check, so a missing message or a body that references no
            // content IDs returns null without touching disk or network.
            IReadOnlyList<string> referenced = InlineImages.ReferencedContentIds(message?.BodyHtml);
            if (message == null || referenced.Count == 0)
            {
                return null;
            }

            // Inline images go into an "inline" subfolder of the same per-message folder that
            // attachments use.
            string folder = Path.Combine(MailAttachments.MessageCacheFolder(_attachmentRoot, message.Thread.AccountId, message.ImapUid, message.Id), "inline");
            // On a cache hit the server is never contacted.
            InlineImageSet? cached = InlineImages.TryLoad(folder);
            if (cached != null)
            {
                return cached;
            }

            EmailAccountCredentials? creds = await _credentials.TryGetAsync(message.Thread.AccountId, cancellationToken).ConfigureAwait(false);
            // Accounts without credentials, and demo accounts, have no server to ask, so no images
            // are supplied.
            if (creds == null || UsesDemoData(creds))
            {
                return null;
            }

            IReadOnlyList<RemoteMimePart> remote = await _syncTransport.FetchPartListAsync(creds, message.ImapUid, message.ExternalId, cancellationToken, message.ImapFolder).ConfigureAwait(false);
            // Referenced IDs are compared without regard to case, and each remote ContentId is
            // normalized before lookup.
            var wanted = new HashSet<string>(referenced, StringComparer.OrdinalIgnoreCase);
            // Parts whose normalized IDs differ only in case collapse to the first one. This keeps
            // the keys unique for the ToDictionary call further down, which would otherwise throw.
            List<RemoteMimePart> parts = remote
                .Where(p => p.ContentId != null && wanted.Contains(InlineImages.NormalizeContentId(p.ContentId)))
                .GroupBy(p => InlineImages.NormalizeContentId(p.ContentId!), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            if (parts.Count == 0)
            {
                // If the server listed parts but none is referenced, an empty mapping is saved to
                // the folder. If the part list itself is empty, nothing is saved and null is
                // returned, so a later call tries again.
                return remote.Count == 0 ? null : InlineImages.Save(folder, new Dictionary<string, string>());
            }

            // File names are numbered from 1 in part order; the third selected part gets index 3.
            var files = parts
                .Select((p, i) => (Part: p, FileName: InlineImages.FileNameFor(i + 1, p.FileName, p.Mime)))
                .ToList();
            // The folder must exist before the transport writes files into it.
            Directory.CreateDirectory(folder);
            // The transport receives a map from part specifier to target path and returns the
            // specifiers it actually wrote.
            IReadOnlyCollection<string> written = await _syncTransport.DownloadPartsAsync(
                creds, message.ImapUid, message.ExternalId,
                files.ToDictionary(f => f.Part.PartSpecifier, f => Path.Combine(folder, f.FileName)),
                cancellationToken, message.ImapFolder).ConfigureAwait(false);
            // Only parts the transport reports as written get an entry, keyed by normalized
            // content ID and mapped to the file name.
            Dictionary<string, string> saved = files
                .Where(f => written.Contains(f.Part.PartSpecifier))
                .ToDictionary(f => InlineImages.NormalizeContentId(f.Part.ContentId!), f => f.FileName, StringComparer.OrdinalIgnoreCase);
            // When nothing was written, no mapping is saved, so the next call starts the fetch
            // again instead of hitting an empty cache.
            return saved.Count == 0 ? null : InlineImages.Save(folder, saved);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Ordnet die Anhänge den Teilen der Mail auf dem Server zu, zuerst über den bereits vorhandenen
    /// Cache-Pfad, dann über Name, Größe und Reihenfolge, und speichert jede fehlende Datei unter
    /// <see cref="MailAttachments.MessageCacheFolder"/>.
    /// </summary>
    /// <param name="targets">Nur diese Anhänge aus <paramref name="all"/>.</param>
    private async Task<bool> DownloadPartsAsync(
        VelrorixDbContext db, EmailAccountCredentials creds, MessageEntity message,
        IReadOnlyList<Attachment> all, IReadOnlyList<Attachment> targets, CancellationToken cancellationToken)
    {
        // One part list serves every matching step below.
        IReadOnlyList<RemoteMimePart> remote = await _syncTransport.FetchPartListAsync(creds, message.ImapUid, message.ExternalId, cancellationToken, message.ImapFolder).ConfigureAwait(false);
        // Returning false here leaves all attachments unchanged and saves nothing.
        if (remote.Count == 0)
        {
            return false; // Struktur nicht lesbar (keine Netze, kein Server)
        }

        string folder = MailAttachments.MessageCacheFolder(_attachmentRoot, message.Thread.AccountId, message.ImapUid, message.Id);

        // 1) Bereits lokal vorhandene Anhänge anhand ihres Cache-Pfads dem passenden Teil zuordnen.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        // assigned maps an attachment ID to its part. taken stops one part from being given to two
        // attachments.
        var assigned = new Dictionary<Guid, RemoteMimePart>();
        // This step walks all attachments, not just the targets, so files already cached claim
        // their parts before name and size matching could hand those parts to other attachments.
        foreach (Attachment attachment in all.Where(a => IsLocalFile(a.LocalPathOrBlobRef)))
        {
            // A part matches when the cache path it would use for this file name equals the stored
            // path, with both expanded to full paths and compared without case. Only parts flagged
            // as attachments qualify.
            RemoteMimePart? match = remote.FirstOrDefault(p =>
                p.IsAttachment && !taken.Contains(p.PartSpecifier)
                && string.Equals(
                    Path.GetFullPath(MailAttachments.PartCachePath(folder, p.PartSpecifier, attachment.FileName)),
                    Path.GetFullPath(attachment.LocalPathOrBlobRef), StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                taken.Add(match.PartSpecifier);
                assigned[attachment.Id] = match;
            }
        }

        // 2) Übrige Anhänge anhand von Name und Größe zuordnen, im zweiten Durchgang zusätzlich
        //    mit der Reihenfolge.
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 sends -1 as the position, so only name and size count. Pass 1 sends the index
            // i. Attachments that match on name and size alone therefore claim their parts before
            // order decides the rest.
            for (int i = 0; i < all.Count; i++)
            {
                if (assigned.ContainsKey(all[i].Id))
                {
                    continue;
                }

                // Attachments already assigned were skipped above. Parts in taken are passed along
                // so they are not matched again.
                RemoteMimePart? match = MailAttachments.MatchPart(remote, all[i].FileName, all[i].Size, pass == 1 ? i : -1, taken);
                if (match != null)
                {
                    taken.Add(match.PartSpecifier);
                    assigned[all[i].Id] = match;
                }
            }
        }

        // destinations drives the download. byPart leads each written part specifier back to its
        // attachment.
        var destinations = new Dictionary<string, string>(StringComparer.Ordinal);
        var byPart = new Dictionary<string, Attachment>(StringComparer.Ordinal);
        // Only requested attachments with no existing local file are considered. Targets that
        // found no part stay unchanged.
        foreach (Attachment a in targets.Where(t => !IsLocalFile(t.LocalPathOrBlobRef)))
        {
            if (assigned.TryGetValue(a.Id, out RemoteMimePart? part))
            {
                string path = MailAttachments.PartCachePath(folder, part.PartSpecifier, a.FileName);
                // A file of zero length counts as missing and is downloaded again.
                if (File.Exists(path) && new FileInfo(path).Length > 0)
                {
                    // Die Datei liegt schon im Cache: nicht erneut vom Server holen.
                    a.LocalPathOrBlobRef = path;
                    a.Size = new FileInfo(path).Length;
                    continue;
                }

                // Keyed by part specifier, because the transport reports results by specifier.
                destinations[part.PartSpecifier] = path;
                byPart[part.PartSpecifier] = a;
            }
        }

        if (destinations.Count > 0)
        {
            foreach (string path in destinations.Values)
            {
                // Each parent directory is created, because PartCachePath decides the layout below
                // the message folder.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            }

            // All pending parts go to the server in a single call.
            IReadOnlyCollection<string> written = await _syncTransport.DownloadPartsAsync(creds, message.ImapUid, message.ExternalId, destinations, cancellationToken, message.ImapFolder).ConfigureAwait(false);
            foreach (string part in written)
            {
                // Only parts that were reported written and now exist on disk update their
                // attachment. The others keep no local path, so a later request retries them.
                if (byPart.TryGetValue(part, out Attachment? a) && File.Exists(destinations[part]))
                {
                    // The file goes through MarkAsFromInternet before it is recorded as the
                    // attachment's local copy.
                    MailAttachments.MarkAsFromInternet(destinations[part]);
                    a.LocalPathOrBlobRef = destinations[part];
                    a.Size = new FileInfo(destinations[part]).Length;
                }
            }
        }

        // Path and size changes go through the caller's db. The method returns true even when some
        // downloads failed.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Copies the attachment fields the view shows; the stored path becomes LocalPath.
    /// </summary>
    private static AttachmentViewModel ToViewModel(Attachment a) => new()
    {
        Id = a.Id,
        FileName = a.FileName,
        Mime = a.Mime,
        Size = a.Size,
        LocalPath = a.LocalPathOrBlobRef
    };

    /// <summary>Liegt dieser Anhang bereits lokal vor (Cache-Treffer statt Netzwerk)?</summary>
    private static bool IsLocalFile(string path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    /// <summary>Lädt die nächste Seite älterer Mails und zeigt sie in der Inbox.</summary>
    public async Task<OlderMailResult> LoadOlderAsync(Guid accountId, int pageSize = 50, CancellationToken cancellationToken = default)
    {
        // Dieselbe Sperre wie beim Synchronisieren: Blättern und Abgleich desselben Kontos laufen
        // nie gleichzeitig.
        SemaphoreSlim gate = AccountLock(accountId);
        // If cancellation fires while waiting, it throws before the try block, so Release is never
        // called without a matching wait.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // LoadOlderMailAsync runs while the lock is held.
            return await LoadOlderMailAsync(accountId, pageSize, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Holt die jüngsten <paramref name="take"/> Mails vom Server und speichert, was noch fehlt.
    /// Idempotent — läuft nach jedem Öffnen der Inbox.
    /// </summary>
    /// <returns>Was neu dazugekommen ist.</returns>
    public async Task<NewMailResult> SyncNewAsync(Guid accountId,
        int take = 20,
        CancellationToken cancellationToken = default)
    {
        // Same per-account lock as LoadOlderAsync.
        SemaphoreSlim gate = AccountLock(accountId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            VelrorixDbContext db = _dbFactory();
            try
            {
                Account? account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken).ConfigureAwait(false);
                // Credentials are only looked up when the account exists.
                EmailAccountCredentials? creds = account == null ? null : await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
                if (account == null || creds == null || UsesDemoData(creds))
                {
                    // Missing account, missing credentials and demo accounts yield an empty result
                    // and never reach the server.
                    return new NewMailResult();
                }

                // Asks the transport for the page at position 0 with take entries.
                FetchedEmailPage fetched = await _syncTransport.FetchOlderAsync(creds!, account.AddressOrId, 0, take, cancellationToken).ConfigureAwait(false);

                // Each entry records whether the stored message was updated rather than newly
                // added.
                var added = new List<(MessageEntity Message, bool Updated)>();
                var contacts = new List<ContactObservation>();
                // StoreFetchedAsync fills added and contacts and, with syncFlags set, also syncs
                // flags.
                await StoreFetchedAsync(db, account, fetched.Messages, cancellationToken, added, null, null, syncFlags: true, contacts).ConfigureAwait(false);

                // LastSyncAt is saved together with the stored messages in a single
                // SaveChangesAsync.
                account.LastSyncAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                // Contacts are recorded only after the save, through the factory instead of this
                // context.
                await ContactIndex.RecordAsync(_dbFactory, contacts, cancellationToken).ConfigureAwait(false);

                // MessagesAdded also counts updated messages, so it can exceed the number of
                // entries in Unread.
                return new NewMailResult
                {
                    MessagesAdded = added.Count,
                    Unread = added
                        // Nur neu eingegangene Nachrichten — Gesendetes und nur aktualisierte Mails
                        // lösen keinen Hinweis aus.
                        .Where(a => a.Message.Direction == MessageDirection.In && !a.Updated && a.Message.FolderKey != "blocked")
                        .OrderByDescending(a => a.Message.SentAt)
                        .Select(a => new NewMailInfo
                        {
                            AccountId = accountId,
                            ThreadId = a.Message.ThreadId,//jump to the right thread
                            MessageId = a.Message.Id,
                            FromDisplay = a.Message.FromDisplay,
                            FromAddress = a.Message.FromAddress,
                            Subject = a.Message.Subject,
                            SentAt = a.Message.SentAt
                        })
                        .ToList()
                };
            }
            finally
            {
                // The context is disposed before the lock is released in the outer finally.
                await db.DisposeAsync();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Benutzt dieses Konto den festen Demo-Inhalt statt eines echten Servers?</summary>
    internal static bool UsesDemoData(EmailAccountCredentials creds) =>
        creds.Kind == EmailCredentialKind.Demo
        || (creds.Kind == EmailCredentialKind.OAuthPending && !EmailAuthPolicy.UsesMicrosoftOAuth(creds));

    /// <summary>Das ältere-Mails-Blättern-Lesezeichen des Kontos (angelegt, aber nicht gespeichert).</summary>
    private static async Task<SyncCursor> GetPagingCursorAsync(VelrorixDbContext db, Guid accountId, CancellationToken cancellationToken)
    {
        // The local cache is checked first, so a cursor already added to this context but not yet
        // saved is found rather than added twice.
        SyncCursor? cursor = db.SyncCursors.Local.FirstOrDefault(c => c.AccountId == accountId && c.Channel == "email.paging")
            ?? await db.SyncCursors.FirstOrDefaultAsync(c => c.AccountId == accountId && c.Channel == "email.paging", cancellationToken).ConfigureAwait(false);
        if (cursor == null)
        {
            // A new cursor starts from the formatted state (0, -1).
            cursor = new SyncCursor
            {
                AccountId = accountId,
                Channel = "email.paging",
                CursorOrWatermark = MailPaging.FormatState(0, -1)
            };
            // Only added to the context; it is persisted by whichever SaveChangesAsync the caller
            // runs next.
            db.SyncCursors.Add(cursor);
        }
        return cursor;
    }

    /// <summary>Merkt sich, wie weit im Ordner geholt wurde und wo er endet (angelegt, aber nicht gespeichert).</summary>
    private static async Task RaisePagingDepthAsync(VelrorixDbContext db, Guid accountId, int fetchedNewest, int? totalCount, CancellationToken cancellationToken)
    {
        SyncCursor cursor = await GetPagingCursorAsync(db, accountId, cancellationToken).ConfigureAwait(false);
        (int high, int total) = MailPaging.ParseState(cursor.CursorOrWatermark);
        // The stored depth only grows. With a stored depth of 100 and fetchedNewest 50, it stays
        // 100. A null totalCount keeps the stored total.
        cursor.CursorOrWatermark = MailPaging.FormatState(Math.Max(high, fetchedNewest), totalCount ?? total);
        cursor.UpdatedAt = DateTimeOffset.UtcNow;
    }

    // ────────────────────────────────────────────────────────────────────────
    // Synchronisation (alle Konten)
    // ────────────────────────────────────────────────────────────────────────

    /// <summary>Synchronisiert jedes eingebundene E-Mail-Konto nacheinander.</summary>
    public async Task<IReadOnlyList<AccountSyncOutcome>> SyncAllAsync(CancellationToken cancellationToken = default)
    {
        // Frische Abfrage — diese Liste ändert sich, wenn ein neues Konto eingebunden wird.
        VelrorixDbContext db = _dbFactory();
        // The account list is copied into tuples, so the context can be disposed before any
        // network sync starts.
        List<(Guid Id, string Address)> accounts;
        try
        {
            // Only Ms365, Gmail and Imap accounts are synced.
            List<Account> all = await db.Accounts.AsNoTracking()
                .Where(a => a.Provider == AccountProvider.Ms365
                    || a.Provider == AccountProvider.Gmail
                    || a.Provider == AccountProvider.Imap)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // Sorting by address without case gives the outcomes a stable order.
            accounts = all.OrderBy(a => a.AddressOrId, StringComparer.OrdinalIgnoreCase).Select(a => (a.Id, a.AddressOrId)).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }

        // Each listed account gets exactly one outcome, whether it succeeded or failed.
        var outcomes = new List<AccountSyncOutcome>(accounts.Count);
        foreach ((Guid id, string address) in accounts)
        {
            SyncResult result;
            try
            {
                // Cancellation is not caught, so it ends the whole loop, while any other exception
                // becomes an "error" outcome for that account only.
                result = await SyncAccountAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Ein defektes Konto (ungültige Schlüssel, …) bricht nicht die Prüfung der übrigen Konten ab.
                result = new SyncResult
                {
                    Mode = "error",
                    Error = ex.Message
                };
            }

            outcomes.Add(new AccountSyncOutcome { AccountId = id, EmailAddress = address, Result = result });
        }

        return outcomes;
    }

    /// <summary>
    /// Ergänzt bei einer bereits gespeicherten Mail den fehlenden HTML-Inhalt und leitet einen fehlenden
    /// oder kaputten Klartext neu ab.
    /// </summary>
    private static void BackfillHtmlBody(MessageEntity existing, FetchedEmailMessage mail)
    {
        string? html = mail.BodyHtml;
        // HTML counts as new only when the stored HTML is blank and the fetched message has some.
        bool htmlNew = string.IsNullOrWhiteSpace(existing.BodyHtml) && !string.IsNullOrWhiteSpace(html);
        // Klartext wird auch dann neu abgeleitet, wenn der gespeicherte kaputt ist.
        bool textBroken = EmailHtml.LooksLikeCssLeak(existing.BodyText)
            || (string.IsNullOrWhiteSpace(existing.BodyText) && !string.IsNullOrWhiteSpace(html));
        // A complete stored message is left untouched.
        if (!htmlNew && !textBroken)
        {
            return;
        }

        // Ein bereits gespeicherter HTML-Inhalt bleibt.
        if (htmlNew)
        {
            existing.BodyHtml = html;
        }

        if (textBroken || htmlNew)
        {
            // At this point the stored HTML is preferred; the fetched HTML is used only when none
            // is stored.
            string bodyHtml = existing.BodyHtml ?? html!;
            // The fetched plain text is used unless it is blank or looks like leaked CSS;
            // otherwise the text is derived from the HTML.
            existing.BodyText = !string.IsNullOrWhiteSpace(mail.BodyText) && !EmailHtml.LooksLikeCssLeak(mail.BodyText)
                ? mail.BodyText!
                : EmailHtml.ToPlainText(bodyHtml);
        }
    }

    private static string Snippet(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        // Ein Textkörper, der nur aus durchgesickertem CSS besteht, wird nicht als Vorschau gezeigt.
        if (EmailHtml.LooksLikeCssLeak(body))
        {
            return "HTML-Mail";
        }

        // Line breaks become spaces, so the snippet fits on one line.
        string flat = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Longer text is cut to 117 characters plus an ellipsis; a 200-character body yields 118
        // characters.
        return flat.Length <= 120 ? flat : flat[..117] + "…";
    }

    private static string MergeParticipants(string? existingJson, FetchedEmailMessage mail)
    {
        // Duplicates are dropped without regard to case, so "A@x" and "a@x" count once.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank entries from the stored JSON are skipped.
        foreach (string p in TryParticipants(existingJson))
        {
            if (!string.IsNullOrWhiteSpace(p))
            {
                set.Add(p);
            }
        }

        // Without a display name only the address is added; otherwise it becomes "Name <address>".
        Add(set, string.IsNullOrWhiteSpace(mail.FromDisplay) ? mail.FromAddress : $"{mail.FromDisplay} <{mail.FromAddress}>");
        Add(set, mail.ToAddresses);
        Add(set, mail.CcAddresses);
        // The result is capped at NewMailWindow entries before it is serialized.
        return JsonSerializer.Serialize(set.Take(NewMailWindow).ToList());
    }

    private static void Add(HashSet<string> set, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Splits at commas and semicolons, trims each piece and drops empty ones; "a@x; b@y," adds
        // two entries.
        foreach (string part in value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            set.Add(part);
        }
    }
}
