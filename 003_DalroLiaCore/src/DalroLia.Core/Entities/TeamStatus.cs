namespace DalroLia.Core.Entities;

/// <summary>Team moderation status of a thread.</summary>
public enum TeamStatus
{
    /// <summary>
    /// Open is 0, the Status of a new ThreadTeamState.
    /// </summary>
    Open,
    InProgress,
    Done,
}
