/*
 * Turns pages of mailbox delta changes into stored threads and messages, and reads the folder list
 * of a Microsoft 365 mailbox. EmailInitialSyncWindow can first cut a page to its newest messages.
 * EmailMessageMimeMapper then builds one MessageEntity per change, and EmailSyncPersistence files
 * those entities into the account's threads, updates already known ones in place and saves once.
 * GraphObject and ProtoJson carry Graph responses as loose JSON values, which
 * MailboxNamespaceTrace reads through a GET function that the caller supplies.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Zugang eines Kontos für den Delta-Abgleich über die Mail-API des Anbieters (Graph oder Gmail).</summary>
public sealed class EmailCredentialRecord
{
    public AccountProvider Provider { get; init; }
    public string AccessToken { get; init; } = string.Empty;

    /// <summary>Delta-Link des letzten vollständigen Abgleichs; leer vor dem ersten.</summary>
    public string? MicrosoftDeltaLink { get; init; }
}

/// <summary>Eine Nachricht aus dem Delta-Abgleich mit ihrer Ablage auf dem Server.</summary>
public sealed record MailMessage
{
    public string? ExternalId { get; init; }
    public string? FolderKey { get; init; }
    public string? FolderFullName { get; init; }
    public string? ServerFolderFullName { get; init; }
    public MailFolderRole? ProviderFolderRole { get; init; }

    /// <summary>Vom eigenen Postfach gesendet.</summary>
    public bool IsOutbound { get; init; }

    /// <summary>Kopf und Inhalt der Nachricht.</summary>
    public FetchedEmailMessage Content { get; init; } = new();
}

/// <summary>Eine neue oder geänderte Nachricht einer Delta-Seite.</summary>
public sealed class MailboxChange
{
    public MailMessage Message { get; set; } = new();
}

/// <summary>Eine Seite des Delta-Abgleichs.</summary>
public sealed record MailSyncPage(
    IReadOnlyList<MailboxChange> Changes,
    string? NewDeltaLink,
    string? NextLinkOrMoreToken);

/// <summary>Ordner einer Gmail-Nachricht laut ihren Labels.</summary>
public sealed record GmailFolderMeta(string LocalFolder, string? FolderFullName, MailFolderRole? Role);

/// <summary>Ein Objekt der Graph-Antwort: Id, Anzeigename und die übrigen Felder.</summary>
public sealed class GraphObject
{
    public string? Id { get; init; }
    public string? DisplayName { get; init; }
    public Dictionary<string, object?> AdditionalData { get; init; } = new(StringComparer.Ordinal);
}

public static class OutlookMailActionsClient
{
    public const string MailApiRoot = "https://graph.microsoft.com/v1.0/me";
}

/// <summary>JSON-Werte aus <see cref="GraphObject.AdditionalData"/>.</summary>
public static class ProtoJson
{
    /// <summary>
    /// Brings any stored value into JsonElement form so callers can check ValueKind the same way
    /// every time: null stays null, a JsonElement is returned unchanged, and anything else is
    /// serialized with System.Text.Json.
    /// </summary>
    public static JsonElement? SerializeBackingStore(object? node) => node switch
    {
        null => null,
        JsonElement element => element,
        _ => JsonSerializer.SerializeToElement(node),
    };

    /// <summary>
    /// Yields text only when the key exists and its value is a JSON string; a missing key, a null
    /// or a number such as 5 all give null.
    /// </summary>
    public static string? GetString(this IDictionary<string, object?> data, string key) =>
        data.TryGetValue(key, out var value) && SerializeBackingStore(value) is { ValueKind: JsonValueKind.String } element
            ? element.GetString()
            : null;
}

/// <summary>Erster Abgleich: nur die neuesten Nachrichten übernehmen.</summary>
public static class EmailInitialSyncWindow
{
    /// <summary>
    /// A page within the limit is returned as is. Otherwise the changes are sorted by SentAt
    /// descending and cut, for example 250 changes with count 100 keep the 100 newest. The delta
    /// and next links survive unchanged through the with copy.
    /// </summary>
    public static MailSyncPage TakeNewest(MailSyncPage page, int count) =>
        page.Changes.Count <= count
            ? page
            : page with { Changes = page.Changes.OrderByDescending(c => c.Message.Content.SentAt).Take(count).ToList() };
}

/// <summary>Übersetzt die Nachrichten einer Delta-Seite in Zeilen der lokalen Ablage (ohne Thread).</summary>
public static class EmailMessageMimeMapper
{
    /// <summary>
    /// Builds one entity per change in input order, so the result lines up index by index with the
    /// changes passed to PersistPageAsync.
    /// </summary>
    public static IReadOnlyList<MessageEntity> MapAll(Guid accountId, IReadOnlyList<MailboxChange> changes) =>
        changes.Select(change =>
        {
            var message = change.Message;
            var mail = message.Content;
            var unsubscribe = ListUnsubscribeParser.Parse(mail.ListUnsubscribeHeader, mail.ListUnsubscribePostHeader);
            // Message-level values win over content: the message's ExternalId before the
            // content's, and FolderFullName before ServerFolderFullName. Plain text is derived
            // from HTML only when the text part is blank and HTML exists. Outgoing mail always
            // counts as seen, and a nonempty attachment list sets HasAttachments even without the
            // flag.
            return new MessageEntity
            {
                Channel = "email",
                Direction = message.IsOutbound ? MessageDirection.Out : MessageDirection.In,
                ExternalId = message.ExternalId ?? mail.ExternalId,
                Subject = mail.Subject,
                FromDisplay = mail.FromDisplay,
                FromAddress = mail.FromAddress,
                ToAddresses = mail.ToAddresses,
                CcAddresses = mail.CcAddresses,
                InReplyTo = mail.InReplyTo,
                ReferencesHeader = mail.ReferencesHeader,
                BodyText = string.IsNullOrWhiteSpace(mail.BodyText) && !string.IsNullOrWhiteSpace(mail.BodyHtml)
                    ? EmailHtml.ToPlainText(mail.BodyHtml)
                    : mail.BodyText,
                BodyHtml = mail.BodyHtml,
                BodyLoaded = mail.BodyLoaded,
                SentAt = mail.SentAt,
                HasAttachments = mail.HasAttachments || mail.Attachments.Count > 0,
                IsSeen = message.IsOutbound || mail.IsSeen,
                IsFlagged = mail.IsFlagged,
                ListUnsubscribeHeader = unsubscribe.RawListUnsubscribe,
                ListUnsubscribePostHeader = unsubscribe.RawListUnsubscribePost,
                IsNewsletter = unsubscribe.HasUnsubscribe,
                FolderKey = message.FolderKey,
                ImapFolder = message.FolderFullName ?? message.ServerFolderFullName,
                Attachments = mail.Attachments.Select(a => new Attachment
                {
                    FileName = a.FileName,
                    Mime = a.Mime,
                    Size = a.Size,
                    LocalPathOrBlobRef = a.LocalPathOrBlobRef,
                }).ToList(),
            };
        }).ToList();
}

/// <summary>Speichert eine Delta-Seite: neue Nachrichten in ihre Threads, bekannte bekommen die Serverablage.</summary>
public static class EmailSyncPersistence
{
    /// <returns>Ältester neuer Eingang der Seite und die Zahl neuer Nachrichten mit Anhängen.</returns>
    public static async Task<(DateTimeOffset? EarliestNewMail, int NewWithAttachments)> PersistPageAsync(
        VelrorixDbContext db,
        string attachmentRoot,
        Guid accountId,
        IReadOnlyList<MailboxChange> changes,
        IReadOnlyList<MessageEntity> messages,
        CancellationToken cancellationToken)
    {
        // FirstAsync throws when the account does not exist, so no page is processed for an
        // unknown account; its address feeds the thread key.
        var account = await db.Accounts.FirstAsync(a => a.Id == accountId, cancellationToken).ConfigureAwait(false);
        var externalIds = messages.Select(m => m.ExternalId).ToList();
        // Loads this account's stored messages (reached through their thread) whose ExternalId
        // occurs in the page; taking the first of each group keeps the dictionary build working
        // when an ExternalId is stored twice.
        var existing = (await db.Messages
                .Where(m => m.Thread!.AccountId == accountId && externalIds.Contains(m.ExternalId))
                .ToListAsync(cancellationToken).ConfigureAwait(false))
            .GroupBy(m => m.ExternalId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Threads touched in this call, by key, so several new messages with one key share one
        // entity; the database query below cannot see a thread that is added but not yet saved.
        var threads = new Dictionary<string, ThreadEntity>(StringComparer.Ordinal);
        DateTimeOffset? earliest = null;
        var withAttachments = 0;

        // Oldest first, so each thread ends with the LastMessageAt and subject of its newest
        // message, and of two page entries with one ExternalId the older one is added.
        foreach (var message in messages.OrderBy(m => m.SentAt))
        {
            // Known messages, including ones added earlier in this loop, only receive the server
            // location; a null folder keeps the stored value.
            if (existing.TryGetValue(message.ExternalId, out var stored))
            {
                // Verschoben oder umsortiert: nur die Ablage übernehmen.
                stored.FolderKey = message.FolderKey ?? stored.FolderKey;
                stored.ImapFolder = message.ImapFolder ?? stored.ImapFolder;
                continue;
            }

            var key = ThreadGrouping.BuildLocalThreadKey(account.AddressOrId, message.InReplyTo, message.ReferencesHeader, message.Subject);
            if (!threads.TryGetValue(key, out var thread))
            {
                thread = await db.Threads
                    .FirstOrDefaultAsync(t => t.AccountId == accountId && t.Channel == "email" && t.ExternalId == key, cancellationToken)
                    .ConfigureAwait(false);
                if (thread is null)
                {
                    thread = new ThreadEntity
                    {
                        AccountId = accountId,
                        Channel = "email",
                        ExternalId = key,
                        SubjectOrTitle = ThreadGrouping.NormalizeSubject(message.Subject),
                        LastMessageAt = message.SentAt,
                    };
                    db.Threads.Add(thread);
                }

                threads[key] = thread;
            }

            message.ThreadId = thread.Id;
            db.Messages.Add(message);
            // Registering the new entity sends a later duplicate in the same page into the update
            // branch instead of adding it twice.
            existing[message.ExternalId] = message;
            // One newsletter message marks the whole thread; nothing here clears the flag again.
            if (message.IsNewsletter)
            {
                thread.IsNewsletter = true;
            }

            // With >= an equal timestamp also updates the title, and a fresh thread's first
            // message always passes. Example: last 10:00, a message at 10:05 updates, one at 09:55
            // does not.
            if (message.SentAt >= (thread.LastMessageAt ?? DateTimeOffset.MinValue))
            {
                thread.LastMessageAt = message.SentAt;
                thread.SubjectOrTitle = ThreadGrouping.NormalizeSubject(message.Subject);
            }

            if (message.Direction == MessageDirection.In)
            {
                if (!message.IsSeen)
                {
                    thread.UnreadCount++;
                }

                // Keeps the smallest SentAt of new incoming messages; it stays null when the page
                // brings no new incoming mail.
                earliest = earliest is null || message.SentAt < earliest ? message.SentAt : earliest;
            }

            if (message.HasAttachments)
            {
                withAttachments++;
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return (earliest, withAttachments);
    }
}

/// <summary>Listet die Mailordner eines Microsoft-365-Postfachs, in denen eine Nachricht liegen kann.</summary>
public static class MailboxNamespaceTrace
{
    public static async Task<IReadOnlyList<GraphObject>> ListCandidatesAsync(
        Func<Uri, CancellationToken, Task<GraphObject>> get,
        Guid accountId,
        CancellationToken cancellationToken)
    {
        var payload = await get(new Uri($"{OutlookMailActionsClient.MailApiRoot}/mailFolders?$top=100"), cancellationToken)
            .ConfigureAwait(false);
        // A missing or non-array value entry gives an empty list instead of an error.
        if (ProtoJson.SerializeBackingStore(payload.AdditionalData.GetValueOrDefault("value")) is not { ValueKind: JsonValueKind.Array } folders)
        {
            return Array.Empty<GraphObject>();
        }

        // Entries without an id are skipped. The display name, null when absent, is kept both as a
        // property and in AdditionalData, so ProtoJson.GetString with "displayName" finds it.
        return folders.EnumerateArray()
            .Where(f => f.TryGetProperty("id", out _))
            .Select(f =>
            {
                var displayName = f.TryGetProperty("displayName", out var name) ? name.GetString() : null;
                return new GraphObject
                {
                    Id = f.GetProperty("id").GetString(),
                    DisplayName = displayName,
                    AdditionalData = { ["displayName"] = displayName },
                };
            })
            .ToList();
    }
}
