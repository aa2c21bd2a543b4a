using Microsoft.EntityFrameworkCore;

namespace DalroLia.Core.Email;

/// <summary>Collects the morning-briefing facts from the database and renders its lines.</summary>
public sealed class BriefingService : IBriefingService
{
    /// <summary>The key under which the last-opened day is stored (<c>yyyy-MM-dd</c>, local time).</summary>
    public const string LastDayKey = "briefing.lastDay";

    private readonly Func<DalroLia.Core.Data.VelrorixDbContext> _dbFactory;

    public BriefingService(Func<DalroLia.Core.Data.VelrorixDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<IReadOnlyList<BriefingLine>> LoadAsync(
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();

        var snoozes = await db.ThreadSnoozes.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        var snoozeIds = snoozes.Select(s => s.ThreadId).ToList();
        // The thread query is skipped when there are no snoozes.
        var snoozeThreads = snoozeIds.Count == 0
            ? new Dictionary<Guid, DalroLia.Core.Entities.ThreadEntity>()
            : (await db.Threads.AsNoTracking().Where(t => snoozeIds.Contains(t.Id))
                .ToListAsync(cancellationToken).ConfigureAwait(false))
                .ToDictionary(t => t.Id);

        var scheduled = await db.ScheduledMessages.AsNoTracking()
            .Where(m => m.IsEnabled).ToListAsync(cancellationToken).ConfigureAwait(false);
        var vips = await db.VipSenders.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);

        var seen = await db.Messages.AsNoTracking().Include(m => m.Thread)
            .Where(m => m.Channel == "email" && !m.IsSeen && m.Direction == DalroLia.Core.Entities.MessageDirection.In)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var vipUnread = new List<BriefingFact>();
        // Only the 200 newest unread messages are checked for VIP senders, and at most 12 matches
        // are kept. A VIP message older than those 200 is never listed, even when fewer than 12
        // matches were found.
        foreach (var m in seen
                     .OrderByDescending(m => m.SentAt)
                     .Take(200)
                     .Where(m => VipMatch.IsVip(m.FromAddress, m.FromDisplay, vips))
                     .Take(12))
        {
            // A missing folder key falls back to "inbox" in the open target.
            var folder = string.IsNullOrWhiteSpace(m.FolderKey) ? "inbox" : m.FolderKey!;
            vipUnread.Add(new BriefingFact(
                string.IsNullOrWhiteSpace(m.FromDisplay) ? m.FromAddress : m.FromDisplay,
                m.Subject,
                m.SentAt,
                new BriefingOpen("mail", $"{m.Thread.AccountId:N}|{m.ThreadId:N}|{folder}")));
        }

        var threads = await db.Threads.AsNoTracking().Where(t => t.Channel == "teams")
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var rows = await db.Messages.AsNoTracking().Where(m => m.Channel == "teams")
            .Select(m => new TeamRow(m.ThreadId, m.Direction, m.SentAt, m.BodyText, m.BodyHtml))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Each group is sorted by SentAt ascending, so [^1] is the newest message and
        // FindLastIndex finds the latest outgoing one.
        var byThread = rows.GroupBy(m => m.ThreadId).ToDictionary(
            g => g.Key,
            g => g.OrderBy(m => m.SentAt).ToList());
        var awaitingReply = new List<BriefingFact>();
        foreach (var thread in threads)
        {
            // Teams threads without stored messages cannot need a reply.
            if (!byThread.TryGetValue(thread.Id, out var messages) || messages.Count == 0) continue;
            var last = messages[^1];
            var ownLast = messages.FindLastIndex(m => m.Direction == DalroLia.Core.Entities.MessageDirection.Out);
            // FindLastIndex returns -1 when the user never wrote in the thread, so Skip(0) checks
            // every message. Otherwise only mentions after the user's own last reply count.
            var mentioned = messages.Skip(ownLast + 1)
                .Any(m => DalroLia.Core.Teams.TeamsReplyNeed.ContainsMention(m.BodyHtml)
                          || DalroLia.Core.Teams.TeamsReplyNeed.ContainsMention(m.BodyText));
            if (!DalroLia.Core.Teams.TeamsReplyNeed.NeedsReply(
                    DalroLia.Core.Teams.TeamsChatKind.FromParticipantsJson(thread.ParticipantsJson),
                    last.Direction == DalroLia.Core.Entities.MessageDirection.In,
                    mentioned,
                    DalroLia.Core.Teams.TeamsChatKind.OtherCount(thread.ParticipantsJson))) continue;

            awaitingReply.Add(new BriefingFact(
                thread.SubjectOrTitle,
                Snippet(last.BodyText),
                last.SentAt,
                new BriefingOpen("teams", thread.Id.ToString("N"))));
        }
        // Newest first. Nullable.Compare ranks null below any value, so facts without a time end
        // up last.
        awaitingReply.Sort((a, b) => Nullable.Compare(b.At, a.At));

        var held = await db.DeferredNotices.AsNoTracking().Where(n => !n.Shown)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var heldOrdered = held.OrderBy(n => n.At).ToList();
        // TargetIds that do not parse are dropped, and duplicates are removed before they go into
        // the Contains query.
        var heldIds = heldOrdered.Select(h => Guid.TryParse(h.TargetId, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).Distinct().ToList();
        var heldAccounts = heldIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : (await db.Threads.AsNoTracking().Where(t => heldIds.Contains(t.Id))
                .Select(t => new { t.Id, t.AccountId }).ToListAsync(cancellationToken).ConfigureAwait(false))
              .ToDictionary(t => t.Id, t => t.AccountId);

        var facts = new DalroLia.Core.Email.BriefingFacts
        {
            DueSnoozes = snoozes.Select(s =>
            {
                // A snooze whose thread no longer exists still appears, under a generic title and
                // without an open target.
                var known = snoozeThreads.TryGetValue(s.ThreadId, out var thread);
                return new BriefingFact(
                    known ? thread!.SubjectOrTitle : "Wiedervorlage",
                    string.Empty,
                    s.WakeAt,
                    known
                        ? new BriefingOpen("mail", $"{thread!.AccountId:N}|{thread.Id:N}|inbox")
                        : null);
            }).ToList(),
            Scheduled = scheduled.Select(s => new BriefingFact(
                string.IsNullOrWhiteSpace(s.Name) ? s.Subject : s.Name,
                string.Empty,
                s.NextRunAt,
                s.ReplyToThreadId is { } threadId
                    ? new BriefingOpen("mail", $"{s.AccountId:N}|{threadId:N}|inbox")
                    : new BriefingOpen("automation", s.Id.ToString("N")))).ToList(),
            VipUnread = vipUnread,
            AwaitingReply = awaitingReply,
            Held = heldOrdered.Select(h => new BriefingFact(
                h.Title, h.Detail, h.At, OpenHeld(h, heldAccounts))).ToList(),
        };

        // Today's calendar events for the Today page's calendar card (area "Kalender").
        var dayStart = new DateTimeOffset(now.LocalDateTime.Date);
        // The overlap test keeps events that started before today or end after today, such as
        // multi-day events.
        var calendar = (await db.CalendarEvents.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false))
            .Where(e => e.StartUtc < dayStart.AddDays(1) && e.EndUtc > dayStart)
            .OrderBy(e => e.StartUtc)
            .Select(e => new BriefingLine(MorningBriefing.AreaCalendar, e.Title,
                e.IsAllDay ? "Ganztägig" : $"{e.StartUtc.ToLocalTime():HH:mm}–{e.EndUtc.ToLocalTime():HH:mm}", null, e.StartUtc));

        // Calendar lines always follow the composed briefing lines.
        return [.. MorningBriefing.Compose(facts, now), .. calendar];
    }

    /// <inheritdoc />
    public async Task<bool> ConsumeFirstLaunchAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        var today = now.LocalDateTime.ToString("yyyy-MM-dd");
        await using var db = _dbFactory();
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == LastDayKey, cancellationToken)
            .ConfigureAwait(false);
        // On a second call on the same local day nothing is written and the result is false, so
        // true comes once per day.
        if (row?.ValueEncryptedOrPlain == today) return false;

        if (row is null) db.Settings.Add(new DalroLia.Core.Entities.Setting { Key = LastDayKey, ValueEncryptedOrPlain = today, UpdatedAt = now });
        else
        {
            row.ValueEncryptedOrPlain = today;
            row.UpdatedAt = now;
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <inheritdoc />
    public async Task MarkHeldShownAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // These rows are tracked, unlike the reads above, so the Shown changes are saved.
        foreach (var notice in await db.DeferredNotices.Where(n => !n.Shown)
                     .ToListAsync(cancellationToken).ConfigureAwait(false))
            notice.Shown = true;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static BriefingOpen? OpenHeld(
        DalroLia.Core.Entities.DeferredNotice notice, IReadOnlyDictionary<Guid, Guid> accounts)
    {
        // WhatsApp is checked before TargetId is parsed, so it still gets an open target when the
        // id is missing or invalid.
        if (string.Equals(notice.Kind, "whatsapp", StringComparison.OrdinalIgnoreCase))
            return new BriefingOpen("whatsapp", string.Empty);
        if (!Guid.TryParse(notice.TargetId, out var targetId)) return null;
        if (string.Equals(notice.Kind, "teams", StringComparison.OrdinalIgnoreCase))
            return new BriefingOpen("teams", targetId.ToString("N"));
        // A mail notice whose thread was not found in the account lookup gets no open target.
        if (string.Equals(notice.Kind, "mail", StringComparison.OrdinalIgnoreCase)
            && accounts.TryGetValue(targetId, out var accountId))
            return new BriefingOpen("mail", $"{accountId:N}|{targetId:N}|inbox");
        return null;
    }

    private sealed record TeamRow(Guid ThreadId, DalroLia.Core.Entities.MessageDirection Direction,
        DateTimeOffset SentAt, string? BodyText, string? BodyHtml);

    private static string Snippet(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return string.Empty;
        // A null separator splits on any whitespace, so line breaks and runs of spaces collapse to
        // single spaces.
        var flat = string.Join(' ', body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Output is capped at 120 characters. For example, a 130-character text becomes its first
        // 119 characters plus "…", which is 120.
        return flat.Length <= 120 ? flat : flat[..119] + "…";
    }
}
