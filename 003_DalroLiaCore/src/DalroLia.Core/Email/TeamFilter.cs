using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Filterchip über der Mailliste: alle, ungelesen, mir zugewiesen, nach Team-Status, zurückgestellt.</summary>
public enum TeamFilter
{
    All,
    Unread,
    Mine,
    Open,
    InProgress,
    Done,
    Snoozed,
}

/// <summary>Wendet einen <see cref="TeamFilter"/> auf die Listenzeilen an.</summary>
public static class TeamFilters
{
    public static IReadOnlyList<ThreadListItem> Apply(
        IReadOnlyList<ThreadListItem> items, TeamFilter filter, IReadOnlyCollection<string> ownAddresses)
    {
        var now = DateTimeOffset.UtcNow;
        return filter switch
        {
            TeamFilter.All => items,
            TeamFilter.Unread => items.Where(t => t.UnreadCount > 0).ToList(),
            TeamFilter.Mine => items.Where(t => !string.IsNullOrEmpty(t.TeamAssigneeAddress)
                && ownAddresses.Contains(t.TeamAssigneeAddress, StringComparer.OrdinalIgnoreCase)).ToList(),
            TeamFilter.Open => WithStatus(items, TeamStatus.Open),
            TeamFilter.InProgress => WithStatus(items, TeamStatus.InProgress),
            TeamFilter.Done => WithStatus(items, TeamStatus.Done),
            TeamFilter.Snoozed => items.Where(t => t.IsSnoozedAt(now)).ToList(),
            _ => items,
        };
    }

    // Ohne Badge ist keinem Team etwas zugeordnet; TeamState steht dann nur auf dem Standardwert.
    private static IReadOnlyList<ThreadListItem> WithStatus(IReadOnlyList<ThreadListItem> items, TeamStatus status) =>
        items.Where(t => !string.IsNullOrEmpty(t.TeamBadge) && t.TeamState == status).ToList();
}
