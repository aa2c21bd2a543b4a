/*
 * Stores a follow-up reminder per thread in ThreadFollowUps, looked up by thread id with the first
 * match used, and turns expired reminders that were not yet announced into "no reply" notices.
 * Each method builds its own context from the factory and disposes it before returning, so no
 * tracked state carries over between calls. SetAsync creates or re-arms a reminder. ClearAsync and
 * ClearIfRepliedAsync remove it. TakeDueAsync sets Notified, so a reminder is announced once until
 * SetAsync arms it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email
{
    public sealed class FollowUpService : IFollowUpService
    {
        private readonly Func<VelrorixDbContext> _dbFactory;

        public FollowUpService(Func<VelrorixDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public async Task SetAsync(Guid threadId, DateTimeOffset until, CancellationToken cancellationToken = default)
        {
            await using var db = _dbFactory();
            var existing = await db.ThreadFollowUps
                .FirstOrDefaultAsync(f => f.ThreadId == threadId, cancellationToken)
                .ConfigureAwait(false);
            if (existing == null)
            {
                db.ThreadFollowUps.Add(new ThreadFollowUp
                {
                    ThreadId = threadId,
                    Until = until,
                    CreatedAt = DateTimeOffset.UtcNow,
                });
            }
            else
            {
                // Re-arming an existing row sets the new deadline, a fresh CreatedAt and Notified
                // back to false, so TakeDueAsync reports it again. Without the reset, a reminder
                // that was already announced would stay silent.
                existing.Until = until;
                existing.CreatedAt = DateTimeOffset.UtcNow;
                existing.Notified = false;
            }
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            AppLog.Info("E-Mail", $"Antwort-Erinnerung bis {until.LocalDateTime:dd.MM.yyyy HH:mm}.");
        }

        public async Task ClearAsync(Guid threadId, CancellationToken cancellationToken = default)
        {
            await using var db = _dbFactory();
            await db.ThreadFollowUps
                .Where(f => f.ThreadId == threadId)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<bool> ClearIfRepliedAsync(
            Guid threadId,
            MessageDirection direction,
            DateTimeOffset sentAt,
            CancellationToken cancellationToken = default)
        {
            await using var db = _dbFactory();
            var followUp = await db.ThreadFollowUps
                .FirstOrDefaultAsync(f => f.ThreadId == threadId, cancellationToken)
                .ConfigureAwait(false);
            // If there is no row, or FollowUpRules.ShouldClear rejects this message, the row stays
            // and false is returned. True means a row was actually deleted.
            if (followUp == null
                || !FollowUpRules.ShouldClear(followUp.CreatedAt, followUp.Until, true, direction, sentAt))
            {
                return false;
            }
            db.ThreadFollowUps.Remove(followUp);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            AppLog.Info("E-Mail", "Antwort-Erinnerung aufgehoben: Antwort ist vor der Frist da.");
            return true;
        }

        public async Task<IReadOnlyList<NewMailInfo>> TakeDueAsync(
            DateTimeOffset now,
            CancellationToken cancellationToken = default)
        {
            await using var db = _dbFactory();
            var pending = await db.ThreadFollowUps
                .Where(f => !f.Notified)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // The deadline check runs in memory on every unannounced row, and the bound is
            // inclusive: a reminder with Until 10:00 is due when now is exactly 10:00.
            var due = pending.Where(f => f.Until <= now).ToList();
            if (due.Count == 0)
            {
                return Array.Empty<NewMailInfo>();
            }
            var ids = due.Select(d => d.ThreadId).ToList();
            // Threads are read without tracking, so the SaveChangesAsync below writes only the
            // Notified flags.
            var threads = await db.Threads.AsNoTracking()
                .Where(t => ids.Contains(t.Id))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // Every due reminder is marked, including one whose thread is not found. Such a
            // reminder yields no notice now and is not reported later either.
            foreach (var followUp in due)
            {
                followUp.Notified = true;
            }
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Builds one notice per found thread, stamped with now rather than a message time. The
            // order follows the thread query, not the due list.
            return threads.Select(t => new NewMailInfo
            {
                AccountId = t.AccountId,
                ThreadId = t.Id,
                FromDisplay = "Keine Antwort",
                Subject = t.SubjectOrTitle,
                SentAt = now,
            }).ToList();
        }
    }
}
