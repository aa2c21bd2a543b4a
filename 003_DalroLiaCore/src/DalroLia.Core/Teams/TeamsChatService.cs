/*
 * Keeps a local copy of the Teams chats of every listed Microsoft 365 account in the app database
 * and passes user actions on to Graph. The sync lists the accounts, asks the Graph client for each
 * account's chats, and creates or refreshes one thread row per chat. For each chat it then fetches
 * either the first page of messages or the messages changed since the newest local one, and Merge
 * folds them into the thread. Send, edit, delete and react call Graph first and only then write
 * local rows, so a Graph exception leaves local data untouched. Each public method opens and
 * disposes its own context from the factory. Sync time, per-chat paging links and recent emojis
 * live in the Settings table, and the last sync's account problems live in a field.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Chat;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Teams;

/// <summary>
/// Teams-Chats der Microsoft-365-Konten: Graph über <see cref="IMicrosoftGraphChatClient"/>, lokal als Threads und
/// Nachrichten mit dem Kanal <see cref="TeamsChannel.Name"/> (Chat-Art als Marker in ParticipantsJson, Antwort und
/// Reaktionen in TeamsMetaJson, Graph-Absender-Id in FromAddress).
/// </summary>
public sealed class TeamsChatService : ITeamsChatService
{
    /// <summary>
    /// Settings key for the UTC time of the last finished sync, written in round-trip "O" format so
    /// GetStatusAsync can parse it back.
    /// </summary>
    private const string LastSyncKey = "teams.lastSyncAt";
    private const string RecentEmojisKey = "teams.recentEmojis";
    /// <summary>
    /// Prefix for a per-chat settings key made of this prefix plus the chat Guid. It holds the
    /// Graph link to the next older page, and an empty value means the start of the conversation
    /// has been reached.
    /// </summary>
    private const string OlderLinkPrefix = "teams.olderLink.";
    /// <summary>
    /// Upper bound for the recent-emoji list; RememberEmojiAsync keeps the newest first and drops
    /// entries beyond this count.
    /// </summary>
    private const int MaxRecentEmojis = 24;

    /// <summary>
    /// Each call creates a fresh context, so entities loaded in one method are not tracked in
    /// another. That is why the action methods reload a tracked copy before changing anything.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IMicrosoftGraphChatClient _graph;
    private readonly IMicrosoft365AccountSource _accounts;
    /// <summary>
    /// Lets only one sync run at a time, so two syncs never merge into the same threads or settings
    /// rows concurrently.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Account problems from the last sync that reached its end; it is replaced as a whole list and
    /// read by GetStatusAsync.
    /// </summary>
    private IReadOnlyList<TeamsAccountIssue> _issues = Array.Empty<TeamsAccountIssue>();

    public TeamsChatService(Func<VelrorixDbContext> dbFactory, IMicrosoftGraphChatClient graph, IMicrosoft365AccountSource accounts)
    {
        _dbFactory = dbFactory;
        _graph = graph;
        _accounts = accounts;
    }

    public async Task<TeamsSyncStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        await using var db = _dbFactory();
        var chats = await db.Threads.CountAsync(t => t.Channel == TeamsChannel.Name, cancellationToken).ConfigureAwait(false);
        // A missing or unparseable value gives a null LastSyncAt rather than an error.
        var last = await GetSettingAsync(db, LastSyncKey, cancellationToken).ConfigureAwait(false);
        return new TeamsSyncStatus
        {
            Accounts = accounts,
            ChatCount = chats,
            LastSyncAt = DateTimeOffset.TryParse(last, out var at) ? at : null,
            Issues = _issues,
        };
    }

    public Task<IReadOnlyList<TeamsM365Account>> ListAccountsAsync(CancellationToken cancellationToken = default)
        => _accounts.ListAsync(cancellationToken);

    public async Task<IReadOnlyList<TeamsChatListItem>> ListChatsAsync(CancellationToken cancellationToken = default)
    {
        // ToDictionary throws if two accounts share a MailAccountId. Threads whose account is no
        // longer listed get an empty label.
        var labels = (await _accounts.ListAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(a => a.MailAccountId, a => a.Label);
        await using var db = _dbFactory();
        // Loads every Teams thread with all of its messages, because the snippet and the message
        // count are computed in memory.
        var threads = await db.Threads.AsNoTracking().Include(t => t.Messages)
            .Where(t => t.Channel == TeamsChannel.Name)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Threads without a LastMessageAt sort last because they fall back to
        // DateTimeOffset.MinValue.
        return threads
            .OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue)
            .Select(t =>
            {
                var last = t.Messages.OrderByDescending(m => m.SentAt).FirstOrDefault();
                return new TeamsChatListItem
                {
                    Id = t.Id,
                    AccountId = t.AccountId,
                    AccountLabel = labels.TryGetValue(t.AccountId, out var label) ? label : string.Empty,
                    ExternalId = t.ExternalId,
                    Title = t.SubjectOrTitle,
                    ParticipantsPreview = string.Join(", ", Participants(t.ParticipantsJson)),
                    ChatKindLabel = KindLabel(t.ParticipantsJson),
                    LastMessageAt = t.LastMessageAt,
                    Snippet = last is null ? string.Empty : Snippet(last.BodyText),
                    UnreadCount = t.UnreadCount,
                    MessageCount = t.Messages.Count,
                };
            })
            .ToList();
    }

    public async Task<IReadOnlyList<ChatTreeNode>> GetAccountTreeAsync(CancellationToken cancellationToken = default)
    {
        // Accounts without chats still appear, with no children. Chats whose account is not in the
        // list are dropped from the tree.
        var accounts = await _accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        var chats = await ListChatsAsync(cancellationToken).ConfigureAwait(false);
        return accounts.Select(account =>
        {
            var children = chats.Where(c => c.AccountId == account.MailAccountId)
                .Select(c => new ChatTreeNode
                {
                    Key = "chat:" + c.Id,
                    Kind = ChatTreeNodeKind.Chat,
                    Title = c.Title,
                    Subtitle = c.ParticipantsPreview,
                    AccountId = c.AccountId,
                    ChatId = c.Id,
                    UnreadCount = c.UnreadCount,
                    ChatTimeLabel = c.LastMessageLabel,
                    ChatSnippet = c.Snippet,
                    ChatKindLabel = c.ChatKindLabel,
                })
                .ToList();
            return new ChatTreeNode
            {
                Key = "account:" + account.MailAccountId,
                Kind = ChatTreeNodeKind.Account,
                Title = account.Label,
                AccountId = account.MailAccountId,
                UnreadCount = children.Sum(c => c.UnreadCount),
                Children = children,
                ChildCount = children.Count,
            };
        }).ToList();
    }

    public async Task<TeamsChatDetail> GetChatAsync(Guid chatId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Throws if the id is unknown or belongs to a thread of another channel.
        var thread = await db.Threads.AsNoTracking().Include(t => t.Messages).ThenInclude(m => m.Attachments)
            .FirstOrDefaultAsync(t => t.Id == chatId && t.Channel == TeamsChannel.Name, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Chat nicht gefunden.");
        var messages = thread.Messages.OrderBy(m => m.SentAt).ToList();
        // Maps a Graph message id to the local Guid so a quoted message can be linked. Messages
        // without an external id are left out, and duplicate ids keep the earliest by SentAt.
        var byExternal = messages.Where(m => m.ExternalId.Length > 0).GroupBy(m => m.ExternalId).ToDictionary(g => g.Key, g => g.First().Id);
        return new TeamsChatDetail
        {
            Id = thread.Id,
            AccountId = thread.AccountId,
            ExternalId = thread.ExternalId,
            Title = thread.SubjectOrTitle,
            ParticipantsJson = thread.ParticipantsJson,
            ChatKindLabel = KindLabel(thread.ParticipantsJson),
            Messages = messages.Select(m =>
            {
                var meta = TeamsMessageMeta.Parse(m.TeamsMetaJson);
                return new TeamsMessageViewModel
                {
                    Id = m.Id,
                    ExternalId = m.ExternalId,
                    Direction = m.Direction,
                    FromDisplay = m.FromDisplay,
                    BodyText = m.BodyText,
                    SentAt = m.SentAt,
                    Attachments = m.Attachments.Select(a => new TeamsAttachmentViewModel
                    {
                        Id = a.Id, FileName = a.FileName, Size = a.Size,
                        LocalPath = IsLocalFile(a.LocalPathOrBlobRef) ? a.LocalPathOrBlobRef : null,
                    }).ToList(),
                    Reactions = meta.Reactions,
                    Reply = meta.Reply,
                    ReplyTargetId = meta.Reply is { } reply && byExternal.TryGetValue(reply.MessageExternalId, out var target) ? target : null,
                };
            }).ToList(),
        };
    }

    /// <summary>
    /// Sync and refresh both run a full pass over all accounts; only RefreshChatAsync restricts it
    /// to a single chat.
    /// </summary>
    public Task<TeamsSyncResult> SyncAsync(CancellationToken cancellationToken = default) => SyncCoreAsync(null, cancellationToken);

    public Task<TeamsSyncResult> RefreshAsync(CancellationToken cancellationToken = default) => SyncCoreAsync(null, cancellationToken);

    public Task<TeamsSyncResult> RefreshChatAsync(Guid chatId, CancellationToken cancellationToken = default)
        => SyncCoreAsync(chatId, cancellationToken);

    public async Task<int> LoadOlderMessagesAsync(Guid chatId, CancellationToken cancellationToken = default)
    {
        // Validates the chat and resolves its account before the paging link is read, so an
        // unknown chat throws even at the start of the history.
        var (account, thread) = await LoadChatAsync(chatId, cancellationToken).ConfigureAwait(false);
        await using var db = _dbFactory();
        var link = await GetSettingAsync(db, OlderLinkPrefix + chatId, cancellationToken).ConfigureAwait(false);
        if (link is not { Length: > 0 })
        {
            return 0; // Anfang der Unterhaltung erreicht
        }

        var page = await _graph.ListMessagesAsync(account, thread.ExternalId, link, cancellationToken).ConfigureAwait(false);
        // Reloads the thread as tracked in this context with its messages, because the copy from
        // LoadChatAsync is untracked and from another context. Merge needs the messages to detect
        // duplicates.
        var tracked = await db.Threads.Include(t => t.Messages).FirstAsync(t => t.Id == chatId, cancellationToken).ConfigureAwait(false);
        // countUnread is false, so older history never raises the unread count.
        var (added, _, _, _) = Merge(db, tracked, page.Items, countUnread: false);
        // Stores the next link, or an empty string when Graph returns none, so the following call
        // returns 0.
        await SetSettingAsync(db, OlderLinkPrefix + chatId, page.NextLink ?? string.Empty, cancellationToken).ConfigureAwait(false);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return added;
    }

    public async Task<TeamsSendResult> SendMessageAsync(Guid chatId, string? bodyText, bool formatted = false,
        IReadOnlyList<TeamsLocalAttachment>? files = null, Guid? replyToMessageId = null, CancellationToken cancellationToken = default)
    {
        var (account, thread) = await LoadChatAsync(chatId, cancellationToken).ConfigureAwait(false);
        await using var db = _dbFactory();
        GraphReplyReference? reply = null;
        TeamsQuote? quote = null;
        // An unknown replyToMessageId is silently ignored and the message is sent without a quote.
        if (replyToMessageId is { } replyId
            && await db.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == replyId, cancellationToken).ConfigureAwait(false) is { } target)
        {
            // Graph gets the sender's Graph id, kept in FromAddress. The local quote keeps only
            // id, name and preview.
            reply = new GraphReplyReference(target.ExternalId, target.FromAddress, target.FromDisplay, Snippet(target.BodyText));
            quote = new TeamsQuote(target.ExternalId, target.FromDisplay, Snippet(target.BodyText));
        }

        // Graph is called before anything is stored; if it throws, no local message is created.
        var outcome = await _graph.SendMessageAsync(account, thread.ExternalId, bodyText ?? string.Empty, formatted,
            files ?? Array.Empty<TeamsLocalAttachment>(), reply, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // Skipped attachments are matched by file name, so every file with a skipped name is left
        // out of the local copy.
        var sentFiles = (files ?? Array.Empty<TeamsLocalAttachment>())
            .Where(f => !outcome.SkippedAttachments.Contains(f.FileName)).ToList();
        // The local row carries the Graph message id. A later Merge then finds it by ExternalId
        // and updates it instead of adding a second copy.
        var message = new MessageEntity
        {
            ThreadId = chatId,
            Channel = TeamsChannel.Name,
            ExternalId = outcome.MessageId,
            Direction = MessageDirection.Out,
            FromDisplay = account.DisplayName,
            BodyText = bodyText ?? string.Empty,
            SentAt = now,
            IsSeen = true,
            HasAttachments = sentFiles.Count > 0,
            TeamsMetaJson = TeamsMessageMeta.Build(quote, []),
            Attachments = sentFiles.Select(f => new Attachment
            {
                FileName = f.FileName, Mime = "application/octet-stream",
                Size = File.Exists(f.LocalPath) ? new FileInfo(f.LocalPath).Length : 0, LocalPathOrBlobRef = f.LocalPath,
            }).ToList(),
        };
        db.Messages.Add(message);
        // The thread is reloaded as tracked so its LastMessageAt can be moved to the send time.
        var tracked = await db.Threads.FirstAsync(t => t.Id == chatId, cancellationToken).ConfigureAwait(false);
        tracked.LastMessageAt = now;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new TeamsSendResult
        {
            MessageId = message.Id,
            ExternalId = outcome.MessageId,
            Message = outcome.SkippedAttachments.Count == 0
                ? "Gesendet."
                : "Gesendet, ohne: " + string.Join(", ", outcome.SkippedAttachments),
            SkippedAttachments = outcome.SkippedAttachments,
            AttachmentIssue = outcome.AttachmentIssue,
        };
    }

    public async Task<IReadOnlyList<TeamsReaction>> ToggleReactionAsync(Guid messageId, string emoji, CancellationToken cancellationToken = default)
    {
        var (account, thread, message) = await LoadMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        var meta = TeamsMessageMeta.Parse(message.TeamsMetaJson);
        var existing = meta.Reactions.FirstOrDefault(r => r.Emoji == emoji);
        // Sets the reaction unless the user's own reaction with this emoji is already there. No
        // reaction yet, or only other people's, means set. An own reaction means remove.
        var set = existing is not { Mine: true };
        await _graph.SetReactionAsync(account, thread.ExternalId, message.ExternalId, emoji, set, cancellationToken).ConfigureAwait(false);

        meta.Reactions.RemoveAll(r => r.Emoji == emoji);
        // Worked numbers: an own "👍" with count 3 becomes count 2 and Mine false. An own reaction
        // with count 1 becomes 0 and is dropped. A missing one becomes count 1 and Mine true.
        var count = (existing?.Count ?? 0) + (set ? 1 : -1);
        if (count > 0)
        {
            meta.Reactions.Add(new TeamsReaction(emoji, count, set));
        }

        await using var db = _dbFactory();
        // The untracked message from LoadMessageAsync cannot be saved here, so a tracked copy
        // receives the new meta JSON.
        var tracked = await db.Messages.FirstAsync(m => m.Id == messageId, cancellationToken).ConfigureAwait(false);
        tracked.TeamsMetaJson = meta.Serialize();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Only adding a reaction counts as using an emoji; removing one leaves the recent list
        // unchanged.
        if (set)
        {
            await RememberEmojiAsync(emoji, cancellationToken).ConfigureAwait(false);
        }

        return meta.Reactions;
    }

    public async Task<IReadOnlyList<string>> GetRecentEmojisAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Newest first; a missing or unparseable setting gives an empty list.
        return ParseList(await GetSettingAsync(db, RecentEmojisKey, cancellationToken).ConfigureAwait(false));
    }

    public async Task RememberEmojiAsync(string emoji, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Moves the emoji to the front without duplicates. For example, with [A, B, C] and B the
        // list becomes [B, A, C], and anything past 24 entries is cut off.
        var recent = ParseList(await GetSettingAsync(db, RecentEmojisKey, cancellationToken).ConfigureAwait(false))
            .Where(e => e != emoji).Prepend(emoji).Take(MaxRecentEmojis).ToList();
        await SetSettingAsync(db, RecentEmojisKey, JsonSerializer.Serialize(recent), cancellationToken).ConfigureAwait(false);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task EditMessageAsync(Guid messageId, string newText, CancellationToken cancellationToken = default)
    {
        var (account, thread, message) = await LoadMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        // The stored quote has no sender id, so the reply reference for Graph is rebuilt with an
        // empty address.
        var quote = TeamsMessageMeta.Parse(message.TeamsMetaJson).Reply;
        var reply = quote is null ? null : new GraphReplyReference(quote.MessageExternalId, string.Empty, quote.Sender, quote.Preview);
        // Always sent as unformatted text.
        await _graph.EditMessageAsync(account, thread.ExternalId, message.ExternalId, newText, false, reply, cancellationToken)
            .ConfigureAwait(false);
        await using var db = _dbFactory();
        var tracked = await db.Messages.FirstAsync(m => m.Id == messageId, cancellationToken).ConfigureAwait(false);
        tracked.BodyText = newText;
        // The HTML body is cleared so the view falls back to the edited plain text.
        tracked.BodyHtml = null;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteMessageAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var (account, thread, message) = await LoadMessageAsync(messageId, cancellationToken).ConfigureAwait(false);
        // The local row is removed only after Graph accepted the deletion. ExecuteDeleteAsync
        // deletes directly in the database without loading the row.
        await _graph.DeleteMessageAsync(account, thread.ExternalId, message.ExternalId, cancellationToken).ConfigureAwait(false);
        await using var db = _dbFactory();
        await db.Messages.Where(m => m.Id == messageId).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<Guid> CreateChatAsync(TeamsNewChatRequest request, CancellationToken cancellationToken = default)
    {
        var account = await AccountAsync(request.AccountId, cancellationToken).ConfigureAwait(false);
        // Addresses are trimmed and blank ones removed. If none remain, the method throws before
        // any Graph call.
        var members = request.MemberAddresses.Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        if (members.Count == 0)
        {
            throw new InvalidOperationException("Mindestens eine Person angeben.");
        }

        var externalId = await _graph.CreateChatAsync(account, members, request.Topic, cancellationToken).ConfigureAwait(false);
        Guid chatId;
        await using (var db = _dbFactory())
        {
            // Graph may hand back the id of a chat that already exists. Looking it up by account
            // and external id avoids a second local thread, and an existing thread is left as it
            // is.
            var thread = await db.Threads.FirstOrDefaultAsync(
                t => t.Channel == TeamsChannel.Name && t.AccountId == account.MailAccountId && t.ExternalId == externalId,
                cancellationToken).ConfigureAwait(false);
            if (thread is null)
            {
                // One member besides the user makes a 1:1 chat, and more make a group.
                var kind = members.Count == 1 ? TeamsChatKind.OneOnOne : TeamsChatKind.Group;
                thread = new ThreadEntity
                {
                    Channel = TeamsChannel.Name,
                    AccountId = account.MailAccountId,
                    ExternalId = externalId,
                    SubjectOrTitle = string.IsNullOrWhiteSpace(request.Topic) ? string.Join(", ", members) : request.Topic.Trim(),
                    ParticipantsJson = JsonSerializer.Serialize(members.Prepend(TeamsChatKind.MarkerPrefix + kind)),
                    LastMessageAt = DateTimeOffset.UtcNow,
                };
                db.Threads.Add(thread);
                // Saved and disposed inside this block, so the thread exists before
                // SendMessageAsync loads it with its own context.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            chatId = thread.Id;
        }

        // A blank first message is skipped; otherwise it is sent as plain text without files or
        // quote.
        if (!string.IsNullOrWhiteSpace(request.FirstMessage))
        {
            await SendMessageAsync(chatId, request.FirstMessage, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        return chatId;
    }

    public async Task<string> EnsureAttachmentFileAsync(Guid attachmentId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var attachment = await db.Attachments.Include(a => a.Message).ThenInclude(m => m!.Thread)
            .FirstOrDefaultAsync(a => a.Id == attachmentId, cancellationToken).ConfigureAwait(false)
            ?? throw new AttachmentUnavailableException("Anhang nicht gefunden.");
        // LocalPathOrBlobRef holds either a path to a file on disk or the JSON of the Graph
        // attachment written by Merge.
        if (IsLocalFile(attachment.LocalPathOrBlobRef))
        {
            return attachment.LocalPathOrBlobRef!;
        }

        var remote = attachment.LocalPathOrBlobRef is { } blob ? JsonSerializer.Deserialize<GraphAttachmentDto>(blob) : null;
        if (remote is null)
        {
            throw new AttachmentUnavailableException($"„{attachment.FileName}“ ist nicht mehr abrufbar.");
        }

        // Resolves the account through the message's thread and throws if that account is no
        // longer listed.
        var account = await AccountAsync(attachment.Message!.Thread!.AccountId, cancellationToken).ConfigureAwait(false);
        var bytes = await _graph.DownloadAttachmentAsync(account, remote, cancellationToken).ConfigureAwait(false);
        // One cache folder per attachment, named by its Guid in "N" format, so files with the same
        // name from different messages do not collide.
        var folder = Path.Combine(AppDataPaths.GetAttachmentCacheRoot(), "teams", attachment.Id.ToString("N"));
        Directory.CreateDirectory(folder);
        // The file name is sanitized, with "anhang.bin" as the fallback name.
        var path = Path.Combine(folder, MailAttachments.SanitizeFileName(attachment.FileName, "anhang.bin"));
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        // The tracked row now points to the file and records the real size, so the next call
        // returns the path without downloading again.
        attachment.LocalPathOrBlobRef = path;
        attachment.Size = bytes.LongLength;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return path;
    }

    public async Task AuthorizeAsync(Guid mailAccountId, bool includeFiles, CancellationToken cancellationToken = default)
        => await _graph.AuthorizeAsync(await AccountAsync(mailAccountId, cancellationToken).ConfigureAwait(false), includeFiles,
            cancellationToken).ConfigureAwait(false);

    public async Task MarkChatReadAsync(Guid chatId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Not limited to the Teams channel. An unknown id is ignored, and only local state
        // changes; nothing is sent to Graph.
        var thread = await db.Threads.Include(t => t.Messages).FirstOrDefaultAsync(t => t.Id == chatId, cancellationToken)
            .ConfigureAwait(false);
        if (thread is null)
        {
            return;
        }

        thread.UnreadCount = 0;
        foreach (var message in thread.Messages)
        {
            message.IsSeen = true;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Chats und neue Nachrichten aller Konten (oder nur eines Chats) holen und lokal ablegen.</summary>
    private async Task<TeamsSyncResult> SyncCoreAsync(Guid? onlyChat, CancellationToken cancellationToken)
    {
        // Waits outside the try, so a cancelled wait neither enters the sync nor releases a gate
        // it never took.
        await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var issues = new List<TeamsAccountIssue>();
            var incoming = new List<TeamsNewMessage>();
            int touched = 0, added = 0, updated = 0, removed = 0;
            await using var db = _dbFactory();
            // Each account has its own try. Auth and API failures become an issue, and the loop
            // goes on to the next account. Any other exception ends the whole sync without saving
            // the last changes and leaves the previous issues in place.
            foreach (var account in await _accounts.ListAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    var chats = await _graph.ListChatsAsync(account, cancellationToken).ConfigureAwait(false);
                    var local = await db.Threads.Include(t => t.Messages)
                        .Where(t => t.Channel == TeamsChannel.Name && t.AccountId == account.MailAccountId)
                        .ToListAsync(cancellationToken).ConfigureAwait(false);
                    foreach (var chat in chats)
                    {
                        var thread = local.FirstOrDefault(t => t.ExternalId == chat.ExternalId);
                        // With a single chat wanted, chats without a local thread have a null Id
                        // and are skipped. New chats only appear through a full sync.
                        if (onlyChat is { } wanted && thread?.Id != wanted)
                        {
                            continue;
                        }

                        var isNew = thread is null;
                        if (thread is null)
                        {
                            thread = new ThreadEntity { Channel = TeamsChannel.Name, AccountId = account.MailAccountId, ExternalId = chat.ExternalId };
                            db.Threads.Add(thread);
                        }

                        thread.SubjectOrTitle = string.IsNullOrWhiteSpace(chat.TopicOrTitle) ? string.Join(", ", chat.Participants) : chat.TopicOrTitle;
                        // Title and participants are rewritten on every pass, even when the chat
                        // is then skipped below.
                        thread.ParticipantsJson = JsonSerializer.Serialize(chat.Participants.Prepend(TeamsChatKind.MarkerPrefix + chat.ChatType));
                        var newest = thread.Messages.Count == 0 ? (DateTimeOffset?)null : thread.Messages.Max(m => m.SentAt);
                        // In a full sync, an existing chat whose last Graph message is not newer
                        // than the newest local one is skipped and not counted as touched. A
                        // single-chat refresh always fetches.
                        if (!isNew && onlyChat is null && chat.LastMessageAt is { } lastAt && newest is { } seen && lastAt <= seen)
                        {
                            continue; // nichts Neues in diesem Chat
                        }

                        IReadOnlyList<GraphChatMessageDto> messages;
                        // With local messages present, only messages changed since the newest one
                        // are fetched, so edits, deletions and reactions on them arrive as well.
                        if (newest is { } since)
                        {
                            messages = await _graph.ListMessagesModifiedSinceAsync(account, chat.ExternalId, since, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            var page = await _graph.ListMessagesAsync(account, chat.ExternalId, null, cancellationToken).ConfigureAwait(false);
                            messages = page.Items;
                            // Pending changes are saved first, so a new thread is stored before
                            // the paging setting keyed by its Id is written.
                            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                            await SetSettingAsync(db, OlderLinkPrefix + thread.Id, page.NextLink ?? string.Empty, cancellationToken).ConfigureAwait(false);
                        }

                        // A chat seen for the first time is imported as read. Its messages neither
                        // raise the unread count nor produce new-message notices.
                        var (a, u, r, fresh) = Merge(db, thread, messages, countUnread: !isNew);
                        added += a;
                        updated += u;
                        removed += r;
                        touched++;
                        // Only messages from others that count as unread become notices, each with
                        // a 120-character snippet.
                        incoming.AddRange(fresh.Select(m => new TeamsNewMessage
                        {
                            ChatId = thread.Id, AccountId = account.MailAccountId, ChatTitle = thread.SubjectOrTitle,
                            From = m.FromDisplay, Snippet = Snippet(m.BodyText),
                        }));
                    }
                }
                catch (GraphAuthException ex)
                {
                    issues.Add(new TeamsAccountIssue { Address = account.Address, Failure = ex.Failure, Scopes = ex.Scopes, Message = ex.Message });
                }
                catch (Exception ex) when (ex is GraphApiException or HttpRequestException)
                {
                    issues.Add(new TeamsAccountIssue { Address = account.Address, Message = ex.Message });
                    AppLog.Warning("Teams", $"{account.Address}: {ex.Message}");
                }
            }

            // The sync time is stored even when some accounts failed.
            await SetSettingAsync(db, LastSyncKey, DateTimeOffset.UtcNow.ToString("O"), cancellationToken).ConfigureAwait(false);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            _issues = issues;
            return new TeamsSyncResult
            {
                ChatsTouched = touched, MessagesAdded = added, MessagesUpdated = updated, MessagesRemoved = removed,
                Issues = issues, NewIncoming = incoming,
                Message = issues.Count > 0 ? issues[0].Message
                    : added == 0 ? "Teams ist aktuell." : $"{added} neue Teams-Nachrichten.",
            };
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>Graph-Nachrichten in den Thread übernehmen: neue anlegen, geänderte aktualisieren, gelöschte entfernen.</summary>
    private static (int Added, int Updated, int Removed, List<MessageEntity> NewIncoming) Merge(
        VelrorixDbContext db, ThreadEntity thread, IReadOnlyList<GraphChatMessageDto> items, bool countUnread)
    {
        int added = 0, updated = 0, removed = 0;
        var fresh = new List<MessageEntity>();
        // Only items of type "message" are taken; other types from Graph are ignored.
        foreach (var item in items.Where(i => i.MessageType == "message"))
        {
            // Messages are matched by Graph id, including messages this service sent and stored
            // itself.
            var existing = thread.Messages.FirstOrDefault(m => m.ExternalId == item.ExternalId);
            if (item.IsDeleted)
            {
                if (existing is not null)
                {
                    db.Messages.Remove(existing);
                    // Removed from the loaded list too, so later lookups in this loop and the
                    // LastMessageAt maximum ignore it.
                    thread.Messages.Remove(existing);
                    removed++;
                }

                continue;
            }

            // Reactions are grouped by emoji into a count plus whether one of them is the user's.
            // For example, 👍 from someone else, 👍 from the user and ❤ from someone else give (👍,
            // 2, true) and (❤, 1, false).
            var meta = TeamsMessageMeta.Build(item.Reply, item.Reactions.GroupBy(r => r.Emoji)
                .Select(g => new TeamsReaction(g.Key, g.Count(), g.Any(r => r.IsMine))));
            if (existing is not null)
            {
                // A change is detected only in the text or the meta JSON; a new HTML body alone
                // does not update the row.
                if (existing.BodyText != item.BodyText || existing.TeamsMetaJson != meta)
                {
                    existing.BodyText = item.BodyText;
                    existing.BodyHtml = item.BodyHtml;
                    existing.TeamsMetaJson = meta;
                    updated++;
                }

                continue;
            }

            var message = new MessageEntity
            {
                Thread = thread,
                Channel = TeamsChannel.Name,
                ExternalId = item.ExternalId,
                Direction = item.IsFromSelf ? MessageDirection.Out : MessageDirection.In,
                FromDisplay = item.FromDisplay,
                FromAddress = item.FromId,
                BodyText = item.BodyText,
                BodyHtml = item.BodyHtml,
                SentAt = item.SentAt,
                IsSeen = item.IsFromSelf || !countUnread,
                HasAttachments = item.Attachments.Count > 0,
                TeamsMetaJson = meta,
                Attachments = item.Attachments.Select(a => new Attachment
                {
                    FileName = a.Name, Mime = "application/octet-stream", LocalPathOrBlobRef = JsonSerializer.Serialize(a),
                }).ToList(),
            };
            thread.Messages.Add(message);
            db.Messages.Add(message);
            added++;
            if (!message.IsSeen)
            {
                thread.UnreadCount++;
                fresh.Add(message);
            }
        }

        if (thread.Messages.Count > 0)
        {
            // Recomputed from all remaining messages; an empty thread keeps its previous value.
            thread.LastMessageAt = thread.Messages.Max(m => m.SentAt);
        }

        return (added, updated, removed, fresh);
    }

    /// <summary>
    /// Lists the accounts again on each call and throws if the account is no longer among them.
    /// </summary>
    private async Task<TeamsM365Account> AccountAsync(Guid mailAccountId, CancellationToken cancellationToken)
        => (await _accounts.ListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(a => a.MailAccountId == mailAccountId)
           ?? throw new InvalidOperationException("Kein Microsoft-365-Konto für diesen Chat.");

    private async Task<(TeamsM365Account Account, ThreadEntity Thread)> LoadChatAsync(Guid chatId, CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        // Untracked and disposed right away; callers only read the thread's ExternalId and
        // AccountId from it.
        var thread = await db.Threads.AsNoTracking().FirstOrDefaultAsync(t => t.Id == chatId && t.Channel == TeamsChannel.Name, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("Chat nicht gefunden.");
        return (await AccountAsync(thread.AccountId, cancellationToken).ConfigureAwait(false), thread);
    }

    private async Task<(TeamsM365Account Account, ThreadEntity Thread, MessageEntity Message)> LoadMessageAsync(
        Guid messageId, CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        var message = await db.Messages.AsNoTracking().Include(m => m.Thread)
            .FirstOrDefaultAsync(m => m.Id == messageId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Nachricht nicht gefunden.");
        // Graph needs the real message id. A missing id, or one starting with "local-", is
        // rejected before any Graph call.
        if (message.ExternalId.Length == 0 || message.ExternalId.StartsWith("local-", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Die Nachricht ist noch nicht bei Teams angekommen.");
        }

        return (await AccountAsync(message.Thread!.AccountId, cancellationToken).ConfigureAwait(false), message.Thread!, message);
    }

    /// <summary>
    /// Returns the stored value unchanged, or null when the key has no row.
    /// </summary>
    private static async Task<string?> GetSettingAsync(VelrorixDbContext db, string key, CancellationToken cancellationToken)
        => (await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, cancellationToken).ConfigureAwait(false))
            ?.ValueEncryptedOrPlain;

    /// <summary>
    /// Adds or updates the row without saving; each caller runs SaveChangesAsync itself.
    /// </summary>
    private static async Task SetSettingAsync(VelrorixDbContext db, string key, string value, CancellationToken cancellationToken)
    {
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            db.Settings.Add(new Setting { Key = key, ValueEncryptedOrPlain = value, UpdatedAt = DateTimeOffset.UtcNow });
        }
        else
        {
            row.ValueEncryptedOrPlain = value;
            row.UpdatedAt = DateTimeOffset.UtcNow;
        }
    }

    private static IReadOnlyList<string> ParseList(string? json)
    {
        try
        {
            // Null, blank or invalid JSON gives an empty list, and so does a JSON null.
            return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static IEnumerable<string> Participants(string json)
        => ParseList(json).Where(p => !p.StartsWith(TeamsChatKind.MarkerPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Anything other than group or meeting, including a missing marker, is shown as "1:1".
    /// </summary>
    private static string KindLabel(string participantsJson) => TeamsChatKind.FromParticipantsJson(participantsJson) switch
    {
        TeamsChatKind.Group => "Gruppe",
        TeamsChatKind.Meeting => "Besprechung",
        _ => "1:1",
    };

    private static string Snippet(string text)
    {
        // Splitting on null breaks at any whitespace and drops empty parts. For example, "Hallo\n
        // Welt" becomes "Hallo Welt".
        var flat = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Longer text is cut to its first 120 characters plus an ellipsis, 121 characters in all.
        return flat.Length > 120 ? flat[..120] + "…" : flat;
    }

    private static bool IsLocalFile(string? value)
        => !string.IsNullOrWhiteSpace(value) && !value.TrimStart().StartsWith('{') && File.Exists(value);
}
