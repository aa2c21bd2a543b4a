/*
 * Builds the email inbox list by reading threads and drafts from the database without change
 * tracking and projecting both into ThreadListItem objects. Thread rows are enriched in memory
 * from snooze, follow-up, blocked-sender and team-badge data, each loaded in full and keyed by
 * thread id. Drafts become items marked IsDraft. Both sequences are merged and sorted newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Liest die Inbox-Liste aus der lokalen DB (read-only).</summary>
public sealed partial class EmailInboxService : IEmailInboxService
{
    /// <summary>
    /// A null accountId covers all accounts. A null threadIds applies no id filter, while an empty
    /// array matches no thread. Passing threadIds also suppresses drafts.
    /// </summary>
    public static async Task<IReadOnlyList<ThreadListItem>> GetInboxAsync(VelrorixDbContext db,
        Guid? accountId,
        Guid[]? threadIds = null,
        CancellationToken cancellationToken = default)
    {
        // AsSplitQuery loads the nested Messages collection in its own SQL query instead of one
        // wide join. Only threads whose Channel is "email" are listed.
        IQueryable<ThreadEntity> q = db.Threads.AsNoTracking().AsSplitQuery()
            .Where(t => t.Channel == "email");
        if (accountId.HasValue)
        {
            var id = accountId.Value;
            q = q.Where(t => t.AccountId == id);
        }
        if (threadIds != null)
        {
            var ids = threadIds.ToList();
            q = q.Where(t => ids.Contains(t.Id));
        }

        // Each message carries only the leading SnippetSourceLength characters of its body, which
        // is enough for the snippet without fetching full texts.
        var rows = await q
            .Select(t => new
            {
                t.Id, t.AccountId, AccountName = t.Account != null ? t.Account.DisplayName : null,
                t.SubjectOrTitle, t.ParticipantsJson, t.LastMessageAt, t.UnreadCount, t.IsNewsletter,
                Messages = t.Messages.Select(m => new
                {
                    m.SentAt, m.Direction, m.HasAttachments,
                    m.IsFlagged, m.FolderKey, m.FromDisplay, m.FromAddress,
                    TextStart = m.BodyText.Substring(0, SnippetSourceLength)
                }).ToList()
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        IQueryable<DraftEntity> draftQuery = db.Drafts.AsNoTracking();
        if (accountId.HasValue)
        {
            var draftAccount = accountId.Value;
            draftQuery = draftQuery.Where(d => d.AccountId == draftAccount);
        }
        // Gezielte Abfragen einzelner Threads enthalten keine Entwuerfe.
        if (threadIds != null)
        {
            // An always-false filter keeps the query shape but yields no drafts, so a targeted
            // refresh returns only the requested threads.
            draftQuery = draftQuery.Where(@_ => false);
        }

        var drafts = await draftQuery
            .Select(d => new
            {
                d.Id, d.AccountId, AccountName = d.Account != null ? d.Account.DisplayName : null,
                d.Subject, d.ToAddresses, d.UpdatedAt, d.AttachmentsJson,
                TextStart = d.BodyText.Substring(0, SnippetSourceLength)
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // AttachmentsJson longer than two characters counts as having attachments. An empty JSON
        // array "[]" has length 2 and yields false, while "[{…}]" yields true.
        var draftItems = drafts.Select(d => new ThreadListItem
        {
            Id = d.Id, AccountId = d.AccountId, AccountLabel = d.AccountName ?? "(Konto)",
            Subject = string.IsNullOrWhiteSpace(d.Subject) ? "(kein Betreff)" : d.Subject,
            ParticipantsPreview = string.IsNullOrWhiteSpace(d.ToAddresses) ? "Entwurf" : "Entwurf · An: " + d.ToAddresses,
            LastMessageAt = d.UpdatedAt, HasAttachments = d.AttachmentsJson.Length > 2,
            Snippet = Snippet(d.TextStart), IsDraft = true,
        });

        IReadOnlyDictionary<Guid, TeamListInfo> badges =
            await TeamCollaborationService.LoadListInfoAsync(db, cancellationToken).ConfigureAwait(false);
        // Snoozes and follow-ups are read as whole tables and turned into dictionaries by
        // ThreadId. ToDictionary expects at most one row per thread.
        var snoozes = (await db.ThreadSnoozes.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(s => s.ThreadId, s => s.WakeAt);
        var followUps = (await db.ThreadFollowUps.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(f => f.ThreadId);
        // Blocked addresses are compared case-insensitively against the canonical form produced by
        // BlockedSenderService.Canonical.
        var blocked = new HashSet<string>((await db.BlockedSenders.AsNoTracking().Select(b => b.Address)
            .ToListAsync(cancellationToken).ConfigureAwait(false)), StringComparer.OrdinalIgnoreCase);

        // IsBlocked checks the sender of the earliest message. Snippet, FolderKey and LastSender
        // come from the latest message. LastSender falls back from an empty display name to the
        // address, or to an empty string when the thread has no messages. ParticipantsPreview
        // joins at most three names.
        var threads = rows.Select(t => new ThreadListItem
        {
            Id = t.Id,
            AccountId = t.AccountId,
            AccountLabel = t.AccountName ?? "(Konto)",
            Subject = t.SubjectOrTitle,
            ParticipantsPreview = string.Join(", ", TryParticipants(t.ParticipantsJson).Take(3)),
            LastMessageAt = t.LastMessageAt,
            UnreadCount = t.UnreadCount,
            MessageCount = t.Messages.Count,
            HasAttachments = t.Messages.Any(m => m.HasAttachments),
            IsNewsletter = t.IsNewsletter,
            IsBlocked = blocked.Contains(BlockedSenderService.Canonical(
                t.Messages.OrderBy(m => m.SentAt).FirstOrDefault()?.FromAddress ?? string.Empty)),
            Snippet = Snippet(t.Messages.OrderByDescending(m => m.SentAt).FirstOrDefault()?.TextStart),
            HasInbound = t.Messages.Any(m => m.Direction == MessageDirection.In),
            HasOutbound = t.Messages.Any(m => m.Direction == MessageDirection.Out),
            IsFlagged = t.Messages.Any(m => m.IsFlagged),
            FolderKey = t.Messages.OrderByDescending(m => m.SentAt).FirstOrDefault()?.FolderKey,
            LastSender = (t.Messages.OrderByDescending(m => m.SentAt).FirstOrDefault() is { } last)
                ? (string.IsNullOrWhiteSpace(last.FromDisplay) ? last.FromAddress : last.FromDisplay!) : string.Empty,
            SnoozedUntil = snoozes.TryGetValue(t.Id, out var wakeAt) ? wakeAt : null,
            FollowUpUntil = followUps.TryGetValue(t.Id, out var followUp) ? followUp.Until : null,
            TeamBadge = badges.GetValueOrDefault(t.Id)?.Badge ?? string.Empty,
            TeamState = badges.GetValueOrDefault(t.Id)?.Status ?? default,
            TeamAssigneeAddress = badges.GetValueOrDefault(t.Id)?.AssigneeAddress ?? string.Empty,
        }).OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue);

        // A missing LastMessageAt sorts as DateTimeOffset.MinValue, so such items end up last.
        // OrderByDescending is stable, so on equal timestamps threads stay ahead of drafts.
        return threads.Concat(draftItems)
            .OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue)
            .ToList();
    }

    /// <summary>
    /// Returns an empty list for blank input, a JSON null, or text that fails to deserialize as a
    /// string array, so a bad participants column never breaks the list.
    /// </summary>
    private static IReadOnlyList<string> TryParticipants(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try { return System.Text.Json.JsonSerializer.Deserialize<IReadOnlyList<string>>(json) ?? Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }
}
