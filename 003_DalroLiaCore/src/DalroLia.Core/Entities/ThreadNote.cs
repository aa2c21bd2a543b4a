using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// A local-only team note attached to a thread: never synced to any mail
/// account.
/// </summary>
public sealed class ThreadNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Not nullable: every note belongs to one thread.
    /// </summary>
    public Guid ThreadId { get; set; }
    /// <summary>Display name of the author/editor at the time of the save.</summary>
    public string Author { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Set to the UTC creation time on construction.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
