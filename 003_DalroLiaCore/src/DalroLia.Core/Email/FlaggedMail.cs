namespace DalroLia.Core.Email;

/// <summary>
/// Die Filtersicht "Markiert": alle markierten Unterhaltungen eines Kontos,
/// neueste zuerst. Leere AccountId = alle Konten.
/// </summary>
public static class FlaggedMail
{
    /// <summary>
    /// Flagged drafts are left out. Threads without LastMessageAt sort last.
    /// </summary>
    public static IReadOnlyList<ThreadListItem> Filter(
        IEnumerable<ThreadListItem> threads, Guid accountId)
        => threads
            .Where(t => t.IsFlagged && !t.IsDraft)
            .Where(t => accountId == Guid.Empty || t.AccountId == accountId)
            .OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue)
            .ToList();
}
