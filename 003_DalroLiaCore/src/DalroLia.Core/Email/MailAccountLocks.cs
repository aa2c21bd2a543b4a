/*
 * Gives each account id one shared single-slot semaphore, created on first request and never
 * removed.
 */
using System.Collections.Concurrent;

namespace DalroLia.Core.Email;

internal static class MailAccountLocks
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Locks = new();

    public static SemaphoreSlim For(Guid accountId)
        => Locks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
}
