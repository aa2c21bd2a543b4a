namespace DalroLia.Core.Email;

/// <summary>
/// Der "Nachfassen"-Filter: Unterhaltungen mit faelliger Wiedervorlage zuerst,
/// der Rest der Liste in gewohnter Reihenfolge dahinter.
/// </summary>
public static class FollowUpList
{
    public static IReadOnlyList<ThreadListItem> PinDue(
        IReadOnlyList<ThreadListItem> threads, DateTimeOffset now)
    {
        // With nothing due, the input list itself is returned in its given order. Otherwise due
        // threads come first, and both groups are sorted newest first.
        if (!threads.Any(t => t.IsFollowUpDue(now)))
        {
            return threads;
        }
        return threads
            .OrderByDescending(t => t.IsFollowUpDue(now))
            .ThenByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue)
            .ToList();
    }
}
