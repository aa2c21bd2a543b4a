namespace DalroLia.Core.Email;

/// <summary>Zurückgestellte Threads.</summary>
public interface ISnoozeService
{
    /// <summary>
    /// TakeDueAsync gets now from the caller instead of reading a clock.
    /// </summary>
    Task SnoozeAsync(Guid threadId, DateTimeOffset until, CancellationToken cancellationToken = default);

    Task ClearAsync(Guid threadId, CancellationToken cancellationToken = default);

    /// <summary>Holt die fälligen Threads zurück und liefert sie als neue Mail.</summary>
    Task<IReadOnlyList<NewMailInfo>> TakeDueAsync(DateTimeOffset now, CancellationToken cancellationToken = default);
}
