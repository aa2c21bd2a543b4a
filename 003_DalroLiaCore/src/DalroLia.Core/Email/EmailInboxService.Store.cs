using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Reads e-mail conversations from the local database.</summary>
public sealed partial class EmailInboxService : IEmailInboxService
{
    /// <summary>
    /// Stores one fetched batch without touching bodies that were already loaded. Because headers and bodies are fetched
    /// in two passes, a header-only copy must be upgraded later — otherwise its (empty) body would be kept forever.
    /// </summary>
    internal static async Task<(int Imported, int ServerTotal)> StoreFetchedAsync(VelrorixDbContext db, Account account, IReadOnlyList<FetchedEmailMessage> fetched, CancellationToken cancellationToken, List<(MessageEntity Message, bool Seen)>? added = null, string? folderKey = null, string? imapFolder = null, bool syncFlags = false, List<ContactObservation>? contacts = null)
    {
        // An empty batch returns (0, 0) before any query is run.
        if (fetched.Count == 0)
        {
            return (0, 0);
        }

        // Blocked addresses match ignoring case; the sender goes through
        // BlockedSenderService.Canonical before the lookup below.
        var blocked = (await db.BlockedSenders.AsNoTracking().Select(b => b.Address).ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Loaded in full (few rows): an incoming reply can clear a reminder without a query per mail.
        var followUps = (await db.ThreadFollowUps.ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(f => f.ThreadId);
        // Oldest first, so a mail that starts a conversation creates its thread and registers its
        // reply key before a reply later in the same batch looks that key up.
        var keyed = fetched.OrderBy(m => m.SentAt)
            .Select(m => (Mail: m, Key: ThreadGrouping.BuildLocalThreadKey(account.AddressOrId, m.InReplyTo, m.ReferencesHeader, m.Subject)))
            .ToList();
        var threadKeys = keyed.Select(k => k.Key).Distinct(StringComparer.Ordinal).ToList();
        var existingThreads = await db.Threads
            .Where(t => t.AccountId == account.Id && t.Channel == "email" && threadKeys.Contains(t.ExternalId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A conversation can exist twice (two threads with the same key); use the first one.
        var threads = existingThreads.GroupBy(t => t.ExternalId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // A reply keyed by its root Message-Id joins the thread of that root mail while the key has no thread of its own.
        var roots = threadKeys.Where(k => k.StartsWith("msgid:", StringComparison.Ordinal) && !threads.ContainsKey(k))
            .Select(k => "<" + k[6..] + ">").ToList();
        // Root mails are looked up by lower-cased Message-Id. k[6..] drops the six-character
        // "msgid:" prefix, so "msgid:a@b" is searched as "<a@b>".
        foreach (var root in await db.Messages.Include(m => m.Thread)
                     .Where(m => m.Channel == "email" && m.Thread!.AccountId == account.Id && roots.Contains(m.ExternalId.ToLower()))
                     .ToListAsync(cancellationToken)
                     .ConfigureAwait(false))
        {
            // The key is rebuilt from the root's Message-Id alone. TryAdd keeps any thread already
            // registered under that key.
            threads.TryAdd(ThreadGrouping.BuildLocalThreadKey(account.AddressOrId, root.ExternalId, null, null), root.Thread!);
        }

        var externalIds = fetched.Select(m => m.ExternalId).Distinct(StringComparer.Ordinal).ToList();
        // Duplicate stored copies of one Message-Id collapse to the first, as the threads do
        // above.
        var existingMessages = (await db.Messages
                .Include(m => m.Attachments)
                .Where(m => m.Channel == "email" && m.Thread.AccountId == account.Id && externalIds.Contains(m.ExternalId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .GroupBy(m => m.ExternalId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var imported = 0;
        var importedExternalIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (mail, threadKey) in keyed)
        {
            if (!threads.TryGetValue(threadKey, out var thread))
            {
                thread = new ThreadEntity
                {
                    AccountId = account.Id,
                    Channel = "email",
                    ExternalId = threadKey,
                    SubjectOrTitle = ThreadGrouping.NormalizeSubject(mail.Subject),
                    ParticipantsJson = "[]",
                    LastMessageAt = mail.SentAt,
                    UnreadCount = 0,
                };
                db.Threads.Add(thread);
                // Registered so that later mails in this batch with the same key join this thread
                // instead of creating a second one.
                threads[threadKey] = thread;
            }

            importedExternalIds.Add(threadKey);

            // The mail was stored either before this run or earlier in this batch (see below).
            // Only body, UID and flags are updated here: no new row and no unread change.
            if (existingMessages.TryGetValue(mail.ExternalId, out var existing))
            {
                // A header-only copy is upgraded once a full fetch arrives. Stored HTML is never
                // replaced; only missing HTML or broken text is filled in.
                if (!existing.BodyLoaded && mail.BodyLoaded)
                {
                    ApplyFullBody(db, existing, mail);
                }
                else
                {
                    // An earlier run may have stored an HTML body without the derived text version.
                    BackfillHtmlBody(existing, mail);
                }
                // The stored UID wins here, whereas ApplyFullBody prefers the fetched one.
                existing.ImapUid ??= mail.ImapUid;
                // Only compare flags of folders whose set of messages is complete on both sides (see InboxSyncService):
                // elsewhere a missing entry ≠ removed, and a message from another folder would be treated as unknown.
                if (syncFlags && existing.ThreadId == thread.Id && string.Equals(existing.ImapFolder, imapFolder, StringComparison.Ordinal))
                {
                    ApplyServerFlags(thread, existing, mail);
                }
                continue;
            }

            // Direction depends on the sender alone, ignoring case: mail from the account's own
            // address counts as sent.
            var direction = string.Equals(mail.FromAddress, account.AddressOrId, StringComparison.OrdinalIgnoreCase)
                ? MessageDirection.Out : MessageDirection.In;
            // Only incoming mail can land in the "blocked" folder, and it is still stored.
            var fromBlockedSender = direction == MessageDirection.In && blocked.Contains(BlockedSenderService.Canonical(mail.FromAddress));
            var unsubscribe = ListUnsubscribeParser.Parse(mail.ListUnsubscribeHeader, mail.ListUnsubscribePostHeader);
            // Newsletters are not blocked (the user wants to read the content), but they are recognisable as such.
            var isNewsletter = unsubscribe.HasUnsubscribe;
            var message = new MessageEntity
            {
                ThreadId = thread.Id,
                Channel = "email",
                Direction = direction,
                ExternalId = mail.ExternalId,
                Subject = mail.Subject,
                FromDisplay = mail.FromDisplay,
                FromAddress = mail.FromAddress,
                ToAddresses = mail.ToAddresses,
                CcAddresses = mail.CcAddresses,
                InReplyTo = mail.InReplyTo,
                ReferencesHeader = mail.ReferencesHeader,
                // Plain text part of multipart/alternative can be empty here — derive it from HTML.
                BodyText = string.IsNullOrWhiteSpace(mail.BodyText) && !string.IsNullOrWhiteSpace(mail.BodyHtml)
                    ? EmailHtml.ToPlainText(mail.BodyHtml)
                    : mail.BodyText,
                BodyHtml = mail.BodyHtml,
                SentAt = mail.SentAt,
                HasAttachments = mail.HasAttachments,
                ListUnsubscribeHeader = unsubscribe.RawListUnsubscribe,
                ListUnsubscribePostHeader = unsubscribe.RawListUnsubscribePost,
                IsNewsletter = isNewsletter,
                ImapUid = mail.ImapUid,
                BodyLoaded = mail.BodyLoaded,
                // Outgoing mail counts as read.
                IsSeen = direction == MessageDirection.Out || mail.IsSeen,
                IsFlagged = mail.IsFlagged,
                FolderKey = fromBlockedSender ? "blocked" : folderKey,
                ImapFolder = imapFolder,
            };
            // A reply from the other side can end an open reminder.
            if (direction == MessageDirection.In
                && followUps.TryGetValue(thread.Id, out var reminder)
                && FollowUpRules.ShouldClear(reminder.CreatedAt, reminder.Until, true, direction, mail.SentAt))
            {
                db.ThreadFollowUps.Remove(reminder);
                // Also dropped from the map, so a second reply later in the batch does not remove
                // the same row twice.
                followUps.Remove(thread.Id);
                AppLog.Info("E-Mail", "Antwort-Erinnerung aufgehoben: Antwort ist vor der Frist da.");
            }
            if (isNewsletter)
            {
                // Once any mail in a thread is a newsletter, the thread is marked as one; nothing
                // here clears the mark.
                thread.IsNewsletter = true;
            }
            foreach (var attachment in mail.Attachments)
            {
                message.Attachments.Add(new Attachment
                {
                    FileName = attachment.FileName,
                    Mime = attachment.Mime,
                    Size = attachment.Size,
                    LocalPathOrBlobRef = attachment.LocalPathOrBlobRef,
                });
            }
            db.Messages.Add(message);
            // Passes the server's seen flag, not IsSeen, which is forced to true for sent mail.
            added?.Add((message, mail.IsSeen));
            contacts?.AddRange(ContactIndex.Observe(message));
            // Recorded as existing, so the same Message-Id later in the batch updates this row
            // instead of adding a second one.
            existingMessages[mail.ExternalId] = message;
            // The key a reply to this mail carries, for a reply later in the batch.
            threads.TryAdd(ThreadGrouping.BuildLocalThreadKey(account.AddressOrId, mail.ExternalId, null, null), thread);
            // Only unread incoming mail raises the count; ApplyServerFlags adjusts it later.
            if (direction == MessageDirection.In && !mail.IsSeen)
            {
                thread.UnreadCount++;
            }
            // Ties count as newer, so with equal timestamps the later mail in batch order sets the
            // subject. A thread without LastMessageAt always takes the mail's time.
            if (mail.SentAt >= (thread.LastMessageAt ?? DateTimeOffset.MinValue))
            {
                thread.LastMessageAt = mail.SentAt;
                thread.SubjectOrTitle = ThreadGrouping.NormalizeSubject(mail.Subject);
            }
            thread.ParticipantsJson = MergeParticipants(thread.ParticipantsJson, mail);
            imported++;
        }

        return (imported, importedExternalIds.Count);
    }

    /// <summary>IMAP flags belong to the server, not to the message copy: the same mail can be flagged or seen in another
    /// mail program. Applied during a regular sync to keep the list in step with the server.</summary>
    private static void ApplyServerFlags(ThreadEntity thread, MessageEntity existing, FetchedEmailMessage mail)
    {
        // The flagged state is always copied. Seen state and unread count change only for incoming
        // mail whose seen state differs.
        existing.IsFlagged = mail.IsFlagged;
        if (existing.Direction != MessageDirection.In || existing.IsSeen == mail.IsSeen)
        {
            return;
        }
        existing.IsSeen = mail.IsSeen;
        // Clamped at zero: a count of 0 with a mail turning seen stays 0 instead of becoming -1.
        thread.UnreadCount = Math.Max(0, thread.UnreadCount + (mail.IsSeen ? -1 : 1));
    }

    /// <summary>Copies a fully fetched mail over a previously stored header-only copy.</summary>
    private static void ApplyFullBody(VelrorixDbContext db, MessageEntity existing, FetchedEmailMessage mail)
    {
        existing.BodyHtml = mail.BodyHtml;
        existing.BodyText = string.IsNullOrWhiteSpace(mail.BodyText) && !string.IsNullOrWhiteSpace(mail.BodyHtml)
            ? EmailHtml.ToPlainText(mail.BodyHtml) : mail.BodyText;
        existing.BodyLoaded = true;
        existing.ImapUid = mail.ImapUid ?? existing.ImapUid;
        // Either the header flag or fetched attachments set it; for example, a false flag with 2
        // fetched parts gives true.
        existing.HasAttachments = mail.HasAttachments || mail.Attachments.Count > 0;
        var unsubscribe = ListUnsubscribeParser.Parse(mail.ListUnsubscribeHeader, mail.ListUnsubscribePostHeader);
        // Unsubscribe headers and the newsletter flag are only set when present; if the full mail
        // lacks them, the stored values stay as they are.
        if (unsubscribe.HasUnsubscribe)
        {
            existing.ListUnsubscribeHeader = unsubscribe.RawListUnsubscribe;
            existing.ListUnsubscribePostHeader = unsubscribe.RawListUnsubscribePost;
            existing.IsNewsletter = true;
        }
        ReplaceAttachments(db, existing, mail.Attachments);
    }

    /// <summary>
    /// Normal sync can import the header-only snapshot (UID + Message-ID). Later a user may open the mail or
    /// EnsureBodiesAsync downloads the full source. The full message then reuses the same local row: just delete
    /// old attachments and add the new ones — no new bubble or thread entry.
    /// </summary>
    private static void ReplaceAttachments(VelrorixDbContext db, MessageEntity existing, IReadOnlyList<FetchedAttachment> attachments)
    {
        // An empty list keeps the existing rows and files, so a fetch without attachment data does
        // not erase them.
        if (attachments.Count == 0)
        {
            return;
        }
        // Files already cached for this message are reused by file name, so a reload does not download them again.
        var filesByName = new Dictionary<string, Queue<string>>(StringComparer.OrdinalIgnoreCase);
        // ToList because the loop removes from the collection it walks.
        foreach (var current in existing.Attachments.ToList())
        {
            if (IsLocalFile(current.LocalPathOrBlobRef))
            {
                // One queue per file name, ignoring case. Two attachments both named "scan.pdf"
                // get their cached files back in their old order.
                if (!filesByName.TryGetValue(current.FileName, out var queue))
                {
                    filesByName[current.FileName] = queue = new Queue<string>();
                }
                queue.Enqueue(current.LocalPathOrBlobRef!);
            }
            // Removed from both the navigation collection and the set. Only the file paths
            // survive; the rows are recreated below.
            existing.Attachments.Remove(current);
            db.Attachments.Remove(current);
        }
        foreach (var fetched in attachments)
        {
            var local = fetched.LocalPathOrBlobRef;
            // A path supplied by the fetch wins. A cached file is reused only when the fetch has
            // none.
            if (local is null && filesByName.TryGetValue(fetched.FileName, out var queue) && queue.Count > 0)
            {
                local = queue.Dequeue();
            }
            // For a reused cached file, the size is read from disk rather than taken from the
            // fetched part.
            var attachment = new Attachment
            {
                MessageId = existing.Id,
                FileName = fetched.FileName,
                Mime = fetched.Mime,
                Size = local is not null && fetched.LocalPathOrBlobRef is null ? new FileInfo(local).Length : fetched.Size,
                LocalPathOrBlobRef = local,
            };
            existing.Attachments.Add(attachment);
            db.Attachments.Add(attachment);
        }
    }

    /// <summary>Hydrates header-only mails in a conversation just before opening it. Attachments stay on the server (loaded on demand).</summary>
    public async Task<int> EnsureBodiesAsync(Guid threadId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var pending = await db.Messages
            .Include(m => m.Attachments)
            .Include(m => m.Thread)
            .Where(m => m.ThreadId == threadId && !m.BodyLoaded)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (pending.Count == 0)
        {
            return 0;
        }
        // All pending rows share one thread, so the first one gives the account.
        var accountId = pending[0].Thread.AccountId;
        var creds = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Without credentials, or for demo data, nothing is fetched and 0 is returned.
        if (creds is null || UsesDemoData(creds))
        {
            return 0;
        }

        var loaded = 0;
        foreach (var message in pending)
        {
            var fetched = await _syncTransport.FetchMessageAsync(creds, message.ImapUid, message.ExternalId, null, cancellationToken, message.ImapFolder).ConfigureAwait(false);
            // A mail the server does not return stays header-only and is tried again on the next
            // call.
            if (fetched is null)
            {
                continue;
            }
            ApplyFullBody(db, message, fetched);
            loaded++;
        }
        // One save after the loop. If cancellation or an error ends the loop, the bodies applied
        // so far are not saved.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return loaded;
    }

    /// <summary>Makes the attachment files available for activation (open/download). First the local cache, then re-download from the server.</summary>
    public async Task<IReadOnlyList<AttachmentViewModel>> EnsureAttachmentFilesAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var message = await db.Messages
            .Include(m => m.Attachments)
            .Include(m => m.Thread)
            .FirstOrDefaultAsync(m => m.Id == messageId, cancellationToken)
            .ConfigureAwait(false);
        if (message is null)
        {
            return [];
        }
        // Missing when the message reports attachments but none, or not all of them, are cached locally.
        var missing = message.HasAttachments && (message.Attachments.Count == 0 || message.Attachments.Any(a => !IsLocalFile(a.LocalPathOrBlobRef)));
        // Part matching needs attachment rows. A message flagged with attachments but without rows
        // is left to the full-source fallback below.
        if (missing && message.Attachments.Count > 0)
        {
            var creds = await _credentials.TryGetAsync(message.Thread.AccountId, cancellationToken).ConfigureAwait(false);
            if (creds is not null && !UsesDemoData(creds))
            {
                var attachments = message.Attachments.ToList();
                await DownloadPartsAsync(db, creds, message, attachments, attachments, cancellationToken).ConfigureAwait(false);
                // Recomputed, so the fallback runs only when the part download still left a file
                // missing.
                missing = message.Attachments.Any(a => !IsLocalFile(a.LocalPathOrBlobRef));
            }
        }
        // Legacy fallback: a row without parts could still carry its attachments as the message source.
        if (missing && message.ImapUid is not null)
        {
            var creds = await _credentials.TryGetAsync(message.Thread.AccountId, cancellationToken).ConfigureAwait(false);
            if (creds is not null && !UsesDemoData(creds))
            {
                // The full source is extracted into the message's cache folder, the same folder
                // DownloadPartsAsync uses.
                var extractTo = MailAttachments.MessageCacheFolder(_attachmentRoot, message.Thread.AccountId, message.ImapUid, message.Id);
                var refetched = await _syncTransport.FetchMessageAsync(creds, message.ImapUid, message.ExternalId, extractTo, cancellationToken, message.ImapFolder).ConfigureAwait(false);
                if (refetched is not null)
                {
                    foreach (var attachment in refetched.Attachments.Where(a => IsLocalFile(a.LocalPathOrBlobRef)))
                    {
                        MailAttachments.MarkAsFromInternet(attachment.LocalPathOrBlobRef!);
                    }
                    // A header-only row gets its whole body along with the attachments. A loaded
                    // row only has its attachments replaced.
                    if (!message.BodyLoaded)
                    {
                        ApplyFullBody(db, message, refetched);
                    }
                    else
                    {
                        ReplaceAttachments(db, message, refetched.Attachments);
                    }
                    // Saves on this path only; DownloadPartsAsync saves on its own.
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Only attachments with a file on disk are returned, so the list can be shorter than the
        // message's attachments.
        return message.Attachments.Where(a => IsLocalFile(a.LocalPathOrBlobRef)).Select(ToViewModel).ToList();
    }

    /// <summary>Makes one attachment file available for activation (open/download). First the local cache, then re-download from the server;
    /// the app reports an error when the server no longer has the mail.</summary>
    public async Task<AttachmentViewModel> EnsureAttachmentFileAsync(Guid attachmentId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var attachment = await db.Attachments
            .Include(a => a.Message).ThenInclude(m => m.Thread)
            .FirstOrDefaultAsync(a => a.Id == attachmentId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new AttachmentUnavailableException("Anhang nicht gefunden — bitte die Nachricht erneut öffnen.");
        if (IsLocalFile(attachment.LocalPathOrBlobRef))
        {
            return ToViewModel(attachment);
        }

        var message = attachment.Message;
        var creds = await _credentials.TryGetAsync(message.Thread.AccountId, cancellationToken).ConfigureAwait(false);
        if (creds is null || UsesDemoData(creds))
        {
            throw new AttachmentUnavailableException("Dieser Anhang hat keinen Inhalt (Demo-Konto oder lokal gespeicherte Mail).");
        }

        // All attachments of the message are passed for matching, because matching by order needs
        // their positions; only the requested one is downloaded.
        var siblings = await db.Attachments.Where(a => a.MessageId == message.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        bool resolved;
        try
        {
            resolved = await DownloadPartsAsync(db, creds, message, siblings, [attachment], cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException and not AttachmentUnavailableException)
        {
            // Other failures become AttachmentUnavailableException with the cause kept.
            // Cancellation and already-typed errors pass through unchanged.
            throw new AttachmentUnavailableException("Anhang konnte nicht vom Server geladen werden: " + e.Message, e);
        }
        if (!IsLocalFile(attachment.LocalPathOrBlobRef))
        {
            // DownloadPartsAsync returns false only when the server gave no part list, which is
            // reported as the message being gone. True with no file means the part was not matched
            // or not written.
            throw new AttachmentUnavailableException(resolved
                ? "Anhang wurde auf dem Server nicht gefunden (Nachricht verschoben oder gelöscht?)."
                : "Nachricht wurde auf dem Server nicht gefunden (verschoben oder gelöscht?).");
        }
        return ToViewModel(attachment);
    }
}
