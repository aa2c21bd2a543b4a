/*
 * Keeps snooze rows holding a thread's wake-up time and a notified flag, and turns the rows that
 * have come due into reminder notices. SnoozeAsync updates the first row found for a thread or
 * adds one, ClearAsync deletes the thread's rows, and TakeDueAsync collects due rows, marks them
 * notified and returns one notice per thread found. Each call opens and disposes its own context
 * from the factory.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Local reminders engine: persisted wake-up timestamps,
/// searched by the engine loop; no exchange semantics.</summary>
public sealed class SnoozeService : ISnoozeService
{
    private readonly Func<VelrorixDbContext> _dbFactory;

    public SnoozeService(Func<VelrorixDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task SnoozeAsync(Guid threadId, DateTimeOffset until, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var snooze = await db.ThreadSnoozes
            .FirstOrDefaultAsync(s => s.ThreadId == threadId, cancellationToken)
            .ConfigureAwait(false);
        if (snooze is null)
        {
            db.ThreadSnoozes.Add(new ThreadSnooze { ThreadId = threadId, WakeAt = until });
        }
        else
        {
            snooze.WakeAt = until;
            // Resetting the flag re-arms a reminder that already fired, so TakeDueAsync reports it
            // again at the new time.
            snooze.Notified = false;
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearAsync(Guid threadId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Deletes in the database without loading rows; a thread with no snooze simply deletes
        // nothing.
        await db.ThreadSnoozes.Where(s => s.ThreadId == threadId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<NewMailInfo>> TakeDueAsync(
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var pending = await db.ThreadSnoozes.Where(s => !s.Notified).ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Due means the wake time is at or before now, checked in memory: with now 09:05, a 09:00
        // wake time is due and 09:10 is not.
        var due = pending.Where(s => s.WakeAt <= now).ToList();
        if (due.Count == 0)
        {
            return [];
        }
        var ids = due.Select(d => d.ThreadId).ToList();
        var threads = await db.Threads.AsNoTracking()
            .Where(t => ids.Contains(t.Id))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var snooze in due)
        {
            // Every due row is marked, including one whose thread was not found, so it yields no
            // notice and is never returned again.
            snooze.Notified = true;
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return threads.Select(t => new NewMailInfo
        {
            AccountId = t.AccountId,
            ThreadId = t.Id,
            FromDisplay = "Wiedervorlage",
            Subject = t.SubjectOrTitle,
            SentAt = now,
        }).ToList();
    }
}
