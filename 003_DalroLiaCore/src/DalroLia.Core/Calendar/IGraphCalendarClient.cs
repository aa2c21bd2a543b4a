using DalroLia.Core.Email;

namespace DalroLia.Core.Calendar;

/// <summary>Result of a Google Calendar sync fetch attempt.</summary>
public sealed class GoogleCalendarFetchResult
{
    public Guid? AccountId { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an initializer that omits Events still leaves it enumerable.
    /// </summary>
    public IReadOnlyList<ParsedCalendarEvent> Events { get; init; } = Array.Empty<ParsedCalendarEvent>();
    /// <summary>
    /// Defaults to empty, never null, when not set.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>True when demo rows were used because tokens/OAuth were unavailable.</summary>
    public bool UsedDemoFallback { get; init; }
}

/// <summary>
/// Creates appointments on the signed-in account's Microsoft 365 calendar via
/// Microsoft Graph (<c>POST /me/events</c>). One-way only — nothing is read back from Graph.
/// </summary>
public interface IGraphCalendarClient
{
    /// <summary>
    /// Creates one timed event in the primary calendar.
    /// <paramref name="startLocal"/>/<paramref name="endLocal"/> are wall-clock times
    /// in <see cref="TimeZoneInfo.Local"/>.
    /// </summary>
    Task CreateEventAsync(
        EmailAccountCredentials credentials,
        string              subject,
        string              body,
        DateTime            startLocal,
        DateTime            endLocal,
        CancellationToken   cancellationToken = default);
}
