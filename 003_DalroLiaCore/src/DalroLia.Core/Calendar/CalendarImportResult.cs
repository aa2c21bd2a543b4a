/*
 * Counts of new, updated and skipped events from one import, plus the summary message.
 */
namespace DalroLia.Core.Calendar;

/// <summary>Ergebnis eines Kalender-Imports.</summary>
public sealed class CalendarImportResult
{
    public int Imported { get; init; }
    public int Updated { get; init; }
    public int Skipped { get; init; }
    public string Message { get; init; } = string.Empty;
}
