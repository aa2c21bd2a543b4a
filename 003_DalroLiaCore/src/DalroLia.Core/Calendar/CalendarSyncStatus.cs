/*
 * Snapshot built by CalendarService.GetStatusAsync: Google credential flags, the demo flag, event
 * count, newest UpdatedAt and the mode text.
 */
namespace DalroLia.Core.Calendar;

/// <summary>Sync-Status für die Kalender-Maske.</summary>
public sealed class CalendarSyncStatus
{
    public bool HasGoogleClientId { get; init; }
    public bool HasGoogleOAuthTokens { get; init; }
    public bool IsDemoMode { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    public int EventCount { get; init; }
    public string ModeLabel { get; init; } = string.Empty;
}
