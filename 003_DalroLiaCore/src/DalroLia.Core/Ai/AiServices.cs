using DalroLia.Core.Entities;

namespace DalroLia.Core.Ai;

/// <summary>Wie mit einem KI-Vorschlag verfahren wurde.</summary>
public enum SuggestionStatus
{
    Accepted,
    AcceptedWithEdits,
    Rejected,
    Discarded,
}

/// <summary>Ein Antwortvorschlag, wie die Oberfläche ihn zeigt.</summary>
public sealed class ReplySuggestionResult
{
    public Guid SuggestionId { get; init; }
    public Guid? SourceMessageId { get; init; }
    public string Provider { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string SuggestedText { get; init; } = string.Empty;
    public bool IsDemo { get; init; }
    public string StatusNote { get; init; } = string.Empty;
}

/// <summary>Die gespeicherte Entscheidung über einen Vorschlag.</summary>
public sealed class ReplyDecisionResult
{
    public SuggestionStatus Status { get; init; }
    public string FinalText { get; init; } = string.Empty;
}

/// <summary>KI-Antwortvorschläge und die Entscheidung darüber.</summary>
public interface IReplySuggestionService
{
    Task<ReplySuggestionResult> GenerateAsync(ReplySuggestRequest request, CancellationToken cancellationToken = default);

    Task<ReplyDecisionResult> DecideAsync(Guid suggestionId, SuggestionStatus intendedStatus, string? editedText,
        string? channel = null, CancellationToken cancellationToken = default);
}

/// <summary>Gespeicherte Vorschläge und ihre Entscheidungen; liefert angenommene Texte als Stilbeispiele.</summary>
public interface ILearningStore
{
    Task<IReadOnlyList<string>> GetRecentAcceptedTextsAsync(string channel, int maxSamples, CancellationToken cancellationToken = default);

    Task<AiSuggestion> RecordSuggestionAsync(Guid? sourceMessageId, AiSuggestResult result, CancellationToken cancellationToken = default);

    Task<ReplyDecisionResult> DecideAsync(Guid suggestionId, SuggestionStatus intendedStatus, string? editedText,
        string channel, CancellationToken cancellationToken = default);
}

/// <summary>Lädt die Mailtexte eines Threads nach, bevor die KI sie liest.</summary>
public interface IMessageBodyLoader
{
    Task EnsureBodiesAsync(Guid threadId, CancellationToken cancellationToken = default);
}

/// <summary>Die Kurzfassung einer langen Konversation: drei Zeilen, Fristen, offene Fragen.</summary>
public sealed record ConversationBrief(string Summary, IReadOnlyList<BriefDeadline> Deadlines, IReadOnlyList<string> Questions);

/// <summary>Eine Frist aus der Konversation; <see cref="LocalAt"/> ist null, wenn kein Datum erkannt wurde.</summary>
public sealed record BriefDeadline(string Text, DateTime? LocalAt);

public interface IConversationBriefService
{
    Task<ConversationBrief?> TryGetAsync(Guid threadId, CancellationToken cancellationToken = default);
}

/// <summary>Eine Mail-Sprache mit Code und deutscher Benennung.</summary>
public sealed record MailLanguage(string Code, string GermanName);

public interface IMailTranslationService
{
    Task<string> TranslateAsync(string text, string targetLanguageCode, CancellationToken cancellationToken = default);
}
