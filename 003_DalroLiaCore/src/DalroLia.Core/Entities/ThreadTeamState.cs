using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// Local team moderation state of a thread:
/// a quiet status and a per-user
/// responsibility label on top of the ownerless shared mailbox.
/// </summary>
public sealed class ThreadTeamState
{
    /// <summary>
    /// There is no separate Id: one state per thread.
    /// </summary>
    public Guid ThreadId { get; set; }

    /// <summary>
    /// Defaults to Open.
    /// </summary>
    public TeamStatus Status { get; set; }

    /// <summary>
    /// Null means unassigned.
    /// </summary>
    public Guid? AssignedToId { get; set; }

    /// <summary>
    /// Snapshot of the assignee's display name — shown verbatim (informal mode
    /// must keep "Ich" exactly, even after the user renames themselves).
    /// </summary>
    public string? AssignedToName { get; set; }

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
