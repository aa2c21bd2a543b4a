using System;

namespace DalroLia.Core.Entities;

/// <summary>An automation rule: conditions on incoming mail and one action.</summary>
public sealed class AutomationRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New rules start enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    /// <summary>Only mail of this account; null = all accounts.</summary>
    public Guid? AccountId { get; set; }
    public string? FromContains { get; set; }
    public string? SubjectContains { get; set; }
    public string? BodyContains { get; set; }
    public bool RequireAttachment { get; set; }
    public string? AttachmentNameContains { get; set; }
    public AutomationAction Action { get; set; }
    public string? ActionArg { get; set; }
    public string? ReplySubject { get; set; }
    public bool AsDraft { get; set; }
    /// <summary>
    /// Defaults to 24 hours for new rules.
    /// </summary>
    public int CooldownHours { get; set; } = 24;
    /// <summary>
    /// Both bounds are nullable and unset by default.
    /// </summary>
    public DateTimeOffset? ActiveFrom { get; set; }
    public DateTimeOffset? ActiveUntil { get; set; }
    public bool StopProcessing { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Starts at 0 and is not changed by this type.
    /// </summary>
    public int RunCount { get; set; }
    public DateTimeOffset? LastRunAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool CreateTeamTask { get; set; }
    public string? LabelName { get; set; }
}
