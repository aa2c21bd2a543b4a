using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// Local record of something the user accepted into the outbox — the corpus the
/// style retriever draws from. Nothing is ever sent to a model here.
/// </summary>
public sealed class StyleSample
{
    /// <summary>
    /// A fresh id is assigned on construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Channel { get; set; } = string.Empty;
    /// <summary>What the user accepted — their own words, possibly edited.</summary>
    public string AcceptedText { get; set; } = string.Empty;
    /// <summary>
    /// Nullable; null when no source suggestion is recorded.
    /// </summary>
    public Guid? SourceSuggestionId { get; set; }
    /// <summary>JSON array of detected tone tags.</summary>
    public string ToneTagsJson { get; set; } = "[]";
    /// <summary>Summary of what the user changed, if anything. Local-only.</summary>
    public string? EditDeltaSummary { get; set; }
    public string? LengthBucket { get; set; }
    /// <summary>
    /// Nullable; null when no score is recorded.
    /// </summary>
    public double? FormalityScore { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
