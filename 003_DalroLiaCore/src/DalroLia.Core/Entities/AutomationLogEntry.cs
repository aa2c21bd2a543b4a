using System;

namespace DalroLia.Core.Entities;

/// <summary>One line of the automation audit log.</summary>
public sealed class AutomationLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// All three ids are nullable, so an entry need not point at a rule, a schedule or a message.
    /// </summary>
    public Guid? RuleId { get; set; }
    public Guid? ScheduledId { get; set; }
    public Guid? MessageId { get; set; }
    public string Target { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public bool Success { get; set; }
}
