using System;

namespace DalroLia.Core.Entities;

/// <summary>A reply suggestion the AI made for a message (see ReplySuggestionService).</summary>
public sealed class AiSuggestion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Nullable, so a suggestion can exist without a linked message.
    /// </summary>
    public Guid? MessageId { get; set; }
    public MessageEntity? Message { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SuggestedText { get; set; } = string.Empty;
    public string? PromptHash { get; set; }
    public bool IsDemo { get; set; }
    /// <summary>
    /// Set to the UTC creation time on construction.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
