namespace DalroLia.Core.Entities;

/// <summary>
/// Attempted is the zero value, so every new attempt starts there.
/// </summary>
public enum UnsubscribeAttemptStatus
{
    Attempted,
    Succeeded,
    Failed,
}
