using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// A local record of a List-Unsubscribe attempt:
/// which method was used and what the sender's endpoint answered. Local-only;
/// the recipient receives the sender's confirmation, not this row.
/// </summary>
public sealed class UnsubscribeAttempt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MessageId { get; set; }
    public Guid ThreadId { get; set; }
    public Guid AccountId { get; set; }

    /// <summary>"one-click" (HTTPS POST) or "browser" (confirmation page opened).</summary>
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Starts as Attempted, the zero value, until a result is recorded.
    /// </summary>
    public UnsubscribeAttemptStatus Status { get; set; }

    /// <summary>The URI that was called — logged target for opened pages only.</summary>
    public string? TargetUri { get; set; }
    public string? Detail { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null while no outcome is recorded. CreatedAt is set in UTC when the object is built.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }
}
