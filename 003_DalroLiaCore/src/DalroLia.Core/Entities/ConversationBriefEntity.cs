using System;

namespace DalroLia.Core.Entities;

/// <summary>Cached AI brief of a thread; valid while <see cref="Fingerprint"/> matches.</summary>
public sealed class ConversationBriefEntity
{
    /// <summary>
    /// There is no separate Id: at most one cached brief per thread id.
    /// </summary>
    public Guid ThreadId { get; set; }
    public string Fingerprint { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Both lists default to an empty JSON array.
    /// </summary>
    public string DeadlinesJson { get; set; } = "[]";
    public string QuestionsJson { get; set; } = "[]";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
