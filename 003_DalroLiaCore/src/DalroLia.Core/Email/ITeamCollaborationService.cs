/*
 * Contract for team work on threads. Members are listed, saved and deleted on their own. Per
 * thread, GetAsync returns the team info, status is set, a member is assigned, and notes are added
 * by author and text.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Teamarbeit an einem Thread: Zuweisung, Status, Notizen, Mitglieder.</summary>
public interface ITeamCollaborationService
{
    Task<IReadOnlyList<TeamMember>> ListMembersAsync(CancellationToken cancellationToken = default);

    Task<TeamMember> SaveMemberAsync(TeamMember member, CancellationToken cancellationToken = default);

    Task DeleteMemberAsync(Guid id, CancellationToken cancellationToken = default);

    Task<ThreadTeamInfo> GetAsync(Guid threadId, CancellationToken cancellationToken = default);

    Task SetStatusAsync(Guid threadId, TeamStatus status, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null member id is allowed; notify and comment travel with the assignment.
    /// </summary>
    Task AssignAsync(Guid threadId, Guid? memberId, bool notify, string comment, CancellationToken cancellationToken = default);

    Task<ThreadNote> AddNoteAsync(Guid threadId, string author, string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notes are deleted by their own id, not by thread.
    /// </summary>
    Task DeleteNoteAsync(Guid noteId, CancellationToken cancellationToken = default);
}
