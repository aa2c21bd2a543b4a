/*
 * Follow-ups keyed by thread: SetAsync stores a due time, ClearAsync drops it, and TakeDueAsync is
 * asked with the current time.
 */
namespace DalroLia.Core.Email;

/// <summary>Wiedervorlagen für Threads ohne Antwort.</summary>
public interface IFollowUpService
{
    Task SetAsync(Guid threadId, DateTimeOffset until, CancellationToken cancellationToken = default);

    Task ClearAsync(Guid threadId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NewMailInfo>> TakeDueAsync(DateTimeOffset now, CancellationToken cancellationToken = default);
}
