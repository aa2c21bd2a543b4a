/*
 * Sends mail over SMTP and handles IMAP fetching, drafts, searching, moving, deleting and folder
 * management for one account at a time, using MailKit and MimeKit. Every public operation first
 * checks UsesDemo and hands demo credentials to a local demo transport or returns an empty result.
 * IMAP work goes through UseClientAsync, which borrows a pooled, authenticated ImapClient keyed by
 * ImapPoolKey, so calls for the same account and secret share one session. Messages are identified
 * by a "validity:uid" position string, with the Message-ID header as a fallback when the stored
 * UIDVALIDITY no longer matches the folder. SMTP connections are opened and closed for each send.
 */
namespace DalroLia.Infrastructure.Email;

using System.Security.Cryptography;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using DalroLia.Core.Email;

/// <summary>E-Mail über MailKit: IMAP für Abruf und Postfach-Verwaltung, SMTP für den Versand.</summary>
public sealed class MailKitEmailTransport : IEmailTransport, IEmailSyncTransport, IEmailDraftTransport, IEmailMailboxTransport, IDisposable
{
    /// <summary>
    /// Optional OAuth token source passed to every connect; null means WithOAuthTokenAsync gets no
    /// provider.
    /// </summary>
    private readonly IEmailOAuthTokenProvider? _tokens;
    /// <summary>
    /// Handles sending and recent-fetch for demo credentials; other operations return empty results
    /// for demo accounts instead of calling it.
    /// </summary>
    private readonly DemoEmailTransport _demo = new();
    /// <summary>
    /// Pool of IMAP sessions keyed by ImapPoolKey; the constructor supplies the health check and
    /// the fault classifier it uses.
    /// </summary>
    private readonly ConnectionPool<ImapClient> _imap;
    /// <summary>
    /// Looks up the Sent and Drafts folders on a live client; it is given the pool key with each
    /// lookup and is shared by all calls on this instance.
    /// </summary>
    private readonly MailKitSpecialFolders _specialFolders = new();

    /// <summary>Wie lange eine ungenutzte IMAP-Verbindung im Pool offen bleiben darf.</summary>
    public static readonly TimeSpan ImapIdleTimeout = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Extra header names requested in ListPageRequest so MapSummary can read the unsubscribe
    /// headers without downloading the body.
    /// </summary>
    private static readonly string[] ListHeaders = { "List-Unsubscribe", "List-Unsubscribe-Post" };

    /// <summary>
    /// The pool treats a client as reusable only while it is both connected and authenticated;
    /// exceptions matching IsConnectionFault mark a session as broken.
    /// </summary>
    public MailKitEmailTransport(IEmailOAuthTokenProvider? tokens = null)
    {
        _tokens = tokens;
        _imap = new ConnectionPool<ImapClient>(
            client => client.IsConnected && client.IsAuthenticated,
            IsConnectionFault,
            idleTimeout: ImapIdleTimeout);
    }

    /// <summary>
    /// Only the IMAP pool holds connections; SMTP clients are disposed inside SendAsync.
    /// </summary>
    public void Dispose() => _imap.Dispose();

    // --- Versand ---

    public async Task<string> SendAsync(EmailAccountCredentials credentials, string fromAddress, string fromDisplay,
        ComposeMessageRequest request, string effectiveBcc, CancellationToken cancellationToken = default)
    {
        // Demo accounts never touch the network, so the demo transport produces the result.
        if (UsesDemo(credentials))
        {
            return await _demo.SendAsync(credentials, fromAddress, fromDisplay, request, effectiveBcc, cancellationToken)
                .ConfigureAwait(false);
        }

        // The MIME message is built before any connection, so an unparsable recipient
        // (BuildMimeAsync without skipInvalidAddresses uses MailboxAddress.Parse) fails without
        // opening SMTP.
        var message = await BuildMimeAsync(fromAddress, fromDisplay, request, effectiveBcc, cancellationToken)
            .ConfigureAwait(false);

        // Throws a readable error for password accounts with no stored password before a
        // connection attempt.
        RequirePassword(credentials, "SMTP");
        // A fresh SMTP connection per send; allowInteractive true lets the token lookup prompt if
        // it supports that.
        using var client = await MailKitConnection.ConnectSmtpAsync(
                await MailKitConnection.WithOAuthTokenAsync(credentials, _tokens, true, cancellationToken).ConfigureAwait(false),
                cancellationToken)
            .ConfigureAwait(false);
        // The actual delivery; once this returns the message is out, and later failures only
        // affect the Sent copy.
        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // Quit cleanly (true sends QUIT) before the using declaration disposes the client.
        await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);

        // Callers that let the server store the copy itself, or do not want one, set SkipSentCopy.
        if (!request.SkipSentCopy)
        {
            // Runs after delivery and swallows non-cancel errors, so a failing IMAP append never
            // turns a sent mail into an error.
            await SaveSentCopyAsync(credentials, fromAddress, message, cancellationToken).ConfigureAwait(false);
        }

        // Returns the Message-ID in canonical angle-bracket form whether or not MimeKit stored it
        // with brackets, e.g. "abc@host" becomes "<abc@host>".
        return "<" + message.MessageId.Trim('<', '>') + ">";
    }

    /// <summary>Legt nach dem Versand eine Kopie im Server-Ordner „Gesendet“ ab (als gelesen markiert).
    /// Schlägt das fehl, ist die Mail trotzdem zugestellt — der Fehler wird nur protokolliert.</summary>
    private async Task SaveSentCopyAsync(EmailAccountCredentials credentials, string fromAddress,
        MimeMessage message, CancellationToken cancellationToken)
    {
        // The log source is the sending account, so the warning below is attributed to it.
        var source = DalroLia.Core.Diagnostics.AppLog.Sources.EmailAccount(fromAddress);
        // The policy decides per account whether an IMAP append is wanted at all.
        if (!SentCopyPolicy.ShouldAppendToSent(credentials))
        {
            return;
        }

        try
        {
            // Borrows the pooled IMAP session; the lambda's return value is not used by this
            // method.
            await UseClientAsync(credentials, allowInteractive: true, async (client, ct) =>
            {
                var sent = await _specialFolders.ResolveAsync(
                    client, ImapPoolKey(credentials), SpecialFolder.Sent, ct).ConfigureAwait(false);
                // Stored with the Seen flag so the copy does not show up as unread.
                await sent.AppendAsync(new AppendRequest(message, MessageFlags.Seen), ct).ConfigureAwait(false);
                return sent.FullName;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught by the filter above and propagates; every other failure
            // ends here as a warning.
            DalroLia.Core.Diagnostics.AppLog.Warning(
                source, "Gesendet, aber Kopie im Server-Ordner „Gesendet“ fehlgeschlagen: " + ex.Message);
        }
    }

    // --- Entwürfe am Konto ---

    public async Task<string?> AppendDraftAsync(EmailAccountCredentials credentials, string fromAddress,
        string fromDisplay, ComposeMessageRequest draft, CancellationToken cancellationToken = default)
    {
        // Demo accounts have no server draft, so there is no position to return.
        if (UsesDemo(credentials))
        {
            return null;
        }

        // Drafts may hold half-typed addresses, so invalid ones are dropped instead of throwing;
        // the draft's own Bcc is used as the effective BCC.
        var message = await BuildMimeAsync(
            fromAddress, fromDisplay, draft, draft.Bcc, cancellationToken, skipInvalidAddresses: true)
            .ConfigureAwait(false);

        // allowInteractive false: draft saving passes no permission to prompt for a token, unlike
        // sending and fetching.
        return await UseClientAsync(credentials, allowInteractive: false, async (client, ct) =>
        {
            var drafts = await _specialFolders.ResolveAsync(
                client, ImapPoolKey(credentials), SpecialFolder.Drafts, ct).ConfigureAwait(false);

            // Draft and Seen flags make the stored copy a read draft on the server.
            var appended = await drafts.AppendAsync(
                new AppendRequest(message, MessageFlags.Draft | MessageFlags.Seen), ct).ConfigureAwait(false);

            // Best case: the server reported the new UID together with its UIDVALIDITY, e.g.
            // validity 7 and uid 42 give "7:42".
            if (appended is { Validity: > 0 } uid)
            {
                return ImapPosition(uid.Validity, uid);
            }

            // Keine UIDVALIDITY zur neuen UID: Ordner öffnen, notfalls per Message-ID suchen.
            await drafts.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            // A UID without validity is combined with the folder's UIDVALIDITY, which is only
            // known after opening the folder above.
            if (appended is { } serverUid)
            {
                return ImapPosition(drafts.UidValidity, serverUid);
            }

            // No UID at all: search by the generated Message-ID and take the last hit, or return
            // null when the server shows nothing.
            var hits = await drafts.SearchAsync(
                SearchQuery.HeaderContains("Message-ID", message.MessageId.Trim('<', '>')), ct).ConfigureAwait(false);
            return hits.Count == 0 ? null : ImapPosition(drafts.UidValidity, hits[^1]);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes server drafts by their stored positions; entries whose UIDVALIDITY no longer matches
    /// are ignored rather than guessed.
    /// </summary>
    public async Task DeleteDraftsAsync(EmailAccountCredentials credentials, IReadOnlyList<string> serverUids,
        CancellationToken cancellationToken = default)
    {
        // Nothing to do for demo accounts or an empty list, so no connection is made.
        if (UsesDemo(credentials) || serverUids.Count == 0)
        {
            return;
        }

        await UseClientAsync(credentials, allowInteractive: false, async (client, ct) =>
        {
            var drafts = await _specialFolders.ResolveAsync(
                client, ImapPoolKey(credentials), SpecialFolder.Drafts, ct).ConfigureAwait(false);
            // Read-write access is required for setting the Deleted flag and expunging.
            await drafts.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);

            // UIDVALIDITY is only known after OpenAsync, so filtering must happen here and not
            // before.
            var targets = DraftUidsToDelete(serverUids, drafts.UidValidity);
            // Every entry was stale or unparsable; the folder stays untouched.
            if (targets.Count == 0)
            {
                return 0;
            }

            // Silent suppresses the server's untagged FETCH replies for the flag change.
            await drafts.StoreAsync(targets, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted)
            {
                Silent = true
            }, ct).ConfigureAwait(false);
            // With UIDPLUS only the chosen UIDs are expunged; without it the plain EXPUNGE removes
            // every message in Drafts that carries the Deleted flag.
            if ((client.Capabilities & ImapCapabilities.UidPlus) != 0)
            {
                await drafts.ExpungeAsync(targets, ct).ConfigureAwait(false);
            }
            else
            {
                await drafts.ExpungeAsync(ct).ConfigureAwait(false);
            }

            // The count only satisfies the generic result type of UseClientAsync;
            // DeleteDraftsAsync discards it.
            return targets.Count;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>IMAP-Positionen eines Entwurfs auf nutzbare UIDs abbilden. Ein Eintrag mit abweichender
    /// UIDVALIDITY ist veraltet — diese UID kann ein anderer Entwurf sein, löschen wäre Datenverlust.</summary>
    public static IList<UniqueId> DraftUidsToDelete(IEnumerable<string> serverUids, uint currentUidValidity)
        => serverUids
            .Select(raw => TryParseImapPosition(raw, out var validity, out var uid) && validity == currentUidValidity
                ? new UniqueId(validity, uid) : UniqueId.Invalid)
            .Where(uid => uid.IsValid)
            .Distinct()
            .ToList();

    /// <summary>RFC-822-Nachricht aufbauen (Absender, Adressaten inkl. BCC, HTML + Text, Anhänge).</summary>
    public static async Task<MimeMessage> BuildMimeAsync(
        string fromAddress, string fromDisplay, ComposeMessageRequest request, string effectiveBcc,
        CancellationToken cancellationToken, bool skipInvalidAddresses = false)
    {
        // Sender first, then recipients; BCC goes into the header list here and MailKit's SMTP
        // send delivers to it without transmitting the header.
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(fromDisplay, fromAddress));

        // Each field is split by MailAddresses.Split; null or blank input adds nothing.
        AddAddresses(message.To, request.To, skipInvalidAddresses);
        AddAddresses(message.Cc, request.Cc, skipInvalidAddresses);
        AddAddresses(message.Bcc, effectiveBcc, skipInvalidAddresses);

        // A null subject becomes empty so the header is always set.
        message.Subject = request.Subject ?? string.Empty;

        // Antworten auf eine Massen-Mail dürfen nicht wieder Abwesenheitsnotizen auslösen
        if (request.AutoSubmitted)
        {
            // Both headers mark the mail as automatic so receiving servers do not answer it with
            // their own auto-replies.
            message.Headers.Add("Auto-Submitted", "auto-replied");
            message.Headers.Add("X-Auto-Response-Suppress", "All");
        }

        // The text part is always present, possibly empty; HTML is added only when it has
        // non-whitespace content, giving multipart/alternative in that case.
        var builder = new BodyBuilder { TextBody = request.BodyText ?? string.Empty };
        if (!string.IsNullOrWhiteSpace(request.BodyHtml))
        {
            builder.HtmlBody = request.BodyHtml;
        }

        // Inline images only make sense when there is HTML to reference them via cid:.
        var hasHtml = !string.IsNullOrWhiteSpace(request.BodyHtml);
        foreach (var att in request.Attachments)
        {
            // Attachments whose local file is missing are skipped silently rather than failing the
            // send.
            if (string.IsNullOrWhiteSpace(att.LocalPath) || !File.Exists(att.LocalPath))
            {
                continue;
            }

            // Inline attachment without HTML falls through to the else branch and is sent as a
            // normal attachment.
            if (att.IsInline && hasHtml)
            {
                // Eingebettetes Bild, im HTML über cid: referenziert.
                var inline = await builder.LinkedResources.AddAsync(att.LocalPath,
                    new MemoryStream(SharedFile.ReadAllBytes(att.LocalPath)), cancellationToken).ConfigureAwait(false);
                // The Content-ID is normalized the same way as in ToRemotePart, so cid: references
                // in the HTML and the part's header agree.
                inline.ContentId = InlineImages.NormalizeContentId(att.ContentId);
                // The file name falls back to the local file's name; the explicit inline
                // disposition repeats it so clients can still save the image.
                if (inline is MimePart part)
                {
                    part.FileName = string.IsNullOrWhiteSpace(att.FileName)
                        ? Path.GetFileName(att.LocalPath)
                        : att.FileName;
                    part.ContentDisposition = new ContentDisposition("inline") { FileName = part.FileName };
                }
            }
            else
            {
                // The whole file is read into memory through SharedFile before being handed to
                // MimeKit.
                var entity = await builder.Attachments.AddAsync(att.LocalPath,
                    new MemoryStream(SharedFile.ReadAllBytes(att.LocalPath)), cancellationToken).ConfigureAwait(false);
                // A display file name overrides the name MimeKit took from the local path.
                if (!string.IsNullOrWhiteSpace(att.FileName) && entity is MimePart part)
                {
                    part.FileName = att.FileName;
                }
            }
        }

        // ToMessageBody assembles alternative, related and mixed parts depending on what was added
        // above.
        message.Body = builder.ToMessageBody();
        // Local time with offset; the Date header is set at build time, not at send time.
        message.Date = DateTimeOffset.Now;
        // Keeps any Message-ID already present and only generates one when it is empty, so
        // SendAsync and AppendDraftAsync always have an ID to return or search for.
        if (string.IsNullOrWhiteSpace(message.MessageId))
        {
            message.MessageId = MimeUtils.GenerateMessageId();
        }

        return message;
    }

    /// <summary>
    /// Two modes: lenient (skipInvalid) keeps only entries that parse and contain '@', strict uses
    /// Parse and throws on the first bad entry.
    /// </summary>
    private static void AddAddresses(InternetAddressList list, string raw, bool skipInvalid)
    {
        foreach (var part in SplitAddresses(raw))
        {
            if (skipInvalid)
            {
                // TryParse alone would accept a bare word as a local-part; the '@' check rejects
                // such entries, e.g. "mueller" is dropped, "a@b" is kept.
                if (MailboxAddress.TryParse(part, out var parsed) && parsed.Address.Contains('@'))
                {
                    list.Add(parsed);
                }

                continue;
            }

            list.Add(MailboxAddress.Parse(part));
        }
    }

    // --- Abruf (IMAP) ---

    public async Task<IReadOnlyList<FetchedEmailMessage>> FetchRecentAsync(
        EmailAccountCredentials credentials, string accountAddress, int maxMessages, CancellationToken cancellationToken = default)
    {
        // Demo accounts get the demo transport's sample messages.
        if (UsesDemo(credentials))
        {
            return await _demo.FetchRecentAsync(credentials, accountAddress, maxMessages, cancellationToken).ConfigureAwait(false);
        }

        return await UseInboxAsync(credentials, async (client, inbox, ct) =>
        {
            // Only UID and flags are fetched as summaries; the full message is downloaded
            // separately below.
            const MessageSummaryItems summaryItems = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags;
            var count = inbox.Count;
            // An empty inbox or a non-positive limit returns an empty list without any fetch.
            if (count == 0 || maxMessages <= 0)
            {
                return (IReadOnlyList<FetchedEmailMessage>)Array.Empty<FetchedEmailMessage>();
            }

            // Takes the newest messages by sequence index: with 50 messages and maxMessages 20,
            // start is 30 and indices 30 through 49 are fetched.
            var start = count - Math.Min(maxMessages, count);
            // FetchAsync with min and max takes an inclusive range, hence count - 1 as the last
            // index.
            var summaries = await inbox.FetchAsync(start, count - 1, new FetchRequest(summaryItems), ct).ConfigureAwait(false);

            var results = new List<FetchedEmailMessage>(summaries.Count);
            // Oldest first within the window; each message costs a full download, so cancellation
            // is checked per message.
            foreach (var summary in summaries.OrderBy(s => s.Index))
            {
                ct.ThrowIfCancellationRequested();
                var full = await inbox.GetMessageAsync(summary.UniqueId, ct).ConfigureAwait(false);
                // ImapHost only feeds the fallback Message-ID when the mail has none.
                var fetched = Map(full, ImapPosition(inbox.UidValidity, summary.UniqueId), credentials.ImapHost);
                // Flags come from the summary because GetMessageAsync returns only MIME content.
                fetched.IsSeen = IsSeen(summary.Flags);
                fetched.IsFlagged = IsFlagged(summary.Flags);
                results.Add(fetched);
            }

            return results;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Seite mit den nächstälteren Nachrichten (unveränderte IMAP-Suchreihenfolge).</summary>
    public async Task<FetchedEmailPage> FetchOlderAsync(
        EmailAccountCredentials credentials, string accountAddress, int skipNewest, int take,
        CancellationToken cancellationToken = default)
    {
        // Demo accounts have no older pages.
        if (UsesDemo(credentials))
        {
            return new FetchedEmailPage();
        }

        return await UseInboxAsync(credentials, async (client, inbox, ct) =>
        {
            var count = inbox.Count;
            // NextOlderRange decides the window below the skipped newest messages; null means
            // there is nothing older.
            var range = MailPaging.NextOlderRange(count, skipNewest, take);
            var results = new List<FetchedEmailMessage>();
            if (range is { } r)
            {
                // r.End is treated as exclusive, so End - 1 is the last inclusive index; only list
                // data is fetched, no bodies.
                var summaries = await inbox.FetchAsync(r.Start, r.End - 1, ListPageRequest(client.Capabilities), ct).ConfigureAwait(false);
                // Newest first, and each row is mapped without content (BodyLoaded false).
                results.AddRange(summaries.OrderByDescending(s => s.Index)
                    .Select(s => MapSummary(s, inbox.UidValidity, credentials.ImapHost)));
            }

            // TotalCount is the folder size at this moment so the caller can tell whether more
            // pages remain.
            return new FetchedEmailPage { Messages = results, TotalCount = count };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads one full message from the inbox or the given folder, found by position or Message-ID;
    /// optionally writes its attachments to disk.
    /// </summary>
    public async Task<FetchedEmailMessage?> FetchMessageAsync(
        EmailAccountCredentials credentials, string? imapUid, string externalId, string? attachmentFolder,
        CancellationToken cancellationToken = default, string? imapFolder = null)
    {
        if (UsesDemo(credentials))
        {
            // null means "not found" to the caller.
            return null; // Demo-Postfach hat keine echten Quellnachrichten
        }

        return await UseMessageFolderAsync(credentials, imapFolder, async (_, inbox, ct) =>
        {
            var located = await LocateAsync(inbox, imapUid, externalId, ct).ConfigureAwait(false);
            // Null when neither the stored position nor the Message-ID leads to a message.
            if (located is not ({ } uid, { } full))
            {
                return null;
            }

            var mapped = Map(full, ImapPosition(inbox.UidValidity, uid), credentials.ImapHost);
            // Without a target folder, attachment data stays the size-only metadata produced by
            // Map.
            if (attachmentFolder is not null)
            {
                // Saved attachments replace Map's list, so HasAttachments is recomputed from what
                // was written.
                mapped.Attachments = await SaveAttachmentsAsync(full, attachmentFolder, ct).ConfigureAwait(false);
                mapped.HasAttachments = mapped.Attachments.Count > 0;
            }

            return mapped;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the message's MIME parts from BODYSTRUCTURE only, without downloading any content.
    /// </summary>
    public async Task<IReadOnlyList<RemoteMimePart>> FetchPartListAsync(
        EmailAccountCredentials credentials, string? imapUid, string externalId,
        CancellationToken cancellationToken = default, string? imapFolder = null)
    {
        if (UsesDemo(credentials))
        {
            return Array.Empty<RemoteMimePart>();
        }

        return await UseMessageFolderAsync(credentials, imapFolder, async (_, inbox, ct) =>
        {
            var structure = await FetchStructureAsync(inbox, imapUid, externalId, ct).ConfigureAwait(false);
            // An empty list covers both "message not found" and "no structure returned".
            return structure is ({ } _, { } summary)
                ? summary.BodyParts.Select(ToRemotePart).ToList()
                : (IReadOnlyList<RemoteMimePart>)Array.Empty<RemoteMimePart>();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Gewählte MIME-Teile einzeln vom Server holen (BODY[part]) — nur diese Bytes kommen an.
    /// Erfolgreich geschriebene Teile werden zurückgegeben.</summary>
    public async Task<IReadOnlyCollection<string>> DownloadPartsAsync(
        EmailAccountCredentials credentials, string? imapUid, string externalId,
        IReadOnlyDictionary<string, string> destinations,
        CancellationToken cancellationToken = default, string? imapFolder = null)
    {
        // An empty destination map means nothing would be written, so no connection is made.
        if (UsesDemo(credentials) || destinations.Count == 0)
        {
            return Array.Empty<string>();
        }

        return await UseMessageFolderAsync(credentials, imapFolder, async (_, inbox, ct) =>
        {
            var structure = await FetchStructureAsync(inbox, imapUid, externalId, ct).ConfigureAwait(false);
            // The UID found here is reused for every part download below.
            if (structure is not ({ } uid, { } summary))
            {
                return (IReadOnlyCollection<string>)Array.Empty<string>();
            }

            var written = new List<string>();
            foreach (var part in summary.BodyParts)
            {
                // destinations maps part specifiers such as "2" or "1.2" to file paths; parts not
                // listed are skipped.
                if (!destinations.TryGetValue(part.PartSpecifier, out var destination))
                {
                    continue;
                }

                // Only the bytes of this one part are requested from the server.
                var entity = await inbox.GetBodyPartAsync(uid, part, ct).ConfigureAwait(false);
                // Parts that are neither a message nor a leaf with content report false and are
                // left out of the result.
                if (await WriteEntityAsync(entity, destination, ct).ConfigureAwait(false))
                {
                    written.Add(part.PartSpecifier);
                }
            }

            return written;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reiner BODYSTRUCTURE-Teil → Einzelanlage (Größe abzüglich Transportkodierung).</summary>
    public static RemoteMimePart ToRemotePart(BodyPartBasic part)
    {
        // Missing Content-Type falls back to a generic binary type.
        var mime = part.ContentType?.MimeType ?? "application/octet-stream";
        // The disposition file name wins over the Content-Type name parameter.
        var name = part.FileName ?? part.ContentType?.Name;
        // Blank Content-IDs become null so they do not count as inline references.
        var contentId = string.IsNullOrWhiteSpace(part.ContentId) ? null : InlineImages.NormalizeContentId(part.ContentId);
        // Unnamed parts get "nachricht.eml" for embedded messages and "anhang.bin" otherwise; Size
        // is only an estimate from the encoded length.
        return new RemoteMimePart
        {
            PartSpecifier = part.PartSpecifier,
            FileName = string.IsNullOrWhiteSpace(name) ? (part is BodyPartMessage ? "nachricht.eml" : "anhang.bin") : name,
            Mime = mime,
            Size = EstimateDecodedSize(part.Octets, part.ContentTransferEncoding),
            ContentId = contentId,
            IsAttachment = MailAttachments.IsListedAttachment(part.ContentDisposition?.Disposition, name, mime, contentId)
        };
    }

    /// <summary>Dieselben Anhänge wie SaveAttachmentsAsync/Map auslesen — ohne einen Byte zu schreiben.</summary>
    public static IEnumerable<MimeEntity> ListedAttachments(MimeMessage mime)
        => mime.BodyParts.Where(e => MailAttachments.IsListedAttachment(
            e.ContentDisposition?.Disposition, e.ContentDisposition?.FileName ?? e.ContentType?.Name,
            e.ContentType?.MimeType, e.ContentId));

    /// <summary>Nachricht im Ordner wiederfinden und ihre Struktur laden.</summary>
    private static async Task<(UniqueId Uid, IMessageSummary Summary)?> FetchStructureAsync(
        IMailFolder inbox, string? imapUid, string externalId, CancellationToken cancellationToken)
    {
        // Resolution order is stored position first, then Message-ID, via LocateUidAsync.
        if (await LocateUidAsync(inbox, imapUid, externalId, cancellationToken).ConfigureAwait(false) is not { } found)
        {
            return null;
        }

        // A one-UID fetch of the body structure only; an empty result gives null from
        // FirstOrDefault.
        var structure = (await inbox.FetchAsync(
            new List<UniqueId> { found },
            new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure),
            cancellationToken).ConfigureAwait(false))
            .FirstOrDefault();

        // Without a Body the part list would be empty or meaningless, so the message counts as not
        // usable.
        return structure?.Body is null ? null : (found, structure);
    }

    /// <summary>Einen MIME-Teil in eine Datei schreiben: message/rfc822 als ganze Nachricht,
    /// alles andere dekodiert.</summary>
    private static async Task<bool> WriteEntityAsync(MimeEntity entity, string destination, CancellationToken cancellationToken)
    {
        // Creates the target directory, including parents, if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // Die endgültige Datei nie halb geschrieben zeigen (etwa bei Abbruch).
        var temp = destination + ".download";
        try
        {
            // The file stream is closed by this block before the move below; the move needs the
            // file released.
            await using (var stream = File.Create(temp))
            {
                switch (entity)
                {
                    // Embedded messages are written in their full RFC 822 form, not decoded.
                    case MessagePart { Message: { } message }:
                        await message.WriteToAsync(stream, cancellationToken).ConfigureAwait(false);
                        break;
                    // Leaf parts are written decoded, e.g. base64 becomes the original bytes.
                    case MimePart { Content: { } content }:
                        await content.DecodeToAsync(stream, cancellationToken).ConfigureAwait(false);
                        break;
                    default:
                        // Unsupported entity kinds return false; the finally block still removes
                        // the empty temp file.
                        return false;
                }
            }

            // Replaces an existing file at the destination only after the content is complete.
            File.Move(temp, destination, overwrite: true);
            return true;
        }
        finally
        {
            // After a successful move the temp file no longer exists; after an exception or the
            // false path it is removed here.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>Abfrage für Listen-Zeilen: Umschlag, Flags, Struktur und Abmelde-Kopfzeilen;
    /// den Vorschautext nur, wenn der Server PREVIEW kann.</summary>
    public static IFetchRequest ListPageRequest(ImapCapabilities capabilities)
    {
        // Envelope, flags, structure, size and date are enough for MapSummary to build a list row
        // and its attachment list.
        var items = MessageSummaryItems.UniqueId
                    | MessageSummaryItems.References
                    | MessageSummaryItems.Size
                    | MessageSummaryItems.InternalDate
                    | MessageSummaryItems.Flags
                    | MessageSummaryItems.Envelope
                    | MessageSummaryItems.BodyStructure;
        // PREVIEW is only requested when the server advertises it; otherwise the row's BodyText
        // stays empty.
        if ((capabilities & ImapCapabilities.Preview) != 0)
        {
            items |= MessageSummaryItems.PreviewText;
        }

        // The header list makes the server return only the two unsubscribe headers alongside the
        // summary items.
        return new FetchRequest(items, ListHeaders);
    }

    /// <summary>Identität einer IMAP-Verbindung: gleiche Kennung, derselbe Host/Port und dasselbe
    /// Geheimnis — sonst würde der Pool Verbindungen verschiedener Konten oder älterer Passwörter
    /// wiederverwenden.</summary>
    public static string ImapPoolKey(EmailAccountCredentials credentials)
    {
        // The password enters the key as a SHA-256 hex digest, so a changed password gives a new
        // key; no password gives an empty segment.
        var secret = credentials.Password is null
            ? string.Empty
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credentials.Password)));

        // Fields are joined with '|'; null fields become empty segments, user and host are trimmed
        // and lowercased, so "User@X" and "user@x " share a session.
        return string.Join('|', credentials.Kind,
            credentials.Username?.Trim().ToLowerInvariant(),
            credentials.ImapHost?.Trim().ToLowerInvariant(),
            MailKitConnection.EffectiveImapPort(credentials.ImapPort),
            credentials.OAuthClientId?.Trim(),
            credentials.OAuthTenant?.Trim(),
            secret);
    }

    /// <summary>Abbruch, Netz- oder Protokollfehler — also eine unbrauchbar gewordene Verbindung.</summary>
    public static bool IsConnectionFault(Exception ex) => ex is IOException or System.Net.Sockets.SocketException
        or ImapProtocolException or ServiceNotConnectedException or ServiceNotAuthenticatedException;

    /// <summary>IMAP-Position mit UIDVALIDITY ("validity:uid").</summary>
    public static string ImapPosition(uint uidValidity, UniqueId uid) => $"{uidValidity}:{uid.Id}";

    /// <summary>
    /// Accepts only exactly two colon-separated unsigned numbers with a non-zero UID: "123:45" is
    /// valid, "123:0", "45" and "1:2:3" are not.
    /// </summary>
    public static bool TryParseImapPosition(string? value, out uint uidValidity, out uint uid)
    {
        // The out values are zero whenever parsing fails, so callers never see partial results
        // from a failed parse.
        uidValidity = 0;
        uid = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // UIDVALIDITY 0 is accepted here; only the UID must be non-zero.
        var parts = value.Split(':');
        return parts.Length == 2 && uint.TryParse(parts[0], out uidValidity)
            && uint.TryParse(parts[1], out uid) && uid != 0;
    }

    /// <summary>Listen-Zeile → Nachricht ohne geladenen Inhalt: Umschlag, Flags, Vorschautext,
    /// Anlagen aus der Struktur und Abmelde-Kopfzeilen.</summary>
    public static FetchedEmailMessage MapSummary(IMessageSummary summary, uint uidValidity, string? host)
    {
        // Envelope may be missing if the server omitted it, so every field below has a fallback.
        var envelope = summary.Envelope;
        var sender = envelope?.From.Mailboxes.FirstOrDefault();
        // Attachments come from the structure through ToRemotePart, keeping only parts the listing
        // rule counts as attachments.
        var attachments = (summary.Body is null ? Array.Empty<BodyPartBasic>() : summary.BodyParts)
            .Select(ToRemotePart)
            .Where(part => part.IsAttachment)
            .Select(part => new FetchedAttachment { FileName = part.FileName, Mime = part.Mime, Size = part.Size })
            .ToList();

        // The Message-ID falls back to a synthetic "<imap-validity.uid@host>" ID; the row is
        // marked BodyLoaded false so the full body can be fetched later.
        return new FetchedEmailMessage
        {
            ExternalId = NormalizeMessageId(envelope?.MessageId) ?? FallbackMessageId(uidValidity, summary.UniqueId.Id, host),
            Subject = envelope?.Subject ?? string.Empty,
            FromDisplay = sender?.Name ?? sender?.Address ?? string.Empty,
            FromAddress = sender?.Address ?? string.Empty,
            ToAddresses = envelope is null ? string.Empty : string.Join(", ", envelope.To.Mailboxes.Select(m => m.Address)),
            CcAddresses = envelope is not null && envelope.Cc.Mailboxes.Any()
                ? string.Join(", ", envelope.Cc.Mailboxes.Select(m => m.Address))
                : null,
            InReplyTo = string.IsNullOrWhiteSpace(envelope?.InReplyTo) ? null : envelope!.InReplyTo!.Trim().Trim('<', '>'),
            ReferencesHeader = summary.References is { Count: > 0 } refs
                ? string.Join(" ", refs.Select(r => "<" + r.Trim('<', '>') + ">"))
                : null,
            BodyText = summary.PreviewText?.Trim() ?? string.Empty,
            BodyHtml = null,
            SentAt = envelope?.Date ?? summary.InternalDate ?? DateTimeOffset.UtcNow,
            HasAttachments = attachments.Count > 0,
            Attachments = attachments,
            ListUnsubscribeHeader = summary.Headers?["List-Unsubscribe"],
            ListUnsubscribePostHeader = summary.Headers?["List-Unsubscribe-Post"],
            ImapUid = ImapPosition(uidValidity, summary.UniqueId),
            BodyLoaded = false,
            IsSeen = IsSeen(summary.Flags),
            IsFlagged = IsFlagged(summary.Flags)
        };
    }

    /// <summary>Nutzdaten grob aus der BODYSTRUCTURE-Größe rechnen (Base64 kodiert 3 Bytes in 4 Zeichen).</summary>
    public static long EstimateDecodedSize(uint octets, string? transferEncoding)
        => string.Equals(transferEncoding, "base64", StringComparison.OrdinalIgnoreCase)
            ? octets * 3L / 4
            : octets;

    /// <summary>Verbindung aus dem Pool leihen — eine Sitzung pro Konto und Server.</summary>
    private Task<T> UseClientAsync<T>(
        EmailAccountCredentials credentials, bool allowInteractive,
        Func<ImapClient, CancellationToken, Task<T>> work, CancellationToken cancellationToken)
    {
        // Password accounts without a password fail before the pool is touched.
        RequirePassword(credentials, "IMAP");
        // The factory runs only when the pool has no usable session for this key; it gets an OAuth
        // token first and then connects and authenticates.
        return _imap.UseAsync(
            ImapPoolKey(credentials),
            async ct => await MailKitConnection.ConnectImapAsync(
                    await MailKitConnection.WithOAuthTokenAsync(credentials, _tokens, allowInteractive, ct).ConfigureAwait(false), ct)
                .ConfigureAwait(false),
            work,
            cancellationToken);
    }

    /// <summary>Geliehene Verbindung mit geöffnetem Posteingang (read-only).</summary>
    private Task<T> UseInboxAsync<T>(
        EmailAccountCredentials credentials, Func<ImapClient, IMailFolder, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
        => UseClientAsync(credentials, allowInteractive: true, async (client, ct) =>
        {
            // Ist der Posteingang schon offen, genügt ein NOOP, um neue Nachrichten zu sehen.
            var inbox = client.Inbox;
            // A NOOP on an already selected inbox lets the server report new messages without
            // reselecting.
            if (inbox.IsOpen)
            {
                await client.NoOpAsync(ct).ConfigureAwait(false);
            }
            else
            {
                // Read-only open, so fetching never changes flags such as Seen.
                await inbox.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            }

            return await work(client, inbox, ct).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>Wie <see cref="UseInboxAsync{T}"/>, öffnet aber einen Unterordner read-only.</summary>
    private Task<T> UseMessageFolderAsync<T>(
        EmailAccountCredentials credentials, string? imapFolder, Func<ImapClient, IMailFolder, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        // Blank or "INBOX" in any case reuses the inbox path with its NOOP refresh.
        if (string.IsNullOrWhiteSpace(imapFolder) || string.Equals(imapFolder, "INBOX", StringComparison.OrdinalIgnoreCase))
        {
            return UseInboxAsync(credentials, work, cancellationToken);
        }

        return UseClientAsync(credentials, allowInteractive: true, async (client, ct) =>
        {
            // Throws FolderNotFoundException when the name does not exist; this method does not
            // catch it.
            var folder = await client.GetFolderAsync(imapFolder, ct).ConfigureAwait(false);
            // An already open folder is used in whatever access mode it has; it is only opened
            // read-only when closed.
            if (!folder.IsOpen)
            {
                await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            }

            return await work(client, folder, ct).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>Nachricht im Ordner wiederfinden und laden: erst über die IMAP-UID mit passender
    /// UIDVALIDITY, sonst über die Message-ID.</summary>
    private static async Task<(UniqueId Uid, MimeMessage Message)?> LocateAsync(
        IMailFolder inbox, string? imapUid, string externalId, CancellationToken cancellationToken)
    {
        // The position is trusted only when its UIDVALIDITY matches the open folder; otherwise the
        // UID may belong to a different message.
        if (TryParseImapPosition(imapUid, out var uidValidity, out var uid) && uidValidity == inbox.UidValidity)
        {
            var uniqueId = new UniqueId(uidValidity, uid);
            try
            {
                // A message expunged since then raises MessageNotFoundException, which falls
                // through to the Message-ID search.
                var message = await inbox.GetMessageAsync(uniqueId, cancellationToken).ConfigureAwait(false);
                return (uniqueId, message);
            }
            catch (MessageNotFoundException)
            {
                // weiter über die Message-ID
            }
        }

        // Stored IDs may carry angle brackets; the header search uses the bare ID.
        var messageId = externalId.Trim().Trim('<', '>');
        // "imap-" and "local-" IDs are the synthetic ones produced by FallbackMessageId and Map,
        // so they never appear in a real header.
        if (string.IsNullOrWhiteSpace(messageId) || messageId.StartsWith("imap-", StringComparison.Ordinal)
            || messageId.StartsWith("local-", StringComparison.Ordinal))
        {
            return null;
        }

        // HeaderContains is a substring search; with several hits the last (highest) UID is taken.
        var hits = await inbox.SearchAsync(SearchQuery.HeaderContains("Message-ID", messageId), cancellationToken).ConfigureAwait(false);
        if (hits.Count == 0)
        {
            return null;
        }

        var found = hits[^1];
        var fetched = await inbox.GetMessageAsync(found, cancellationToken).ConfigureAwait(false);
        return (found, fetched);
    }

    /// <summary>
    /// Like LocateAsync but only returns the UID, checking with a UID search that the message still
    /// exists instead of downloading it.
    /// </summary>
    private static async Task<UniqueId?> LocateUidAsync(
        IMailFolder inbox, string? imapUid, string externalId, CancellationToken cancellationToken)
    {
        if (TryParseImapPosition(imapUid, out var uidValidity, out var uid) && uidValidity == inbox.UidValidity)
        {
            var uniqueId = new UniqueId(uidValidity, uid);
            // An empty result means the UID was expunged, and the Message-ID path below is tried.
            var found = await inbox.SearchAsync(
                SearchQuery.Uids(new List<UniqueId> { uniqueId }), cancellationToken).ConfigureAwait(false);
            if (found.Count > 0)
            {
                return uniqueId;
            }
        }

        // Same synthetic-ID exclusion as LocateAsync and ResolveUidsAsync.
        var messageId = externalId.Trim().Trim('<', '>');
        if (string.IsNullOrWhiteSpace(messageId) || messageId.StartsWith("imap-", StringComparison.Ordinal)
            || messageId.StartsWith("local-", StringComparison.Ordinal))
        {
            return null;
        }

        var hits = await inbox.SearchAsync(SearchQuery.HeaderContains("Message-ID", messageId), cancellationToken).ConfigureAwait(false);
        // The last hit is chosen when several messages share the header value.
        return hits.Count == 0 ? null : hits[^1];
    }

    /// <summary>Anlagen einer vollständig geladenen Nachricht im angegebenen Ordner speichern.</summary>
    private static async Task<IReadOnlyList<FetchedAttachment>> SaveAttachmentsAsync(
        MimeMessage mime, string folder, CancellationToken cancellationToken)
    {
        // Creates the folder, including parents, if it is missing.
        Directory.CreateDirectory(folder);
        var saved = new List<FetchedAttachment>();
        var index = 0;
        // Uses the same attachment rule as Map and ToRemotePart, so the saved files match the
        // listed ones.
        foreach (var entity in ListedAttachments(mime))
        {
            index++;
            // The number prefix keeps same-named attachments apart: the first two "bild.png"
            // become "01-bild.png" and "02-bild.png".
            var fileName = SafeFileName(AttachmentFileName(entity));
            var path = Path.Combine(folder, $"{index:D2}-{fileName}");
            // An existing file at the same path is overwritten by File.Create.
            await using (var stream = File.Create(path))
            {
                switch (entity)
                {
                    case MessagePart { Message: { } message }:
                        await message.WriteToAsync(stream, cancellationToken).ConfigureAwait(false);
                        break;
                    case MimePart { Content: { } content }:
                        await content.DecodeToAsync(stream, cancellationToken).ConfigureAwait(false);
                        break;
                }
            }

            // Size is the actual length on disk, not the BODYSTRUCTURE estimate.
            saved.Add(new FetchedAttachment
            {
                FileName = fileName,
                Mime = entity.ContentType?.MimeType ?? "application/octet-stream",
                Size = new FileInfo(path).Length,
                LocalPathOrBlobRef = path
            });
        }

        return saved;
    }

    /// <summary>Dateiname ohne unzulässige Zeichen (Rückfall „anhang.bin“).</summary>
    public static string SafeFileName(string? name) => MailAttachments.SanitizeFileName(name, "anhang.bin");

    /// <summary>
    /// Disposition file name, then Content-Type name, then a fixed fallback depending on whether
    /// the part is an embedded message.
    /// </summary>
    private static string AttachmentFileName(MimeEntity entity)
        => entity.ContentDisposition?.FileName
           ?? entity.ContentType?.Name
           ?? (entity is MessagePart ? "nachricht.eml" : "anhang.bin");

    /// <summary>
    /// Maps a fully downloaded message; attachment sizes come from decoding each part into memory.
    /// </summary>
    private static FetchedEmailMessage Map(MimeMessage mime, string imapUid, string? host)
    {
        var sender = mime.From.Mailboxes.FirstOrDefault();
        var attachments = new List<FetchedAttachment>();
        foreach (var attachment in ListedAttachments(mime))
        {
            // Decoding every attachment gives the exact size but holds each one fully in memory
            // while measuring.
            var size = 0L;
            try
            {
                using var buffer = new MemoryStream();
                switch (attachment)
                {
                    case MimePart { Content: { } content }:
                        content.DecodeTo(buffer);
                        break;
                    case MessagePart { Message: { } message }:
                        message.WriteTo(buffer);
                        break;
                }
                size = buffer.Length;
            }
            catch
            {
                // Any decoding failure leaves the size at zero instead of failing the whole
                // message.
                size = 0;
            }

            attachments.Add(new FetchedAttachment
            {
                FileName = AttachmentFileName(attachment),
                Mime = attachment.ContentType?.MimeType ?? "application/octet-stream",
                Size = size
            });
        }

        // ExternalId order: the real Message-ID, then an "imap-" ID from the parsed position, then
        // a random "local-" ID when the position does not parse.
        return new FetchedEmailMessage
        {
            ExternalId = NormalizeMessageId(mime.MessageId)
                         ?? (TryParseImapPosition(imapUid, out var validity, out var uid)
                             ? FallbackMessageId(validity, uid, host)
                             : $"<local-{Guid.NewGuid():N}>"),
            Subject = mime.Subject ?? string.Empty,
            FromDisplay = sender?.Name ?? sender?.Address ?? string.Empty,
            FromAddress = sender?.Address ?? string.Empty,
            ToAddresses = string.Join(", ", mime.To.Mailboxes.Select(m => m.Address)),
            CcAddresses = mime.Cc.Mailboxes.Any()
                ? string.Join(", ", mime.Cc.Mailboxes.Select(m => m.Address)) : null,
            InReplyTo = mime.InReplyTo,
            ReferencesHeader = mime.References.Count > 0
                ? string.Join(" ", mime.References.Select(r => "<" + r.Trim('<', '>') + ">")) : null,
            // Nur-HTML-Mails: Text aus dem HTML ableiten.
            BodyText = !string.IsNullOrWhiteSpace(mime.TextBody)
                         ? mime.TextBody
                         : EmailHtml.ToPlainText(mime.HtmlBody),
            BodyHtml = mime.HtmlBody,
            SentAt = mime.Date == DateTimeOffset.MinValue ? DateTimeOffset.UtcNow : mime.Date,
            HasAttachments = attachments.Count > 0,
            Attachments = attachments,
            ListUnsubscribeHeader = mime.Headers["List-Unsubscribe"],
            ListUnsubscribePostHeader = mime.Headers["List-Unsubscribe-Post"],
            ImapUid = imapUid,
            BodyLoaded = true
        };
    }

    /// <summary>
    /// Normalizes to one bracketed form: " &lt;abc@x&gt; " becomes "&lt;abc@x&gt;", while null,
    /// blank or "&lt;&gt;" give null.
    /// </summary>
    private static string? NormalizeMessageId(string? messageId)
    {
        var trimmed = messageId?.Trim().Trim('<', '>');
        return string.IsNullOrWhiteSpace(trimmed) ? null : "<" + trimmed + ">";
    }

    /// <summary>Ersatz-Message-ID aus IMAP-Position und Host.</summary>
    private static string FallbackMessageId(uint uidValidity, uint uid, string? host)
        => $"<imap-{uidValidity}.{uid}@{(string.IsNullOrWhiteSpace(host) ? "imap" : host.Trim().ToLowerInvariant())}>";

    /// <summary>
    /// A null flag set (not fetched) counts as unread.
    /// </summary>
    private static bool IsSeen(MessageFlags? flags) => flags is { } value && value.HasFlag(MessageFlags.Seen);

    /// <summary>
    /// A null flag set counts as not flagged.
    /// </summary>
    private static bool IsFlagged(MessageFlags? flags) => flags is { } value && value.HasFlag(MessageFlags.Flagged);

    /// <summary>
    /// Microsoft OAuth is checked first and always uses the real server; otherwise demo, pending
    /// OAuth and OAuth without an access token stay offline.
    /// </summary>
    public static bool UsesDemo(EmailAccountCredentials credentials)
    {
        if (EmailAuthPolicy.UsesMicrosoftOAuth(credentials))
        {
            return false; // OAuth braucht echte Server
        }

        return credentials.Kind is EmailCredentialKind.Demo or EmailCredentialKind.OAuthPending
               || (credentials.Kind == EmailCredentialKind.OAuth && string.IsNullOrWhiteSpace(credentials.AccessToken));
    }

    /// <summary>
    /// Only the ImapPassword kind needs a stored password; other kinds pass through.
    /// </summary>
    private static void RequirePassword(EmailAccountCredentials credentials, string protocol)
    {
        if (credentials.Kind == EmailCredentialKind.ImapPassword && string.IsNullOrEmpty(credentials.Password))
        {
            throw new MailServerException($"{protocol}: Passwort fehlt — bitte unter Konto bearbeiten speichern.");
        }
    }

    /// <summary>
    /// Null or blank input yields no entries, so AddAddresses skips empty fields.
    /// </summary>
    private static IEnumerable<string> SplitAddresses(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        foreach (var part in MailAddresses.Split(raw))
        {
            yield return part;
        }
    }

    // --- Postfach-Verwaltung ---

    public async Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(
        EmailAccountCredentials credentials, CancellationToken cancellationToken = default)
    {
        // Demo accounts have no server folders.
        if (UsesDemo(credentials))
        {
            return Array.Empty<MailFolderInfo>();
        }

        return await UseImapAsync(credentials, (client, ct) => ListFolderInfosAsync(client, ct), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task SetFlagsAsync(
        EmailAccountCredentials credentials, IReadOnlyList<ImapMessageRef> messages,
        MailFlags flags, bool set, CancellationToken cancellationToken = default)
    {
        // Only Seen and Flagged have IMAP counterparts; a request with neither returns early
        // without connecting.
        var imapFlags = ToMessageFlags(flags);
        if (UsesDemo(credentials) || messages.Count == 0 || imapFlags == MessageFlags.None)
        {
            return;
        }

        await UseImapAsync(credentials, async (client, ct) =>
        {
            // Messages are grouped per folder case-insensitively, with a missing folder meaning
            // INBOX, so each folder is opened once.
            foreach (var folder in messages.GroupBy(m => FolderName(m.Folder), StringComparer.OrdinalIgnoreCase))
            {
                var mailbox = await OpenWritableAsync(client, folder.Key, ct).ConfigureAwait(false);
                // References whose position is stale and whose Message-ID cannot be found are left
                // out.
                var resolved = await ResolveUidsAsync(mailbox, folder, ct).ConfigureAwait(false);
                if (resolved.Count == 0)
                {
                    continue;
                }

                // set true adds the flags, false removes them; Silent suppresses the server's flag
                // echo.
                var request = new StoreFlagsRequest(set ? StoreAction.Add : StoreAction.Remove, imapFlags)
                {
                    Silent = true
                };
                await mailbox.StoreAsync(resolved.Select(r => r.Uid).ToList(), request, ct).ConfigureAwait(false);
            }

            // Dummy result for UseImapAsync's generic signature.
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves messages across folders to one target and reports the new positions per message, keyed
    /// by MessageId.
    /// </summary>
    public async Task<ImapMoveResult> MoveAsync(
        EmailAccountCredentials credentials, IReadOnlyList<ImapMessageRef> messages, MailFolderTarget target,
        CancellationToken cancellationToken = default)
    {
        if (UsesDemo(credentials))
        {
            // Demo accounts only echo the target; no new UIDs are reported.
            return new ImapMoveResult { DestinationRole = target.Role, DestinationFolder = target.FullName ?? string.Empty };
        }

        return await UseImapAsync(credentials, async (client, ct) =>
        {
            // create true lets Trash and Archive be created when the server has none.
            var resolved = await ResolveTargetAsync(client, target, create: true, ct).ConfigureAwait(false);
            if (resolved is not ({ } destination, var destinationRole))
            {
                throw new MailServerException($"Zielordner „{target.FullName}“ nicht gefunden.");
            }

            var newUids = new Dictionary<Guid, string>();
            foreach (var folder in messages.GroupBy(m => FolderName(m.Folder), StringComparer.OrdinalIgnoreCase))
            {
                // Messages already in the target keep their known position and are not moved.
                if (string.Equals(folder.Key, destination.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var existing in folder.Where(m => m.ImapUid is not null))
                    {
                        newUids[existing.MessageId] = existing.ImapUid!;
                    }

                    continue;
                }

                var source = await OpenWritableAsync(client, folder.Key, ct).ConfigureAwait(false);
                var resolvedSource = await ResolveUidsAsync(source, folder, ct).ConfigureAwait(false);
                if (resolvedSource.Count == 0)
                {
                    continue;
                }

                var uids = resolvedSource.Select(r => r.Uid).ToList();
                // The returned map pairs old and new UIDs; it can be null, and then no new
                // positions are recorded for this folder.
                var map = await source.MoveToAsync(uids, destination, ct).ConfigureAwait(false);
                foreach (var item in resolvedSource)
                {
                    // Messages without a valid mapped UID are absent from NewImapUids, so the
                    // caller has to locate them again later.
                    if (map is not null && map.TryGetValue(item.Uid, out var newUid) && newUid.IsValid)
                    {
                        newUids[item.Ref.MessageId] = ImapPosition(newUid.Validity, newUid);
                    }
                }
            }

            return new ImapMoveResult
            {
                DestinationFolder = destination.FullName,
                DestinationRole = destinationRole,
                NewImapUids = newUids
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(
        EmailAccountCredentials credentials, IReadOnlyList<ImapMessageRef> messages,
        CancellationToken cancellationToken = default)
    {
        // Nothing to do for demo accounts or an empty list, so no connection is made.
        if (UsesDemo(credentials) || messages.Count == 0)
        {
            return;
        }

        await UseImapAsync(credentials, async (client, ct) =>
        {
            foreach (var folder in messages.GroupBy(m => FolderName(m.Folder), StringComparer.OrdinalIgnoreCase))
            {
                var mailbox = await OpenWritableAsync(client, folder.Key, ct).ConfigureAwait(false);
                var resolved = await ResolveUidsAsync(mailbox, folder, ct).ConfigureAwait(false);
                if (resolved.Count == 0)
                {
                    continue;
                }

                // The list is reused for both the flag store and the targeted expunge.
                var uids = resolved.Select(r => r.Uid).ToList();
                await mailbox.StoreAsync(uids, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted)
                {
                    Silent = true
                }, ct).ConfigureAwait(false);
                // Mit UIDPLUS nur die gewählten Nachrichten endgültig entfernen
                if ((client.Capabilities & ImapCapabilities.UidPlus) != 0)
                {
                    // Removes only the chosen UIDs.
                    await mailbox.ExpungeAsync(uids, ct).ConfigureAwait(false);
                }
                else
                {
                    // Without UIDPLUS, EXPUNGE removes every message in this folder that carries
                    // the Deleted flag, not only the chosen ones.
                    await mailbox.ExpungeAsync(ct).ConfigureAwait(false);
                }
            }

            // Dummy result for UseImapAsync's generic signature.
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerSearchPage> SearchAsync(
        EmailAccountCredentials credentials, MailFolderTarget folder, MailSearchQuery query, int maxResults,
        CancellationToken cancellationToken = default)
    {
        // An empty query returns an empty page without connecting.
        if (UsesDemo(credentials) || query.IsEmpty)
        {
            return new ServerSearchPage();
        }

        return await UseImapAsync(credentials, async (client, ct) =>
        {
            // Die Suche zielt nur auf den angezeigten Ordner.
            if (await ResolveTargetAsync(client, folder, create: false, ct).ConfigureAwait(false) is not ({ } mailFolder, var role))
            {
                // create false: an unknown folder yields an empty page carrying the requested name
                // and role.
                return new ServerSearchPage { Folder = folder.FullName ?? string.Empty, Role = folder.Role };
            }

            // Opened read-only only when closed; an already open folder is searched in its current
            // mode.
            if (!mailFolder.IsOpen)
            {
                await mailFolder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            }

            // Keeps the highest UIDs: hits 3, 8, 12, 20 with maxResults 2 give 12 and 20; a limit
            // below one still keeps one hit.
            var uids = (await mailFolder.SearchAsync(BuildSearchQuery(query), ct).ConfigureAwait(false))
                .OrderByDescending(u => u.Id)
                .Take(Math.Max(1, maxResults))
                .OrderBy(u => u.Id)
                .ToList();

            var messages = new List<FetchedEmailMessage>();
            if (uids.Count > 0)
            {
                // Only list data is fetched for the hits, and rows are shown newest UID first.
                var summaries = await mailFolder.FetchAsync(uids, ListPageRequest(client.Capabilities), ct).ConfigureAwait(false);
                messages.AddRange(summaries.OrderByDescending(s => s.UniqueId.Id)
                    .Select(s => MapSummary(s, mailFolder.UidValidity, credentials.ImapHost)));
            }

            return new ServerSearchPage
            {
                Folder = mailFolder.FullName, Role = role, Messages = messages
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each term must match subject, sender or body; terms are combined with AND: "a b" means (a in
    /// subject, from or body) and (b in subject, from or body).
    /// </summary>
    public static SearchQuery BuildSearchQuery(MailSearchQuery query)
    {
        SearchQuery? result = null;
        foreach (var term in query.Terms)
        {
            var perTerm = SearchQuery.SubjectContains(term)
                .Or(SearchQuery.FromContains(term))
                .Or(SearchQuery.BodyContains(term));
            result = result is null ? perTerm : result.And(perTerm);
        }

        // No terms gives ALL, matching every message.
        return result ?? SearchQuery.All;
    }

    /// <summary>
    /// Any other MailFlags bits are ignored.
    /// </summary>
    public static MessageFlags ToMessageFlags(MailFlags flags)
    {
        var result = MessageFlags.None;
        if (flags.HasFlag(MailFlags.Seen))
        {
            result |= MessageFlags.Seen;
        }

        if (flags.HasFlag(MailFlags.Flagged))
        {
            result |= MessageFlags.Flagged;
        }

        return result;
    }

    /// <summary>Rolle aus SPECIAL-USE-Attributen; der Posteingang auch am Namen.</summary>
    public static MailFolderRole RoleOf(IMailFolder folder)
    {
        // The inbox is recognized by name or attribute before any special-use attribute is
        // checked.
        if (MailFolderMapping.IsInbox(folder.FullName) || folder.Attributes.HasFlag(FolderAttributes.Inbox))
        {
            return MailFolderRole.Inbox;
        }

        // The first matching attribute wins, in the order Trash, Archive, Sent, Drafts, Junk; a
        // folder with none is Custom.
        return folder.Attributes switch
        {
            var a when a.HasFlag(FolderAttributes.Trash) => MailFolderRole.Trash,
            var a when a.HasFlag(FolderAttributes.Archive) => MailFolderRole.Archive,
            var a when a.HasFlag(FolderAttributes.Sent) => MailFolderRole.Sent,
            var a when a.HasFlag(FolderAttributes.Drafts) => MailFolderRole.Drafts,
            var a when a.HasFlag(FolderAttributes.Junk) => MailFolderRole.Junk,
            _ => MailFolderRole.Custom
        };
    }

    /// <summary>
    /// A missing folder name means the inbox, so references without a folder are grouped there.
    /// </summary>
    private static string FolderName(string? folder) => string.IsNullOrWhiteSpace(folder) ? "INBOX" : folder;

    /// <summary>Sitzung für Ordner-Aktionen — dieselbe geteilte Verbindung.</summary>
    private Task<T> UseImapAsync<T>(
        EmailAccountCredentials credentials,
        Func<ImapClient, CancellationToken, Task<T>> work, CancellationToken cancellationToken)
        => UseClientAsync(credentials, allowInteractive: true, work, cancellationToken);

    /// <summary>
    /// Lists the inbox plus every folder in each personal namespace, without status items, and maps
    /// each to a MailFolderInfo.
    /// </summary>
    private static async Task<IReadOnlyList<MailFolderInfo>> ListFolderInfosAsync(ImapClient client, CancellationToken ct)
    {
        // The inbox is added first so that, after grouping by name, its client.Inbox instance is
        // the one kept.
        var folders = new List<IMailFolder> { client.Inbox };
        foreach (var ns in client.PersonalNamespaces)
        {
            folders.AddRange(await client.GetFoldersAsync(ns, StatusItems.None, false, ct).ConfigureAwait(false));
        }

        // Non-selectable and non-existent entries are dropped, duplicate names collapse
        // case-insensitively, and the inbox sorts before all others, which follow by name.
        return folders
            .Where(f => (f.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0)
            .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(f => new MailFolderInfo
            {
                FullName = f.FullName,
                DisplayName = MailFolderMapping.IsInbox(f.FullName)
                    ? InboxFolderPlacement.DisplayTitle("inbox")
                    : MailFolderMapping.DisplayName(f.FullName, f.DirectorySeparator),
                Role = RoleOf(f)
            })
            .OrderBy(f => f.Role == MailFolderRole.Inbox ? 0 : 1)
            .ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Zielordner finden: Posteingang direkt; Papierkorb, Archiv und Gesendet über die
    /// Ordnerliste (Papierkorb und Archiv notfalls anlegen); sonst über den vollen Namen.</summary>
    private static async Task<(IMailFolder Folder, MailFolderRole Role)?> ResolveTargetAsync(
        ImapClient client, MailFolderTarget target, bool create, CancellationToken ct)
    {
        // The inbox is matched by role or by name and never needs a lookup.
        if (target.Role == MailFolderRole.Inbox || MailFolderMapping.IsInbox(target.FullName))
        {
            return (client.Inbox, MailFolderRole.Inbox);
        }

        // Roles other than Trash, Archive and Sent are resolved only by their full name.
        if (target.Role is not (MailFolderRole.Trash or MailFolderRole.Archive or MailFolderRole.Sent))
        {
            if (string.IsNullOrWhiteSpace(target.FullName))
            {
                return null;
            }

            try
            {
                var direct = await client.GetFolderAsync(target.FullName, ct).ConfigureAwait(false);
                return (direct, RoleOf(direct));
            }
            catch (FolderNotFoundException)
            {
                // Unknown names yield null and each caller decides: MoveAsync throws, SearchAsync
                // returns an empty page.
                return null;
            }
        }

        // Special roles are found in the folder list, so a localized or differently named folder
        // with the right attribute is still used.
        var all = await ListFolderInfosAsync(client, ct).ConfigureAwait(false);
        var found = MailFolderMapping.Resolve(all, target.Role);
        if (found is not null)
        {
            var folder = await client.GetFolderAsync(found.FullName, ct).ConfigureAwait(false);
            return (folder, target.Role);
        }

        // Sent is never created here, and create false also stops before creating anything.
        if (!create || target.Role == MailFolderRole.Sent)
        {
            return null;
        }

        // New folders go under the first personal namespace or the root when the server lists
        // none.
        var personal = client.PersonalNamespaces.FirstOrDefault()
                       is { } ns ? client.GetFolder(ns) : client.GetFolder(string.Empty);
        var created = MailFolderMapping.DefaultName(target.Role);
        IMailFolder? createdFolder;
        // With SPECIAL-USE the role is passed to CREATE; only Trash and Archive reach this point,
        // so everything that is not Trash is Archive.
        if ((client.Capabilities & ImapCapabilities.SpecialUse) != 0)
        {
            // Rolle direkt mitgeben, damit der Server den Ordner als Sonderordner führt
            var special = target.Role == MailFolderRole.Trash ? SpecialFolder.Trash : SpecialFolder.Archive;
            createdFolder = await personal.CreateAsync(created, new[] { special }, ct).ConfigureAwait(false);
        }
        else
        {
            // Without SPECIAL-USE a plain folder meant for messages is created under the default
            // name.
            createdFolder = await personal.CreateAsync(created, true, ct).ConfigureAwait(false);
        }

        // A null result from CreateAsync is turned into an error instead of a null folder.
        if (createdFolder is null)
        {
            throw new MailServerException($"IMAP-Ordner „{created}“ konnte nicht angelegt werden.", null);
        }

        DalroLia.Core.Diagnostics.AppLog.Info("E-Mail", $"IMAP-Ordner „{createdFolder.FullName}“ angelegt ({target.Role}).");
        return (createdFolder, target.Role);
    }

    /// <summary>
    /// Returns the folder opened read-write, reopening it when it is closed or only open read-only.
    /// </summary>
    private static async Task<IMailFolder> OpenWritableAsync(ImapClient client, string fullName, CancellationToken ct)
    {
        var folder = MailFolderMapping.IsInbox(fullName)
            ? client.Inbox
            : await client.GetFolderAsync(fullName, ct).ConfigureAwait(false);
        if (!folder.IsOpen || folder.Access != FolderAccess.ReadWrite)
        {
            await folder.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
        }

        return folder;
    }

    /// <summary>UID je Ordner auflösen — erst positionsgetreu (mit UIDVALIDITY-Prüfung), dann per Message-ID.</summary>
    private static async Task<List<(ImapMessageRef Ref, UniqueId Uid)>> ResolveUidsAsync(
        IMailFolder folder, IEnumerable<ImapMessageRef> references, CancellationToken ct)
    {
        var resolved = new List<(ImapMessageRef, UniqueId)>();
        foreach (var reference in references)
        {
            // A matching UIDVALIDITY is trusted without checking that the UID still exists, unlike
            // LocateUidAsync.
            if (TryParseImapPosition(reference.ImapUid, out var validity, out var uid) && validity == folder.UidValidity)
            {
                resolved.Add((reference, new UniqueId(validity, uid)));
                continue;
            }

            // Fallback when the position is missing or stale: the Message-ID without brackets.
            var messageId = reference.ExternalId.Trim().Trim('<', '>');
            if (string.IsNullOrWhiteSpace(messageId) || messageId.StartsWith("imap-", StringComparison.Ordinal)
                || messageId.StartsWith("local-", StringComparison.Ordinal))
            {
                continue;
            }

            // With several hits the last (highest) UID is used.
            var hits = await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", messageId), ct).ConfigureAwait(false);
            if (hits.Count > 0)
            {
                resolved.Add((reference, hits[^1]));
            }
        }

        return resolved;
    }

    public async Task<MailFolderInfo> CreateFolderAsync(
        EmailAccountCredentials credentials, string name, CancellationToken cancellationToken = default)
    {
        // The name is validated before the demo check, so invalid names are rejected for demo
        // accounts too.
        var trimmed = name.Trim();
        if (!MailboxFolderPolicy.IsValidCreateName(trimmed))
        {
            throw new MailServerException($"„{trimmed}“ kann nicht angelegt werden.");
        }

        if (UsesDemo(credentials))
        {
            return new MailFolderInfo { FullName = trimmed, DisplayName = trimmed, Role = MailFolderRole.Custom };
        }

        return await UseImapAsync(credentials, async (client, ct) =>
        {
            // New folders are created at the top of the personal namespace, not inside another
            // folder.
            var root = PersonalRoot(client);
            // A null result from CreateAsync is turned into an error.
            var created = await root.CreateAsync(trimmed, true, ct).ConfigureAwait(false)
                ?? throw new MailServerException($"IMAP-Ordner „{trimmed}“ konnte nicht angelegt werden.");
            Core.Diagnostics.AppLog.Info("E-Mail", $"IMAP-Ordner „{created.FullName}“ angelegt.");
            return ToInfo(created);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MailFolderInfo> RenameFolderAsync(
        EmailAccountCredentials credentials, string fullName, string newName,
        CancellationToken cancellationToken = default)
    {
        // Same validation as for creating, applied before the demo check.
        var trimmed = newName.Trim();
        if (!MailboxFolderPolicy.IsValidCreateName(trimmed))
        {
            throw new MailServerException($"„{trimmed}“ ist kein gültiger Ordnername.");
        }

        if (UsesDemo(credentials))
        {
            return new MailFolderInfo { FullName = trimmed, DisplayName = trimmed, Role = MailFolderRole.Custom };
        }

        return await UseImapAsync(credentials, async (client, ct) =>
        {
            var folder = await client.GetFolderAsync(fullName, ct).ConfigureAwait(false);
            // The role from the live folder is checked, so a protected folder is refused even
            // under an unexpected name.
            if (MailboxFolderPolicy.IsProtected(ToInfo(folder)))
            {
                throw new MailServerException($"Ordner „{fullName}“ ist geschützt.");
            }

            // The folder is closed without expunging before the rename.
            if (folder.IsOpen)
            {
                await folder.CloseAsync(false, ct).ConfigureAwait(false);
            }

            // The folder keeps its parent, so only the last name segment changes.
            var parent = folder.ParentFolder ?? PersonalRoot(client);
            await folder.RenameAsync(parent, trimmed, ct).ConfigureAwait(false);
            // After RenameAsync, folder.FullName already holds the new name, which is both logged
            // and returned.
            Core.Diagnostics.AppLog.Info("E-Mail", $"IMAP-Ordner „{fullName}“ umbenannt in „{folder.FullName}“.");
            return ToInfo(folder);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteFolderAsync(
        EmailAccountCredentials credentials, string fullName, CancellationToken cancellationToken = default)
    {
        // A name-based check runs before any connection, even for demo accounts.
        if (MailboxFolderPolicy.IsProtectedServerName(fullName))
        {
            throw new MailServerException($"Ordner „{fullName}“ ist geschützt.");
        }

        if (UsesDemo(credentials))
        {
            return;
        }

        await UseImapAsync(credentials, async (client, ct) =>
        {
            // The live folder is checked again by role, catching protected folders whose names
            // pass the check above.
            var folder = await client.GetFolderAsync(fullName, ct).ConfigureAwait(false);
            if (MailboxFolderPolicy.IsProtected(ToInfo(folder)))
            {
                throw new MailServerException($"Ordner „{fullName}“ ist geschützt.");
            }

            // Closed without expunging before the delete.
            if (folder.IsOpen)
            {
                await folder.CloseAsync(false, ct).ConfigureAwait(false);
            }

            await folder.DeleteAsync(ct).ConfigureAwait(false);
            Core.Diagnostics.AppLog.Info("E-Mail", $"IMAP-Ordner „{fullName}“ gelöscht.");
            // Dummy result for UseImapAsync's generic signature.
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// First personal namespace, or the root folder when the server lists no namespace.
    /// </summary>
    private static IMailFolder PersonalRoot(ImapClient client)
        => client.PersonalNamespaces.FirstOrDefault() is { } ns
            ? client.GetFolder(ns)
            : client.GetFolder(string.Empty);

    /// <summary>
    /// Same display rule as ListFolderInfosAsync: the inbox gets the fixed inbox title, other
    /// folders a name derived from their full name and separator.
    /// </summary>
    private static MailFolderInfo ToInfo(IMailFolder folder) => new()
    {
        FullName = folder.FullName,
        DisplayName = MailFolderMapping.IsInbox(folder.FullName)
            ? InboxFolderPlacement.DisplayTitle("inbox")
            : MailFolderMapping.DisplayName(folder.FullName, folder.DirectorySeparator),
        Role = RoleOf(folder)
    };
}
