using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Denormalized team information of one email thread:
/// the single shared status of the conversation, who works on it, and its
/// internal notes — the main payload of the per-thread Team panel.</summary>
public sealed class ThreadTeamInfo
{
    /// <summary>Shared thread status.</summary>
    public TeamStatus Status { get; init; }

    /// <summary>Assigned member, or null for no assignment.</summary>
    public TeamMember? AssignedTo { get; init; }

    /// <summary>Display text for an assignment; null when the thread is
    /// unassigned.</summary>
    public string? AssignedToName { get; init; }

    /// <summary>Shared internal notes (thread timeline).</summary>
    public IReadOnlyList<ThreadNote> Notes { get; init; } = [];
}
