using System;

namespace DalroLia.Core.Entities;

/// <summary>A message sent once or on a recurring schedule.</summary>
public sealed class ScheduledMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New schedules start enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public Guid AccountId { get; set; }
    public string ToAddresses { get; set; } = string.Empty;
    public string? CcAddresses { get; set; }
    public string? BccAddresses { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyText { get; set; } = string.Empty;
    public string? BodyHtml { get; set; }
    public Guid? ReplyToThreadId { get; set; }
    public Guid? ForwardOfMessageId { get; set; }
    /// <summary>JSON array of local file paths.</summary>
    public string AttachmentsJson { get; set; } = "[]";
    /// <summary>
    /// Defaults to Once.
    /// </summary>
    public ScheduleRecurrence Recurrence { get; set; }
    /// <summary>
    /// There is no default, so an unset value is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset NextRunAt { get; set; }
    public DateTimeOffset? EndAt { get; set; }
    /// <summary>
    /// Both counters start at 0.
    /// </summary>
    public int SentCount { get; set; }
    public int FailCount { get; set; }
    public DateTimeOffset? LastSentAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
